/*
 * Holds the inspector settings, caches and small data types that drive procedural arena
 * generation, plus a few builders that fill a room with content. The public fields set size
 * ranges, decoration density, lighting fallbacks, fog, mountain, rock-painting and lake
 * parameters, and the generation code reads them when it runs. The private lists, dictionaries and
 * buffer are allocated once and kept across generations, and the public Last* lists expose results
 * to outside readers. TeleportPlayerToArena briefly swaps the per-room terrain state for the first
 * room's saved state so it can measure ground height there, then puts the state back. ZoneShape,
 * ZoneBulge and the POI, road and river classes carry the geometry that the zone-based path works
 * with.
 */
using UnityEngine;

namespace Antigravity.Combat
{
    /// <summary>
    /// Génère à la demande un sous-monde plateforme entièrement procédural (plusieurs pièces reliées,
    /// plusieurs niveaux de hauteur, marches/passerelles pour le saut, décorations aléatoires et brouillard).
    /// </summary>
    public partial class ProceduralArenaGenerator : MonoBehaviour
    {
        /// <summary>
        /// Default puts the generated content 3000 m along +X, and it has no vertical component.
        /// </summary>
        [Header("Décalage (évite tout chevauchement avec l'arène de combat existante)")]
        [Tooltip("Volontairement très grand : avec des pièces jusqu'à 250 m de côté et jusqu'à 10 pièces, une branche du graphe pourrait sinon revenir près de l'arène réelle.")]
        public Vector3 originOffset = new Vector3(3000f, 0f, 0f);

        /// <summary>
        /// Vector2Int range fields store the minimum in x and the maximum in y.
        /// </summary>
        [Header("Pièces")]
        [Tooltip("Nombre de pièces généré aléatoirement dans cette plage à chaque clic (1 à 10). Le graphe peut en placer un peu moins si la grille se bloque (rare).")]
        public Vector2Int roomCountRange = new Vector2Int(1, 10);

        [Tooltip("Nombre de niveaux de hauteur distincts (1 à 10) — chaque pièce monte/descend d'un cran aléatoirement par rapport à la précédente, clampé dans cette plage.")]
        public Vector2Int levelCountRange = new Vector2Int(1, 10);

        [Tooltip("Largeur (X) tirée aléatoirement dans cette plage À CHAQUE GÉNÉRATION — la même valeur s'applique à toutes les pièces de l'arène (nécessaire pour que la grille et les portes s'alignent entre pièces voisines).\nRemonté de 100-250m à 150-400m (27/08, retour utilisateur : zones un peu plus grandes) — était déjà passé de 50 à 100m minimum le 26/08.")]
        public Vector2 roomWidthRange = new Vector2(150f, 400f);

        [Tooltip("Profondeur (Z) tirée aléatoirement dans cette plage à chaque génération. Même plage 150-400m que roomWidthRange, voir son tooltip.")]
        public Vector2 roomDepthRange = new Vector2(150f, 400f);

        /// <summary>
        /// The feature builders below read roomWidth, roomDepth and wallHeight as the size of the
        /// room being filled, so these must be set for the current room before those builders are
        /// called.
        /// </summary>
        [Tooltip("Dernière largeur/profondeur/hauteur de mur/épaisseur réellement utilisées — recalculées automatiquement à chaque génération à partir de roomWidthRange/roomDepthRange (murs et portes mis à l'échelle pour rester proportionnés à des pièces de 150 à 400 m). Ne pas éditer directement, juste pour information/debug.")]
        public float roomWidth = 100f;
        public float roomDepth = 100f;
        public float wallHeight = 15f;
        public float wallThickness = 1.5f;
        public float floorThickness = 0.8f;

        [Tooltip("Hauteur d'une marche — un peu sous l'apex réel du saut (~2 m mesuré) pour rester atteignable même si le saut est déclenché un peu tôt/tard. Ne dépend PAS de la taille des pièces (c'est la portée physique du saut du joueur).")]
        public float jumpStepHeight = 1.5f;

        [Tooltip("Largeur de l'ouverture entre deux pièces reliées (porte / rebord de saut) — recalculée elle aussi à chaque génération, dans une plage qui reste franchissable.")]
        public float doorwayWidth = 6f;

        [Tooltip("Bornes min/max du nombre de décorations par pièce — le nombre réel est calculé depuis la surface de la pièce (voir decorationDensityRange, ou l'override du biome) puis clampé ici. Plafond remonté à 150 pour permettre une forêt dense sur les grandes pièces sans exploser le nombre d'objets.")]
        public Vector2Int decorationCountPerRoomRange = new Vector2Int(6, 150);

        [Tooltip("Surface (m²) moyenne couverte par décoration — plus petit = plus dense. Nombre réel par pièce = surface de la pièce / valeur aléatoire dans cette plage.")]
        public Vector2 decorationDensityRange = new Vector2(150f, 350f);

