/*
 * Builds a zone arena on a shared terrain and dresses each zone's outline. Forest zones get points
 * of interest (lakes, cabins, groves, caves) at random spots inside them. Each zone with bulges
 * gets a main serpentine road plus branches to its other bulges and, in a forest, to those points.
 * Zones holding lakes get rivers from a wall point and between two lakes. Roads and rivers read
 * shape.pointsOfInterest, so those points must be rolled first. The public entry points run
 * GenerateZoneArenaCore, the demos force zone kinds through _forcedZoneKinds, and the rest drives
 * the horizon fog, skybox, player-following fog and debug lighting presets.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace Antigravity.Combat
{
    public partial class ProceduralArenaGenerator : MonoBehaviour
    {
        /// <summary>
        /// Only Foret zones are handled; the zone's size picks how many points it tries to place,
        /// and each placement can fail on its own.
        /// </summary>
        private void RollZonePointsOfInterest(Dictionary<Vector2Int, ZoneShape> shapes)
        {
            foreach (var shape in shapes.Values)
            {
                if (shape.kind != ZoneKind.Foret) continue;
                // Size tiers: AvgRadius below 65 gives 1 point, 65 up to 95 gives 2, and 95 or
                // more gives 3; for example AvgRadius 80 gives 2.
                int count = shape.AvgRadius < 65f ? 1 : (shape.AvgRadius < 95f ? 2 : 3);
                List<PoiType> types;
                if (forcePoiLakesOnly)
                {
                    // Expérimentation : tous les POI d'une Forêt sont des Lacs,
                    // pour focaliser l'itération visuelle/profondeur sur le seul Lac (voir forcePoiLakesOnly).
                    types = new List<PoiType>(count);
                    for (int k = 0; k < count; k++) types.Add(PoiType.Lac);
                }
                else
                {
                    types = new List<PoiType> { PoiType.Lac, PoiType.Cabane, PoiType.Bosquet, PoiType.Grotte };
                    // Fisher–Yates shuffle of the four types, so the first count entries are
                    // distinct and a forest never gets two points of one type in this branch.
                    for (int i = types.Count - 1; i > 0; i--)
                    {
                        int j = Random.Range(0, i + 1);
                        var tmp = types[i];
                        types[i] = types[j];
                        types[j] = tmp;
                    }
                    count = Mathf.Min(count, types.Count);
                }
                for (int k = 0; k < count; k++)
                {
                    // A null result drops that point, so a zone can end with fewer than count;
                    // points already added push later candidates away through the separation test.
                    var poi = TryPlacePointOfInterest(shape, types[k]);
                    if (poi != null) shape.pointsOfInterest.Add(poi);
                }
            }
        }

        /// <summary>
        /// Makes up to 30 random tries; a candidate lies 15–65% of the zone radius out from the
        /// centre, in a random direction, and is kept only if inside the trend outline and far
        /// enough from earlier points; otherwise returns null.
        /// </summary>
        private ZonePointOfInterest TryPlacePointOfInterest(ZoneShape shape, PoiType type)
        {
            // Separation never drops below 15; with AvgRadius 80 it is 24.
            float minSeparation = Mathf.Max(15f, shape.AvgRadius * 0.3f);
            for (int attempt = 0; attempt < 30; attempt++)
            {
                float angle = Random.Range(0f, 2f * Mathf.PI);
                float rOffset = Random.Range(0.15f, 0.65f);
                float zoneRadiusAtAngle = shape.RadiusAt(angle);
                Vector2 candidate = shape.center +
                    new Vector2(Mathf.Cos(angle), Mathf.Sin(angle)) * zoneRadiusAtAngle * rOffset;
                // Candidates that EdgeDist flags as outside the trend are thrown away and a new
                // angle is drawn.
                shape.EdgeDist(candidate, out bool outsideTrend, out _);
                if (outsideTrend) continue;
                bool tooClose = false;
                foreach (var other in shape.pointsOfInterest)
                {
                    if (Vector2.Distance(candidate, other.position) < minSeparation) { tooClose = true; break; }
                }
                if (tooClose) continue;
                // Cabins and caves have a fixed radius of 6; lakes and groves scale with the
                // smaller axis, e.g. radiusX 100 and radiusZ 80 give 14.4 to 24.
                float poiRadius = type switch
                {
                    PoiType.Cabane => 6f,
                    PoiType.Grotte => 6f,
                    _ => Mathf.Min(shape.radiusX, shape.radiusZ) * Random.Range(0.18f, 0.3f),
                };
                // Only lakes get a depth (3 to 6); every other type stores 0.
                float lakeDepth = type == PoiType.Lac ? Random.Range(3f, 6f) : 0f;
                float h1 = 0f, p1 = 0f, h2 = 0f, p2 = 0f;
                List<LakebedStamp> stamps = null;
                if (type == PoiType.Lac)
                {
                    // Two random value and phase pairs for the lake outline, with values 0.12–0.22
                    // and 0.08–0.16 and phases over a full turn; non-lakes keep zeros.
                    h1 = Random.Range(0.12f, 0.22f);
                    p1 = Random.Range(0f, Mathf.PI * 2f);
                    h2 = Random.Range(0.08f, 0.16f);
                    p2 = Random.Range(0f, Mathf.PI * 2f);
                    // The integer Range excludes its upper bound, so a lake gets 4 to 9 bed
                    // stamps.
                    int stampCount = Random.Range(4, 10);
                    stamps = new List<LakebedStamp>(stampCount);
                    for (int s = 0; s < stampCount; s++)
                    {
                        float tAngle = Random.Range(0f, Mathf.PI * 2f);
                        // Stamp centres fall within 70% of the lake radius and stamp radii are
                        // 15–35% of it.
                        float tDist = Random.Range(0f, poiRadius * 0.7f);
                        // About 70% of stamps get a positive delta and 30% a negative one, each of
                        // size 0.4 to 1.4.
                        float sign = Random.value < 0.7f ? 1f : -1f;
                        stamps.Add(new LakebedStamp
                        {
                            offsetX = Mathf.Cos(tAngle) * tDist,
                            offsetZ = Mathf.Sin(tAngle) * tDist,
                            radius = Random.Range(poiRadius * 0.15f, poiRadius * 0.35f),
                            delta = sign * Random.Range(0.4f, 1.4f),
                        });
                    }
                }
                var result = new ZonePointOfInterest
                {
                    type = type,
                    position = candidate,
                    radius = poiRadius,
                    lakeDepth = lakeDepth,
                    shapeH1 = h1, shapeP1 = p1, shapeH2 = h2, shapeP2 = p2,
                    stamps = stamps,
                };
                // The lake template is set up from the finished point, so every field above must
                // already be filled.
                if (type == PoiType.Lac) SetupLakeTemplate(result);
                return result;
            }
            return null;
        }

        /// <summary>
        /// Zones without bulges get no roads; otherwise one main road is built, then branches
        /// forking from it.
        /// </summary>
        private void RollZoneRoads(Dictionary<Vector2Int, ZoneShape> shapes)
        {
            foreach (var shape in shapes.Values)
            {
                if (shape.bulges.Count == 0) continue;
                // le chemin doit contourner les sommets des massifs de la zone (voir BuildSerpentinePath).
                var massifObstacles = new List<(Vector2 pos, float radius)>();
                // Only peaks of massifs owned by this zone become obstacles, placed at the massif
                // centre plus each peak's offset.
                foreach (var m in _sharedMassifs)
                {
                    if (m.ownerZone != shape || m.peaks == null) continue;
                    foreach (var peak in m.peaks)
                        massifObstacles.Add((new Vector2(m.centerX + peak.offsetX, m.centerZ + peak.offsetZ), peak.radius));
                }

                // chemin principal : d'une seule excroissance vers le centre, sinon entre les deux
                // excroissances les plus opposées.
                int mainA = -1, mainB = -1;
                Vector2 mainStart, mainEnd;
                // With one bulge the road runs from that bulge's edge to the zone centre and mainB
                // stays -1.
                if (shape.bulges.Count == 1)
                {
                    mainA = 0;
                    mainStart = BulgeEdgePoint(shape, shape.bulges[0]);
                    mainEnd = shape.center;
                }
                else
                {
                    // The pair with the smallest dot product is the most opposed; for example
                    // directions (1,0) and (-1,0) give -1 and win over a perpendicular pair at 0.
                    float bestDot = float.MaxValue;
                    for (int i = 0; i < shape.bulges.Count; i++)
                    {
                        for (int j = i + 1; j < shape.bulges.Count; j++)
                        {
                            float dot = Vector2.Dot(shape.bulges[i].dir, shape.bulges[j].dir);
                            if (dot < bestDot)
                            {
                                bestDot = dot;
                                mainA = i;
                                mainB = j;
                            }
                        }
                    }
                    mainStart = BulgeEdgePoint(shape, shape.bulges[mainA]);
                    mainEnd = BulgeEdgePoint(shape, shape.bulges[mainB]);
                }
                // The main road's waviness scales with zone size through AvgRadius × 0.15.
                var mainPath = BuildSerpentinePath(mainStart, mainEnd, shape.AvgRadius * 0.15f, massifObstacles);
                shape.roads.Add(NewZoneRoad(mainPath));

                // branches : les autres excroissances, et les points d'intérêt d'une Forêt.
                var branchTargets = new List<Vector2>();
                for (int k = 0; k < shape.bulges.Count; k++)
                {
                    // Only bulges not used by the main road become branch targets; with one bulge,
                    // index 0 is excluded and -1 matches none.
                    if (k != mainA && k != mainB) branchTargets.Add(BulgeEdgePoint(shape, shape.bulges[k]));
                }
                if (shape.kind == ZoneKind.Foret)
                {
                    foreach (var poi in shape.pointsOfInterest)
                        branchTargets.Add(poi.position);
                }

                var usedForks = new List<float>();
                foreach (var target in branchTargets)
                {
                    float fork = TryPickForkFraction(usedForks);
                    // A negative fraction means no spaced fork point was found, so this target
                    // gets no branch.
                    if (fork < 0f) continue;
                    usedForks.Add(fork);
                    // The fraction becomes a sample index on the 25-point main path, e.g. 0.5
                    // gives index 12.
                    Vector2 forkPoint = mainPath[Mathf.RoundToInt(fork * (mainPath.Count - 1))];
                    float dist = Vector2.Distance(forkPoint, target);
                    // Branch waviness is 15% of the fork-to-target distance.
                    var branch = BuildSerpentinePath(forkPoint, target, dist * 0.15f, massifObstacles);
                    shape.roads.Add(NewZoneRoad(branch));
                }
            }
        }

        /// <summary>
        /// Returns the point on the zone outline in the bulge's direction, using the outline radius
        /// at that angle.
        /// </summary>
        private Vector2 BulgeEdgePoint(ZoneShape shape, ZoneBulge bulge)
        {
            float angle = Mathf.Atan2(bulge.dir.y, bulge.dir.x);
            return shape.center + bulge.dir * shape.RadiusAt(angle);
        }

        /// <summary>
        /// Samples t from 0 to 1 inclusive, so both end points are in the list and it holds steps +
        /// 1 points.
        /// </summary>
        private List<Vector2> SampleQuadraticBezier(Vector2 a, Vector2 b, Vector2 c, int steps)
        {
            var points = new List<Vector2>(steps + 1);
            for (int i = 0; i <= steps; i++)
                points.Add(QuadraticBezier(a, b, c, (float)i / steps));
            return points;
        }

        /// <summary>
        /// Tracé en S (deux courbes de Bézier quadratiques) — jusqu'à 8 tirages pour éviter les obstacles,
        /// le dernier tirage est gardé si aucun ne les évite.
        /// </summary>
        private List<Vector2> BuildSerpentinePath(Vector2 start, Vector2 end, float waviness, List<(Vector2 pos, float radius)> obstacles = null)
        {
            List<Vector2> path = null;
            for (int attempt = 0; attempt < 8; attempt++)
            {
                // Only the random control offsets change between attempts; start, end and dir stay
                // the same.
                Vector2 dir = end - start;
                // When start equals end, normalized gives zero and the curve collapses onto that
                // point.
                Vector2 perp = new Vector2(-dir.y, dir.x).normalized;
                // The two control points are pushed to opposite sides of the line, by 70–100% of
                // waviness, which gives the S shape.
                Vector2 ctrl1 = Vector2.Lerp(start, end, 0.33f) + perp * waviness * Random.Range(0.7f, 1f);
                Vector2 ctrl2 = Vector2.Lerp(start, end, 0.67f) - perp * waviness * Random.Range(0.7f, 1f);
                // Because mid is halfway between the control points, both halves have the same
                // tangent at the join, so the curve has no kink there.
                Vector2 mid = (ctrl1 + ctrl2) * 0.5f;
                var firstHalf = SampleQuadraticBezier(start, ctrl1, mid, 12);
                var secondHalf = SampleQuadraticBezier(mid, ctrl2, end, 12);
                // mid is the last point of the first half and the first of the second, so it is
                // removed once; the path always has 25 points.
                secondHalf.RemoveAt(0);
                firstHalf.AddRange(secondHalf);
                path = firstHalf;
                // Without obstacles the first curve is returned as is.
                if (obstacles == null || obstacles.Count == 0) return path;

                bool blocked = false;
                // Only sample points are tested against obstacle circles, so a segment between two
                // samples may still cross a small peak.
                foreach (var p in path)
                {
                    foreach (var obstacle in obstacles)
                    {
                        if (Vector2.Distance(p, obstacle.pos) < obstacle.radius) { blocked = true; break; }
                    }
                    if (blocked) break;
                }
                if (!blocked) return path;
            }
            // If all 8 tries hit an obstacle, the last curve is kept.
            return path;
        }

        private ZoneRoad NewZoneRoad(List<Vector2> points)
        {
            // The flattened band is 1.8 times the road half-width, e.g. a half-width of 5 flattens
            // 9 on each side.
            float halfWidth = Random.Range(4f, 6f);
            return new ZoneRoad
            {
                points = points,
                halfWidth = halfWidth,
                flattenHalfWidth = halfWidth * 1.8f,
                sinkDepth = Random.Range(0.3f, 0.6f),
            };
        }

        private void PlaceZoneRivers(Dictionary<Vector2Int, ZoneShape> shapes)
        {
            foreach (var shape in shapes.Values)
            {
                var lakes = new List<ZonePointOfInterest>();
                foreach (var poi in shape.pointsOfInterest)
                {
                    if (poi.type == PoiType.Lac) lakes.Add(poi);
                }
                // Zones without a lake get no river.
                if (lakes.Count == 0) continue;

                if (_enableWallSourceRiver)
                {
                    // The wall river ends at one random lake and has no start lake.
                    var lake = lakes[Random.Range(0, lakes.Count)];
                    float angle = Random.Range(0f, 2f * Mathf.PI);
                    // The source sits at 97% of the outline radius at a random angle, just inside
                    // the zone edge.
                    Vector2 source = shape.center + new Vector2(Mathf.Cos(angle), Mathf.Sin(angle)) * shape.RadiusAt(angle) * 0.97f;
                    // The mouth stops 30% of the lake radius from the lake centre, on the side
                    // facing the source.
                    Vector2 mouth = lake.position + (source - lake.position).normalized * lake.radius * 0.3f;
                    shape.rivers.Add(NewZoneRiver(source, mouth, null, lake));
                }

                // Only the first two lakes in list order are joined; a third lake gets no
                // connecting river.
                if (lakes.Count >= 2)
                {
                    var lakeA = lakes[0];
                    var lakeB = lakes[1];
                    Vector2 fromA = lakeA.position + (lakeB.position - lakeA.position).normalized * lakeA.radius * 0.3f;
                    Vector2 toB = lakeB.position + (lakeA.position - lakeB.position).normalized * lakeB.radius * 0.3f;
                    shape.rivers.Add(NewZoneRiver(fromA, toB, lakeA, lakeB));
                }
            }
        }

        /// <summary>
        /// River curves get waviness of 12% of their length and no obstacles, so the first S curve
        /// is always used; the template is set up once the path exists.
        /// </summary>
        private ZoneRiver NewZoneRiver(Vector2 target1, Vector2 target2, ZonePointOfInterest startLake, ZonePointOfInterest endLake)
        {
            var river = new ZoneRiver
            {
                points = BuildSerpentinePath(target1, target2, Vector2.Distance(target1, target2) * 0.12f),
                halfWidth = Random.Range(2.5f, 4f),
                depthBelowTrend = Random.Range(1f, 2f),
                startLake = startLake,
                endLake = endLake,
            };
            SetupRiverTemplate(river, target1, target2);
            return river;
        }

        /// <summary>
        /// Draws up to 20 fractions in 0.2–0.8 and returns the first one at least 0.15 from every
        /// used fork, or -1; no more than five such fractions fit in that span.
        /// </summary>
        private float TryPickForkFraction(List<float> used)
        {
            for (int attempt = 0; attempt < 20; attempt++)
            {
                float fraction = Random.Range(0.2f, 0.8f);
                bool tooClose = false;
                foreach (float other in used)
                {
                    if (Mathf.Abs(fraction - other) < 0.15f) { tooClose = true; break; }
                }
                if (!tooClose) return fraction;
            }
            return -1f;
        }

        public void GenerateZoneArena()
        {
            // Room and level counts are drawn from inclusive ranges, with levels capped by the
            // drawn room count, then both are clamped to 1–10 and levels to at most the rooms;
            // e.g. rooms range (3,6) drawing 4 limits levels to 1–4.
            int roomCount = Random.Range(roomCountRange.x, roomCountRange.y + 1);
            int levelCount = Random.Range(levelCountRange.x, Mathf.Min(levelCountRange.y, roomCount) + 1);
            roomCount = Mathf.Clamp(roomCount, 1, 10);
            levelCount = Mathf.Clamp(levelCount, 1, Mathf.Min(roomCount, 10));
            GenerateZoneArenaCore(roomCount, levelCount);
        }

        public void GenerateForestMountainDemo()
        {
            // Runs as a coroutine so each retry happens on its own frame.
            StartCoroutine(GenerateForestMountainDemoRoutine());
        }

        private IEnumerator GenerateForestMountainDemoRoutine()
        {
            // The forced list is in room order, Foret then Montagne; the finally block clears it
            // on success, on the yield break and after the last attempt.
            _forcedZoneKinds = new List<ZoneKind> { ZoneKind.Foret, ZoneKind.Montagne };
            try
            {
                for (int attempt = 0; attempt < 10; attempt++)
                {
                    GenerateZoneArenaCore(2, 1);
                    // A non-empty _sharedMassifs counts as success; after 10 failures the last
                    // arena stays in place.
                    if (_sharedMassifs.Count > 0)
                    {
                        Debug.Log($"[ProceduralArenaGenerator] Démo Forêt->Montagne : massif obtenu après {attempt + 1} essai(s) (ordre Forêt/Montagne garanti).");
                        yield break;
                    }
                    yield return null;
                }
                Debug.LogWarning("[ProceduralArenaGenerator] Démo Forêt->Montagne : la zone Montagne n'a pas réussi à placer son massif après 10 essais (cas limite rare — voir RollOneMountainZone). Arène quand même générée (pièce 2 = Montagne mais sans relief).");
            }
            finally
            {
                _forcedZoneKinds = null;
            }
        }

        public void GenerateForestLakeDemo()
        {
            // A single forced forest room; the field is cleared in finally even if generation
            // throws.
            _forcedZoneKinds = new List<ZoneKind> { ZoneKind.Foret };
            try
            {
                GenerateZoneArenaCore(1, 1);
            }
            finally
            {
                _forcedZoneKinds = null;
            }
        }

        /// <summary>
        /// Finds the biome named "Forêt" (null if absent), sizes walls and lights from the room
        /// ranges, clears the old arena and builds the new one under a fresh root.
        /// </summary>
        private void GenerateZoneArenaCore(int roomCount, int levelCount)
        {
            ArenaBiomeDefinition forestBiome = null;
            if (biomes != null)
            {
                foreach (var biome in biomes)
                {
                    if (biome != null && biome.biomeName == "Forêt")
                    {
                        forestBiome = biome;
                        break;
                    }
                }
            }
            float avgWidth = (roomWidthRange.x + roomWidthRange.y) / 2f;
            float avgDepth = (roomDepthRange.x + roomDepthRange.y) / 2f;
            // Walls are 5% and lights 4% of the average width plus depth; e.g. averages 150 and
            // 150 give walls 15 and a light range of 12, raised to the minimum of 15.
            wallHeight = Mathf.Clamp((avgWidth + avgDepth) * 0.05f, 10f, 30f);
            lightRange = Mathf.Clamp((avgWidth + avgDepth) * 0.04f, 15f, 50f);

            // The previous arena is cleared before _currentBiome and the new grid are set.
            ClearPrevious();
            EnsureFallbackMaterials();
            _currentBiome = forestBiome;

            var rooms = BuildLayoutGraph(roomCount, levelCount);
            _roomGrid = new Dictionary<Vector2Int, ArenaRoomNode>();
            // Rooms are keyed by grid position, so a repeated position keeps the last room.
            foreach (var room in rooms)
                _roomGrid[room.gridPos] = room;

            var root = new GameObject($"ArenaZones_{rooms.Count}pieces_{levelCount}niveaux");
            root.transform.position = originOffset;
            _generatedRoot = root.transform;
            _firstRoomHasUndulatingFloor = false;

            BuildSharedTerrainArena(root.transform, rooms);
            Debug.Log($"[ProceduralArenaGenerator] Arène (Terrain partagé) générée : {rooms.Count} pièce(s), {levelCount} niveau(x), racine='{root.name}'.");

            if (teleportPlayerOnGenerate)
                TeleportPlayerToArena(root);
        }

        /// <summary>
        /// Brouillard + skybox : brouillard AERO (densité tirée au hasard) si aeroFogMaterial est assigné,
        /// sinon repli sur RenderSettings.fog basique.
        /// </summary>
        private void ApplyHorizonDressing(float terrainSizeX, float terrainSizeZ)
        {
            // halfExtent is half the larger terrain side and drives fog density and the camera far
            // plane.
            float halfExtent = Mathf.Max(terrainSizeX, terrainSizeZ) * 0.5f;
            Color horizonColor = new Color(0.72f, 0.78f, 0.85f);

            if (aeroFogMaterial != null)
            {
                RenderSettings.fog = false;
                // densité répartie de façon exponentielle entre 0 et 0.03
                float roll = Random.value;
                // roll 0 gives 0, roll 1 gives the maximum, and roll 0.5 gives about 24% of it, so
                // light fog is drawn more often.
                float density = FogDensityRandomMax * (Mathf.Pow(10f, roll) - 1f) / 9f;
                aeroFogMaterial.SetFloat("_Density", density);
                float densityT = Mathf.Clamp01(density / FogDensityRandomMax);
                // The densest fog (0.03) shrinks the fog distance to FogBubbleRadiusMin, and zero
                // density leaves it at FogBubbleRadiusMax.
                float maxDistance = Mathf.Lerp(FogBubbleRadiusMax, FogBubbleRadiusMin, densityT);
                aeroFogMaterial.SetFloat("_Max_Distance", maxDistance);
            }
            else
            {
                RenderSettings.fog = true;
                RenderSettings.fogMode = FogMode.ExponentialSquared;
                RenderSettings.fogColor = horizonColor;
                // With exponential-squared fog at distance halfExtent, (1.73)² ≈ 3 gives e^-3 ≈ 5%
                // visibility, so the terrain edge is nearly hidden; Max(1) avoids dividing by
                // zero.
                RenderSettings.fogDensity = 1.73f / Mathf.Max(1f, halfExtent);
            }

            var cam = Camera.main;
            if (cam != null)
                cam.farClipPlane = Mathf.Max(cam.farClipPlane, halfExtent * 2f);

            if (RenderSettings.skybox != null)
            {
                // A copy is edited so the shared skybox asset keeps its values. On each later call
                // the copy from the previous call is copied again, then destroyed.
                var sky = new Material(RenderSettings.skybox);
                if (RenderSettings.skybox == _skyboxCopy) Destroy(_skyboxCopy);
                if (sky.HasProperty("_SkyTint"))
                    sky.SetColor("_SkyTint", Color.Lerp(horizonColor, Color.white, 0.3f));
                if (sky.HasProperty("_GroundColor"))
                    sky.SetColor("_GroundColor", Color.Lerp(horizonColor, Color.black, 0.35f));
                if (sky.HasProperty("_Exposure"))
                    sky.SetFloat("_Exposure", 1.1f);
                RenderSettings.skybox = _skyboxCopy = sky;
            }
        }

        private void Awake()
        {
            // A random noise row per instance keeps fog drift from repeating the same pattern
            // across runs.
            _fogHeightNoiseSeed = Random.Range(0f, 1000f);
        }

        private void Update()
        {
            if (aeroFogMaterial == null) return;
            // The player is looked up again each frame until one is found, then cached.
            if (_fogPlayer == null)
                _fogPlayer = FindFirstObjectByType<PlayerCubeController>();
            if (_fogPlayer == null) return;

            // plafond de brouillard au-dessus du joueur, dérive lente (bruit de Perlin) dans fogHeightAboveGroundRange
            float playerY = _fogPlayer.transform.position.y;
            aeroFogMaterial.SetVector("_Fog_Center", _fogPlayer.transform.position);
            // Perlin noise gives a value of roughly 0 to 1 that changes slowly over time and picks
            // the height within the configured range.
            float drift = Mathf.PerlinNoise(Time.time * fogHeightDriftSpeed, _fogHeightNoiseSeed);
            float heightAboveGround = Mathf.Lerp(fogHeightAboveGroundRange.x, fogHeightAboveGroundRange.y, drift);
            aeroFogMaterial.SetFloat("_Height_Mask_Length", playerY + heightAboveGround);
        }

        public void ToggleAeroFog()
        {
            if (aeroFogMaterial == null)
            {
                Debug.LogWarning("[ProceduralArenaGenerator] ToggleAeroFog : aeroFogMaterial non assigné.");
                return;
            }
            // Disabling saves the current density and sets it to zero; enabling again restores the
            // saved value.
            _aeroFogDebugDisabled = !_aeroFogDebugDisabled;
            if (_aeroFogDebugDisabled)
            {
                _aeroFogSavedDensity = aeroFogMaterial.GetFloat("_Density");
                aeroFogMaterial.SetFloat("_Density", 0f);
            }
            else
            {
                aeroFogMaterial.SetFloat("_Density", _aeroFogSavedDensity);
            }
            Debug.Log("[ProceduralArenaGenerator] Fog AERO " + (_aeroFogDebugDisabled ? "désactivé" : "réactivé") + " (debug).");
        }

        public void CycleSceneLighting()
        {
            Light sun = null;
            // The first directional light returned is used; FindObjectsSortMode.None gives no set
            // order.
            foreach (var light in FindObjectsByType<Light>(FindObjectsSortMode.None))
            {
                if (light.type == LightType.Directional)
                {
                    sun = light;
                    break;
                }
            }
            if (sun == null)
            {
                Debug.LogWarning("[ProceduralArenaGenerator] CycleSceneLighting : aucune Directional Light trouvée.");
                return;
            }

            var presets = new (Vector3 rotation, Color color, float intensity, float ambient)[]
            {
                (new Vector3(50f, 330f, 0f), new Color(1f, 0.957f, 0.839f, 1f), 1f, 1f),
                (new Vector3(80f, 200f, 0f), new Color(1f, 0.98f, 0.92f, 1f), 1.5f, 1.3f),
                (new Vector3(12f, 60f, 0f), new Color(1f, 0.55f, 0.3f, 1f), 0.85f, 0.5f),
                (new Vector3(35f, 280f, 0f), new Color(0.78f, 0.82f, 0.9f, 1f), 0.6f, 0.75f),
            };
            // Advances from the stored index and wraps after the fourth preset, so repeated calls
            // loop through all four.
            _lightingPresetIndex = (_lightingPresetIndex + 1) % presets.Length;
            var preset = presets[_lightingPresetIndex];
            sun.transform.rotation = Quaternion.Euler(preset.rotation);
            sun.color = preset.color;
            sun.intensity = preset.intensity;
            RenderSettings.ambientIntensity = preset.ambient;
            Debug.Log(string.Format("[ProceduralArenaGenerator] Éclairage : préréglage {0}/{1} (rot={2}, intensité={3}).",
                _lightingPresetIndex + 1, presets.Length, preset.rotation, preset.intensity));
        }
    }
}
