/*
 * Builds the height and decoration pieces of procedurally generated arena rooms: noise-based
 * terrain heights, optional mountain ridges and tiered massifs, edge walls, rocks along switchback
 * paths, cached tree and bush templates, and lake-radius probes. RollMountainRange writes the
 * per-room _roomMountain settings, which MountainFactorAt and MountainHeightAt read whenever
 * TerrainHeightAt is sampled, so it has to run for a room before that room's heights are queried.
 * RollSharedMassifs clears and refills _sharedMassifs through RollOneMountainZone, and also
 * publishes a snapshot of each main massif. Tree and bush prototypes are built once and cached in
 * fields. The lake helpers either walk rays over a live Terrain or fall back to a closed-form lake
 * outline.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Antigravity.Combat
{
    public partial class ProceduralArenaGenerator : MonoBehaviour
    {
        /// <summary>
        /// Scatters rocks beside each segment of every switchback path in _currentSwitchbacks, on
        /// alternating sides. Path points are read as room-local (x, z). Each rock is either a
        /// prefab whose name contains "Rock" or a grey cube when no such prefab exists.
        /// </summary>
        private void SpawnSwitchbackDecorations(Transform roomParent, ArenaRoomNode node)
        {
            if (_currentSwitchbacks == null || _currentSwitchbacks.Count == 0) return;

            // Biome decoration prefabs take priority, and the generator's own list is used only
            // when the biome has none. The name filter can leave rockPrefabs empty, which sends
            // every rock down the cube branch.
            GameObject[] useList = (_currentBiome != null && _currentBiome.decorationPrefabs != null
                && _currentBiome.decorationPrefabs.Length > 0)
                ? _currentBiome.decorationPrefabs
                : decorationPrefabs;

            GameObject[] rockPrefabs = useList != null
                ? Array.FindAll(useList, p => p != null && p.name.IndexOf("Rock", StringComparison.OrdinalIgnoreCase) >= 0)
                : new GameObject[0];

            foreach (var path in _currentSwitchbacks)
            {
                for (int i = 0; i < path.points.Count - 1; i++)
                {
                    Vector2 start = path.points[i];
                    Vector2 end = path.points[i + 1];
                    // A segment shorter than 0.01 m has no usable direction, so Vector2.right
                    // stands in to keep perp defined and avoid normalizing a zero vector.
                    Vector2 pathDir = (end - start).sqrMagnitude > 0.0001f
                        ? (end - start).normalized : Vector2.right;
                    // Rotating the direction by 90° counterclockwise gives the sideways axis along
                    // which rocks are pushed off the path.
                    Vector2 perp = new Vector2(-pathDir.y, pathDir.x);

                    float segLen = Vector2.Distance(start, end);
                    // The integer overload excludes its upper bound, so each segment gets 2 to 4
                    // rocks.
                    int rockCount = UnityEngine.Random.Range(2, 5);
                    for (int j = 0; j < rockCount; j++)
                    {
                        // Even j goes to one side and odd j to the other, so a segment with 3
                        // rocks gets two on the +perp side and one on the -perp side.
                        float side = j % 2 == 0 ? 1f : -1f;
                        // Rocks sit 1.2 to 2.2 doorway widths off the path line. With doorwayWidth
                        // 4, that is 4.8 to 8.8 m, which keeps them clear of the walkable strip.
                        float offset = doorwayWidth * UnityEngine.Random.Range(1.2f, 2.2f) * side;
                        // Staying in 0.15–0.85 of the segment keeps rocks away from the bends at
                        // either end, where they could overlap the next segment's rocks.
                        float t = UnityEngine.Random.Range(0.15f, 0.85f);
                        Vector2 worldPos = start + pathDir * t * segLen + perp * offset;

                        float localX = worldPos.x;
                        float localZ = worldPos.y;
                        // The ground is sampled with only 2 octaves, so the rock follows the broad
                        // shape of the terrain. The door ramp offset is added so rocks near a
                        // doorway rest on the ramp and do not float above it.
                        float h = TerrainHeightAt(localX, localZ, 2) + DoorRampOffset(localX, localZ, node);
                        Vector3 localPos = new Vector3(localX, h, localZ);
                        if (rockPrefabs.Length > 0)
                        {
                            GameObject rock = Instantiate(rockPrefabs[UnityEngine.Random.Range(0, rockPrefabs.Length)], roomParent);
                            rock.transform.localPosition = localPos;
                            rock.transform.localRotation = Quaternion.Euler(0f, UnityEngine.Random.Range(0f, 360f), 0f);
                            Renderer rr = rock.GetComponentInChildren<Renderer>();
                            // This rescales the rock so that its renderer bounds diagonal becomes
                            // 0.2–0.55 of wallHeight. For example, a 2 m diagonal with a target of
                            // 3 m multiplies localScale by 1.5. The size guard avoids dividing by
                            // a near-zero bound.
                            if (rr != null && rr.bounds.size.magnitude > 0.001f)
                            {
                                float targetSize = UnityEngine.Random.Range(0.2f, 0.55f) * wallHeight;
                                rock.transform.localScale *= targetSize / rr.bounds.size.magnitude;
                            }
                        }
                        else
                        {
                            // In the fallback, the cube's edge is 0.15–0.35 wallHeight, and its
                            // centre is raised by half that edge so its base rests on the sampled
                            // ground height.
                            float rockY = UnityEngine.Random.Range(0.15f, 0.35f) * wallHeight;
                            GameObject rock = SpawnCube(roomParent,
                                localPos + new Vector3(0f, rockY / 2f, 0f),
                                Vector3.one * rockY,
                                MakeMaterial(new Color(0.30f, 0.29f, 0.27f)),
                                "SwitchbackRock");
                            JitterColor(rock);
                        }
                    }
                }
            }
        }

        // Moyenne pondérée du point (poids 4) et de ses 4 voisins directs.
        private void SmoothHeights(float[,] heights, int res, int iterations)
        {
            // Each pass reads from a copy of the previous pass, so cells already updated in this
            // pass do not affect their neighbours. Border rows and columns (index 0 and res-1) are
            // never written, which keeps the edges fixed. For example, a spike of 8 surrounded by
            // zeros becomes (32 + 0) / 8 = 4 after one pass.
            for (int iter = 0; iter < iterations; iter++)
            {
                float[,] src = (float[,])heights.Clone();
                for (int i = 1; i < res - 1; i++)
                {
                    for (int j = 1; j < res - 1; j++)
                    {
                        float sum = src[i, j] * 4f + src[i - 1, j] + src[i + 1, j] + src[i, j - 1] + src[i, j + 1];
                        heights[i, j] = sum / 8f;
                    }
                }
            }
        }

        /// <summary>
        /// Puts a tall wall slab, wallThickness deep, on each room side that has no door, sized
        /// from the height range passed in.
        /// </summary>
        private void BuildMountainEdgeSkirt(Transform roomParent, ArenaRoomNode node, float minH, float maxH)
        {
            // The skirt reaches 2 m above the highest point and 20 m below the lowest. A wall is
            // placed only on sides without a door.
            float wallTopY = maxH + 2.0f;
            float wallBotY = minH - 20f;
            float height = wallTopY - wallBotY;
            // The cube is centred between the two limits. For example, with minH -3 and maxH 5,
            // the top is 7, the bottom is -23, the height is 30 and the centre is -8.
            float centerY = (wallTopY + wallBotY) / 2f;
            Material mat = CurrentWallMaterial;

            // North and south slabs lie at ±roomDepth/2 and span roomWidth. East and west slabs
            // lie at ±roomWidth/2 and span roomDepth.
            if (!node.doorNorth)
                JitterColor(SpawnCube(roomParent, new Vector3(0f, centerY, roomDepth / 2f), new Vector3(roomWidth, height, wallThickness), mat, "Rideau_Nord"));
            if (!node.doorSouth)
                JitterColor(SpawnCube(roomParent, new Vector3(0f, centerY, -roomDepth / 2f), new Vector3(roomWidth, height, wallThickness), mat, "Rideau_Sud"));
            if (!node.doorEast)
                JitterColor(SpawnCube(roomParent, new Vector3(roomWidth / 2f, centerY, 0f), new Vector3(wallThickness, height, roomDepth), mat, "Rideau_Est"));
            if (!node.doorWest)
                JitterColor(SpawnCube(roomParent, new Vector3(-roomWidth / 2f, centerY, 0f), new Vector3(wallThickness, height, roomDepth), mat, "Rideau_Ouest"));
        }

        // ---------------------------------------------------- Helpers génériques

        private Texture2D MakeSolidTexture(Color color)
        {
            // Makes a tiny 4x4 texture without mipmaps, all in one colour. Apply uploads the
            // pixels; without it the texture would not show the colours set by SetPixels.
            var tex = new Texture2D(4, 4, TextureFormat.RGBA32, false);
            Color[] px = new Color[16];
            for (int i = 0; i < px.Length; i++) px[i] = color;
            tex.SetPixels(px);
            tex.Apply();
            return tex;
        }

        private Texture2D MakeNoiseTexture(Color baseColor, float variation, int size = 64)
        {
            var tex = new Texture2D(size, size, TextureFormat.RGBA32, false);
            tex.wrapMode = TextureWrapMode.Repeat;
            tex.filterMode = FilterMode.Bilinear;

            Color[] px = new Color[size * size];
            // The random offsets give each call a different patch of Perlin noise, so two textures
            // made with the same colour still look different.
            float offX = UnityEngine.Random.Range(0f, 1000f);
            float offZ = UnityEngine.Random.Range(0f, 1000f);
            for (int j = 0; j < size; j++)
            {
                for (int i = 0; i < size; i++)
                {
                    float n = FractalNoise(i + offX, j + offZ, 0.06f, 3);
                    // n is about 0–1, so mul ranges over 1 ± variation. For example, n = 0.75 with
                    // variation 0.2 gives 1.1, which brightens the base colour by 10% before
                    // clamping to 0–1.
                    float mul = 1f + ((n - 0.5f) * 2f) * variation;
                    px[j * size + i] = new Color(
                        Mathf.Clamp01(baseColor.r * mul),
                        Mathf.Clamp01(baseColor.g * mul),
                        Mathf.Clamp01(baseColor.b * mul),
                        1f);
                }
            }
            tex.SetPixels(px);
            tex.Apply();
            return tex;
        }

        private GameObject[] GetOrCreateTreePrototypes()
        {
            // Lazy cache: the first call builds the variants and later calls return the same
            // array. The prototypes are children of this generator and stay inactive, so they act
            // only as templates.
            if (_forestTreePrototypes != null) return _forestTreePrototypes;

            Mesh cube = Resources.GetBuiltinResource<Mesh>("Cube.fbx");
            float trunkHeight = 1f;
            float trunkRad = 0.12f;
            // The trunk box is 0.12 × 1 × 0.12 with its centre at y 0.5, so its base is at y 0.
            // The foliage cube is 0.9 with its centre at 1 + 0.9/2.5 = 1.36, so it spans 0.91–1.81
            // and overlaps the trunk top.
            float foliageSize = trunkHeight * 0.9f;

            var trunkLocal = new Vector3(0f, trunkHeight / 2f, 0f);
            var foliageLocal = new Vector3(0f, trunkHeight + foliageSize / 2.5f, 0f);

            CombineInstance[] combine = new CombineInstance[]
            {
                new CombineInstance { mesh = cube, transform = Matrix4x4.TRS(trunkLocal, Quaternion.identity, new Vector3(trunkRad, trunkHeight, trunkRad)) },
                new CombineInstance { mesh = cube, transform = Matrix4x4.TRS(foliageLocal, Quaternion.identity, Vector3.one * foliageSize) }
            };

            // Every variant shares the same combined geometry and differs only in its two random
            // materials.
            GameObject[] prototypes = new GameObject[ForestTreeVariantCount];
            for (int i = 0; i < prototypes.Length; i++)
            {
                Material trunkMat = MakeMaterial(new Color(
                    UnityEngine.Random.Range(0.26f, 0.34f),
                    UnityEngine.Random.Range(0.17f, 0.23f),
                    UnityEngine.Random.Range(0.09f, 0.15f)));

                // This hue range (about 0.24 to 0.34) runs from yellow-green to pure green, and
                // value stays in 0.3–0.55 so the greens are fairly dark.
                float greenHue = UnityEngine.Random.Range(0.24f, 0.34f); // vert pur = 0.333
                float greenSaturation = UnityEngine.Random.Range(0.45f, 0.75f);
                float greenValue = UnityEngine.Random.Range(0.3f, 0.55f);
                var foliageMat = MakeMaterial(Color.HSVToRGB(greenHue, greenSaturation, greenValue));

                // Instancing lets the GPU draw many copies that share the mesh and materials in
                // batches.
                trunkMat.enableInstancing = true;
                foliageMat.enableInstancing = true;
                Mesh finalMesh = new Mesh { name = $"ArbreCombine_{i}" };
                // Passing mergeSubMeshes false keeps one submesh per cube, so submesh 0 (trunk)
                // and submesh 1 (foliage) line up with the two-entry sharedMaterials array.
                // Passing useMatrices true applies the TRS placement of each piece.
                finalMesh.CombineMeshes(combine, false, true);

                var proto = new GameObject($"ArbrePrototype_Terrain_{i}");
                proto.transform.SetParent(transform, false);
                proto.AddComponent<MeshFilter>().sharedMesh = finalMesh;
                proto.AddComponent<MeshRenderer>().sharedMaterials = new Material[] { trunkMat, foliageMat };
                proto.SetActive(false);

                prototypes[i] = proto;
            }

            _forestTreePrototypes = prototypes;
            return prototypes;
        }

        private GameObject[] GetOrCreateBushPrototypes()
        {
            // Same lazy caching as the tree prototypes. Here the two pieces are a low base box and
            // a wider top box.
            if (_forestBushPrototypes != null) return _forestBushPrototypes;

            Mesh cube = Resources.GetBuiltinResource<Mesh>("Cube.fbx");
            float bushHeight = 0.35f;
            float bushBaseWidth = 0.7f;
            float bushTopWidth = 1f;

            // The base box is 0.7 × 0.35 × 0.7 and spans y 0–0.35. The top box is 1 × 0.75 × 1
            // with its centre at y 0.21, so it spans y -0.165 to 0.585 and covers the base from
            // the sides.
            var mainLocal = new Vector3(0f, bushHeight / 2f, 0f);
            var topLocal = new Vector3(0f, bushHeight * 0.6f, 0f);
            CombineInstance[] combine = new CombineInstance[]
            {
                new CombineInstance { mesh = cube, transform = Matrix4x4.TRS(mainLocal, Quaternion.identity, new Vector3(bushBaseWidth, bushHeight, bushBaseWidth)) },
                new CombineInstance { mesh = cube, transform = Matrix4x4.TRS(topLocal, Quaternion.identity, new Vector3(bushTopWidth, bushTopWidth * 0.75f, bushTopWidth)) }
            };

            GameObject[] prototypes = new GameObject[ForestBushVariantCount];
            for (int i = 0; i < prototypes.Length; i++)
            {
                Material baseMat = MakeMaterial(new Color(
                    UnityEngine.Random.Range(0.22f, 0.30f),
                    UnityEngine.Random.Range(0.15f, 0.21f),
                    UnityEngine.Random.Range(0.08f, 0.14f)));

                // The hue and value bounds sit slightly lower than the trees', which makes bush
                // leaves a little darker on average.
                float greenHue = UnityEngine.Random.Range(0.22f, 0.33f);
                float greenSaturation = UnityEngine.Random.Range(0.45f, 0.75f);
                float greenValue = UnityEngine.Random.Range(0.26f, 0.48f);
                var leafMat = MakeMaterial(Color.HSVToRGB(greenHue, greenSaturation, greenValue));

                baseMat.enableInstancing = true;
                leafMat.enableInstancing = true;
                Mesh finalMesh = new Mesh { name = $"BuissonCombine_{i}" };
                finalMesh.CombineMeshes(combine, false, true);

                var proto = new GameObject($"BuissonPrototype_Terrain_{i}");
                proto.transform.SetParent(transform, false);
                proto.AddComponent<MeshFilter>().sharedMesh = finalMesh;
                proto.AddComponent<MeshRenderer>().sharedMaterials = new Material[] { baseMat, leafMat };
                proto.SetActive(false);

                prototypes[i] = proto;
            }

            _forestBushPrototypes = prototypes;
            return prototypes;
        }

        /// <summary>Hauteur du terrain en un point du repère LOCAL de la salle (sans l'offset de porte) :
        /// bruit fractal plus éventuelle chaîne de montagnes, atténués vers les bords.</summary>
        private float TerrainHeightAt(float localX, float localZ, int octaves = 4)
        {
            // Adding the per-room noise offsets samples a different part of the noise field for
            // each room. The octave count can be lowered by callers that only need the broad
            // shape.
            float raw = FractalNoise(localX + _roomNoiseOffsetX, localZ + _roomNoiseOffsetZ,
                                     _roomNoiseFrequency, octaves);
            float noiseAmplitude = wallHeight * 0.22f;
            // Raw noise near 0.5 maps to zero height. The noise part stays within ±22% of
            // wallHeight; for example, raw 0.75 with wallHeight 10 gives +1.1 m. The mountain
            // height is then added on top.
            float baseH = (raw - 0.5f) * 2f * noiseAmplitude + MountainHeightAt(localX, localZ);

            // Atténuation lisse vers les bords pour que deux salles voisines raccordent.
            float borderBlendX = Mathf.Max(1f, roomWidth * 0.15f);
            float borderBlendZ = Mathf.Max(1f, roomDepth * 0.15f);
            // dx and dz are distances to the nearest side wall. For a 40 m wide room the blend
            // band is 6 m, so at x = 17 we get dx = 3 and fx = 0.5, and at the wall the factor is
            // 0.
            float dx = roomWidth / 2f - Mathf.Abs(localX);
            float dz = roomDepth / 2f - Mathf.Abs(localZ);
            float fx = Mathf.Clamp01(dx / borderBlendX);
            float fz = Mathf.Clamp01(dz / borderBlendZ);
            // Taking the minimum makes corners fade by whichever edge is closer.
            float edgeFactor = Mathf.Min(fx, fz);
            return baseH * edgeFactor;
        }

        /// <summary>
        /// Sums Perlin octaves, halving the amplitude and doubling the frequency each time, then
        /// divides by the total amplitude so the result stays in Perlin's roughly 0–1 range. With 3
        /// octaves the weights are 1, 0.5 and 0.25, and ampSum is 1.75. octaves must be at least 1,
        /// because ampSum is the divisor.
        /// </summary>
        private float FractalNoise(float x, float z, float baseFrequency, int octaves = 4)
        {
            float sum = 0f;
            float amp = 1f;
            float f = baseFrequency;
            float ampSum = 0f;
            for (int o = 0; o < octaves; o++)
            {
                sum += Mathf.PerlinNoise(x * f, z * f) * amp;
                ampSum += amp;
                amp *= 0.5f;
                f *= 2f;
            }
            return sum / ampSum;
        }

        /// <summary>
        /// Uses the same octave stacking as FractalNoise, but each sample is folded around 0.5 so
        /// mid-level noise becomes a crest.
        /// </summary>
        private float RidgedNoise(float x, float z, float baseFrequency, int octaves = 4)
        {
            float sum = 0f;
            float amp = 1f;
            float f = baseFrequency;
            float ampSum = 0f;
            for (int o = 0; o < octaves; o++)
            {
                float n = Mathf.PerlinNoise(x * f, z * f);
                // n = 0.5 gives a ridge of 1, while n = 0 or 1 gives 0. Squaring sharpens the
                // crests: n = 0.75 folds to 0.5 and then becomes 0.25.
                float ridge = 1f - Mathf.Abs(n * 2f - 1f);
                ridge = ridge * ridge;
                sum += ridge * amp;
                ampSum += amp;
                amp *= 0.5f;
                f *= 2f;
            }
            return sum / ampSum;
        }

        private void RollMountainRange(ArenaRoomNode node)
        {
            // The settings are reset first, so a room whose biome is not undulating, or that fails
            // the chance roll, ends with an inactive mountain. It then contributes zero height.
            _roomMountain = new MountainRangeSettings();
            if (_currentBiome == null || !_currentBiome.undulatingTerrain) return;
            // Random.value is in 0–1, so a range appears with probability mountainRangeChance.
            if (UnityEngine.Random.value >= mountainRangeChance) return;

            float amplitude = UnityEngine.Random.Range(mountainPeakHeightRange.x,
                                                      mountainPeakHeightRange.y);
            // The peak-height factor is scaled by wallHeight, capped at half the smaller room
            // side, and kept at least 1 m. For example, factor 0.8 with wallHeight 10 gives 8. In
            // a 40 × 30 room the cap is 15, so the amplitude stays 8.
            amplitude = Mathf.Max(1f, Mathf.Min(amplitude * wallHeight,
                                                 Mathf.Min(roomWidth, roomDepth) * 0.5f));
            float extent = Mathf.Max(roomWidth, roomDepth);
            // Half a turn is enough because MountainFactorAt uses the absolute distance from the
            // ridge line, so opposite normals give the same band.
            float direction = UnityEngine.Random.Range(0f, Mathf.PI);
            _roomMountain = new MountainRangeSettings
            {
                active = true,
                amplitude = amplitude,
                ridgeFrequency = 1f / (extent * UnityEngine.Random.Range(0.22f, 0.38f)),
                wanderFrequency = 1f / (extent * UnityEngine.Random.Range(0.45f, 0.85f)),
                normalX = Mathf.Cos(direction),
                normalZ = Mathf.Sin(direction),
                anchorX = UnityEngine.Random.Range(-0.18f, 0.18f) * roomWidth,
                anchorZ = UnityEngine.Random.Range(-0.18f, 0.18f) * roomDepth,
                halfWidth = extent * UnityEngine.Random.Range(0.16f, 0.26f),
                offsetX = node.gridPos.x * roomWidth + 6100f,
                offsetZ = node.gridPos.y * roomDepth + 6100f
            };
        }

        /// <summary>
        /// Returns a 0–1 weight for how strongly the mountain range applies at a local point. It is
        /// the product of nearness to the wandering ridge line, distance from the room edges, and
        /// distance from the current path. Each early return skips the later noise work.
        /// </summary>
        private float MountainFactorAt(float localX, float localZ)
        {
            if (!_roomMountain.active) return 0f;

            // This is the signed distance from the line through the anchor with the rolled normal.
            // The wander noise then shifts it by up to ±1.1 halfWidth, which curves the ridge.
            float signedDistance = (localX - _roomMountain.anchorX) * _roomMountain.normalX
                + (localZ - _roomMountain.anchorZ) * _roomMountain.normalZ;
            float wander = FractalNoise(localX + _roomMountain.offsetX,
                                        localZ + _roomMountain.offsetZ,
                                        _roomMountain.wanderFrequency, 2);
            signedDistance += (wander - 0.5f) * _roomMountain.halfWidth * 2.2f;
            // The weight is 1 on the ridge line and eases to 0 at halfWidth away from it.
            float lateral = Mathf.SmoothStep(1f, 0f,
                                             Mathf.Clamp01(Mathf.Abs(signedDistance) / _roomMountain.halfWidth));
            if (lateral <= 0f) return 0f;

            // The weight is zero within dropMargin of the nearest wall and full beyond fadeWidth.
            // This keeps mountains off the cliff margin and lets them fade before the room edge.
            float dropMargin = CliffMarginFor() * 1.3f;
            float fadeWidth = dropMargin + Mathf.Min(roomWidth, roomDepth) * 0.2f;
            float interior = Mathf.Min(roomWidth / 2f - Mathf.Abs(localX),
                                       roomDepth / 2f - Mathf.Abs(localZ));
            lateral *= Mathf.SmoothStep(0f, 1f,
                                        Mathf.InverseLerp(dropMargin, fadeWidth, interior));
            if (lateral <= 0f) return 0f;

            // Near the current room path, the weight is reduced by the proximity that
            // PathProximityFactor reports within the clearance. Where proximity reaches 1, the
            // mountain vanishes, which keeps the path walkable.
            if (_currentRoomPathPoints != null && _currentRoomPathPoints.Count > 0
                && _currentPathFlattenWidth > 0f)
            {
                // The clearance is 1.6 times the flattened path width, but never more than 30% of
                // the smaller room side, so wide paths cannot erase the whole range.
                float clearance = Mathf.Min(_currentPathFlattenWidth * 1.6f,
                                            Mathf.Min(roomWidth, roomDepth) * 0.3f);
                float proximity = PathProximityFactor(localX, localZ,
                                                      _currentRoomPathPoints, clearance);
                lateral *= Mathf.SmoothStep(0f, 1f, 1f - proximity);
            }
            return lateral;
        }

        private float MountainHeightAt(float localX, float localZ)
        {
            float mountainFactor = MountainFactorAt(localX, localZ);
            if (mountainFactor <= 0f) return 0f;

            // The extra 7300 shift makes the ridge noise sample a different region than the wander
            // noise, which otherwise uses the same base offsets. The default 4 octaves apply.
            float ridge = RidgedNoise(localX + _roomMountain.offsetX + 7300f,
                                      localZ + _roomMountain.offsetZ + 7300f,
                                      _roomMountain.ridgeFrequency);
            // Height is ridge noise (0–1) × amplitude × placement weight. For example, 0.6 × 8 m ×
            // 0.5 gives 2.4 m.
            return ridge * _roomMountain.amplitude * mountainFactor;
        }

        // Tire un massif par zone Montagne, plus 1 à 3 sous-massifs avec 40 % de chance.
        private void RollSharedMassifs(float minX, float maxX, float minZ, float maxZ,
                                          List<ZoneShape> shapes)
        {
            // Both shared lists are emptied on every roll. _sharedPlateaus is cleared here but not
            // refilled by this method.
            _sharedMassifs.Clear();
            _sharedPlateaus.Clear();

            if (shapes == null || shapes.Count == 0) return;

            // Plus grande dimension du monde.
            float worldDim = Mathf.Max(maxX - minX, maxZ - minZ);

            foreach (var zone in shapes)
            {
                // Only zones of kind Montagne produce massifs. Every other kind is skipped.
                if (zone.kind != ZoneKind.Montagne) continue;

                // Le massif principal se centre sur la zone elle-même ; seuls les
                // sous-massifs optionnels sont décalés autour de ce centre.
                RollOneMountainZone(zone, worldDim, zone.center, 1.0f);

                // When the 40% roll passes, the integer Range yields 1 to 3 sub-massifs.
                if (UnityEngine.Random.value < 0.4f)
                {
                    int subMassifCount = UnityEngine.Random.Range(1, 4);
                    for (int k = 0; k < subMassifCount; k++)
                    {
                        float angle = UnityEngine.Random.Range(0f, Mathf.PI * 2f);
                        // Each sub-massif centre lies 40–75% of the zone's average radius from the
                        // zone centre. Its scale of 0.35–0.65 stays well below 1, so it is never
                        // mistaken for the main massif in the snapshot test.
                        float distance = UnityEngine.Random.Range(zone.AvgRadius * 0.40f,
                                                                    zone.AvgRadius * 0.75f);
                        Vector2 subCenter = zone.center + new Vector2(Mathf.Cos(angle),
                                                                         Mathf.Sin(angle)) * distance;
                        float subRadiusScale = UnityEngine.Random.Range(0.35f, 0.65f);
                        RollOneMountainZone(zone, worldDim, subCenter, subRadiusScale);
                    }
                }
            }
        }

        private void RollOneMountainZone(ZoneShape host, float largestDim,
                                            Vector2 massifCenter, float radiusScale)
        {
            // Paliers empilés, chacun plus petit que le précédent (rayon x0.8),
            // à partir du rayon moyen de la zone mis à l'échelle.
            float baseRadius = host.AvgRadius * radiusScale;

            // The integer Range excludes its upper bound, so the +1 makes
            // mountainMassifCountRange.y reachable. The Max guards ensure at least one tier is
            // requested.
            int tierCount = UnityEngine.Random.Range(
                Mathf.Max(1, mountainMassifCountRange.x),
                Mathf.Max(1, mountainMassifCountRange.y) + 1);
            var tiers = new List<MountainTier>(tierCount);
            float currentRadius = baseRadius;
            float currentHeight = 0f;
            float offsetX = 0f;
            float offsetZ = 0f;
            float envelopeRadius = baseRadius;
            for (int i = 0; i < tierCount; i++)
            {
                // Tiers shrink by 0.8 each step and stop below a 12 m radius. For example, a base
                // of 40 gives 40, 32, 25.6, 20.5, 16.4 and 13.1 (six tiers) before 10.5 ends the
                // loop. If the base radius is under 12, no tier is made and the method returns
                // without a massif.
                if (currentRadius < 12f) break;
                float stepHeight = UnityEngine.Random.Range(2f, 8f);
                // Heights accumulate, so each tier stands 2–8 m above the one below it, and the
                // last tier is the highest.
                currentHeight += stepHeight;
                float tierOffsetX = offsetX;
                float tierOffsetZ = offsetZ;
                if (i > 0)
                {
                    // Décale le palier, offset borné pour rester dans le rayon de base.
                    float previousRadius = tiers[tiers.Count - 1].radius;
                    float offsetAngle = UnityEngine.Random.Range(0f, Mathf.PI * 2f);
                    // The step from the previous tier's offset is 70–100% of that tier's radius.
                    // The clamp below then limits the total offset from the massif centre to
                    // baseRadius − currentRadius. For example, with base 40 and a 32 m tier, the
                    // limit is 8 m.
                    float offsetMagnitude = UnityEngine.Random.Range(previousRadius * 0.7f,
                                                                       previousRadius);
                    tierOffsetX = offsetX + Mathf.Cos(offsetAngle) * offsetMagnitude;
                    tierOffsetZ = offsetZ + Mathf.Sin(offsetAngle) * offsetMagnitude;
                    float maxOffset = Mathf.Max(0f, baseRadius - currentRadius);
                    float offsetLength = Mathf.Sqrt(
                        tierOffsetX * tierOffsetX + tierOffsetZ * tierOffsetZ);
                    // The length check avoids dividing by a near-zero offset. After clamping,
                    // offset + radius does not exceed baseRadius.
                    if (offsetLength > maxOffset && offsetLength > 1e-4f)
                    {
                        float clampFactor = maxOffset / offsetLength;
                        tierOffsetX *= clampFactor;
                        tierOffsetZ *= clampFactor;
                    }
                }

                float rampAngleCenter = UnityEngine.Random.Range(0f, Mathf.PI * 2f);
                // Each tier gets a ramp direction with a half-span of 0.6π–0.9π radians, which
                // covers more than half of the full circle.
                float rampAngleHalfSpan = UnityEngine.Random.Range(0.6f, 0.9f) * Mathf.PI;
                tiers.Add(new MountainTier
                {
                    radius = currentRadius,            // ABSOLU (m).
                    height = currentHeight,
                    offsetX = tierOffsetX,
                    offsetZ = tierOffsetZ,
                    rampAngleCenter = rampAngleCenter,
                    rampAngleHalfSpan = rampAngleHalfSpan,
                    heightStep = stepHeight,
                });
                // The envelope grows to the farthest tier edge measured from the massif centre. It
                // starts at baseRadius.
                envelopeRadius = Mathf.Max(envelopeRadius,
                    Mathf.Sqrt(tierOffsetX * tierOffsetX + tierOffsetZ * tierOffsetZ)
                    + currentRadius);
                // The next tier's offset is drawn from this tier's clamped position, so tiers
                // drift as a chain.
                offsetX = tierOffsetX;
                offsetZ = tierOffsetZ;
                currentRadius *= 0.8f;
            }
            if (tiers.Count == 0) return;

            // As with the tiers, the +1 makes the upper count inclusive. Here the minimum is 0, so
            // a massif may have no micro stamps.
            int microCount = UnityEngine.Random.Range(
                Mathf.Max(0, mountainMicroDeformCountRange.x),
                Mathf.Max(0, mountainMicroDeformCountRange.y) + 1);
            var microStamps = new List<MicroStamp>(microCount);
            for (int i = 0; i < microCount; i++)
            {
                float angle = UnityEngine.Random.Range(0f, Mathf.PI * 2f);
                // Stamps lie within 85% of the base radius of the massif centre. Each raises or
                // lowers the ground, with the sign chosen by a coin flip.
                float distance = UnityEngine.Random.Range(0f, baseRadius * 0.85f);
                float sign = UnityEngine.Random.value < 0.5f ? -1f : 1f;
                microStamps.Add(new MicroStamp
                {
                    offsetX = Mathf.Cos(angle) * distance,
                    offsetZ = Mathf.Sin(angle) * distance,
                    radius = UnityEngine.Random.Range(mountainMicroDeformRadiusRange.x,
                                                        mountainMicroDeformRadiusRange.y),
                    delta = sign * UnityEngine.Random.Range(
                        mountainMicroDeformHeightRange.x,
                        mountainMicroDeformHeightRange.y),
                });
            }

            // Draws 2 to 4 peaks.
            int peakCount = UnityEngine.Random.Range(2, 5);
            var peaks = new List<MountainPeak>(peakCount);
            // Le premier pic (le plus haut) est placé près du centre du massif ;
            // les suivants sont répartis autour de lui, chacun plus atténué que
            // le précédent.
            float chainOffsetX = 0f;
            float chainOffsetZ = 0f;
            float overshootFactor = mountainPeakOvershootFactor;
            for (int i = 0; i < peakCount; i++)
            {
                float pivotX, pivotZ;
                if (i == 0)
                {
                    float initialAngle = UnityEngine.Random.Range(0f, Mathf.PI * 2f);
                    float initialOffset = UnityEngine.Random.Range(0f, baseRadius * 0.6f);
                    pivotX = Mathf.Cos(initialAngle) * initialOffset;
                    pivotZ = Mathf.Sin(initialAngle) * initialOffset;
                    // The chain origin is set only for the first peak and never moves afterward.
                    // So every later peak lies 5–20 m from the first peak, not from the peak
                    // before it.
                    chainOffsetX = pivotX;
                    chainOffsetZ = pivotZ;
                }
                else
                {
                    float chainAngle = UnityEngine.Random.Range(0f, Mathf.PI * 2f);
                    float chainOffset = UnityEngine.Random.Range(5f, 20f);
                    pivotX = chainOffsetX + Mathf.Cos(chainAngle) * chainOffset;
                    pivotZ = chainOffsetZ + Mathf.Sin(chainAngle) * chainOffset;
                    // Each later peak keeps 80–92% of the previous overshoot. For example, 1.3
                    // becomes about 1.12 and then about 0.96, so peaks decrease in order.
                    overshootFactor *= UnityEngine.Random.Range(0.80f, 0.92f);
                }
                peaks.Add(new MountainPeak
                {
                    offsetX = pivotX,
                    offsetZ = pivotZ,
                    radius = Mathf.Max(mountainPeakMinRadius,
                        baseRadius * UnityEngine.Random.Range(mountainPeakRadiusFactorRange.x,
                                                               mountainPeakRadiusFactorRange.y)),
                    overshootFactor = overshootFactor,
                });
            }

            // Heightmap tirée au hasard si des heightmaps de montagne sont fournies.
            bool heightmapCompatible = mountainHeightmaps != null
                && mountainHeightmaps.Length > 0;

            _sharedMassifs.Add(new MountainMassifSettings
            {
                ownerZone = host,
                centerX = massifCenter.x,            // Centre du massif.
                centerZ = massifCenter.y,
                radius = envelopeRadius,           // Rayon d'enveloppe topographique.
                amplitude = tiers[tiers.Count - 1].height,
                ridgeFrequency = 1f / UnityEngine.Random.Range(35f, 65f),
                shapeFrequency = 1f / Mathf.Max(60f,
                    baseRadius * UnityEngine.Random.Range(0.9f, 1.5f)),
                shapeAmount = UnityEngine.Random.Range(0.18f, 0.34f),
                offsetX = UnityEngine.Random.Range(0f, 1000f),
                offsetZ = UnityEngine.Random.Range(0f, 1000f),
                ownerRadius = envelopeRadius,
                heightmap = heightmapCompatible
                    ? mountainHeightmaps[UnityEngine.Random.Range(0,
                                                           mountainHeightmaps.Length)]
                    : null,
                heightmapFlipX = UnityEngine.Random.value < 0.5f,
                heightmapFlipZ = UnityEngine.Random.value < 0.5f,
                tiers = tiers,
                microStamps = microStamps,
                peaks = peaks,
            });
            // Log récapitulatif du massif créé — débusquage de la diversité procédurale.
            {
                var tStr = new System.Text.StringBuilder();
                for (int i = 0; i < tiers.Count; i++)
                    tStr.Append(tiers[i].height.ToString("F1")).Append("m ");
                var pStr = new System.Text.StringBuilder();
                // Peak heights are logged as the top tier height times each overshoot factor. For
                // example, a 20 m top tier with overshoot 1.2 logs 24.0m.
                float topTierH = tiers[tiers.Count - 1].height;
                for (int i = 0; i < peaks.Count; i++)
                    pStr.Append((topTierH * peaks[i].overshootFactor).ToString("F1")).Append("m ");
                Debug.Log(
                    $"[Massif] zone={host.GetHashCode()} centre=({massifCenter.x:F0},{massifCenter.y:F0}) " +
                    $"echelle={radiusScale:F2} paliers={tiers.Count} [{tStr}] " +
                    $"pics={peaks.Count} [{pStr}] enveloppe={envelopeRadius:F0}m");
                // Instantané du massif principal (radiusScale == 1), puis
                // incrément de MassifSnapshotVersion pour signaler la mise à jour.
                if (Mathf.Approximately(radiusScale, 1f))
                {
                    var massifTiers = new List<MassifTierInfo>(tiers.Count);
                    for (int i = 0; i < tiers.Count; i++)
                        massifTiers.Add(new MassifTierInfo
                        {
                            height = tiers[i].height,
                            radiusPercent = tiers[i].radius / baseRadius * 100f,
                        });
                    var massifPeaks = new List<MassifPeakInfo>(peaks.Count);
                    for (int i = 0; i < peaks.Count; i++)
                        massifPeaks.Add(new MassifPeakInfo
                        {
                            height = topTierH * peaks[i].overshootFactor,
                        });
                    LastMainMassifTiers = massifTiers;
                    LastMainMassifPeaks = massifPeaks;
                    // The counter bump lets readers detect that LastMainMassifTiers and
                    // LastMainMassifPeaks were replaced.
                    MassifSnapshotVersion++;
                }
            }
        }

        /// <summary>
        /// Adds up every micro stamp covering (x, z), in the same coordinate frame as the massif
        /// centre. Returns 0 when there are no stamps.
        /// </summary>
        private static float MicroStampHeightAt(MountainMassifSettings massif, float x, float z)
        {
            if (massif.microStamps == null || massif.microStamps.Count == 0) return 0f;

            float sum = 0f;
            for (int i = 0; i < massif.microStamps.Count; i++)
            {
                var stamp = massif.microStamps[i];
                float cx = massif.centerX + stamp.offsetX;
                float cz = massif.centerZ + stamp.offsetZ;
                float dx = x - cx;
                float dz = z - cz;
                float d = Mathf.Sqrt(dx * dx + dz * dz);
                if (d >= stamp.radius) continue;
                // Raised-cosine falloff: the full delta at the stamp centre, half at half the
                // radius, and zero at the rim, so stamps blend without a visible edge.
                float cos01 = 0.5f * (1f + Mathf.Cos(d / stamp.radius * Mathf.PI));
                sum += stamp.delta * cos01;
            }
            return sum;
        }

        // Facteur de rayon d'un lac selon l'angle : deux harmoniques déphasées
        // par lac pour que chaque lac ait une forme distincte. Pas de noise — déterministe.
        private static float LakeRadiusFactorAt(ZonePointOfInterest poi, float angle)
        {
            // Two angular harmonics with per-lake amplitudes and phases shape the outline. The
            // floor of 0.55 stops deep dents from collapsing the radius. For example, with H1 =
            // 0.2 and H2 = 0.1, where both cosines are -1, the factor is 0.7.
            return Mathf.Max(0.55f,
                1f + poi.shapeH1 * Mathf.Cos(angle * 1.0f + poi.shapeP1)
                   + poi.shapeH2 * Mathf.Cos(angle * 2.0f + poi.shapeP2));
        }

        // Rayon réel du lac selon un angle = ligne de flottaison du terrain
        // (SampleHeight <= waterY). Balayage radial jusqu'au dernier point
        // immergé, puis affinage par dichotomie le long du rayon.
        // Sans template de lac : repli sur la forme mathématique.
        private float ActualLakeRadiusAt(ZonePointOfInterest poi, float angle,
                                         Transform parent, Terrain terrain, float waterY)
        {
            if (poi.lakeTemplate == null)
                return poi.radius * LakeRadiusFactorAt(poi, angle);

            // The ray is scanned up to 1.2 times the influence radius.
            Vector2 dir = new Vector2(Mathf.Cos(angle), Mathf.Sin(angle));
            float maxR = LakeInfluenceRadius(poi) * 1.2f;
            const int scanSteps = 40;
            float stepLen = maxR / scanSteps;
            float lastWetR = 0f;
            // The scan keeps the farthest wet sample, not the first dry one, so a bump inside the
            // lake does not cut the radius short. The centre itself is not sampled, because s
            // starts at 1.
            for (int s = 1; s <= scanSteps; s++)
            {
                float r = s * stepLen;
                Vector2 p = poi.position + dir * r;
                Vector3 world = parent.TransformPoint(new Vector3(p.x, 0f, p.y));
                // SampleHeight is relative to the terrain's position, so adding the terrain's y
                // gives a world height comparable with waterY.
                float worldY = terrain.SampleHeight(world) + terrain.transform.position.y;
                if (worldY <= waterY)
                    lastWetR = r;
            }
            // A ray with no wet sample reports a radius of 0.
            if (lastWetR <= 0f) return 0f;

            // Dichotomie : affine le mur eau/terre sous le niveau d'eau.
            float lo = lastWetR;                                 // considéré eau
            // The land end of the bracket is the next scan step, capped at maxR.
            float hi = Mathf.Min(lastWetR + stepLen, maxR);      // considéré terre (estimé)

            const int refineSteps = 6;
            // Six halvings shrink the bracket to stepLen/64. For example, with maxR 60 and 40
            // steps, the 1.5 m step is refined to about 2.3 cm. The result stays on the wet side.
            for (int k = 0; k < refineSteps; k++)
            {
                float mid = (lo + hi) * 0.5f;
                Vector2 p = poi.position + dir * mid;
                Vector3 world = parent.TransformPoint(new Vector3(p.x, 0f, p.y));
                float worldY = terrain.SampleHeight(world) + terrain.transform.position.y;
                if (worldY <= waterY) lo = mid; else hi = mid;
            }
            return lo;
        }

        // Rayon d'INFLUENCE d'un lac sur le terrain : rayon naturel du template
        // mis à l'échelle avec une marge de 30 %, ou 1.4 fois le rayon sans template.
        private static float LakeInfluenceRadius(ZonePointOfInterest poi)
        {
            if (poi.lakeTemplate == null) return poi.radius * 1.4f;
            // The template's natural radius is scaled by the lake's template scale, and a 30%
            // margin is added.
            return GetLakeTemplateNaturalRadius(poi.lakeTemplate, LakeTemplateCoveredWorldSize)
                * poi.templateScale * 1.3f;
        }

        // Portée réelle d'un lac vers une cible : dernière distance échantillonnée
        // où le poids du lac dépasse 0.02.
        private float RealLakeReachTowards(ZonePointOfInterest poi, Vector2 target)
        {
            Vector2 dir = target - poi.position;
            float targetDist = dir.magnitude;
            // A target at the lake centre has no direction, so the reach is 0.
            if (targetDist < 0.01f) return 0f;
            dir /= targetDist;
            // Sampling stops at the target or at 1.5 times the influence radius, whichever is
            // nearer.
            float maxStep = Mathf.Min(targetDist, LakeInfluenceRadius(poi) * 1.5f);

            const int steps = 40;
            float stepLen = maxStep / steps;
            float realDist = 0f;
            for (int s = 1; s <= steps; s++)
            {
                float r = s * stepLen;
                Vector2 p = poi.position + dir * r;
                float ratio = SampleLake(poi, p, 0f).lakeWeight;
                // Like the lake scan, the farthest sample above the 0.02 weight threshold wins.
                // Gaps inside the lake do not shorten the reach, and 0 means no sample passed.
                if (ratio > 0.02f) realDist = r;
            }
            return realDist;
        }
    }
}