        [Header("Lumières / VFX (fallback si aucun biome)")]
        public Color lightColor = new Color(1f, 0.75f, 0.45f);
        /// <summary>
        /// Range and intensity are applied even when a biome supplies the colour.
        /// </summary>
        public float lightRange = 25f;
        public float lightIntensity = 3f;

        [Tooltip("Hauteur du plafond de brouillard de sol (_Height_Mask_Length), AU-DESSUS du joueur, quand il est à 0m d'altitude. Tirée au hasard dans cette fourchette au démarrage, puis dérive très lentement dedans (bruit de Perlin) — retour utilisateur 27/08 : \"quand le joueur est au sol à 0m, la hauteur du brouillard peut être comprise entre 2 et 10m\".")]
        public Vector2 fogHeightAboveGroundRange = new Vector2(2f, 10f);

        [Tooltip("Vitesse de dérive de la hauteur de brouillard (voir fogHeightAboveGroundRange) — plus petit = dérive plus lente/douce. 0,03 fait environ une lente ondulation par 30-60 secondes.")]
        public float fogHeightDriftSpeed = 0.03f;

        [Header("Montagnes (biomes vallonnés uniquement)")]
        [Tooltip("Probabilité que l'arène soit une arène À MONTAGNES. Pas systématique, dans le même esprit que le tirage falaise/crevasse (35%) — sans ça toutes les générations se ressemblent. Le relief reste LOCALISÉ : le reste du terrain garde le relief actuel.\nLe réglage est partagé par les 2 chemins de génération, mais la FORME diffère :\n• par pièces (GenerateForestArena/GenerateShowcaseArena) : un tirage PAR PIÈCE, une bande orientée à l'échelle de la pièce (voir RollMountainRange) — inchangé ;\n• Terrain unique (GenerateZoneArena, bouton \"Zones (Terrain unique)\") : UN SEUL tirage pour toute l'arène, qui pose 1 à 3 MASSIFS radiaux distincts et espacés, plus des plateaux entre/autour d'eux (voir RollSharedMassifs). L'ancienne bande unique traversant toute l'étendue a été remplacée le 27/08 (demande utilisateur : \"1 à 3 collines/massifs assez grands, espacés\").")]
        [Range(0f, 1f)]
        public float mountainRangeChance = 0.45f;

        [Tooltip("Hauteur des pics, exprimée en multiples de wallHeight (qui vaut lui-même 10 à 30m selon la taille des pièces). 1 = à peine plus haut que la falaise de contour, 3 = un vrai massif qui domine largement le paysage. Plafonné en interne par la taille du massif (pente max ~35°) et par la zone qui l'accueille, pour ne pas produire d'aiguille incontournable au milieu d'une petite zone de 50m.")]
        public Vector2 mountainPeakHeightRange = new Vector2(1.8f, 3.2f);

        [Tooltip("30/08 : peint le layer roche (voir rockLayer/realRockLayerOverride) sur tout flanc dont la pente RÉELLE (calculée par Unity, terrainData.GetSteepness) dépasse ce seuil — indépendamment de l'altitude/de la distance à un sommet (règle altitudeRockWeight existante). Un flanc raide mais bas (petit massif) en profite aussi désormais. Les deux règles se combinent par un simple maximum (le poids le plus fort gagne). Les pentes de ce système culminent en pratique autour de 35° (voir mountainPeakHeightRange) — un seuil de 25° laisse donc de la marge de fondu (voir rockSlopeFeatherDegrees) avant d'atteindre le plein.")]
        [Range(5f, 80f)]
        public float rockSlopeThresholdDegrees = 25f;

        [Tooltip("Largeur du fondu (SmoothStep) autour de rockSlopeThresholdDegrees — 0° = coupure nette entre herbe et roche, plus grand = transition plus progressive.")]
        [Range(0f, 30f)]
        public float rockSlopeFeatherDegrees = 10f;

        [Header("Massifs + plateaux (chemin \"Zones (Terrain unique)\" uniquement)")]
        [Tooltip("Nombre de PALIERS empilés du massif unique de chaque zone Montagne (25/08, 3e refonte : \"la pièce entière doit être dédiée au massif... génération de 3 à 8 [paliers] en random\" — ne contrôle plus le nombre de massifs séparés, voir RollOneMountainZone). Le 1er palier couvre la zone entière ; chaque palier suivant fait 80% du rayon du précédent (rayon ×0.8 géométrique) et ajoute 2-8m de hauteur. Le nombre RÉEL de paliers peut être plus faible sur une petite zone (arrêt sous 12m de rayon de palier).")]
        public Vector2Int mountainMassifCountRange = new Vector2Int(3, 8);

