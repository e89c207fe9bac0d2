/*
 * Builds a procedural combat arena from rooms laid out on a grid at several height levels, dressed
 * with an optional biome, then applies that biome's atmosphere and can teleport the player into
 * it. Every public entry point runs the same order: RandomizeRoomDimensions, ClearPrevious,
 * EnsureFallbackMaterials, set _currentBiome, then BuildRooms and ApplyAtmosphereForBiome. Room
 * building shares state through class fields rather than parameters, and BuildRooms copies the
 * first room's values into the _firstRoom* fields right after that room is built. The lake and
 * river helpers map world points into painted template textures using a stored scale, rotation and
 * origin. Per-texture scan results are kept in static caches, and the helpers fall back to
 * procedural shapes when no template is assigned.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Antigravity.Combat
{
    /// <summary>
    /// Arène procédurale : pièces reliées par des portes, réparties sur plusieurs
    /// niveaux de hauteur, habillées selon un biome (tiré au hasard ou choisi).
    /// </summary>
    public partial class ProceduralArenaGenerator : MonoBehaviour
    {
        [Header("Décorations (placeholder générique — priorité basse, voir biomes ci-dessous)")]
        public GameObject[] decorationPrefabs;

        /// <summary>
        /// A null or empty array makes GenerateRandomArena and GenerateArena(int, int) pass a null
        /// biome. FindForestBiome only matches an entry whose name is exactly "Forêt".
        /// </summary>
        [Header("Biomes (style visuel)")]
        [Tooltip("Styles disponibles — un tiré au hasard à chaque génération via GenerateRandomArena. Vide = dégradé sur les matériaux gris neutres d'origine. GenerateForestArena() cherche spécifiquement l'entrée dont biomeName == \"Forêt\".")]
        public ArenaBiomeDefinition[] biomes;

        [Header("Horizon (brouillard + skybox)")]
        [Tooltip("Matériau du brouillard volumétrique AERO (asset gratuit, voir Assets/Mirza/AERO - Volumetric Fog and Mist — branché sur la renderer feature de CombatRendererData.asset). Assigner la copie du projet (Assets/Settings/CombatVolumetricFog.mat), PAS le matériau d'origine de l'asset (jamais modifié en place). Vide = repli sur RenderSettings.fog basique (comportement d'origine, voir ApplyHorizonDressing).")]
        public Material aeroFogMaterial;
        public const float FogDensityLight = 0.005f;
        public const float FogDensityStrong = 0.03f;
        public const float FogDensityAlmostOpaque = 0.05f;
        public const float FogDensityRandomMax = 0.03f;
        public const float FogBubbleRadiusMin = 5f;
        public const float FogBubbleRadiusMax = 20f;
        private PlayerCubeController _fogPlayer;
        private float _fogHeightNoiseSeed;
        // La copie du skybox faite par la dernière génération.
        private Material _skyboxCopy;

        /// <summary>
        /// Set by BuildRooms to the new root's transform before the first room is built.
        /// </summary>
        private Transform _generatedRoot;
        private Material _fallbackWallMaterial;
        private Material _fallbackFloorMaterial;

        // --- Biome courant (au niveau de la classe pour que les méthodes de
        // dessin de pièce y aient accès sans avoir à le passer en paramètre à chaque appel) ---
        private ArenaBiomeDefinition _currentBiome;

        private ArenaRoomNode _currentRoomNode;

        private float _currentBoundaryHeight;

        private int _currentDoorStyleNorth;
        private int _currentDoorStyleSouth;
        private int _currentDoorStyleEast;
        private int _currentDoorStyleWest;

        private float _currentEdgeStrengthNorth;
        private float _currentEdgeStrengthSouth;
        private float _currentEdgeStrengthEast;
        private float _currentEdgeStrengthWest;

        private Terrain _currentRoomTerrain;

        private List<Vector2> _currentRoomPathPoints;
        private float _currentPathFlattenWidth;

        private const float LargeGapJumpSteps = 3f;

        private List<SwitchbackPath> _currentSwitchbacks;

        private int _treePrototypeCount;
        private int _bushPrototypeStartIndex;
        /// <summary>
        /// Maps grid position to room node. BuildRooms recreates it and fills it with the whole
        /// layout before any room is built.
        /// </summary>
        private Dictionary<Vector2Int, ArenaRoomNode> _roomGrid;

        private int _bushPrototypeCount;

        /// <summary>
        /// Keyed by grid position and recreated empty by each BuildRooms call, like
        /// _roomEdgeDoorStyle.
        /// </summary>
        private Dictionary<Vector2Int, float[]> _roomEdgeBoundary;

        private Dictionary<Vector2Int, int[]> _roomEdgeDoorStyle;

        /// <summary>
        /// Read back by BuildRooms right after the first room is built, so whatever building a room
        /// leaves here becomes the _firstRoomNoise* values.
        /// </summary>
        private float _roomNoiseOffsetX;
        private float _roomNoiseOffsetZ;
        private float _roomNoiseFrequency;

        private MountainRangeSettings _roomMountain;

        private List<ZoneKind> _forcedZoneKinds;

        private Vector2 _sharedSpawnCenter;
        private float _sharedSpawnClearRadius;

        private float _currentTerrainMinH;
        private float _currentTerrainMaxH;

        // Bruit de la première pièce construite — conservé
        // pour teleportPlayerOnGenerate, voir TeleportPlayerToArena().
        private float _firstRoomNoiseOffsetX;
        private float _firstRoomNoiseOffsetZ;
        private float _firstRoomNoiseFrequency;
        private bool _firstRoomHasUndulatingFloor;
        private Vector3 _firstRoomLocalPosition;
        private ArenaRoomNode _firstRoomNode;
        private List<SwitchbackPath> _firstRoomSwitchbacks;
        private MountainRangeSettings _firstRoomMountain;
        private List<Vector2> _firstRoomPathPoints;
        private float _firstRoomPathFlattenWidth;

        private bool _enableWallSourceRiver;

        private bool _aeroFogDebugDisabled;
        private float _aeroFogSavedDensity;

        private PhysicsMaterial _lowFrictionTreeMaterial;

        private Texture2D _sharedGrainTexture;
        private GameObject[] _forestTreePrototypes;
        private const int ForestTreeVariantCount = 4;
        private GameObject[] _forestBushPrototypes;
        private const int ForestBushVariantCount = 3;
        private const float MaxPathGrade = 0.15f;
        private GameObject _grassMeshPrototypeGo;
        private GameObject _plantMeshPrototypeGo;

        // Patchs de lac peints à la main : R=profondeur (0-10 m), G/B/A=Tidal Pools/Cliff
        // Mossy+Roots/Grass Soil. Lecture faite au runtime, une seule fois par template
        // distinct (mise en cache).
        private static float GetLakeTemplateNaturalRadius(Texture2D tex, float coveredWorldSize) {
            // Cached per texture instance, so the pixel scan runs once per distinct template. On a
            // cache hit, the coveredWorldSize passed by a later call is not used.
            if (_lakeTemplateRadiusCache.TryGetValue(tex, out float cached)) { return cached; }
            // GetPixels needs the texture to be readable, and it returns rows starting from the
            // bottom.
            Color[] pixels = tex.GetPixels();
            int covered = 0;
            for (int i = 0; i < pixels.Length; i++) {
                // G/B/A = présence d'eau quel que soit le canal (tidal/berge/herbe).
                Color c = pixels[i];
                // A pixel counts as water above 0.05, here and in GetRiverTemplateAnchors.
                if (c.g + c.b + c.a > 0.05f) {
                    covered++;
                }
            }
            // Treats the water fraction of the square patch as the area of a disc: r =
            // sqrt(fraction * size² / π). Example: 25% water on a 200 m patch gives sqrt(0.25 *
            // 40000 / π) ≈ 56.4 m. An empty pixel array gives 0.
            float r = Mathf.Sqrt((pixels.Length != 0 ? covered / (float)pixels.Length : 0f) * coveredWorldSize * coveredWorldSize / Mathf.PI);
            _lakeTemplateRadiusCache[tex] = r;
            return r;
        }

        private void SetupLakeTemplate(ZonePointOfInterest poi) {
            // With no templates the point of interest is left unchanged, and SampleLake uses the
            // procedural contour whenever lakeTemplate is null.
            if (lakeTemplates == null || lakeTemplates.Length == 0) { return; }
            poi.lakeTemplate = lakeTemplates[Random.Range(0, lakeTemplates.Length)];
            // The base scale makes the template's equivalent disc radius match poi.radius.
            // Example: radius 30 with a natural radius of 56.4 gives about 0.53. A natural radius
            // of 0.5 m or less keeps scale 1 instead of dividing by a near-zero value.
            float nat = GetLakeTemplateNaturalRadius(poi.lakeTemplate, LakeTemplateCoveredWorldSize);
            // Echelle de base : rayon du contour detecte ~= poi.radius.
            float baseScale = nat > 0.5f ? poi.radius / nat : 1f;
            // Variations independantes d'echelle/profondeur/fraction par surface, pas juste une rotation (voir lakeTemplateVariationRange).
                float spread = Random.Range(lakeTemplateVariationRange.x, lakeTemplateVariationRange.y);
                // Each multiplier is drawn on its own within [1 - spread, 1 + spread], and float
                // Random.Range includes both ends. With spread 0.2 the scale lands between 0.8 and
                // 1.2 times baseScale.
                poi.templateScale = baseScale * Random.Range(1f - spread, 1f + spread);
                poi.templateDepthScale = Random.Range(1f - spread, 1f + spread);
                poi.templateTidalMul = Random.Range(1f - spread, 1f + spread);
                poi.templateRockMul = Random.Range(1f - spread, 1f + spread);
                poi.templateSoilMul = Random.Range(1f - spread, 1f + spread);
                poi.templateHeatherMul = Random.Range(1f - spread, 1f + spread);
                // A full turn in radians, because Mathf.Cos and Mathf.Sin below take radians.
                float ang = Random.Range(0f, Mathf.PI * 2f);
                // Rotation inverse (monde -> espace UV du patch source) : UV_source = rot(-ang) * (p - pos) / scale + 0.5.
                poi.templateCos = Mathf.Cos(-ang);
                poi.templateSin = Mathf.Sin(-ang);
        }

        // Meme lecture que GetLakeTemplateNaturalRadius (bande G/B/A = eau), mais renvoie les 2 points
        // d'eau les plus eloignes : centre moyen de l'eau d'abord, puis le point le plus loin de ce
        // centre, puis le point le plus loin de celui-ci — en coordonnees patch centrees, a l'echelle monde.
        private static (Vector2 a1, Vector2 a2) GetRiverTemplateAnchors(Texture2D tex, float coveredWorldSize) {
            // Cached per texture like the lake radius, so a later call with another
            // coveredWorldSize gets the first result.
            if (_riverAnchorCache.TryGetValue(tex, out var cached)) { return cached; }
            int w = tex.width;
            int h = tex.height;
            Color[] pixels = tex.GetPixels();
            List<Vector2> water = new List<Vector2>();
            for (int py = 0; py < h; py++) {
                for (int px = 0; px < w; px++) {
                    Color c = pixels[py * w + px];
                    if (c.g + c.b + c.a > 0.05f) {
                        // Dividing by size minus one maps the last pixel column and row exactly to
                        // 1. py follows the bottom-first row order of GetPixels.
                        water.Add(new Vector2(px / (float)(w - 1), py / (float)(h - 1)));
                    }
                }
            }
            // Both anchors default to the patch centre. A template with no water pixel therefore
            // yields two zero offsets, and SetupRiverTemplate then keeps scale 1.
            Vector2 c1 = new Vector2(0.5f, 0.5f), c2 = new Vector2(0.5f, 0.5f);
            if (water.Count > 0) {
                Vector2 uvCenter = Vector2.zero;
                foreach (Vector2 p in water) { uvCenter += p; }
                uvCenter /= water.Count;
                // Two farthest-point passes approximate the longest water span. c1 is the water
                // pixel farthest from the mean, and c2 is the one farthest from c1. The strict >
                // keeps the first pixel found on ties.
                float best = -1f;
                foreach (Vector2 p in water) {
                    float d = (p - uvCenter).sqrMagnitude;
                    if (d > best) { best = d; c1 = p; }
                }
                best = -1f;
                foreach (Vector2 p in water) {
                    float d = (p - c1).sqrMagnitude;
                    if (d > best) { best = d; c2 = p; }
                }
            }
            Vector2 half = new Vector2(0.5f, 0.5f);
            // Recentred on the patch middle and scaled to world metres. Example: with size 200, uv
            // (0.9, 0.5) becomes (80, 0).
            var result = ((c1 - half) * coveredWorldSize, (c2 - half) * coveredWorldSize);
            _riverAnchorCache[tex] = result;
            return result;
        }

        // La surface du patch source couvre ~200 m monde (voir GetLakeTemplateNaturalRadius/SampleLake).
        private const float LakeTemplateCoveredWorldSize = 200f;
        // Profondeur max. (canal R) en mètres.
        private const float LakeTemplateMaxDepthMeters = 10f;

        #region Montagnes — vraies heightmaps

        [Tooltip("Vraies heightmaps de montagne (texture R16, une par massif tiré au hasard dedans) au lieu du bruit procédural (RidgedNoise) — retour utilisateur 25/08 \"tes montagnes sont ridicules\". Vide = comportement d'origine (RidgedNoise). Assigné sur ce composant : mountain01-11 depuis Assets/TerrainDemoScene_HDRP/Terrain/Brushes/Heightmaps (déjà présentes dans le projet, passées en Read/Write le 25/08).")]
        public Texture2D[] mountainHeightmaps;

        #endregion

        #region Points d'intérêt typés

        [Header("Points d'intérêt (Forêt)")]
        [Tooltip("Matériau de surface d'eau pour le point d'intérêt Lac (27/08, asset \"Procedural Water Shader\" importé en variante URP — voir Assets/Procedural Water Shader/). Assigner la copie du projet (Assets/Settings/ForestLakeWater.mat), pas les matériaux d'origine de l'asset. Vide = repli sur l'ancien cube coloré provisoire (voir BuildPointOfInterestMarkers/PoiMarkerColor).")]
        public Material forestLakeMaterial;

        #region Lac par pièce

        [Header("Lac par pièce (BuildRealLake, voir SpawnEdgeDensityForest)")]
        [Tooltip("30/08 : recette à 4 layers mesurée sur les 3 lacs peints à la main dans Sandbox_Foret (terrain lac, GameObjects \"lac\"/\"lac (2)\"/\"lac (3)\") — retour utilisateur \"tes lacs sont tristes, t'as même pas plusieurs layers différents\". Ces 4 champs remplacent le fond plat généré par bruit d'un seul tenant. Vide = repli sur l'ancien fond plat par bruit (comportement d'origine, un seul layer).\nTidal Pools = texture dominante du fond/lit du lac (présente ~30-50% même près de la rive dans les exemples peints, jamais 0).")]
        public TerrainLayer lakeTidalPoolsLayer;

        [Tooltip("Berges raides autour du lac — peinte là où la pente réelle (terrainData.GetSteepness) dépasse lakeBankRockSteepnessDeg, comme la règle de pente des montagnes (voir rockSlopeThresholdDegrees) mais appliquée localement au bassin.")]
        public TerrainLayer lakeBankRockLayer;

        [Tooltip("Anneau de transition terre humide entre l'herbe normale et la rive du lac.")]
        public TerrainLayer lakeShoreSoilLayer;

        [Tooltip("Accent de transition (bruyère), plus discret que lakeShoreSoilLayer, dans le même anneau — casse l'uniformité d'un anneau à une seule texture.")]
        public TerrainLayer lakeShoreHeatherLayer;

        [Tooltip("30/08 : vrais patchs capturés depuis Sandbox_Foret (\"lac\"/\"lac (2)\"/\"lac (3)\", peints à la main) — voir Assets/Scenes/Combat/ArenaBiomes/Foret/LakeTemplates/. Un tiré au hasard par lac généré, rééchantillonné avec rotation aléatoire + variations indépendantes (voir lakeTemplateVariationRange) pour que 2 lacs ne soient jamais identiques malgré le même patch source. Canaux : R=profondeur (0-10m), G=Tidal Pools, B=Cliff Mossy (berge), A=Grass Soil (anneau de transition, dont on prélève un accent bruyère à la volée). Vide = repli sur l'ancienne recette 100% procédurale ci-dessus (contour organique + bruit Perlin), moins fidèle aux exemples peints à la main.")]
        public Texture2D[] lakeTemplates;

        [Tooltip("31/08 : vrais patchs de rivière capturés depuis Sandbox_Foret (\"Riviere\"/\"Riviere (2)\"/\"Riviere (3)\", peints à la main : bassins + bras) — voir Assets/Scenes/Combat/ArenaBiomes/Foret/RiverTemplates/. Un tiré au hasard par rivière générée, le patch ENTIER (pas juste son contour) est mis à l'échelle/tourné pour aligner ses 2 \"bouts\" détectés automatiquement (GetRiverTemplateAnchors) sur les 2 points à relier (source murale/bassin de lac) — voir SetupRiverTemplate. Mêmes canaux que lakeTemplates : R=profondeur (0-10m), G=Tidal Pools, B=Cliff Mossy, A=Grass Soil. Vide = repli sur une recette procédurale simple (largeur/profondeur constantes le long du tracé), moins fidèle aux exemples peints à la main.")]
        public Texture2D[] riverTemplates;

        private void SetupRiverTemplate(ZoneRiver river, Vector2 target1, Vector2 target2) {
            // The targets are stored before the template check, so they are set even when no river
            // template is used.
            river.target1 = target1;
            river.target2 = target2;
            if (riverTemplates == null || riverTemplates.Length == 0) { return; }
            river.template = riverTemplates[Random.Range(0, riverTemplates.Length)];
            var (a1, a2) = GetRiverTemplateAnchors(river.template, LakeTemplateCoveredWorldSize);
            float patchDist = Vector2.Distance(a1, a2);
            float targetDist = Vector2.Distance(target1, target2);
            // A uniform scale makes the anchor spacing equal the target spacing. Example: anchors
            // 100 m apart and targets 50 m apart give 0.5. Anchors 0.5 m apart or closer keep
            // scale 1.
            river.templateScale = patchDist > 0.5f ? targetDist / patchDist : 1f;
            float targetAngle = Mathf.Atan2(target2.y - target1.y, target2.x - target1.x);
            float patchAngle = Mathf.Atan2(a2.y - a1.y, a2.x - a1.x);
            // The angle that turns the anchor direction onto the target direction. Example:
            // targets pointing along +90° and anchors along 0° give +π/2.
            float rot = targetAngle - patchAngle;
            float c = Mathf.Cos(rot), s = Mathf.Sin(rot);
            // a1 is rotated and scaled as the forward transform would place it, then subtracted
            // from target1, so a1 lands exactly on target1. Because both distance and angle match,
            // a2 then lands on target2.
            Vector2 anchor1Rotated = new Vector2(a1.x * c - a1.y * s, a1.x * s + a1.y * c) * river.templateScale;
            river.templateOrigin = target1 - anchor1Rotated;
            // Inverse (monde -> espace UV du patch source) : monde -> espace patch = rot(-rot)*(p - templateOrigin)/templateScale, +0.5.
            river.templateCos = Mathf.Cos(-rot);
            river.templateSin = Mathf.Sin(-rot);
        }

        // Échantillonne le lac d'un point d'intérêt : patch peint (si assigné) sinon contour organique + bruit.
        private LakeSample SampleLake(ZonePointOfInterest poi, Vector2 point, float steepnessDeg) {
            // A default sample has zero weight, depth and layer weights. It is what the early
            // returns hand back for points outside the patch or the lake.
            LakeSample sample = default(LakeSample);
            float dx = point.x - poi.position.x;
            float dz = point.y - poi.position.y;
            float dist = Mathf.Sqrt(dx * dx + dz * dz);
            if (poi.lakeTemplate != null) {
                // Rotates the world offset by the stored inverse angle and divides by the scale to
                // get patch-centred metres, which the next lines map from ±100 m to 0..1.
                float localX = (dx * poi.templateCos - dz * poi.templateSin) / poi.templateScale;
                float localZ = (dx * poi.templateSin + dz * poi.templateCos) / poi.templateScale;
                float u = localX / LakeTemplateCoveredWorldSize + 0.5f;
                float v = localZ / LakeTemplateCoveredWorldSize + 0.5f;
                // Points beyond the patch square return an empty sample instead of reading clamped
                // or wrapped edge texels.
                if (u < 0f || u > 1f || v < 0f || v > 1f) { return sample; }
                Color texel = poi.lakeTemplate.GetPixelBilinear(u, v);
                // Example: r = 0.5 with a depth scale of 1.1 gives 0.5 * 10 * 1.1 = 5.5 m.
                sample.depthMeters = texel.r * LakeTemplateMaxDepthMeters * poi.templateDepthScale;
                // Anneau de transition (canal A) partagé entre terre humide et accent bruyère.
                float transition = texel.a;
                float accentNoise = Mathf.PerlinNoise(point.x * 0.2f, point.y * 0.2f);
                // Heather takes 15% to 35% of the A channel, driven by low-frequency Perlin noise
                // at the world point. Soil gets the rest, so the two always add up to the A value.
                float heather = transition * Mathf.Lerp(0.15f, 0.35f, accentNoise);
                float soil = transition - heather;
                float tidal = texel.g;
                float rock = texel.b;
                // Coverage comes from the raw channels before the per-lake multipliers. The
                // multipliers therefore change only the layer mix, not where the lake is.
                sample.lakeWeight = Mathf.Clamp01(tidal + rock + soil + heather);
                float tidalScaled = tidal * poi.templateTidalMul;
                float rockScaled = rock * poi.templateRockMul;
                float soilScaled = soil * poi.templateSoilMul;
                float heatherScaled = heather * poi.templateHeatherMul;
                // Normalised so the four weights sum to 1. The 0.0001 floor turns an all-zero
                // texel into all-zero weights instead of a division by zero.
                float weightSum = Mathf.Max(0.0001f, tidalScaled + rockScaled + soilScaled + heatherScaled);
                sample.tidalW = tidalScaled / weightSum;
                sample.rockW = rockScaled / weightSum;
                sample.soilW = soilScaled / weightSum;
                sample.heatherW = heatherScaled / weightSum;
                return sample;
            }
            // Procedural path: LakeRadiusFactorAt varies the shore radius with the angle around
            // the centre. The weight smoothsteps from 0 at that radius to 1 at the centre.
            float edgeRadius = poi.radius * LakeRadiusFactorAt(poi, Mathf.Atan2(dz, dx));
            sample.lakeWeight = Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(edgeRadius, 0f, dist));
            if (sample.lakeWeight <= 0f) { return sample; }
            // Depth never drops below 0.3 m, even when the stamp term pulls it under.
            sample.depthMeters = Mathf.Max(0.3f, poi.lakeDepth + LakeStampDepthAt(poi, point.x, point.y));
            float radial = Mathf.Clamp01(dist / Mathf.Max(0.01f, edgeRadius));
            // The steepness factor reaches 1 at lakeBankRockSteepnessDeg. Example: a 20° slope
            // with a 40° threshold gives 0.5. The Max(1, …) guards a zero or negative threshold.
            float steepFactor = Mathf.Clamp01(steepnessDeg / Mathf.Max(1f, lakeBankRockSteepnessDeg));
            // The shore ring ramps from 55% to 105% of the edge radius. Points at or past 100%
            // have already returned, so inside the lake the ring peaks near 0.97 and never reaches
            // 1.
            float shoreFactor = Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(0.55f, 1.05f, radial));
            float noise = Mathf.PerlinNoise(point.x * 0.15f, point.y * 0.15f);
            sample.rockW = steepFactor * Mathf.Lerp(0.7f, 1.3f, noise);
            sample.soilW = shoreFactor * Mathf.Lerp(0.6f, 1f, noise);
            sample.heatherW = shoreFactor * Mathf.Lerp(0.15f, 0.35f, 1f - noise);
            // Tidal takes what the other three leave, but never less than 0.25, and the total is
            // then renormalised. Example: rock 0.5, soil 0.4 and heather 0.2 leave -0.1. That is
            // raised to 0.25, the total becomes 1.35, and tidal ends at about 0.185.
            sample.tidalW = Mathf.Max(0.25f, 1f - (sample.rockW + sample.soilW + sample.heatherW));
            float total = Mathf.Max(0.0001f, sample.tidalW + sample.rockW + sample.soilW + sample.heatherW);
            sample.tidalW /= total;
            sample.rockW /= total;
            sample.soilW /= total;
            sample.heatherW /= total;
            return sample;
        }

        // Échantillonne le lit d'une rivière : patch peint (si assigné) sinon largeur/profondeur constantes le long du tracé.
        private LakeSample SampleRiverBed(ZoneRiver river, Vector2 point, float steepnessDeg) {
            LakeSample sample = default(LakeSample);
            if (river.template != null) {
                // Same inverse rotation and scale as SampleLake, but measured from templateOrigin.
                // The result is in the same patch-centred metres that GetRiverTemplateAnchors
                // returned.
                Vector2 offset = point - river.templateOrigin;
                float localX = (offset.x * river.templateCos - offset.y * river.templateSin) / river.templateScale;
                float localZ = (offset.x * river.templateSin + offset.y * river.templateCos) / river.templateScale;
                float u = localX / LakeTemplateCoveredWorldSize + 0.5f;
                float v = localZ / LakeTemplateCoveredWorldSize + 0.5f;
                if (u < 0f || u > 1f || v < 0f || v > 1f) { return sample; }
                Color texel = river.template.GetPixelBilinear(u, v);
                // Unlike the lake, the river uses the raw channels, with no per-river multipliers
                // and no heather split, so heatherW stays 0.
                sample.lakeWeight = Mathf.Clamp01(texel.g + texel.b + texel.a);
                if (sample.lakeWeight <= 0f) { return sample; }
                // Template depth gets an extra 1.4 factor compared with the lake. Example: r = 0.5
                // gives 0.5 * 10 * 1.4 = 7 m.
                sample.depthMeters = texel.r * LakeTemplateMaxDepthMeters * 1.4f;
                float channelSum = Mathf.Max(0.0001f, texel.g + texel.b + texel.a);
                sample.tidalW = texel.g / channelSum;
                sample.rockW = texel.b / channelSum;
                sample.soilW = texel.a / channelSum;
                return sample;
            }
            // Procedural path: the weight follows PathProximityFactor to the river polyline within
            // halfWidth, smoothed. Depth is the constant depthBelowTrend, and soil and heather
            // stay 0.
            float proximity = Mathf.SmoothStep(0f, 1f, PathProximityFactor(point.x, point.y, river.points, river.halfWidth));
            if (proximity <= 0f) { return sample; }
            sample.lakeWeight = proximity;
            sample.depthMeters = river.depthBelowTrend;
            // Rock and tidal are split by slope alone and always sum to 1. Example: a slope at
            // half the threshold gives 0.5 each.
            float steepFactor = Mathf.Clamp01(steepnessDeg / Mathf.Max(1f, lakeBankRockSteepnessDeg));
            sample.rockW = steepFactor;
            sample.tidalW = 1f - steepFactor;
            return sample;
        }
        #endregion

        #endregion

        public int MassifSnapshotVersion { get; private set; }

        public int LakeSnapshotVersion { get; private set; }

        // ====================================================================
        // Génération de l'arène
        // ====================================================================

        public void GenerateRandomArena() {
            // Integer Random.Range excludes its maximum, hence the +1 so roomCountRange.y can be
            // drawn.
            int roomCount = Random.Range(roomCountRange.x, roomCountRange.y + 1);
            // The level maximum is capped at the room count. Example: 3 rooms with a level range
            // of (2, 5) draws 2 or 3.
            int levelCount = Random.Range(levelCountRange.x, Mathf.Min(levelCountRange.y, roomCount) + 1);
            // A null biome gives the generic arena, named "Générique" in the root name and log.
            ArenaBiomeDefinition biome = (biomes != null && biomes.Length != 0) ? biomes[Random.Range(0, biomes.Length)] : null;
            GenerateArena(roomCount, levelCount, biome);
        }

        public void GenerateForestArena() {
            int roomCount = Random.Range(roomCountRange.x, roomCountRange.y + 1);
            int levelCount = Random.Range(levelCountRange.x, Mathf.Min(levelCountRange.y, roomCount) + 1);
            // FindForestBiome returns null when no entry matches, and the arena is then built as
            // the generic one.
            GenerateArena(roomCount, levelCount, FindForestBiome());
        }

        // Démo : deux pièces reliées par une porte, séparées d'environ 20 m de dénivelé.
        public void GenerateShowcaseArena() {
            ArenaBiomeDefinition forest = FindForestBiome();
            // Dimensions are drawn first because RandomDoorOffset below reads the new roomWidth.
            RandomizeRoomDimensions();
            ClearPrevious();
            EnsureFallbackMaterials();
            _currentBiome = forest;

            // The number of jump steps needed to climb about 20 m, at least one. Example: a 3 m
            // step gives round(6.67) = 7 levels, a 21 m gap.
            int highLevel = Mathf.Max(1, Mathf.RoundToInt(20f / jumpStepHeight));
            // BuildRooms places gridPos.y along z, so the two rooms are neighbours along z. Each
            // gets the door flag on the side facing the other, and both doors share one offset.
            ArenaRoomNode upperRoom = new ArenaRoomNode { gridPos = new Vector2Int(0, 0), level = highLevel, doorNorth = true };
            ArenaRoomNode lowerRoom = new ArenaRoomNode { gridPos = new Vector2Int(0, 1), level = 0, doorSouth = true };
            float doorOffset = RandomDoorOffset(roomWidth);
            upperRoom.doorNorthOffset = doorOffset;
            lowerRoom.doorSouthOffset = doorOffset;
            List<ArenaRoomNode> rooms = new List<ArenaRoomNode> { upperRoom, lowerRoom };

            GameObject root = BuildRooms(rooms, "ArenaDemo_Denivele");
            ApplyAtmosphereForBiome(forest);
            // The logged gap is the real highLevel * jumpStepHeight, which rounding can move away
            // from 20 m.
            Debug.Log(string.Format("[ProceduralArenaGenerator] Démo dénivelé générée : 2 pièces, écart réel {0:0.0}m (visé 20m), racine='{1}'.", highLevel * jumpStepHeight, root.name));
            if (teleportPlayerOnGenerate) {
                TeleportPlayerToArena(root);
            }
        }

        public void GenerateArena(int roomCount, int levelCount) {
            // Same random biome choice as GenerateRandomArena, but with caller-given counts.
            ArenaBiomeDefinition biome = (biomes != null && biomes.Length != 0) ? biomes[Random.Range(0, biomes.Length)] : null;
            GenerateArena(roomCount, levelCount, biome);
        }

        public void GenerateArena(int roomCount, int levelCount, ArenaBiomeDefinition biome) {
            // Example: 15 rooms and 12 levels become 10 and 10. 0 rooms becomes 1 room and 1
            // level. Levels never exceed rooms.
            roomCount = Mathf.Clamp(roomCount, 1, 10);
            levelCount = Mathf.Clamp(levelCount, 1, Mathf.Min(roomCount, 10));
            RandomizeRoomDimensions();
            ClearPrevious();
            EnsureFallbackMaterials();
            _currentBiome = biome;

            List<ArenaRoomNode> rooms = BuildLayoutGraph(roomCount, levelCount);
            string biomeName = biome != null ? biome.biomeName : "Générique";
            // The root name uses rooms.Count, the number of rooms actually laid out, rather than
            // the requested roomCount.
            GameObject root = BuildRooms(rooms, string.Format("ArenaProcedurale_{0}_{1}pieces_{2}niveaux", biomeName, rooms.Count, levelCount));
            // Atmosphere is applied only after every room exists, and a null biome is passed
            // through as is.
            ApplyAtmosphereForBiome(biome);
            Debug.Log(string.Format("[ProceduralArenaGenerator] Arène générée : {0} pièce(s), {1} niveau(x), biome='{2}', racine='{3}'.", rooms.Count, levelCount, biomeName, root.name));
            if (teleportPlayerOnGenerate) {
                TeleportPlayerToArena(root);
            }
        }

        private ArenaBiomeDefinition FindForestBiome() {
            if (biomes == null) { return null; }
            // Null entries are skipped, the name match is exact and case-sensitive, and the first
            // match wins.
            for (int i = 0; i < biomes.Length; i++) {
                if (biomes[i] != null && biomes[i].biomeName == "Forêt") {
                    return biomes[i];
                }
            }
            return null;
        }

        // Dimensions de pièce tirées au hasard, le reste (murs, sol, portes, lumière) en découle.
        private void RandomizeRoomDimensions() {
            // Float Random.Range includes both ends of each range.
            roomWidth = Random.Range(roomWidthRange.x, roomWidthRange.y);
            roomDepth = Random.Range(roomDepthRange.x, roomDepthRange.y);
            float span = roomWidth + roomDepth;
            // Every derived size scales with width + depth and is then clamped. Example: span 200
            // gives walls 10 high and 2 thick, floor 1, doorway 5, light range 15 (8 clamped up).
            // Span 600 gives 30, 4, 2, 14 and 24.
            wallHeight = Mathf.Clamp(span * 0.05f, 10f, 30f);
            wallThickness = Mathf.Clamp(span * 0.01f, 1f, 4f);
            floorThickness = Mathf.Max(0.5f, wallThickness * 0.5f);
            doorwayWidth = Mathf.Clamp(span * 0.025f, 4f, 14f);
            lightRange = Mathf.Clamp(span * 0.04f, 15f, 50f);
        }

        // Indexe les pièces, crée la racine et construit chaque pièce ; la première est mémorisée.
        private GameObject BuildRooms(List<ArenaRoomNode> rooms, string rootName) {
            // Recreated on each call, so lookups never see rooms or edges from the previous arena.
            _roomGrid = new Dictionary<Vector2Int, ArenaRoomNode>();
            _roomEdgeBoundary = new Dictionary<Vector2Int, float[]>();
            _roomEdgeDoorStyle = new Dictionary<Vector2Int, int[]>();
            // Every room is indexed before any is built, so building sees the whole layout. A
            // duplicate gridPos keeps the last room.
            foreach (ArenaRoomNode room in rooms) {
                _roomGrid[room.gridPos] = room;
            }

            GameObject root = new GameObject(rootName);
            root.transform.position = originOffset;
            _generatedRoot = root.transform;

            for (int i = 0; i < rooms.Count; i++) {
                ArenaRoomNode room = rooms[i];
                // One grid cell is exactly one room wide and deep, and one level is one jump step.
                // Example: gridPos (2, 1) at level 3 with 60 × 40 rooms and 4 m steps sits at
                // (120, 12, 40) under the root.
                Vector3 localPos = new Vector3(room.gridPos.x * roomWidth, room.level * jumpStepHeight, room.gridPos.y * roomDepth);
                BuildRoom(localPos, room, i);
                // The shared room fields hold what BuildRoom left for the room just built, so the
                // first room's values must be copied here before the next room overwrites them.
                // The lists are kept by reference, not copied.
                if (i == 0) {
                    _firstRoomNoiseOffsetX = _roomNoiseOffsetX;
                    _firstRoomNoiseOffsetZ = _roomNoiseOffsetZ;
                    _firstRoomNoiseFrequency = _roomNoiseFrequency;
                    // Taken from the biome rather than from the room, and false when the biome is
                    // null.
                    _firstRoomHasUndulatingFloor = _currentBiome != null && _currentBiome.undulatingTerrain;
                    _firstRoomLocalPosition = localPos;
                    _firstRoomNode = room;
                    _firstRoomSwitchbacks = _currentSwitchbacks;
                    _firstRoomMountain = _roomMountain;
                    _firstRoomPathPoints = _currentRoomPathPoints;
                    _firstRoomPathFlattenWidth = _currentPathFlattenWidth;
                }
            }
            // The root is placed at originOffset, and every room was built while _generatedRoot
            // pointed to it.
            return root;
        }
    }
}
