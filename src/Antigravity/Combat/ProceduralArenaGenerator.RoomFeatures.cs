/*
 * Fills a generated arena room with terrain vegetation and set-piece features. Trees and bushes go
 * onto the current room terrain as tree instances, and grass and small plants go in as detail
 * layers; both reject spots near the room path, near the edges and on mountain peaks. The feature
 * builders (cave, deep cave, stump, clearing, slope, rift, cabin) stack scaled cubes, prefabs or
 * an extra sunken terrain under the room parent, and most of them scatter biome decorations
 * through SpawnBiomeDecoration. Every method reads shared generator state: roomWidth, roomDepth,
 * wallHeight, _currentRoomTerrain, _currentRoomPathPoints and _currentBiome. Those must describe
 * the room being built before any of these methods is called. The grass and plant mesh prototypes
 * are built once and cached on the generator, so every later room reuses the same meshes and
 * colours.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Antigravity.Combat
{
    public partial class ProceduralArenaGenerator : MonoBehaviour
    {
        /// <summary>Ajoute une layer supplémentaire au terrain. Utilise la vraie si disponible, sinon une layer procédurale de secours.</summary>
        private int EnsureLakeLayer(ref TerrainLayer[] layers, string fallbackName, TerrainLayer real, Color fallbackColor, float fallbackTileSize)
        {
            // When no real layer is supplied, a fallback is built from a noise texture with square
            // tiling and a nearly matte, non-metallic surface.
            TerrainLayer layer = real != null ? real : new TerrainLayer
            {
                name = fallbackName,
                diffuseTexture = MakeNoiseTexture(fallbackColor, 0.22f, 64),
                tileSize = new Vector2(fallbackTileSize, fallbackTileSize),
                smoothness = 0.05f,
                metallic = 0f
            };
            // Arrays can't grow in place, so a copy one slot longer is made. The caller's
            // reference is then swapped to it through ref, and the old array object is left
            // untouched.
            TerrainLayer[] extended = new TerrainLayer[layers.Length + 1];
            Array.Copy(layers, extended, layers.Length);
            extended[layers.Length] = layer;
            layers = extended;
            // Returns the slot of the appended layer. For example, with 3 existing layers the new
            // array has 4 and the method returns 3, which callers can use as the layer index in
            // splatmaps.
            return layers.Length - 1;
        }

        /// <summary>
        /// Scatters trees first and bushes second as terrain tree instances, replacing whatever
        /// trees the room terrain already had. The spot picking, sizes and prototype choice differ
        /// per pass, and a candidate that fails 25 random tries is dropped, so fewer than treeCount
        /// + bushCount instances may be placed.
        /// </summary>
        private void SpawnTreeAndBushInstances(int treeCount, int bushCount)
        {
            // These run before any prototype index is drawn below, because _treePrototypeCount,
            // _bushPrototypeStartIndex and _bushPrototypeCount are read in the loop.
            GetOrCreateTreePrototypes();
            GetOrCreateBushPrototypes();

            // Used only to build the fallback height range. With wallHeight 10 it gives max(0.5,
            // 1) = 1, so the range becomes -1..10.
            float boundaryMinHeight = Mathf.Max(0.5f, wallHeight * 0.1f);
            // Plage de hauteur réelle du terrain de cette pièce — repli sur une plage par défaut si elle n'a pas été mesurée.
            float terrainMinH = _currentTerrainMinH, terrainMaxH = _currentTerrainMaxH;
            // A near-zero measured span means no real range was recorded. Without the fallback,
            // InverseLerp on an empty range would put every instance at the same height.
            if (terrainMaxH - terrainMinH < 0.01f) { terrainMinH = -boundaryMinHeight; terrainMaxH = wallHeight; }
            float cliffMargin = CliffMarginFor();
            // On évite de planter sur le chemin de la pièce — marge autour du chemin.
            float pathClearance = Mathf.Max(2f, Mathf.Min(roomWidth, roomDepth) * 0.025f) * 3f;
            bool hasPath = _currentRoomPathPoints != null && _currentRoomPathPoints.Count > 0;

            List<TreeInstance> instances = new List<TreeInstance>(treeCount + bushCount);
            // Pass 0 places trees and pass 1 places bushes. Bushes use 60% of the cliff margin and
            // path clearance, so they may sit closer to the edges and the path than trees.
            for (int pass = 0; pass < 2; pass++)
            {
                bool isBushPass = pass == 1;
                int count = isBushPass ? bushCount : treeCount;
                float candidateCliffMargin = isBushPass ? cliffMargin * 0.6f : cliffMargin;
                float candidatePathClearance = isBushPass ? pathClearance * 0.6f : pathClearance;

                for (int i = 0; i < count; i++)
                {
                    // Candidats rejetés tant qu'ils sont sur le chemin ou sur un sommet de montagne —
                    // 25 essais avant d'abandonner plutôt que de mettre l'arbre/buisson de force à côté du chemin.
                    float localX = 0f, localZ = 0f;
                    bool placed = false;
                    for (int attempt = 0; attempt < 25; attempt++)
                    {
                        localX = UnityEngine.Random.Range(-roomWidth / 2f + candidateCliffMargin, roomWidth / 2f - candidateCliffMargin);
                        localZ = UnityEngine.Random.Range(-roomDepth / 2f + candidateCliffMargin, roomDepth / 2f - candidateCliffMargin);
                        // PathProximityFactor returning 0 or less is read as being outside the
                        // clearance band. A room with no path points accepts every spot on this
                        // test.
                        bool notOnPath = !hasPath || PathProximityFactor(localX, localZ, _currentRoomPathPoints, candidatePathClearance) <= 0f;
                        bool notOnMountainPeak = MountainFactorAt(localX, localZ) < 0.85f;
                        if (notOnPath && notOnMountainPeak) { placed = true; break; }
                    }
                    // After 25 rejected tries the instance is skipped, not forced into place, so
                    // crowded or path-heavy rooms end up with fewer plants.
                    if (!placed) continue;

                    // Tree instance positions are normalized 0..1 across the terrain. For example,
                    // localX -25 in a 100-wide room gives (-25 + 50) / 100 = 0.25.
                    float normalizedX = (localX + roomWidth / 2f) / roomWidth;
                    float normalizedZ = (localZ + roomDepth / 2f) / roomDepth;
                    // Height is normalized against the room's terrain range found above, so 0 is
                    // the lowest point and 1 the highest.
                    float normalizedHeight = Mathf.InverseLerp(terrainMinH, terrainMaxH, TerrainHeightAt(localX, localZ, 4));

                    // The scale is a multiple of wallHeight. With wallHeight 10, trees get 2.5 to
                    // 4.5 and bushes 0.5 to 1.1, and the same value is used for width and height
                    // so proportions are kept.
                    float treeHeight = isBushPass
                        ? UnityEngine.Random.Range(0.05f, 0.11f) * wallHeight
                        : UnityEngine.Random.Range(0.25f, 0.45f) * wallHeight;
                    // Bush prototypes are stored after the tree prototypes, so their index is
                    // offset by _bushPrototypeStartIndex. The integer Random.Range excludes its
                    // upper bound, which keeps each index inside its own block.
                    int prototypeIndex = isBushPass
                        ? _bushPrototypeStartIndex + UnityEngine.Random.Range(0, _bushPrototypeCount)
                        : UnityEngine.Random.Range(0, _treePrototypeCount);
                    instances.Add(new TreeInstance
                    {
                        position = new Vector3(normalizedX, normalizedHeight, normalizedZ),
                        widthScale = treeHeight,
                        heightScale = treeHeight,
                        rotation = UnityEngine.Random.Range(0f, Mathf.PI * 2f),
                        prototypeIndex = prototypeIndex,
                        color = Color.white,
                        lightmapColor = Color.white
                    });
                }
            }
            // The true flag asks the terrain to snap each instance onto the heightmap surface.
            // This replaces the whole tree list in one call.
            _currentRoomTerrain.terrainData.SetTreeInstances(instances.ToArray(), true);
        }

        /// <summary>Couche d'herbe et de mini-plantes au sol via le système de details natif de Unity (noiseSpread = effet de taches). Ne plante PAS le long du chemin, près des bords ni sur les sommets de montagne.</summary>
        private void PaintGrassDetail()
        {
            // The grass and plant prototype settings below are written into the room's terrain
            // data, and detail layers 0 and 1 are then filled cell by cell.
            TerrainData data = _currentRoomTerrain.terrainData;
            // Mesh construit à partir de Cube.fbx : vraie géométrie.
            DetailPrototype grassPrototype = new DetailPrototype
            {
                usePrototypeMesh = true,
                prototype = GetOrCreateGrassMeshPrototype(),
                renderMode = DetailRenderMode.VertexLit,
                minWidth = 0.7f,
                maxWidth = 1.3f,
                minHeight = 0.6f,
                maxHeight = 1.2f,
                noiseSpread = 4f,
                useInstancing = true
            };
            // Mini-plantes séparées de l'herbe — même mécanisme de details.
            DetailPrototype plantPrototype = new DetailPrototype
            {
                usePrototypeMesh = true,
                prototype = GetOrCreatePlantMeshPrototype(),
                renderMode = DetailRenderMode.VertexLit,
                minWidth = 0.6f,
                maxWidth = 1.1f,
                minHeight = 0.5f,
                maxHeight = 1.0f,
                noiseSpread = 4f,
                useInstancing = true
            };
            // The order in this array sets the layer numbers used below: grass is detail layer 0
            // and plants are detail layer 1.
            data.detailPrototypes = new[] { grassPrototype, plantPrototype };
            // In coverage mode each map value is a density weight rather than an exact instance
            // count. The resolution set next has to stay 128 to match the 128 x 128 maps written
            // at the end.
            data.SetDetailScatterMode(DetailScatterMode.CoverageMode);
            data.SetDetailResolution(128, 16);
            // The detail draw distance follows the larger room side, capped at 120. A 200 x 150
            // room gets 120, and a 60 x 40 room gets 60.
            _currentRoomTerrain.detailObjectDistance = Mathf.Min(120f, Mathf.Max(roomWidth, roomDepth));
            _currentRoomTerrain.detailObjectDensity = 1f;
            // Uses the same base as the tree clearance but times 2 instead of 3. Grass can grow
            // closer to the path than trees, but still keeps clear of it.
            float pathClearance = Mathf.Max(2f, Mathf.Min(roomWidth, roomDepth) * 0.025f) * 2f;
            float cliffMargin = CliffMarginFor() * 0.6f;
            bool hasPath = _currentRoomPathPoints != null && _currentRoomPathPoints.Count > 0;
            int[,] grassMap = new int[128, 128];
            int[,] plantMap = new int[128, 128];
            // Cell 0 maps to the room's minus edge and cell 127 to the plus edge, because x / 127
            // spans 0..1 across the 128 cells.
            for (int z = 0; z < 128; z++)
            {
                for (int x = 0; x < 128; x++)
                {
                    // Colonnes = x (largeur) / lignes = z (profondeur) : la carte s'indexe [z, x].
                    float localCellX = x / 127f * roomWidth - roomWidth / 2f;
                    float localCellZ = z / 127f * roomDepth - roomDepth / 2f;
                    bool onPath = hasPath && PathProximityFactor(localCellX, localCellZ, _currentRoomPathPoints, pathClearance) > 0f;
                    if (onPath) continue;
                    float edgeMarginX = roomWidth / 2f - Mathf.Abs(localCellX);
                    float edgeMarginZ = roomDepth / 2f - Mathf.Abs(localCellZ);
                    // Cells closer to a room edge than 60% of the cliff margin stay empty, on
                    // either axis.
                    if (edgeMarginX < cliffMargin || edgeMarginZ < cliffMargin)
                        continue;
                    // Sommet/face abrupte de montagne.
                    bool onMountainPeak = MountainFactorAt(localCellX, localCellZ) > 0.8f;
                    if (onMountainPeak) continue;
                    // The 2000 offset on top of the per-room noise offset samples a different part
                    // of the noise field than the plants (4000). This keeps grass patches and
                    // plant patches from lining up.
                    float grassNoise = FractalNoise(localCellX + _roomNoiseOffsetX + 2000f,
                                                    localCellZ + _roomNoiseOffsetZ + 2000f,
                                                    0.05f, 2);
                    // Only noise above 0.35 grows grass, and density rises from 2 to 7 with the
                    // noise. For example, noise 0.48 gives InverseLerp = 0.13 / 0.65 = 0.2, so
                    // Lerp(2, 7, 0.2) = 3.
                    if (grassNoise > 0.35f)
                        grassMap[z, x] = Mathf.RoundToInt(Mathf.Lerp(2f, 7f, Mathf.InverseLerp(0.35f, 1f, grassNoise)));
                    float plantNoise = FractalNoise(localCellX + _roomNoiseOffsetX + 4000f,
                                                    localCellZ + _roomNoiseOffsetZ + 4000f,
                                                    0.02f, 2);
                    // Plants need both a high, coarser noise value (above 0.62) and a 30% random
                    // draw. The result is scattered single plants inside large patches, not solid
                    // carpets.
                    if (plantNoise > 0.62f && UnityEngine.Random.value < 0.3f)
                        plantMap[z, x] = 1;
                }
            }
            // Both maps are written from the terrain origin (0, 0). The last argument selects the
            // prototype index set above.
            data.SetDetailLayer(0, 0, 0, grassMap);
            data.SetDetailLayer(0, 0, 1, plantMap);
        }

        /// <summary>Touffe d'herbe : 3 brins en cubes fins combinés en un seul mesh, répartis autour de l'axe vertical.</summary>
        private GameObject GetOrCreateGrassMeshPrototype()
        {
            // The prototype is built once and then returned from cache. Its random blade angles
            // and colour therefore stay the same for every room this generator builds afterwards.
            if (_grassMeshPrototypeGo != null) return _grassMeshPrototypeGo;
            Mesh baseMesh = Resources.GetBuiltinResource<Mesh>("Cube.fbx");
            CombineInstance[] combine = new CombineInstance[3];
            // Three thin unit cubes are spaced about 120 degrees apart in yaw, each with up to 15
            // degrees of jitter. Each also gets a small random tilt so the tuft fans outward.
            for (int i = 0; i < 3; i++)
            {
                float yawDeg = 120f * i + UnityEngine.Random.Range(-15f, 15f);
                float heightScale = UnityEngine.Random.Range(0.85f, 1.1f);
                float widthScale = 0.05f;
                Quaternion rotation = Quaternion.Euler(
                    UnityEngine.Random.Range(-10f, 10f),
                    yawDeg,
                    UnityEngine.Random.Range(6f, 14f));
                combine[i].mesh = baseMesh;
                // Each blade is scaled to 0.05 wide and 0.85 to 1.1 tall, then raised by half its
                // height so it grows up from around y = 0 instead of being centred on it.
                combine[i].transform = Matrix4x4.TRS(new Vector3(0f, heightScale / 2f, 0f), rotation, new Vector3(widthScale, heightScale, widthScale));
            }
            Mesh mesh = new Mesh { name = "HerbeCombine" };
            // Merging into a single submesh means the tuft renders with one material, matching the
            // single sharedMaterial assigned below.
            mesh.CombineMeshes(combine, true, true);
            Material material = MakeMaterial(Color.HSVToRGB(
                UnityEngine.Random.Range(0.24f, 0.32f),
                UnityEngine.Random.Range(0.5f, 0.7f),
                UnityEngine.Random.Range(0.32f, 0.48f)));
            // Instancing is enabled on the material because the detail prototypes request
            // useInstancing. Instanced detail meshes rely on an instancing-capable material.
            material.enableInstancing = true;

            GameObject proto = new GameObject("HerbePrototype_Terrain");
            proto.transform.SetParent(transform, false);
            proto.AddComponent<MeshFilter>().sharedMesh = mesh;
            proto.AddComponent<MeshRenderer>().sharedMaterial = material;
            // The prototype object is disabled so it never renders in the scene itself. The
            // terrain detail system only uses it as a source mesh and material.
            proto.SetActive(false);
            _grassMeshPrototypeGo = proto;
            return proto;
        }

        /// <summary>Mini-plante : petite tige surmontée d'une fleur colorée, en deux sous-meshes avec deux matériaux partagés.</summary>
        private GameObject GetOrCreatePlantMeshPrototype()
        {
            // Cached like the grass tuft, so the stem shade and the single bloom colour chosen
            // here are shared by every plant in every later room.
            if (_plantMeshPrototypeGo != null) return _plantMeshPrototypeGo;
            Mesh baseMesh = Resources.GetBuiltinResource<Mesh>("Cube.fbx");
            float stemHeight = 0.75f;
            float stemWidth = 0.05f;
            float bloomSize = 0.2f;
            // The stem is 0.75 tall and centred at 0.375, so it stands from 0 to 0.75. The bloom
            // is a 0.2 cube centred at 0.85, so its base sits exactly on the stem top, and it is
            // turned 45 degrees.
            CombineInstance[] combine = new CombineInstance[]
            {
                new CombineInstance { mesh = baseMesh, transform = Matrix4x4.TRS(
                    new Vector3(0f, stemHeight / 2f, 0f),
                    Quaternion.identity,
                    new Vector3(stemWidth, stemHeight, stemWidth)) },
                new CombineInstance { mesh = baseMesh, transform = Matrix4x4.TRS(
                    new Vector3(0f, stemHeight + bloomSize / 2f, 0f),
                    Quaternion.Euler(0f, 45f, 0f),
                    Vector3.one * bloomSize) }
            };
            // submesh 0 = tige, submesh 1 = fleur colorée — 2 matériaux partagés entre toutes les instances.
            Mesh mesh = new Mesh { name = "PlanteCombine" };
            // Submeshes are kept separate (false) so the two cubes map in order onto the two
            // materials in sharedMaterials. Merging them would leave the bloom material unused.
            mesh.CombineMeshes(combine, false, true);
            Material stemMaterial = MakeMaterial(Color.HSVToRGB(
                UnityEngine.Random.Range(0.26f, 0.32f),
                0.55f,
                UnityEngine.Random.Range(0.32f, 0.42f)));
            // A coin flip picks one of two fixed bloom colours, once per cached prototype.
            Color bloomColor = UnityEngine.Random.value < 0.5f
                ? new Color(0.9f, 0.82f, 0.28f)
                : new Color(0.85f, 0.52f, 0.62f);
            Material bloomMaterial = MakeMaterial(bloomColor);
            stemMaterial.enableInstancing = true;
            bloomMaterial.enableInstancing = true;

            GameObject proto = new GameObject("PlantePrototype_Terrain");
            proto.transform.SetParent(transform, false);
            proto.AddComponent<MeshFilter>().sharedMesh = mesh;
            // The material order must match the submesh order from CombineMeshes: stem first,
            // bloom second.
            proto.AddComponent<MeshRenderer>().sharedMaterials = new[] { stemMaterial, bloomMaterial };
            proto.SetActive(false);
            _plantMeshPrototypeGo = proto;
            return proto;
        }

        /// <summary>Petite décoration générée selon la forme du biome. Matériau venant du biome si fourni, sinon couleur aléatoire.</summary>
        private void SpawnBiomeDecoration(Transform roomParent, Vector3 basePos, ArenaBiomeDefinition biome)
        {
            // Index 0 and index 1 are asked for separately, so shapes made of two parts, such as
            // the tree, can use two different biome materials.
            Material matA = PickDecorationMaterial(biome, 0);
            Material matB = PickDecorationMaterial(biome, 1);

            // Every branch stands its cube on basePos by lifting it half its height, so callers
            // pass the ground point as basePos.
            switch (biome.decorationShape)
            {
                case ArenaDecorationShape.Tree:
                    {
                        float trunkHeight = UnityEngine.Random.Range(0.25f, 0.45f) * wallHeight;
                        float trunkSize = trunkHeight * 0.12f;
                        var trunk = SpawnCube(roomParent, basePos + new Vector3(0f, trunkHeight / 2f, 0f), new Vector3(trunkSize, trunkHeight, trunkSize), matA, "Arbre_Tronc");
                        JitterColor(trunk);
                        float foliageSize = trunkHeight * UnityEngine.Random.Range(0.8f, 1.3f);
                        // The foliage cube is centred at trunkHeight + foliageSize / 2.5, so its
                        // lower part overlaps the trunk top. For example, trunk 3 and foliage 3
                        // give a centre at 4.2, spanning 2.7 to 5.7.
                        var foliage = SpawnCube(roomParent, basePos + new Vector3(0f, trunkHeight + foliageSize / 2.5f, 0f), Vector3.one * foliageSize, matB, "Arbre_Feuillage");
                        JitterColor(foliage);
                        break;
                    }
                case ArenaDecorationShape.Tower:
                    {
                        // Towers are 1.3 to 2.6 times wallHeight, taller than the room walls.
                        // Their thickness follows the smaller room side, not their height.
                        float height = UnityEngine.Random.Range(wallHeight * 1.3f, wallHeight * 2.6f);
                        float thickness = UnityEngine.Random.Range(0.02f, 0.05f) * Mathf.Min(roomWidth, roomDepth);
                        var tower = SpawnCube(roomParent, basePos + new Vector3(0f, height / 2f, 0f), new Vector3(thickness, height, thickness), matA, "Immeuble");
                        JitterColor(tower);
                        break;
                    }
                case ArenaDecorationShape.FlatSlab:
                    {
                        float height = UnityEngine.Random.Range(0.4f, 1.2f);
                        float size = UnityEngine.Random.Range(0.015f, 0.035f) * Mathf.Min(roomWidth, roomDepth);
                        var rock = SpawnCube(roomParent, basePos + new Vector3(0f, height / 2f, 0f), new Vector3(size, height, size), matA, "Rocher");
                        JitterColor(rock);
                        break;
                    }
                default:
                    {
                        // Any other shape value falls through to a single cube of 0.1 to 0.3 times
                        // wallHeight.
                        float size = UnityEngine.Random.Range(0.1f, 0.3f) * wallHeight;
                        var deco = SpawnCube(roomParent, basePos + new Vector3(0f, size / 2f, 0f), Vector3.one * size, matA, "Decoration");
                        JitterColor(deco);
                        break;
                    }
            }
        }

        /// <summary>
        /// Returns the biome material at preferredIndex when it exists. Otherwise it falls back to
        /// a fresh random-coloured material.
        /// </summary>
        private Material PickDecorationMaterial(ArenaBiomeDefinition biome, int preferredIndex)
        {
            if (biome.decorationMaterials != null && biome.decorationMaterials.Length > 0)
            {
                // When the biome has fewer materials than preferredIndex + 1, a random existing
                // slot is used instead. With one material and preferredIndex 1, slot 0 is chosen.
                int index = preferredIndex < biome.decorationMaterials.Length ? preferredIndex : UnityEngine.Random.Range(0, biome.decorationMaterials.Length);
                // An empty (null) slot is not retried. It falls through to the generated colour.
                if (biome.decorationMaterials[index] != null) return biome.decorationMaterials[index];
            }
            // A new material is made on each fallback call, so decorations without biome materials
            // each get their own mid-saturation, mid-brightness colour.
            return MakeMaterial(UnityEngine.Random.ColorHSV(0f, 1f, 0.3f, 0.6f, 0.4f, 0.8f));
        }

        /// <summary>Grotte procédurale : plafond de roche, rochers au sol et stalactites pendant du plafond.</summary>
        private void BuildGrotteFeature(Transform roomParent)
        {
            Material rockMaterial = MakeMaterial(new Color(0.28f, 0.27f, 0.26f));
            Material darkMaterial = MakeMaterial(new Color(0.16f, 0.15f, 0.14f));
            // The ceiling sits at a fixed local height of 55% to 75% of wallHeight, measured from
            // the room origin and not from the terrain below. The stalactites further down hang
            // from this same value.
            float ceilingHeight = wallHeight * UnityEngine.Random.Range(0.55f, 0.75f);

            // The slab covers 96% of the room on each axis, leaving a thin gap at the walls. Its
            // thickness matches the room wall thickness.
            var ceiling = SpawnCube(roomParent, new Vector3(0f, ceilingHeight, 0f),
                new Vector3(roomWidth * 0.96f, wallThickness, roomDepth * 0.96f), rockMaterial, "Grotte_Plafond");
            JitterColor(ceiling);

            // The margin is 3% of the smaller room side, with a floor of 1. It keeps boulders and
            // stalactites from spawning inside the walls.
            float cell = Mathf.Max(1f, Mathf.Min(roomWidth, roomDepth) * 0.03f);
            // The integer Random.Range excludes its upper bound, so this gives 6 to 13 boulders.
            // Below, stalactites get 4 to 9.
            int boulderCount = UnityEngine.Random.Range(6, 14);
            for (int i = 0; i < boulderCount; i++)
            {
                float localX = UnityEngine.Random.Range(-roomWidth / 2f + cell, roomWidth / 2f - cell);
                float localZ = UnityEngine.Random.Range(-roomDepth / 2f + cell, roomDepth / 2f - cell);
                float size = UnityEngine.Random.Range(0.02f, 0.05f) * Mathf.Min(roomWidth, roomDepth);
                float height = UnityEngine.Random.Range(0.05f, 0.15f) * wallHeight;
                // Each boulder is set on the local ground height, so it follows hills, unlike the
                // fixed-height ceiling.
                float groundY = GroundY(localX, localZ);
                var boulder = SpawnCube(roomParent, new Vector3(localX, groundY + height / 2f, localZ), new Vector3(size, height, size), rockMaterial, "Rocher");
                boulder.transform.Rotate(0f, UnityEngine.Random.Range(0f, 360f), 0f);
                JitterColor(boulder);
            }

            int stalactiteCount = UnityEngine.Random.Range(4, 10);
            for (int i = 0; i < stalactiteCount; i++)
            {
                float localX = UnityEngine.Random.Range(-roomWidth / 2f + cell, roomWidth / 2f - cell);
                float localZ = UnityEngine.Random.Range(-roomDepth / 2f + cell, roomDepth / 2f - cell);
                float length = UnityEngine.Random.Range(0.05f, 0.15f) * wallHeight;
                float thickness = length * 0.15f;
                // Centring each stalactite at ceilingHeight - length / 2 makes its top touch the
                // ceiling plane exactly.
                var stalactite = SpawnCube(roomParent, new Vector3(localX, ceilingHeight - length / 2f, localZ),
                    new Vector3(thickness, length, thickness), darkMaterial, "Stalactite");
                JitterColor(stalactite);
            }
        }

        /// <summary>Grotte profonde : grotte de base + une rangée de gros rochers ouverte en son milieu pour le passage, et un sous-sol enfoncé sous le sol de la pièce.</summary>
        private void BuildGrotteProfondeFeature(Transform roomParent)
        {
            // Builds the whole ordinary cave first, then adds a row of large rocks and a sunken
            // terrain on top.
            BuildGrotteFeature(roomParent);

            Material wallRockMaterial = MakeMaterial(new Color(0.1f, 0.09f, 0.08f));
            float rockRowCenterX = UnityEngine.Random.Range(-roomWidth * 0.15f, roomWidth * 0.15f);
            // The row is pushed 30% of the depth toward one side of the room, picked by a coin
            // flip, and its centre is shifted randomly along X within 15% of the width.
            float rockRowCenterZ = roomDepth * 0.3f * (UnityEngine.Random.value < 0.5f ? 1f : -1f);
            float passageHalfWidth = doorwayWidth * 0.9f;
            float rockRowSpan = wallHeight * 3f;
            int rockCount = UnityEngine.Random.Range(6, 10);

            // Préfabs de rochers du biome en priorité, sinon ceux du générateur — seuls ceux dont le nom contient "Rock".
            GameObject[] prefabSource = _currentBiome != null && _currentBiome.decorationPrefabs != null && _currentBiome.decorationPrefabs.Length > 0
                ? _currentBiome.decorationPrefabs
                : decorationPrefabs;
            // The filter keeps only non-null prefabs whose name contains "Rock", ignoring case. If
            // none match, the cube fallback below is used.
            GameObject[] rockPrefabs = prefabSource != null
                ? Array.FindAll(prefabSource, p => p != null && p.name.IndexOf("Rock", StringComparison.OrdinalIgnoreCase) >= 0)
                : new GameObject[0];

            for (int i = 0; i < rockCount; i++)
            {
                // Rocks are spread evenly over a span of 3 x wallHeight. For example, with 7 rocks
                // and wallHeight 10 the offsets are -15, -10, -5, 0, 5, 10 and 15. The Max(1, ...)
                // guards against dividing by zero for a single rock.
                float rowOffset = ((float)i / Mathf.Max(1, rockCount - 1) - 0.5f) * rockRowSpan;
                // Rocks falling inside the passage are skipped, which opens the walkway. In the
                // example, doorwayWidth 4 gives a half-width of 3.6, so only offset 0 is dropped.
                if (Mathf.Abs(rowOffset) < passageHalfWidth) continue;
                float localX = rockRowCenterX + rowOffset;
                float localZ = rockRowCenterZ + UnityEngine.Random.Range(-1.5f, 1.5f);
                Vector3 basePos = new Vector3(localX, GroundY(localX, localZ), localZ);
                if (rockPrefabs.Length > 0)
                {
                    GameObject rock = Instantiate(rockPrefabs[UnityEngine.Random.Range(0, rockPrefabs.Length)], roomParent);
                    rock.transform.localPosition = basePos;
                    rock.transform.localRotation = Quaternion.Euler(0f, UnityEngine.Random.Range(0f, 360f), 0f);
                    Renderer rockRenderer = rock.GetComponentInChildren<Renderer>();
                    // The scale is based on the diagonal of the renderer's world bounds.
                    // Multiplying by target / diagonal makes the rock's diagonal about targetSize
                    // whatever the prefab's native size.
                    if (rockRenderer != null && rockRenderer.bounds.size.magnitude > 0.001f)
                    {
                        float targetSize = UnityEngine.Random.Range(0.6f, 1.1f) * wallHeight;
                        rock.transform.localScale *= targetSize / rockRenderer.bounds.size.magnitude;
                        // The rock is raised by a quarter of its target size.
                        rock.transform.localPosition += new Vector3(0f, targetSize * 0.25f, 0f);
                    }
                }
                else
                {
                    float size = UnityEngine.Random.Range(0.5f, 1f) * wallHeight;
                    // Cube fallback: the rock is lifted only 30% of its size, so part of it stays
                    // below the ground.
                    var rock = SpawnCube(roomParent, basePos + new Vector3(0f, size * 0.3f, 0f), Vector3.one * size, wallRockMaterial, "GrotteProfondeWallRock");
                    JitterColor(rock);
                }
            }

            // Sous-sol : petit terrain enfoncé sous le sol de la pièce, centré sur la rangée de rochers.
            float sunkenDepth = UnityEngine.Random.Range(35f, 55f);
            TerrainData sunkenData = new TerrainData();
            // 65 is one of the power-of-two-plus-one sizes Unity accepts for a heightmap. The 60 x
            // 12 x 60 size matches the -30 offsets used when placing the terrain.
            sunkenData.heightmapResolution = 65;
            sunkenData.size = new Vector3(60f, 12f, 60f);
            TerrainLayer grassLayer = _currentBiome != null ? _currentBiome.realGrassLayerOverride : null;
            TerrainLayer pathLayer = _currentBiome != null ? _currentBiome.realPathLayerOverride : null;
            // The biome's layers are applied only when both overrides exist, with path as layer 0
            // and grass as layer 1. Otherwise the terrain keeps its default layers.
            if (grassLayer != null && pathLayer != null)
                sunkenData.terrainLayers = new[] { pathLayer, grassLayer };
            GameObject sunkenTerrainObject = Terrain.CreateTerrainGameObject(sunkenData);
            sunkenTerrainObject.name = "GrotteProfonde_Soussol";
            sunkenTerrainObject.transform.SetParent(roomParent, false);
            // Subtracting 30 on X and Z centres the 60-unit terrain on the rock row. Its height is
            // the ground at the row centre minus a random depth of 35 to 55 units.
            sunkenTerrainObject.transform.localPosition = new Vector3(rockRowCenterX - 30f, GroundY(rockRowCenterX, rockRowCenterZ) - sunkenDepth, rockRowCenterZ - 30f);
            Material sunkenMaterial = sunkenTerrainObject.GetComponent<Terrain>().materialTemplate;
            // Terrains without a material template are left as they are. For the others, every
            // layer's smoothness and metallic values are forced low, but only where the shader
            // actually exposes those numbered properties.
            if (sunkenMaterial != null)
            {
                for (int layerIndex = 0; layerIndex < sunkenData.terrainLayers.Length; layerIndex++)
                {
                    if (sunkenMaterial.HasProperty("_Smoothness" + layerIndex))
                        sunkenMaterial.SetFloat("_Smoothness" + layerIndex, 0.05f);
                    if (sunkenMaterial.HasProperty("_Metallic" + layerIndex))
                        sunkenMaterial.SetFloat("_Metallic" + layerIndex, 0f);
                }
            }
        }

        /// <summary>Souche géante au centre de la pièce, entourée de racines, plus quelques décorations du biome autour.</summary>
        private void BuildSoucheFeature(Transform roomParent)
        {
            Material stumpMaterial = MakeMaterial(new Color(0.3f, 0.2f, 0.12f));
            Material rootMaterial = MakeMaterial(new Color(0.42f, 0.3f, 0.18f));
            // The stump spans 35% to 55% of the smaller room side. With a 40 x 40 room that is 14
            // to 22 units wide, and it sits on the ground height at the room centre.
            float stumpSize = UnityEngine.Random.Range(0.35f, 0.55f) * Mathf.Min(roomWidth, roomDepth);
            float stumpHeight = UnityEngine.Random.Range(0.12f, 0.22f) * wallHeight;
            float groundY = GroundY(0f, 0f);
            var stump = SpawnCube(roomParent, new Vector3(0f, groundY + stumpHeight / 2f, 0f), new Vector3(stumpSize, stumpHeight, stumpSize), stumpMaterial, "Souche");
            JitterColor(stump);

            // This gives 5 to 8 roots, spread evenly by angle with up to 10 degrees of jitter
            // each.
            int rootCount = UnityEngine.Random.Range(5, 9);
            for (int i = 0; i < rootCount; i++)
            {
                float angle = 360f / rootCount * i + UnityEngine.Random.Range(-10f, 10f);
                float rootLength = stumpSize * UnityEngine.Random.Range(0.4f, 0.7f);
                var root = SpawnCube(roomParent, Vector3.zero, new Vector3(rootLength, stumpHeight * 0.4f, stumpSize * 0.08f), rootMaterial, "Racine");
                Quaternion rotation = Quaternion.Euler(0f, angle, 0f);
                // Rotating the offset (stumpSize / 2 + rootLength / 2, 0, 0) puts each root's
                // inner end against the stump. The centre height of groundY + 0.2 stumpHeight,
                // with a root 0.4 stumpHeight tall, puts the root's base on the stump's base
                // height.
                root.transform.localPosition = rotation * new Vector3(stumpSize / 2f + rootLength / 2f, 0f, 0f) + new Vector3(0f, groundY + stumpHeight * 0.2f, 0f);
                root.transform.localRotation = rotation;
                JitterColor(root);
            }

            if (_currentBiome != null)
            {
                // There are four placement tries inside 70% of the room. A try closer to the
                // centre than stumpSize is dropped, so 0 to 4 decorations appear.
                for (int i = 0; i < 4; i++)
                {
                    float localX = UnityEngine.Random.Range(-roomWidth / 2f * 0.7f, roomWidth / 2f * 0.7f);
                    float localZ = UnityEngine.Random.Range(-roomDepth / 2f * 0.7f, roomDepth / 2f * 0.7f);
                    if (new Vector2(localX, localZ).magnitude >= stumpSize)
                        SpawnBiomeDecoration(roomParent, new Vector3(localX, GroundY(localX, localZ), localZ), _currentBiome);
                }
            }
        }

        /// <summary>Clairière : quelques décorations du biome rejetées vers les bords, le centre reste dégagé.</summary>
        private void BuildClairiereFeature(Transform roomParent)
        {
            // A clearing has nothing to add without a biome, so the room stays empty.
            if (_currentBiome == null) return;
            int count = UnityEngine.Random.Range(3, 6);
            float margin = Mathf.Max(2f, Mathf.Min(roomWidth, roomDepth) * 0.08f);
            for (int i = 0; i < count; i++)
            {
                // On a coin flip the decoration is pushed toward a side wall on X and spread
                // freely on Z, or else the reverse. Each pushed coordinate lies between 30% of the
                // room size and the wall minus the margin.
                bool nearSideWall = UnityEngine.Random.value < 0.5f;
                float localX = nearSideWall
                    ? (UnityEngine.Random.value < 0.5f ? -1f : 1f) * UnityEngine.Random.Range(roomWidth * 0.3f, roomWidth / 2f - margin)
                    : UnityEngine.Random.Range(-roomWidth / 2f + margin, roomWidth / 2f - margin);
                float localZ = !nearSideWall
                    ? (UnityEngine.Random.value < 0.5f ? -1f : 1f) * UnityEngine.Random.Range(roomDepth * 0.3f, roomDepth / 2f - margin)
                    : UnityEngine.Random.Range(-roomDepth / 2f + margin, roomDepth / 2f - margin);
                SpawnBiomeDecoration(roomParent, new Vector3(localX, GroundY(localX, localZ), localZ), _currentBiome);
            }
        }

        /// <summary>Dénivelé : décorations du biome sur la moitié basse et sur la moitié haute (une marche de saut plus haut).</summary>
        private void BuildDeniveleContent(Transform roomParent)
        {
            if (_currentBiome == null) return;
            // Decorations on the upper half sit at 95% of jumpStepHeight, just under one jump
            // step.
            float upperY = jumpStepHeight * 0.95f;
            for (int i = 0; i < 3; i++)
            {
                float localX = UnityEngine.Random.Range(-roomWidth / 2f * 0.7f, roomWidth / 2f * 0.7f);
                // The lower half covers depths from -45% to -5% at height 0. The upper loop
                // mirrors it from +5% to +45%, leaving a band at the step.
                float localZ = UnityEngine.Random.Range(-roomDepth * 0.45f, -roomDepth * 0.05f);
                // Y is fixed at 0 here rather than taken from GroundY.
                SpawnBiomeDecoration(roomParent, new Vector3(localX, 0f, localZ), _currentBiome);
            }
            for (int i = 0; i < 3; i++)
            {
                float localX = UnityEngine.Random.Range(-roomWidth / 2f * 0.7f, roomWidth / 2f * 0.7f);
                float localZ = UnityEngine.Random.Range(roomDepth * 0.05f, roomDepth * 0.45f);
                SpawnBiomeDecoration(roomParent, new Vector3(localX, upperY, localZ), _currentBiome);
            }
        }

        /// <summary>Faille : décorations du biome réparties sur les deux rives de part et d'autre de la faille centrale.</summary>
        private void BuildFailleContent(Transform roomParent)
        {
            if (_currentBiome == null) return;
            // The rift width is 8% of the room width, clamped to 3..8. A 60-wide room gives 4.8,
            // leaving banks of (60 - 4.8) / 2 = 27.6 on each side.
            float riftWidth = Mathf.Clamp(roomWidth * 0.08f, 3f, 8f);
            float sideWidth = (roomWidth - riftWidth) / 2f;
            foreach (int side in new[] { -1, 1 })
            {
                // Each bank's centre is half the rift plus half the bank from the middle: ±(2.4 +
                // 13.8) = ±16.2 in the 60-wide example.
                float sideCenterX = side * (riftWidth / 2f + sideWidth / 2f);
                for (int i = 0; i < 3; i++)
                {
                    // The ±35% bank spread keeps decorations on their bank. In the example, x runs
                    // from 6.54 to 25.86, which stays clear of the rift edge at 2.4 and the wall
                    // at 30.
                    float localX = sideCenterX + UnityEngine.Random.Range(-sideWidth * 0.35f, sideWidth * 0.35f);
                    float localZ = UnityEngine.Random.Range(-roomDepth * 0.4f, roomDepth * 0.4f);
                    SpawnBiomeDecoration(roomParent, new Vector3(localX, 0f, localZ), _currentBiome);
                }
            }
        }

        /// <summary>Cabane au centre de la pièce : quatre murs (porte au sud), toit à deux pans, décorations du biome autour.</summary>
        private void BuildCabaneFeature(Transform roomParent)
        {
            Material wallMaterial = MakeMaterial(new Color(0.45f, 0.32f, 0.18f));
            Material roofMaterial = MakeMaterial(new Color(0.3f, 0.16f, 0.1f));
            // The cabin is 25% to 40% of the smaller room side. For example, a 40-unit side at 30%
            // gives 12, a door of 3.6 and a wall thickness of max(0.3, 0.36) = 0.36.
            float cabinSize = UnityEngine.Random.Range(0.25f, 0.4f) * Mathf.Min(roomWidth, roomDepth);
            // The wall height is capped both by the room wall height and by 60% of the cabin size,
            // so small cabins don't end up as tall narrow boxes.
            float cabinWallHeight = Mathf.Min(wallHeight * 0.35f, cabinSize * 0.6f);
            float cabinWallThickness = Mathf.Max(0.3f, cabinSize * 0.03f);
            float doorWidth = cabinSize * 0.3f;

            // All cabin parts are children of this root, which sits on the centre ground height
            // with a random yaw. The walls and roof are positioned in its local frame and turn
            // together.
            GameObject cabin = new GameObject("Cabane");
            cabin.transform.SetParent(roomParent, false);
            cabin.transform.localPosition = new Vector3(0f, GroundY(0f, 0f), 0f);
            cabin.transform.localRotation = Quaternion.Euler(0f, UnityEngine.Random.Range(0f, 360f), 0f);

            BuildCustomWall(cabin.transform, new Vector3(0f, 0f, cabinSize / 2f), cabinSize, false, "Cabane_Mur_Nord", true, cabinWallHeight, cabinWallThickness, doorWidth, wallMaterial);
            // Only the south wall has the doorway gap. The north and south walls run along X,
            // while east and west run along Z.
            BuildCustomWall(cabin.transform, new Vector3(0f, 0f, -cabinSize / 2f), cabinSize, true, "Cabane_Mur_Sud", true, cabinWallHeight, cabinWallThickness, doorWidth, wallMaterial);
            BuildCustomWall(cabin.transform, new Vector3(cabinSize / 2f, 0f, 0f), cabinSize, false, "Cabane_Mur_Est", false, cabinWallHeight, cabinWallThickness, doorWidth, wallMaterial);
            BuildCustomWall(cabin.transform, new Vector3(-cabinSize / 2f, 0f, 0f), cabinSize, false, "Cabane_Mur_Ouest", false, cabinWallHeight, cabinWallThickness, doorWidth, wallMaterial);

            float roofDepth = cabinSize * 0.8f;
            float roofRise = cabinSize * 0.3f;
            // There are two slabs tilted ±26 degrees around X, shifted ±20% of the cabin size in Z
            // and lifted above the walls. They meet near the ridge to form a gable roof.
            var roofA = SpawnCube(cabin.transform, new Vector3(0f, cabinWallHeight + roofRise * 0.45f, cabinSize * 0.2f), new Vector3(cabinSize * 1.05f, cabinWallThickness, roofDepth), roofMaterial, "Toit_A");
            roofA.transform.localRotation = Quaternion.Euler(-26f, 0f, 0f);
            JitterColor(roofA);
            var roofB = SpawnCube(cabin.transform, new Vector3(0f, cabinWallHeight + roofRise * 0.45f, -cabinSize * 0.2f), new Vector3(cabinSize * 1.05f, cabinWallThickness, roofDepth), roofMaterial, "Toit_B");
            roofB.transform.localRotation = Quaternion.Euler(26f, 0f, 0f);
            JitterColor(roofB);

            if (_currentBiome != null)
            {
                for (int i = 0; i < 4; i++)
                {
                    float localX = UnityEngine.Random.Range(-roomWidth / 2f * 0.8f, roomWidth / 2f * 0.8f);
                    float localZ = UnityEngine.Random.Range(-roomDepth / 2f * 0.8f, roomDepth / 2f * 0.8f);
                    // A decoration is kept only when it is outside 70% of the cabin size on at
                    // least one axis, which keeps it away from the cabin's footprint.
                    if (Mathf.Abs(localX) >= cabinSize * 0.7f || Mathf.Abs(localZ) >= cabinSize * 0.7f)
                        SpawnBiomeDecoration(roomParent, new Vector3(localX, GroundY(localX, localZ), localZ), _currentBiome);
                }
            }
        }

        /// <summary>Mur plein, ou deux segments séparés par une ouverture centrale de largeur gapWidth.</summary>
        private void BuildCustomWall(Transform parent, Vector3 centerXZ, float length, bool hasGap, string baseName, bool runsAlongX, float height, float thickness, float gapWidth, Material mat)
        {
            // The wall is centred at half its height above the parent's origin, so its base sits
            // at the parent's local y = 0 whatever centerXZ.y holds.
            Vector3 center = new Vector3(centerXZ.x, height / 2f, centerXZ.z);
            Vector3 fullSize = runsAlongX ? new Vector3(length, height, thickness) : new Vector3(thickness, height, length);
            if (!hasGap)
            {
                var wall = SpawnCube(parent, center, fullSize, mat, baseName);
                JitterColor(wall);
                return;
            }

            // With a gap, two segments share the remaining length. For example, length 12 and gap
            // 3.6 give segments of 4.2, centred ±3.9 from the middle, covering -6 to -1.8 and 1.8
            // to 6.
            float segmentLength = (length - gapWidth) / 2f;
            // When the gap leaves segments of 0.05 or less, no wall is built at all, not even a
            // full one.
            if (segmentLength <= 0.05f) return;
            float segmentOffset = (gapWidth + segmentLength) / 2f;
            Vector3 offsetA = runsAlongX ? new Vector3(-segmentOffset, 0f, 0f) : new Vector3(0f, 0f, -segmentOffset);
            Vector3 offsetB = runsAlongX ? new Vector3(segmentOffset, 0f, 0f) : new Vector3(0f, 0f, segmentOffset);
            Vector3 segmentSize = runsAlongX ? new Vector3(segmentLength, height, thickness) : new Vector3(thickness, height, segmentLength);
            var segmentA = SpawnCube(parent, center + offsetA, segmentSize, mat, baseName + "_A");
            var segmentB = SpawnCube(parent, center + offsetB, segmentSize, mat, baseName + "_B");
            JitterColor(segmentA);
            JitterColor(segmentB);
        }
    }
}