        [Tooltip("INUTILISÉ depuis la refonte du 25/08 (\"la pièce entière doit être dédiée au massif\") : un seul massif par zone Montagne désormais, plus de massifs multiples à espacer entre eux. Laissé déclaré au cas où les massifs multiples reviendraient avec les futurs \"cols de montagne\" (reportés, voir RollOneMountainZone).")]
        [Range(0.3f, 3f)]
        public float massifSpacingFactor = 0.55f;

        [Tooltip("INUTILISÉ depuis la refonte du 25/08 — le plateau séparé a disparu, le 1er palier du massif (rayon = zone entière) en fait déjà office. Laissé déclaré, voir massifSpacingFactor.")]
        [Range(0.05f, 0.6f)]
        public float plateauHeightFactor = 0.25f;

        [Tooltip("INUTILISÉ depuis la refonte du 25/08 — voir massifSpacingFactor/plateauHeightFactor.")]
        [Range(0.1f, 0.4f)]
        public float plateauWidthFactor = 0.3f;

        [Tooltip("Micro-déformations (26/08, retour utilisateur : \"builtin_brush_4 à 9\" en Terrain Raise/Lower, tamponnées à la main un peu partout sur le massif, opacité 2-3%, taille 20-50, pour un aspect naturel) — simule ce tamponnage : un nombre de \"coups de brush\" tirés à des points aléatoires du massif, chacun avec son propre rayon et un petit delta de hauteur signé (monte ou descend), fondu doux comme un pinceau rond \"soft\". Posées UNE FOIS par massif dans RollOneMountainZone, après les paliers.")]
        public Vector2Int mountainMicroDeformCountRange = new Vector2Int(400, 900);

        [Tooltip("Rayon (m) d'UN coup de brush — retour utilisateur 26/08 : d'abord fixé à 20 (\"les brush soient de 20\"), puis 10 (\"le problème c'est la taille... prends une brush size 10\"), puis une vraie plage 1-5m (\"fait-le en 1 et 5m\"). ATTENTION : à cette taille, chaque coup couvre une surface 4 à 100× plus petite qu'à taille 10 (aire en rayon²) — peut redevenir peu visible avec mountainMicroDeformCountRange inchangé (40-90), voir son tooltip.")]
        public Vector2 mountainMicroDeformRadiusRange = new Vector2(1f, 5f);

        [Tooltip("Delta de hauteur (m) d'UN coup de brush (signe tiré 50/50 monte/descend) — \"opacité 2-3%\" n'a pas d'équivalent direct hors de l'outil Terrain, traduit ici en un delta absolu (les coups se cumulent, voir MicroStampHeightAt). Historique 26/08 : 0.25-1.2m (invisible) -> 1.2-6m (trop fort) -> 0.3-1m (trop faible) -> doublé à 0.6-2m -> -25% (0.45-1.5m, \"a écrasé quasi tout le relief\") -> -25% encore ici, en même temps que le rayon rebaissé à 10m (\"le problème c'est la taille\").")]
        public Vector2 mountainMicroDeformHeightRange = new Vector2(0.34f, 1.13f);

        [Tooltip("Sommets secondaires du massif (26/08, appelés \"cols\" à l'origine — nom trompeur, corrigé le même jour : \"c'était des sommets que je voulais\"). Nombre/placement (\"1 de base + 1 par tranche de 3 plateaux, le 1er random sur la zone, les autres sur les 20% extérieurs\") voir RollOneMountainZone — ce champ règle juste leur TAILLE (fraction du rayon de la zone, voir aussi mountainPeakMinRadius pour le plancher absolu). Poussé à 0.3-0.5 le 26/08 (\"le col est encore tout petit\"), mais combiné à mountainPeakMinRadius = 40 (rayon, donc 80m de LARGEUR) ET à la profondeur quasi totale du même jour (avant le revirement creux->pointe), jusqu'à 3 sommets pouvaient recouvrir 30-50%+ du massif à eux seuls — \"les montagnes décollent pas du sol\". Rebaissé pour laisser le relief respirer entre les sommets.")]
        public Vector2 mountainPeakRadiusFactorRange = new Vector2(0.15f, 0.25f);

        [Tooltip("Rayon MINIMUM absolu (m) d'un sommet secondaire, quelle que soit la taille de la zone — retour utilisateur 26/08 : \"il faut que ça ait une taille relative mais tu peux déjà partir sur bien 40m\". Le rayon réel est Max(ce plancher, host.AvgRadius × mountainPeakRadiusFactorRange) : reste relatif à la zone sur les grandes zones, ne descend jamais sous ce plancher sur les petites. Le \"40m\" avait été lu comme un RAYON (80m de large) — corrigé le 26/08 en le traitant comme une LARGEUR (rayon 20m), sans quoi plusieurs sommets pouvaient recouvrir la moitié du massif (\"les montagnes décollent pas du sol\").")]
        public float mountainPeakMinRadius = 20f;

        [Tooltip("REVIREMENT (26/08, retour utilisateur : \"un col de montagne devrait littéralement être plus haut que le palier le plus haut\", puis \"c'était des sommets que je voulais\" — le mécanisme s'appelait \"col\" et CREUSAIT un passage bas, à l'envers de ce que l'utilisateur voulait ; les 2 réglages qui creusaient sont remplacés par celui-ci, qui fait MONTER). Multiplicateur appliqué à l'amplitude du massif (m.amplitude = hauteur du palier le plus haut) pour obtenir le sommet du pic.\nRemonté de 1,2 à 1,8 le 27/08 (retour utilisateur : l'agrandissement des zones a \"aplati\" l'effet visuel des massifs, qui ressortent maintenant plus comme un plateau empilé qu'une vraie montagne — pas grave si la pointe devient trop raide pour s'y déplacer, l'effet visuel prime ici). Voir ApplyPeaksAt.")]
        public float mountainPeakOvershootFactor = 1.8f;

        [Tooltip("27/08 (soir), expérimentation : force TOUS les points d'intérêt Forêt à être des Lacs (au lieu du tirage Lac/Cabane/Bosquet/Grotte habituel) — le temps d'itérer sur le visuel + la profondeur du lac avec le nouvel outil de notation dédié. Repasser à false pour revenir au tirage normal une fois le lac jugé satisfaisant.")]
        public bool forcePoiLakesOnly = true;

        [Tooltip("Pente (°) à partir de laquelle une berge de lac est peinte pleinement en lakeBankRockLayer — mesuré sur les exemples peints à la main : les zones rocheuses correspondent aux pentes de bassin les plus raides, pas à une bande de rayon fixe.")]
        [Range(5f, 60f)]
        public float lakeBankRockSteepnessDeg = 30f;

        [Tooltip("31/08 (retour utilisateur \"on dirait juste le lac 3 recopié\") — amplitude de variation tirée UNE FOIS par lac dans cette plage (ex 0.25-0.50 = 25% à 50%), puis réutilisée pour tirer, CHACUNE INDÉPENDAMMENT, les dimensions, la profondeur et les 4 layers de rive (voir SetupLakeTemplate) — pour que 2 lacs du même patch source n'aient plus jamais la même taille, la même profondeur ET la même ambiance de rive en même temps.")]
        public Vector2 lakeTemplateVariationRange = new Vector2(0.25f, 0.5f);

        [Header("Test rapide")]
        [Tooltip("Téléporte le joueur dans la 1ère pièce de l'arène générée — sans ça, l'arène apparaît à originOffset (loin de la caméra/du joueur) et on ne voit rien se passer après un clic sur le bouton.")]
        public bool teleportPlayerOnGenerate = true;

        /// <summary>
        /// Readonly, so the list object is created once, and generation is left to clear and refill
        /// its contents.
        /// </summary>
        private readonly System.Collections.Generic.List<MountainMassifSettings> _sharedMassifs = new System.Collections.Generic.List<MountainMassifSettings>();
        /// <summary>
        /// Callers can read and change the list's contents but cannot assign a new list, because
        /// the setter is private.
        /// </summary>
        public System.Collections.Generic.List<MassifTierInfo> LastMainMassifTiers { get; private set; } = new System.Collections.Generic.List<MassifTierInfo>();

        private readonly System.Collections.Generic.List<ZoneKind> _lastZoneKinds = new System.Collections.Generic.List<ZoneKind>();
        /// <summary>
        /// Fixed scratch array of 16 floats allocated once per component, so filling it does not
        /// allocate during generation.
        /// </summary>
        private readonly float[] _massifContribBuf = new float[16];

        private readonly System.Collections.Generic.List<MountainPlateauSettings> _sharedPlateaus = new System.Collections.Generic.List<MountainPlateauSettings>();

        /// <summary>
        /// Same access pattern as LastMainMassifTiers: public reads, with only this class able to
        /// replace the list.
        /// </summary>
        public System.Collections.Generic.List<LakeInfo> LastLakes { get; private set; } = new System.Collections.Generic.List<LakeInfo>();
        public System.Collections.Generic.List<MassifPeakInfo> LastMainMassifPeaks { get; private set; } = new System.Collections.Generic.List<MassifPeakInfo>();

        /// <summary>
        /// Starts at -1, which is not a valid index, so it marks that no preset index is stored
        /// yet.
        /// </summary>
        private int _lightingPresetIndex = -1;

        /// <summary>
        /// Per-instance cache keyed by prefab object, so each prefab's value is stored once and
        /// then reused.
        /// </summary>
        private readonly System.Collections.Generic.Dictionary<UnityEngine.GameObject, float> _treeBaseRadiusCache = new System.Collections.Generic.Dictionary<UnityEngine.GameObject, float>();

        /// <summary>
        /// Static, so these two caches are shared by every generator instance and survive new
        /// generations, keyed by the texture asset.
        /// </summary>
        private static readonly System.Collections.Generic.Dictionary<Texture2D, float> _lakeTemplateRadiusCache = new System.Collections.Generic.Dictionary<Texture2D, float>();
        private static readonly System.Collections.Generic.Dictionary<Texture2D, (Vector2, Vector2)> _riverAnchorCache = new System.Collections.Generic.Dictionary<Texture2D, (Vector2, Vector2)>();

        /// <summary>
        /// Four axis-aligned neighbour steps on the room grid (+y, -y, +x, -x); diagonals are never
        /// produced.
        /// </summary>
        private static readonly Vector2Int[] Directions = new Vector2Int[]
        {
            new Vector2Int(0, 1),
            new Vector2Int(0, -1),
            new Vector2Int(1, 0),
            new Vector2Int(-1, 0)
        };

        private void BuildGrandArbreFeature(Transform roomParent)
        {
            // Builds one large tree at the room centre from a trunk cube and a foliage cube, then
            // may scatter up to five biome decorations around it.
            Material trunkMat = MakeMaterial(new Color(0.3f, 0.2f, 0.12f));
            Material foliageMat = MakeMaterial(new Color(0.16f, 0.42f, 0.13f));
            // Trunk height is 1.1–1.7 times wallHeight, e.g. wallHeight 15 gives 16.5–25.5 m, and
            // trunk width is 6–10% of the shorter room side, e.g. 6–10 m in a 100 m room.
            float trunkHeight = Random.Range(0.55f, 0.85f) * wallHeight * 2f;
            float trunkWidth = Random.Range(0.06f, 0.1f) * Mathf.Min(roomWidth, roomDepth);
            float groundY = GroundY(0f, 0f);

            // Centred at half its height above groundY, so a cube centred on its position has its
            // base at ground level.
            GameObject trunk = SpawnCube(roomParent, new Vector3(0f, groundY + trunkHeight / 2f, 0f), new Vector3(trunkWidth, trunkHeight, trunkWidth), trunkMat, "GrandArbre_Tronc");
            JitterColor(trunk);

            // Foliage is a cube 3.5–5 times the trunk width, centred at 85% of trunk height so the
            // trunk top ends inside it; a 20 m trunk 8 m wide gets a 28–40 m cube centred 17 m up.
            float foliageSize = trunkWidth * Random.Range(3.5f, 5f);
            GameObject foliage = SpawnCube(roomParent, new Vector3(0f, groundY + trunkHeight * 0.85f, 0f), Vector3.one * foliageSize, foliageMat, "GrandArbre_Feuillage");
            JitterColor(foliage);

            if (_currentBiome != null)
            {
                // Five attempts rather than five guaranteed objects: each skipped point lowers the
                // count, so anywhere from 0 to 5 may spawn.
                for (int i = 0; i < 5; i++)
                {
                    // Points are drawn in the inner 80% of the room on each axis, and each one is
                    // grounded with its own GroundY sample.
                    float x = Random.Range(-roomWidth / 2f * 0.8f, roomWidth / 2f * 0.8f);
                    float z = Random.Range(-roomDepth / 2f * 0.8f, roomDepth / 2f * 0.8f);
                    // Pas de décoration collée au tronc.
                    if (new Vector2(x, z).magnitude < trunkWidth * 3f)
                        continue;
                    SpawnBiomeDecoration(roomParent, new Vector3(x, GroundY(x, z), z), _currentBiome);
                }
            }
        }

        private void BuildPlateformeBoisFeature(Transform roomParent)
        {
            // Builds a raised wooden deck on four corner pillars at the room centre, then adds the
            // room's normal decorations.
            Material woodMat = MakeMaterial(new Color(0.45f, 0.32f, 0.18f));
            float groundY = GroundY(0f, 0f);
            // The deck sits 0.6–0.9 times jumpStepHeight above ground, e.g. 0.9–1.35 m with the
            // default 1.5 m.
            float platformHeight = jumpStepHeight * Random.Range(0.6f, 0.9f);
            // Deck side is 30–45% of the shorter room side, and its thickness is 2% of that with a
            // 0.3 m floor, e.g. 30–45 m wide and 0.6–0.9 m thick in a 100 m room.
            float platformSize = Random.Range(0.3f, 0.45f) * Mathf.Min(roomWidth, roomDepth);
            float platformThickness = Mathf.Max(0.3f, platformSize * 0.02f);

            GameObject platform = SpawnCube(roomParent, new Vector3(0f, groundY + platformHeight, 0f), new Vector3(platformSize, platformThickness, platformSize), woodMat, "Plateforme_Bois");
            JitterColor(platform);

            // Pillars are 6% of the deck side, and each centre is inset by one pillar width from
            // the deck edge.
            float pillarSize = platformSize * 0.06f;
            float[] signs = new float[] { -1f, 1f };
            // The two nested sign loops produce the four corner combinations (-,-), (-,+), (+,-)
            // and (+,+).
            foreach (float sx in signs)
            {
                foreach (float sz in signs)
                {
                    // Each pillar is platformHeight tall and centred at half of it, so it reaches
                    // from the ground to the deck's centre plane.
                    GameObject pillar = SpawnCube(roomParent,
                        new Vector3(sx * (platformSize / 2f - pillarSize), groundY + platformHeight / 2f, sz * (platformSize / 2f - pillarSize)),
                        new Vector3(pillarSize, platformHeight, pillarSize), woodMat, "Pilier_Bois");
                    JitterColor(pillar);
                }
            }

            SpawnDecorations(roomParent);
        }

        private void SpawnLightAndVfx(Transform roomParent)
        {
            // A biome colour overrides the fallback colour, and the same colour tints both the
            // light and the particles.
            Color color = _currentBiome != null ? _currentBiome.lightColor : lightColor;
            float groundY = GroundY(0f, 0f);

            GameObject lightObj = new GameObject("Lumiere");
            lightObj.transform.SetParent(roomParent, false);
            // The light object sits at 80% of wall height above the room-centre ground, e.g. 12 m
            // with wallHeight 15.
            lightObj.transform.localPosition = new Vector3(0f, groundY + wallHeight * 0.8f, 0f);

            Light light = lightObj.AddComponent<Light>();
            light.type = LightType.Point;
            light.color = color;
            light.range = lightRange;
            light.intensity = lightIntensity;

            // The particle system shares the light's object, so the motes follow the light, and
            // local simulation keeps them attached if the room moves.
            ParticleSystem particles = lightObj.AddComponent<ParticleSystem>();
            ParticleSystem.MainModule main = particles.main;
            main.startLifetime = 1.5f;
            main.startSpeed = 0.3f;
            main.startSize = 0.15f;
            main.startColor = color;
            // At 6 particles per second with a 1.5 s lifetime about 9 are alive at once, below the
            // cap of 20.
            main.maxParticles = 20;
            main.simulationSpace = ParticleSystemSimulationSpace.Local;

            ParticleSystem.EmissionModule emission = particles.emission;
            emission.rateOverTime = 6f;

            ParticleSystem.ShapeModule shape = particles.shape;
            shape.shapeType = ParticleSystemShapeType.Sphere;
            shape.radius = 0.2f;

            ParticleSystemRenderer particleRenderer = particles.GetComponent<ParticleSystemRenderer>();
            if (particleRenderer != null)
            {
                // Tries the URP unlit particle shader first and then two fallbacks; if Shader.Find
                // returns null for all three, the renderer keeps its default material.
                Shader shader = Shader.Find("Universal Render Pipeline/Particles/Unlit")
                    ?? Shader.Find("Particles/Standard Unlit")
                    ?? Shader.Find("Sprites/Default");
                if (shader != null)
                {
                    // Each call creates its own Material, so every room's particles get a separate
                    // material instance.
                    Material particleMat = new Material(shader);
                    particleMat.color = color;
                    particleRenderer.sharedMaterial = particleMat;
                }
            }
        }

        private void TeleportPlayerToArena(GameObject root)
        {
            // Exits without doing anything when no PlayerCubeController is in the scene.
            PlayerCubeController player = FindFirstObjectOfType<PlayerCubeController>();
            if (player == null)
                return;

            // Stays 0 for a flat first room, so the player then lands 0.5 m above the first room's
            // local origin.
            float groundHeight = 0f;
            if (_firstRoomHasUndulatingFloor)
            {
                // Le relief est évalué avec les paramètres de la 1ère pièce, puis l'état courant est restauré.
                float savedOffsetX = _roomNoiseOffsetX;
                float savedOffsetZ = _roomNoiseOffsetZ;
                float savedFrequency = _roomNoiseFrequency;
                System.Collections.Generic.List<SwitchbackPath> savedSwitchbacks = _currentSwitchbacks;
                MountainRangeSettings savedMountain = _roomMountain;
                System.Collections.Generic.List<Vector2> savedPathPoints = _currentRoomPathPoints;
                float savedFlattenWidth = _currentPathFlattenWidth;

                _roomNoiseOffsetX = _firstRoomNoiseOffsetX;
                _roomNoiseOffsetZ = _firstRoomNoiseOffsetZ;
                _roomNoiseFrequency = _firstRoomNoiseFrequency;
                _currentSwitchbacks = _firstRoomSwitchbacks;
                _roomMountain = _firstRoomMountain;
                _currentRoomPathPoints = _firstRoomPathPoints;
                _currentPathFlattenWidth = _firstRoomPathFlattenWidth;

                // Sampled at the first room's local centre (0, 0); the door ramp adjustment is
                // added only when a first-room node exists.
                groundHeight = TerrainHeightAt(0f, 0f, 4);
                if (_firstRoomNode != null)
                    groundHeight += DoorRampOffset(0f, 0f, _firstRoomNode);

                // The saved values go back in the same set of fields right after sampling, so
                // later code still sees the state of the room that was current before this call.
                _roomNoiseOffsetX = savedOffsetX;
                _roomNoiseOffsetZ = savedOffsetZ;
                _roomNoiseFrequency = savedFrequency;
                _currentSwitchbacks = savedSwitchbacks;
                _roomMountain = savedMountain;
                _currentRoomPathPoints = savedPathPoints;
                _currentPathFlattenWidth = savedFlattenWidth;
            }

            // The target is the arena root position plus the first room's local offset, raised 0.5
            // m above the sampled ground.
            Vector3 target = root.transform.position + _firstRoomLocalPosition + new Vector3(0f, groundHeight + 0.5f, 0f);
            Rigidbody body = player.GetComponent<Rigidbody>();
            if (body != null)
            {
                // Linear and angular velocity are cleared before the move so the player does not
                // keep momentum from before the teleport.
                body.linearVelocity = Vector3.zero;
                body.angularVelocity = Vector3.zero;
                body.position = target;
            }
            // The transform is set as well as Rigidbody.position, so the new position holds
            // whether or not a Rigidbody is attached.
            player.transform.position = target;
        }

        /// <summary>
        /// Generic wrapper that forwards to Object.FindFirstObjectByType and returns its result
        /// unchanged.
        /// </summary>
        private static T FindFirstObjectOfType<T>() where T : Object
        {
            return Object.FindFirstObjectByType<T>();
        }

        /// <summary>
        /// Stores a polyline in the XZ plane with a separate list of heights.
        /// </summary>
        private class SwitchbackPath
        {
            public System.Collections.Generic.List<Vector2> points;
            public System.Collections.Generic.List<float> heights;
        }

        /// <summary>
        /// A rectangular lobe attached to a zone, described in the zone's centre-relative frame by
        /// a direction, its perpendicular, a forward reach, a half width and a start offset.
        /// </summary>
        private struct ZoneBulge
        {
            public Vector2 dir;
            public Vector2 perp;
            public float reach;
            public float halfWidth;
            public float perpOffset;
            public float minAlong;

            /// <summary>
            /// Returns a positive value inside the lobe and a negative one outside, using the
            /// smaller of the margin to the far end and the margin to the side. Example: reach 50,
            /// halfWidth 10, perpOffset 0, minAlong 0: a point 30 along and 4 across gives min(20,
            /// 6) = 6; 15 across gives -5; 3 behind the start gives -3.
            /// </summary>
            public float EdgeDist(Vector2 fromCenter)
            {
                float along = Vector2.Dot(fromCenter, dir);
                float across = Vector2.Dot(fromCenter, perp) - perpOffset;
                if (along < minAlong)
                    return along - minAlong;
                return Mathf.Min(reach - along, halfWidth - Mathf.Abs(across));
            }
        }

        /// <summary>
        /// Point of interest inside a zone; a lake also carries a template texture with its
        /// placement and per-layer multipliers.
        /// </summary>
        private class ZonePointOfInterest
        {
            public PoiType type;
            public Vector2 position;
            public float radius;
            public float lakeDepth;
            public float shapeH1;
            public float shapeP1;
            public float shapeH2;
            public float shapeP2;
            public System.Collections.Generic.List<LakebedStamp> stamps;
            public Texture2D lakeTemplate;
            /// <summary>
            /// Default cos 1 and sin 0 describe a zero rotation, and the multipliers start at 1, so
            /// a template left unchanged is used at its own size, depth and layer weights.
            /// </summary>
            public float templateSin;
            public float templateScale = 1f;
            public float templateCos = 1f;
            public float templateDepthScale = 1f;
            public float templateTidalMul = 1f;
            public float templateRockMul = 1f;
            public float templateSoilMul = 1f;
            public float templateHeatherMul = 1f;
        }

        /// <summary>
        /// Road polyline with its visible half width, a separate half width for flattening the
        /// ground, and a sink depth.
        /// </summary>
        private class ZoneRoad
        {
            public System.Collections.Generic.List<Vector2> points;
            public float halfWidth;
            public float flattenHalfWidth;
            public float sinkDepth;
        }

        /// <summary>
        /// River polyline that can link a start lake and an end lake, with a template placed by
        /// origin, scale and a cosine/sine rotation pair.
        /// </summary>
        private class ZoneRiver
        {
            public System.Collections.Generic.List<Vector2> points;
            public float halfWidth;
            public float depthBelowTrend;
            public ZonePointOfInterest startLake;
            public ZonePointOfInterest endLake;
            public Texture2D template;
            public Vector2 target1;
            public Vector2 target2;
            public Vector2 templateOrigin;
            public float templateScale;
            public float templateCos;
            public float templateSin;
        }

        private partial class ZoneShape
        {
            /// <summary>
            /// Zone outline: an ellipse with radii radiusX and radiusZ around center, reshaped by
            /// three cosine harmonics (h amplitude, p phase) and extended by the bulges list.
            /// </summary>
            public ZoneKind kind;
            public Vector2 center;
            public float radiusX;
            public float radiusZ;
            public float h1;
            public float p1;
            public float h2;
            public float p2;
            public float h3;
            public float p3;
            public int level;
            public bool fullForestRoom;
            public bool useCrevasse;
            public float boundaryHeight;
            public float mountainArcCenter;
            public float mountainArcHalfSpan;
            public float mountainStrength;
            public float forestWallStrength;

            /// <summary>
            /// Mean of the two radii, e.g. 80 and 120 give 100.
            /// </summary>
            public float AvgRadius
            {
                get { return (radiusX + radiusZ) * 0.5f; }
            }

            /// <summary>
            /// angle is in radians and is converted to degrees; DeltaAngle wraps the difference to
            /// ±180°. Example: arc centre 0 rad, half span 0.5 rad (about 28.6°), angle 6.2 rad
            /// (about 355°) gives a difference of about 4.8°, so mountainStrength is returned.
            /// </summary>
            public float EdgeStrengthAt(float angle)
            {
                float deltaDeg = Mathf.Abs(Mathf.DeltaAngle(angle * Mathf.Rad2Deg, mountainArcCenter * Mathf.Rad2Deg));
                if (deltaDeg <= mountainArcHalfSpan * Mathf.Rad2Deg)
                    return mountainStrength;
                return forestWallStrength;
            }

            /// <summary>
            /// Polar radius of the ellipse, 1/sqrt(cos²/rx² + sin²/rz²), equals radiusX at angle 0
            /// and radiusZ at π/2. It is then scaled by 1 plus the three harmonics, e.g. radiusX
            /// 100 with h1 0.2, p1 0 and no other harmonics gives 120 at angle 0 and 80 at π.
            /// </summary>
            public float RadiusAt(float angle)
            {
                float cos = Mathf.Cos(angle);
                float sin = Mathf.Sin(angle);
                float ellipseRadius = 1f / Mathf.Sqrt(cos * cos / (radiusX * radiusX) + sin * sin / (radiusZ * radiusZ));
                float harmonics = 1f
                    + h1 * Mathf.Cos(1f * angle + p1)
                    + h2 * Mathf.Cos(2f * angle + p2)
                    + h3 * Mathf.Cos(3f * angle + p3);
                // The 0.35 floor keeps the radius positive and at least 35% of the ellipse radius
                // even when the harmonics sum below -0.65.
                return ellipseRadius * Mathf.Max(0.35f, harmonics);
            }

            /// <summary>
            /// These two overloads discard the extra outputs and return the same value as the full
            /// version.
            /// </summary>
            public float EdgeDist(Vector2 worldXZ)
            {
                return EdgeDist(worldXZ, out bool _);
            }

            public float EdgeDist(Vector2 worldXZ, out bool isBulge)
            {
                return EdgeDist(worldXZ, out isBulge, out float _);
            }

            /// <summary>
            /// Positive inside the outline and negative outside. The base value is the local radius
            /// minus the distance from center, and Atan2 reads Vector2.y as world Z.
            /// </summary>
            public float EdgeDist(Vector2 worldXZ, out bool isBulge, out float bulgeDist)
            {
                Vector2 fromCenter = worldXZ - center;
                float angle = Mathf.Atan2(fromCenter.y, fromCenter.x);
                float dist = RadiusAt(angle) - fromCenter.magnitude;
                isBulge = false;
                // bulgeDist stays at float.MinValue when bulges is empty, so callers can tell that
                // no bulge exists.
                bulgeDist = float.MinValue;
                // The largest value wins, so a point counts as inside if it is inside the base
                // shape or any bulge. Example: uniform radius 100 and point (60, 0) give 40, and a
                // bulge returning 50 raises the result to 50 with isBulge set to true.
                for (int i = 0; i < bulges.Count; i++)
                {
                    float d = bulges[i].EdgeDist(fromCenter);
                    if (d > bulgeDist)
                        bulgeDist = d;
                    if (d > dist)
                    {
                        dist = d;
                        isBulge = true;
                    }
                }
                return dist;
            }
        }
    }
}
