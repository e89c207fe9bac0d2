/*
 * Plants trees over zone shapes in two passes, then builds markers for points of interest, lake
 * water levels and river water meshes. Each candidate point is given to the shape with the largest
 * EdgeDist, and a zone plants only on points it owns, is inside of, and did not reach through a
 * wall. Points inside non-Bosquet points of interest, near roads or too far up a mountain foot are
 * also skipped. SpawnZoneForest ends by calling BuildPointOfInterestMarkers, which computes every
 * lake level once. That method publishes LastLakes, bumps LakeSnapshotVersion, and passes the lake
 * levels to BuildRiverMarkers so river ends meet the lake surfaces.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Antigravity.Combat
{
    public partial class ProceduralArenaGenerator : MonoBehaviour
    {
        /// <summary>
        /// Places one random tree prefab at terrain height with a random yaw, rescales it, and
        /// swaps its box colliders for one capsule trunk. The Y is the terrain's world height minus
        /// the parent's world Y. Scaling aims the bounds diagonal at targetHeight: with wallHeight
        /// 10, fill 4 and a factor of 0.5 the target is 20, so a prefab whose bounds diagonal is 5
        /// is scaled by 4.
        /// </summary>
        private void SpawnOneTree(Transform parent, Terrain terrain, GameObject[] treePrefabs, float px, float pz)
        {
            Vector3 worldPoint = parent.TransformPoint(new Vector3(px, 0f, pz));
            float localY = terrain.SampleHeight(worldPoint) + terrain.transform.position.y;
            GameObject prefab = treePrefabs[Random.Range(0, treePrefabs.Length)];
            GameObject tree = Object.Instantiate(prefab, parent);
            tree.transform.localPosition = new Vector3(px, localY - parent.position.y, pz);
            tree.transform.localRotation = Quaternion.Euler(0f, Random.Range(0f, 360f), 0f);

            Renderer r = tree.GetComponentInChildren<Renderer>();
            // A tree with no renderer or near-zero bounds keeps its prefab scale and colliders and
            // gets no trunk capsule.
            if (r == null || r.bounds.size.magnitude <= 0.001f) return;
            float fill = Random.Range(2.5f, 5f);
            // The two random factors multiply, so targetHeight ranges from 0.5 to 2.75 times
            // wallHeight.
            float targetHeight = Random.Range(0.2f, 0.55f) * wallHeight * fill;
            // bounds.size.magnitude is the full 3D diagonal, not the height, so wide trees come
            // out shorter than targetHeight.
            tree.transform.localScale *= targetHeight / r.bounds.size.magnitude;

            // DestroyImmediate removes each box collider at once. Only the capsule added below
            // remains as the tree's collision.
            foreach (BoxCollider col in tree.GetComponentsInChildren<BoxCollider>())
            {
                Object.DestroyImmediate(col);
            }

            // The bounds corners are brought back into tree-local space because collider sizes are
            // multiplied by the transform's scale. Measuring in world units would apply the scale
            // twice.
            Vector3 localMin = tree.transform.InverseTransformPoint(r.bounds.min);
            Vector3 localMax = tree.transform.InverseTransformPoint(r.bounds.max);
            // Abs keeps the height positive whatever the order of the converted corners.
            float modelHeight = Mathf.Abs(localMax.y - localMin.y);
            CapsuleCollider trunk = tree.AddComponent<CapsuleCollider>();
            trunk.direction = 1; // Y
            trunk.radius = GetTreeBaseRadius(prefab);
            trunk.height = modelHeight * 0.85f;
            // Centring at half the height makes the capsule run from the tree's local origin up to
            // 85% of the model height.
            trunk.center = new Vector3(0f, trunk.height * 0.5f, 0f);
            trunk.material = GetLowFrictionTreeMaterial();
        }

        /// <summary>
        /// Returns true when p lies within any point of interest other than a Bosquet, or inside
        /// any road's flatten band (a proximity factor above zero). Both planting passes skip such
        /// points, so Bosquet areas still get trees.
        /// </summary>
        private bool IsInsideTreeExcludingPoi(ZoneShape owner, Vector2 p)
        {
            foreach (ZonePointOfInterest poi in owner.pointsOfInterest)
            {
                if (poi.type != PoiType.Bosquet && Vector2.Distance(p, poi.position) < poi.radius) return true;
            }
            foreach (ZoneRoad r in owner.roads)
            {
                if (PathProximityFactor(p.x, p.y, r.points, r.flattenHalfWidth) > 0f) return true;
            }
            return false;
        }

        /// <summary>
        /// Plants the interior on a jittered grid per zone, then plants up to seven staggered rings
        /// inside each contour, then builds the markers. Both passes run the same ownership test
        /// against every shape in shapeList. This costs zones × samples × shapes EdgeDist calls.
        /// </summary>
        private void SpawnZoneForest(Transform parent, Terrain terrain, List<ZoneShape> shapeList,
            float minX, float minZ, float sizeX, float sizeZ, GameObject[] treePrefabs)
        {
            foreach (ZoneShape zone in shapeList)
            {
                // The grid step is a twentieth of the smaller radius, clamped to 3..8. Radii
                // 100×60 give 60/20 = 3. A 200×200 zone gives 10, which clamps to 8.
                float step = Mathf.Clamp(Mathf.Min(zone.radiusX, zone.radiusZ) / 20f, 3f, 8f);
                // The sampled square is 10% larger than the larger radius on each side, so points
                // up to the rim of an elongated zone get tested.
                float half = Mathf.Max(zone.radiusX, zone.radiusZ) * 1.1f;

                // Passe 1 : remplissage de l'intérieur de la zone.
                for (float u = -half; u <= half; u += step)
                {
                    for (float v = -half; v <= half; v += step)
                    {
                        // The jitter is at most 15% of a step, which breaks up visible rows
                        // without letting neighbouring samples cross.
                        float jx = Random.Range(-step * 0.15f, step * 0.15f);
                        float jz = Random.Range(-step * 0.15f, step * 0.15f);
                        // v runs along world X and u along Z. The zone centre is a Vector2 whose y
                        // holds the Z coordinate.
                        float px = zone.center.x + v + jx;
                        float pz = zone.center.y + u + jz;
                        Vector2 p = new Vector2(px, pz);
                        float bestSigned = float.MinValue;
                        bool bestLeakedThroughWall = false;
                        float bestPathW = float.MinValue;
                        ZoneShape bestShape = null;
                        for (int i = 0; i < shapeList.Count; i++)
                        {
                            float signedDist = shapeList[i].EdgeDist(p, out bool leakedThroughWall, out float pathW);
                            if (pathW > bestPathW)
                            {
                                bestPathW = pathW;
                            }
                            if (signedDist > bestSigned)
                            {
                                bestSigned = signedDist;
                                bestLeakedThroughWall = leakedThroughWall;
                                bestShape = shapeList[i];
                            }
                        }
                        // The point belongs to whichever shape has the largest signed distance, so
                        // where zones overlap only one of them plants there. The loop continues
                        // unless that owner is the current zone, the point is inside it, and it did
                        // not leak through a wall. bestPathW is still the maximum over all shapes,
                        // whichever shape wins.
                        if (bestShape != zone || bestSigned <= 0f || bestLeakedThroughWall || bestShape == null) continue;
                        if (IsInsideTreeExcludingPoi(bestShape, p)) continue;
                        // The mountain factor receives the widest path width found over all
                        // shapes, not only that of the owning shape.
                        float mFactor = SharedMountainFactorAt(px, pz, bestSigned, bestPathW, bestShape);
                        // Aucun arbre au-delà de 0.3 sur la racine des monts, de moins en moins en s'en approchant.
                        if (mFactor > 0.3f) continue;
                        // passableFactor goes from 1 when mFactor is 0 down to 0.15 when mFactor is
                        // 0.3, thinning trees as the mountain foot gets closer.
                        float passableFactor = Mathf.Lerp(1f, 0.15f, Mathf.InverseLerp(0f, 0.3f, mFactor));
                        // Depth inside the shape is measured as a fraction of its average radius.
                        // With AvgRadius 50, a point 2 inside gives 0.04, which is a dense border
                        // with three attempts. A point 5 inside gives 0.1 and density 0.65.
                        // Anything from 7.5 inside onward uses the interior density.
                        float edgeFactor = Mathf.Clamp01(bestSigned / bestShape.AvgRadius);
                        int treeAttempts = 1;
                        float density;
                        if (edgeFactor < 0.05f)
                        {
                            density = 1f;
                            treeAttempts = 3;
                        }
                        else if (edgeFactor < 0.15f)
                        {
                            density = 0.65f;
                        }
                        else
                        {
                            // Zones with fullForestRoom roll a new interior density per point.
                            // Other zones keep a sparse interior of 0.05, so their trees
                            // concentrate near the edge.
                            density = bestShape.fullForestRoom ? Random.Range(0.25f, 0.45f) : 0.05f;
                        }
                        density = density * passableFactor;
                        // Non-forest kinds keep 12% of the density. A border point at full
                        // passability drops from 1 to 0.12.
                        density = bestShape.kind != ZoneKind.Foret ? density * 0.12f : density;
                        for (int attempt = 0; attempt < treeAttempts; attempt++)
                        {
                            // Each attempt rolls on its own, so a border point can yield zero to
                            // three trees.
                            if (Random.value > density) continue;
                            // The first attempt sits on the jittered grid point. The extra border
                            // attempts scatter up to 2.2 units away to form clumps.
                            float ox = attempt > 0 ? Random.Range(-2.2f, 2.2f) : 0f;
                            float oz = attempt > 0 ? Random.Range(-2.2f, 2.2f) : 0f;
                            SpawnOneTree(parent, terrain, treePrefabs, px + ox, pz + oz);
                        }
                    }
                }
            }

            // Passe 2 : anneaux d'arbres décalés le long du contour de chaque zone.
            foreach (ZoneShape zone in shapeList)
            {
                // About one tree per 1.2 units of circumference, with at least 12 per ring.
                // AvgRadius 20 gives 2π·20/1.2 ≈ 104.7, rounded to 105.
                int ringCount = Mathf.Max(12, Mathf.RoundToInt(Mathf.PI * 2f * zone.AvgRadius / 1.2f));
                // Seven rings, each 1.2 units further in than the last, after a base inset of 3%
                // of the average radius. AvgRadius 20 puts ring 0 at 0.6 and ring 6 at 7.8 inside
                // the contour.
                for (int ring = 0; ring < 7; ring++)
                {
                    // Odd rings are rotated by half an angular step, so their trees fall between
                    // those of the neighbouring rings.
                    float phase = ring % 2 == 0 ? 0f : Mathf.PI * 2f / ringCount * 0.5f;
                    float inset = zone.AvgRadius * 0.03f + ring * 1.2f;
                    for (int k = 0; k < ringCount; k++)
                    {
                        float angle = (float)k / ringCount * Mathf.PI * 2f + phase;
                        // RadiusAt follows the zone's actual contour in that direction. Points
                        // where the inset exceeds the contour radius are dropped.
                        float radius = zone.RadiusAt(angle) - inset;
                        if (radius <= 0f) continue;
                        Vector2 p = new Vector2(zone.center.x + Mathf.Cos(angle) * radius, zone.center.y + Mathf.Sin(angle) * radius);
                        float bestSigned = float.MinValue;
                        bool bestLeakedThroughWall = false;
                        float bestPathW = float.MinValue;
                        ZoneShape bestShape = null;
                        for (int i = 0; i < shapeList.Count; i++)
                        {
                            float signedDist = shapeList[i].EdgeDist(p, out bool leakedThroughWall, out float pathW);
                            if (pathW > bestPathW)
                            {
                                bestPathW = pathW;
                            }
                            if (signedDist > bestSigned)
                            {
                                bestSigned = signedDist;
                                bestLeakedThroughWall = leakedThroughWall;
                                bestShape = shapeList[i];
                            }
                        }
                        // Same ownership test as pass 1: the zone must own the point, contain it,
                        // and not have reached it through a wall.
                        if (bestShape != zone || bestSigned <= 0f || bestLeakedThroughWall) continue;
                        if (IsInsideTreeExcludingPoi(zone, p)) continue;
                        // Unlike pass 1, rings stop sharply at a mountain factor of 0.3, with no
                        // thinning below it.
                        if (SharedMountainFactorAt(p.x, p.y, bestSigned, bestPathW, zone) > 0.3f) continue;
                        // Forest zones plant every ring point that passes the tests, other kinds
                        // about half of them.
                        float chance = zone.kind == ZoneKind.Foret ? 1f : 0.5f;
                        if (Random.value > chance) continue;
                        SpawnOneTree(parent, terrain, treePrefabs, p.x, p.y);
                    }
                }
            }

            // Markers and water are built after all trees.
            BuildPointOfInterestMarkers(parent, terrain, shapeList);
        }

        /// <summary>
        /// Marqueurs des points d'intérêt : surface d'eau pour les lacs (si forestLakeMaterial est assigné),
        /// cube coloré sinon ; publie la liste des lacs puis construit les rivières.
        /// </summary>
        private void BuildPointOfInterestMarkers(Transform parent, Terrain terrain, List<ZoneShape> shapeList)
        {
            // Lakes from every zone and rivers from every zone are gathered first, so water levels
            // are computed once across the whole arena. Lakes and rivers can then take each other
            // into account, and the rivers below reuse the same levels.
            List<LakeInfo> lakes = new List<LakeInfo>();
            List<ZonePointOfInterest> lakePois = new List<ZonePointOfInterest>();
            foreach (ZoneShape zone in shapeList)
            {
                foreach (ZonePointOfInterest poi in zone.pointsOfInterest)
                {
                    if (poi.type == PoiType.Lac) lakePois.Add(poi);
                }
            }
            List<ZoneRiver> rivers = new List<ZoneRiver>();
            foreach (ZoneShape zone in shapeList)
            {
                rivers.AddRange(zone.rivers);
            }
            // The result holds one entry per lake, so the lookup below always finds the lake being
            // drawn.
            var lakeWaterLevels = ComputeLakeWaterLevels(parent, terrain, lakePois, rivers);
            foreach (ZoneShape zone in shapeList)
            {
                foreach (ZonePointOfInterest poi in zone.pointsOfInterest)
                {
                    if (poi.type == PoiType.Lac)
                    {
                        // Every lake is recorded in the published list, including those that fall
                        // back to a cube because forestLakeMaterial is missing.
                        lakes.Add(new LakeInfo { radius = poi.radius, depth = poi.lakeDepth });
                    }
                    if (poi.type == PoiType.Lac && forestLakeMaterial != null)
                    {
                        var levels = lakeWaterLevels[poi];
                        BuildLakeMarker(parent, terrain, poi, levels.waterY, levels.depth);
                        continue;
                    }
                    // Repli : cube coloré (autres POI, ou lac sans matériau d'eau).
                    Vector3 worldPoint = parent.TransformPoint(new Vector3(poi.position.x, 0f, poi.position.y));
                    float localY = terrain.SampleHeight(worldPoint) + terrain.transform.position.y;
                    GameObject marker = GameObject.CreatePrimitive(PrimitiveType.Cube);
                    marker.name = $"POI_{poi.type}";
                    // The primitive's collider is removed, so markers are visual only.
                    Object.DestroyImmediate(marker.GetComponent<Collider>());
                    marker.transform.SetParent(parent, false);
                    // The cube is 2 units tall and centred 1 above the ground, so its bottom rests
                    // on the sampled terrain height.
                    marker.transform.localPosition = new Vector3(poi.position.x, localY - parent.position.y + 1f, poi.position.y);
                    // The horizontal size equals the radius, so the cube covers half the radius on
                    // each side of the centre.
                    marker.transform.localScale = new Vector3(poi.radius, 2f, poi.radius);
                    marker.GetComponent<MeshRenderer>().sharedMaterial = MakeMaterial(PoiMarkerColor(poi.type));
                }
            }
            // The counter increases on each rebuild. A reader that compares it with a stored value
            // can tell that a new lake list was published.
            LastLakes = lakes;
            LakeSnapshotVersion++;

            // Rivers are built last, with the same lake levels the lake surfaces used.
            BuildRiverMarkers(parent, terrain, shapeList, lakeWaterLevels);
        }

        private void BuildRiverMarkers(Transform parent, Terrain terrain, List<ZoneShape> shapeList,
            Dictionary<ZonePointOfInterest, (float waterY, float depth)> lakeWaterLevels)
        {
            // Without the water material no river is built, matching the cube fallback used for
            // lakes.
            if (forestLakeMaterial == null) return;
            foreach (ZoneShape zone in shapeList)
            {
                foreach (ZoneRiver river in zone.rivers)
                {
                    // Each end takes its lake's water level when it is attached to a known lake,
                    // otherwise the terrain height at the end point.
                    float startWaterY = RiverEndWaterY(river.startLake, river.points[0], parent, terrain, lakeWaterLevels);
                    float endWaterY = RiverEndWaterY(river.endLake, river.points[river.points.Count - 1], parent, terrain, lakeWaterLevels);
                    if (river.template != null)
                    {
                        BuildRiverMeshFromTemplate(parent, terrain, river, startWaterY, endWaterY);
                    }
                    else
                    {
                        BuildRiverMesh(parent, river, startWaterY, endWaterY);
                    }
                }
            }
        }

        /// <summary>
        /// A lake's computed level wins. If the lake is null or was not computed, the terrain is
        /// sampled under the point, and the result is a world-space height like the lake levels.
        /// </summary>
        private float RiverEndWaterY(ZonePointOfInterest lake, Vector2 point, Transform parent, Terrain terrain,
            Dictionary<ZonePointOfInterest, (float waterY, float depth)> lakeWaterLevels)
        {
            if (lake != null && lakeWaterLevels.TryGetValue(lake, out var lw)) return lw.waterY;
            Vector3 w = parent.TransformPoint(new Vector3(point.x, 0f, point.y));
            return terrain.SampleHeight(w) + terrain.transform.position.y;
        }

        /// <summary>
        /// Rivière à partir de son image template : grille 121×121 posée sur l'emprise du template,
        /// chaque cellule est projetée sur la ligne médiane de la rivière. La surface suit la hauteur
        /// des berges (lissée), rejoint le niveau des lacs aux deux extrémités, et une jupe de 2 m
        /// plonge sous le terrain autour de l'eau.
        /// </summary>
        private void BuildRiverMeshFromTemplate(Transform parent, Terrain terrain, ZoneRiver river, float startY, float endY)
        {
            // The sine is negated before use. The same pair rotates grid offsets into position
            // and, transposed, turns directions back into grid steps, so all three stay
            // consistent.
            float cos = river.templateCos;
            float sin = -river.templateSin;
            // 121 vertices give 120 intervals per side, so col/120 and row/120 span the texture's
            // 0..1 range exactly.
            int grid = 121;
            Vector2[,] cellWorld = new Vector2[grid, grid];
            float[,] heights = new float[grid, grid];
            List<Vector2> points = river.points;
            int pointCount = points.Count;
            // The cumulative arc length at each centreline point lets any projection be expressed
            // as a 0..1 fraction of the whole river.
            float[] cumulative = new float[pointCount];
            float totalLength = 0f;
            cumulative[0] = 0f;
            for (int i = 1; i < pointCount; i++)
            {
                totalLength += Vector2.Distance(points[i - 1], points[i]);
                cumulative[i] = totalLength;
            }
            // The floor of 0.01 keeps a river whose points all coincide from dividing by zero.
            if (totalLength < 0.01f) totalLength = 0.01f;

            // Échantillonnage : position monde, masque d'eau, avancement le long de la rivière, sol.
            float[,] ground = new float[grid, grid];
            float[,] along = new float[grid, grid];
            bool[,] isWater = new bool[grid, grid];
            for (int row = 0; row < grid; row++)
            {
                for (int col = 0; col < grid; col++)
                {
                    float u = col / 120f;
                    float v = row / 120f;
                    // The cell offset is centred on the template, spans
                    // LakeTemplateCoveredWorldSize, and is then rotated, scaled by templateScale
                    // and moved to templateOrigin. Values are in the parent's local space, the
                    // same space as river.points.
                    Vector2 local = new Vector2((u - 0.5f) * LakeTemplateCoveredWorldSize, (v - 0.5f) * LakeTemplateCoveredWorldSize);
                    Vector2 rotated = new Vector2(local.x * cos - local.y * sin, local.x * sin + local.y * cos) * river.templateScale;
                    Vector2 world = river.templateOrigin + rotated;
                    cellWorld[row, col] = world;

                    Color pixel = river.template.GetPixelBilinear(u, v);
                    // Green, blue and alpha together form the water mask, and red does not count.
                    float mask = Mathf.Clamp01(pixel.g + pixel.b + pixel.a);
                    // Cells that fall mostly inside the start or end lake are made dry, so the
                    // river surface does not overlap the lake surface.
                    if (river.startLake != null && SampleLake(river.startLake, world, 0f).lakeWeight > 0.5f)
                    {
                        mask = 0f;
                    }
                    else if (river.endLake != null && SampleLake(river.endLake, world, 0f).lakeWeight > 0.5f)
                    {
                        mask = 0f;
                    }
                    isWater[row, col] = mask >= 0.3f;

                    // Finds the nearest point on the centreline polyline and converts it to an
                    // arc-length fraction. With segments of 10 and 30 (total 40), a cell nearest
                    // the midpoint of the second segment gets (10 + 15) / 40 = 0.625.
                    float bestT = 0f;
                    float bestSq = float.MaxValue;
                    for (int s = 0; s < pointCount - 1; s++)
                    {
                        Vector2 a = points[s];
                        Vector2 ab = points[s + 1] - a;
                        float lenSq = Mathf.Max(0.0001f, ab.sqrMagnitude);
                        float t = Mathf.Clamp01(Vector2.Dot(world - a, ab) / lenSq);
                        Vector2 closest = a + ab * t;
                        float distSq = (world - closest).sqrMagnitude;
                        if (distSq < bestSq)
                        {
                            bestSq = distSq;
                            bestT = (cumulative[s] + t * ab.magnitude) / totalLength;
                        }
                    }
                    along[row, col] = bestT;

                    Vector3 worldPoint = parent.TransformPoint(new Vector3(world.x, 0f, world.y));
                    // Ground is kept in world height. Later steps subtract the parent's Y when
                    // storing vertex heights.
                    ground[row, col] = terrain.SampleHeight(worldPoint) + terrain.transform.position.y;
                }
            }

            // cellSize is the distance between neighbouring cells. A covered size of 120 at scale
            // 1 gives 1 unit, and then blurRadius is 15 cells.
            float cellSize = Mathf.Max(0.01f, river.templateScale * (LakeTemplateCoveredWorldSize / 120f));

            // Sol lissé (flou boîte séparable sur ~15 m) pour estimer la pente transversale.
            int blurRadius = Mathf.Max(1, Mathf.RoundToInt(15f / cellSize));
            // The blur is separable: rows are averaged into blurH, then columns into smoothGround.
            // Near the grid edge only in-range cells are counted, so border windows average fewer
            // samples.
            float[,] blurH = new float[grid, grid];
            float[,] smoothGround = new float[grid, grid];
            for (int row = 0; row < grid; row++)
            {
                for (int col = 0; col < grid; col++)
                {
                    float sum = 0f;
                    int n = 0;
                    for (int k = -blurRadius; k <= blurRadius; k++)
                    {
                        int c = col + k;
                        if (c < 0 || c >= grid) continue;
                        sum += ground[row, c];
                        n++;
                    }
                    blurH[row, col] = sum / n;
                }
            }
            for (int row = 0; row < grid; row++)
            {
                for (int col = 0; col < grid; col++)
                {
                    float sum = 0f;
                    int n = 0;
                    for (int k = -blurRadius; k <= blurRadius; k++)
                    {
                        int r = row + k;
                        if (r < 0 || r >= grid) continue;
                        sum += blurH[r, col];
                        n++;
                    }
                    smoothGround[row, col] = sum / n;
                }
            }

            // Cellules de berge : première cellule sèche voisine d'une cellule d'eau.
            List<Vector2> bankPositions = new List<Vector2>();
            // Only interior cells are scanned so all four neighbours exist. Each water cell adds
            // at most its first dry neighbour, checked in the order +col, −col, +row, −row. A dry
            // cell next to several water cells can therefore appear several times.
            List<float> bankHeights = new List<float>();
            int[] dirCol = { 1, -1, 0, 0 };
            int[] dirRow = { 0, 0, 1, -1 };
            for (int row = 1; row < grid - 1; row++)
            {
                for (int col = 1; col < grid - 1; col++)
                {
                    if (!isWater[row, col]) continue;
                    for (int dir = 0; dir < 4; dir++)
                    {
                        int nc = col + dirCol[dir];
                        int nr = row + dirRow[dir];
                        if (!isWater[nr, nc])
                        {
                            bankPositions.Add(cellWorld[nr, nc]);
                            bankHeights.Add(ground[nr, nc]);
                            break;
                        }
                    }
                }
            }

            // Hauteur de l'eau : moyenne des deux berges trouvées perpendiculairement à la pente,
            // sinon moyenne pondérée des berges proches.
            int probe = Mathf.Max(2, Mathf.RoundToInt(10f / cellSize));
            int maxReach = Mathf.RoundToInt(40f / cellSize);
            for (int row = 0; row < grid; row++)
            {
                for (int col = 0; col < grid; col++)
                {
                    if (!isWater[row, col])
                    {
                        // Dry cells store plain ground. Those within the skirt distance are
                        // overwritten later.
                        heights[row, col] = ground[row, col] - parent.position.y;
                        continue;
                    }

                    int colPlus = Mathf.Clamp(col + probe, 0, grid - 1);
                    int colMinus = Mathf.Clamp(col - probe, 0, grid - 1);
                    int rowPlus = Mathf.Clamp(row + probe, 0, grid - 1);
                    int rowMinus = Mathf.Clamp(row - probe, 0, grid - 1);
                    // A central difference on the smoothed ground gives the slope in grid axes. It
                    // is then rotated into the parent's X/Z axes.
                    float gradCol = smoothGround[row, colPlus] - smoothGround[row, colMinus];
                    float gradRow = smoothGround[rowPlus, col] - smoothGround[rowMinus, col];
                    float gradX = gradCol * cos - gradRow * sin;
                    float gradZ = gradCol * sin + gradRow * cos;
                    float gradLen = Mathf.Sqrt(gradX * gradX + gradZ * gradZ);
                    float leftBank = float.NaN;
                    float rightBank = float.NaN;
                    if (gradLen > 0.01f)
                    {
                        // Unit vector perpendicular to the slope, along the local level line.
                        // Walking it both ways from the cell reaches the first dry cell on each
                        // side.
                        float perpX = -gradZ / gradLen;
                        float perpZ = gradX / gradLen;
                        // The transposed rotation turns the X/Z direction back into fractional
                        // column and row steps.
                        float stepCol = perpX * cos + perpZ * sin;
                        float stepRow = -perpX * sin + perpZ * cos;
                        for (int k = 1; k <= maxReach; k++)
                        {
                            // Rounding step·k follows an approximately straight line of cells.
                            // Leaving the grid stops the walk and leaves that side as NaN.
                            int c = col + Mathf.RoundToInt(stepCol * k);
                            int r = row + Mathf.RoundToInt(stepRow * k);
                            if (c < 0 || c >= grid || r < 0 || r >= grid) break;
                            if (!isWater[r, c])
                            {
                                leftBank = ground[r, c];
                                break;
                            }
                        }
                        for (int k = 1; k <= maxReach; k++)
                        {
                            int c = col - Mathf.RoundToInt(stepCol * k);
                            int r = row - Mathf.RoundToInt(stepRow * k);
                            if (c < 0 || c >= grid || r < 0 || r >= grid) break;
                            if (!isWater[r, c])
                            {
                                rightBank = ground[r, c];
                                break;
                            }
                        }
                    }

                    float bankY;
                    if (!float.IsNaN(leftBank) && !float.IsNaN(rightBank))
                    {
                        bankY = (leftBank + rightBank) * 0.5f;
                    }
                    else if (!float.IsNaN(leftBank))
                    {
                        bankY = leftBank;
                    }
                    else if (!float.IsNaN(rightBank))
                    {
                        bankY = rightBank;
                    }
                    else
                    {
                        // No bank was found along the level line. The fallback weights bank
                        // samples by 1/(dist+1), smoothly faded to zero between 12 and 25 units.
                        // At 5 units the weight is 1/6. At 18.5 the fade is 0.5, giving 0.5/19.5.
                        // With nothing within 25 the nearest bank is used, and with no banks at
                        // all the cell's own ground.
                        Vector2 here = cellWorld[row, col];
                        float weightSum = 0f;
                        float heightSum = 0f;
                        float nearestDist = float.MaxValue;
                        float nearestHeight = ground[row, col];
                        for (int b = 0; b < bankPositions.Count; b++)
                        {
                            float dist = Vector2.Distance(here, bankPositions[b]);
                            if (dist < nearestDist)
                            {
                                nearestDist = dist;
                                nearestHeight = bankHeights[b];
                            }
                            if (dist <= 25f)
                            {
                                float weight = (1f - Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(12f, 25f, dist))) / (dist + 1f);
                                weightSum += weight;
                                heightSum += weight * bankHeights[b];
                            }
                        }
                        bankY = weightSum > 0.0001f ? heightSum / weightSum : nearestHeight;
                    }

                    // The surface is kept at least 0.4 above the ground under the cell, even where
                    // the banks are lower.
                    float waterY = Mathf.Max(bankY, ground[row, col] + 0.4f);
                    float t = along[row, col];
                    float finalY = waterY;
                    // The first and last 12% of the length blend into the lake or end levels. At t
                    // = 0.06 the height is halfway between the bank level and startY, at t = 0
                    // exactly startY. The same holds in reverse near t = 1.
                    if (t < 0.12f)
                    {
                        finalY = Mathf.Lerp(waterY, startY, 1f - t / 0.12f);
                    }
                    else if (t > 0.88f)
                    {
                        finalY = Mathf.Lerp(waterY, endY, (t - 0.88f) / 0.12f);
                    }
                    heights[row, col] = finalY - parent.position.y;
                }
            }

            // Lissage de la surface (2 passes, flou boîte limité aux cellules d'eau).
            int smoothRadius = 2;
            float[,] pass = new float[grid, grid];
            float[,] smoothed = (float[,])heights.Clone();
            for (int iteration = 0; iteration < 2; iteration++)
            {
                float[,] source = iteration == 0 ? heights : smoothed;
                for (int row = 0; row < grid; row++)
                {
                    for (int col = 0; col < grid; col++)
                    {
                        if (!isWater[row, col]) continue;
                        float sum = 0f;
                        int n = 0;
                        for (int k = -smoothRadius; k <= smoothRadius; k++)
                        {
                            int c = col + k;
                            if (c >= 0 && c < grid && isWater[row, c])
                            {
                                sum += source[row, c];
                                n++;
                            }
                        }
                        pass[row, col] = n > 0 ? sum / n : source[row, col];
                    }
                }
                for (int row = 0; row < grid; row++)
                {
                    for (int col = 0; col < grid; col++)
                    {
                        if (!isWater[row, col]) continue;
                        float sum = 0f;
                        int n = 0;
                        for (int k = -smoothRadius; k <= smoothRadius; k++)
                        {
                            int r = row + k;
                            if (r >= 0 && r < grid && isWater[r, col])
                            {
                                sum += pass[r, col];
                                n++;
                            }
                        }
                        smoothed[row, col] = n > 0 ? sum / n : pass[row, col];
                    }
                }
            }
            heights = smoothed;

            // Jupe : les cellules sèches à moins de 2 m de l'eau plongent de la surface vers le sol - 0.5.
            int skirtCells = Mathf.Max(1, Mathf.CeilToInt(2f / cellSize));
            bool[,] covered = new bool[grid, grid];
            int[,] nearestRow = new int[grid, grid];
            int[,] nearestCol = new int[grid, grid];
            float[,] skirtDist = new float[grid, grid];
            for (int row = 0; row < grid; row++)
            {
                for (int col = 0; col < grid; col++)
                {
                    if (isWater[row, col])
                    {
                        covered[row, col] = true;
                        continue;
                    }
                    float bestSq = float.MaxValue;
                    int bestRow = -1;
                    int bestCol = -1;
                    for (int dr = -skirtCells; dr <= skirtCells; dr++)
                    {
                        int r = row + dr;
                        if (r < 0 || r >= grid) continue;
                        for (int dc = -skirtCells; dc <= skirtCells; dc++)
                        {
                            int c = col + dc;
                            if (c < 0 || c >= grid) continue;
                            float distSq = dc * dc + dr * dr;
                            if (distSq <= skirtCells * skirtCells && isWater[r, c] && distSq < bestSq)
                            {
                                bestSq = distSq;
                                bestRow = r;
                                bestCol = c;
                            }
                        }
                    }
                    if (bestRow >= 0)
                    {
                        covered[row, col] = true;
                        nearestRow[row, col] = bestRow;
                        nearestCol[row, col] = bestCol;
                        // The distance to the nearest water cell is stored in world units for the
                        // blend below.
                        skirtDist[row, col] = Mathf.Sqrt(bestSq) * cellSize;
                    }
                }
            }
            for (int row = 0; row < grid; row++)
            {
                for (int col = 0; col < grid; col++)
                {
                    // Dry cells beyond the skirt keep their ground height but stay uncovered, so
                    // no triangles use them.
                    if (isWater[row, col] || !covered[row, col]) continue;
                    // The skirt starts at the smoothed height of its nearest water cell and sinks
                    // linearly to 0.5 below its own ground at 2 units. A cell 1 unit from the
                    // water sits halfway.
                    float edgeY = heights[nearestRow[row, col], nearestCol[row, col]] + parent.position.y;
                    float belowGround = ground[row, col] - 0.5f;
                    float blend = Mathf.Clamp01(skirtDist[row, col] / 2f);
                    heights[row, col] = Mathf.Lerp(edgeY, belowGround, blend) - parent.position.y;
                }
            }

            // Vertices use the same parent-local X/Z as cellWorld, and the mesh object is parented
            // without keeping world position, so they land where they were sampled.
            Vector3[] vertices = new Vector3[grid * grid];
            for (int row = 0; row < grid; row++)
            {
                for (int col = 0; col < grid; col++)
                {
                    vertices[row * grid + col] = new Vector3(cellWorld[row, col].x, heights[row, col], cellWorld[row, col].y);
                }
            }

            // 120 × 120 quads with 6 indices each is at most 86,400 indices, the capacity reserved
            // here.
            List<int> triangles = new List<int>(86400);
            for (int row = 0; row < grid - 1; row++)
            {
                for (int col = 0; col < grid - 1; col++)
                {
                    // A quad is emitted only when all four corners are water or skirt, so the mesh
                    // ends at the skirt's outer edge.
                    if (!covered[row, col] || !covered[row, col + 1] || !covered[row + 1, col] || !covered[row + 1, col + 1]) continue;
                    int i00 = row * grid + col;
                    int i01 = row * grid + col + 1;
                    int i10 = (row + 1) * grid + col;
                    int i11 = (row + 1) * grid + col + 1;
                    triangles.Add(i00);
                    triangles.Add(i10);
                    triangles.Add(i01);
                    triangles.Add(i01);
                    triangles.Add(i10);
                    triangles.Add(i11);
                }
            }
            // A template with no water cells creates no mesh or object.
            if (triangles.Count == 0) return;

            Mesh mesh = new Mesh { name = "RiviereMesh_Template" };
            mesh.vertices = vertices;
            mesh.triangles = triangles.ToArray();
            mesh.RecalculateNormals();
            mesh.RecalculateBounds();
            GameObject water = new GameObject("Riviere_Eau");
            water.transform.SetParent(parent, false);
            water.AddComponent<MeshFilter>().sharedMesh = mesh;
            water.AddComponent<MeshRenderer>().sharedMaterial = forestLakeMaterial;
        }

        /// <summary>
        /// Rivière sans template : ruban le long de la ligne médiane, niveau interpolé
        /// linéairement entre l'amont et l'aval selon la distance parcourue.
        /// </summary>
        private void BuildRiverMesh(Transform parent, ZoneRiver river, float startY, float endY)
        {
            int count = river.points.Count;
            if (count < 2) return;
            float halfWidth = river.halfWidth + 0.5f;
            float[] cumulative = new float[count];
            float totalLength = 0f;
            cumulative[0] = 0f;
            for (int i = 1; i < count; i++)
            {
                totalLength += Vector2.Distance(river.points[i - 1], river.points[i]);
                cumulative[i] = totalLength;
            }
            if (totalLength < 0.01f) totalLength = 0.01f;

            Vector3[] vertices = new Vector3[count * 2];
            for (int i = 0; i < count; i++)
            {
                // Each point uses the direction of the segment leaving it, and the last point uses
                // the incoming segment.
                Vector2 dir = i < count - 1
                    ? (river.points[i + 1] - river.points[i]).normalized
                    : (river.points[i] - river.points[i - 1]).normalized;
                // The normal is the direction turned a quarter turn, and the two edges sit at
                // ±halfWidth along it.
                Vector2 normal = new Vector2(-dir.y, dir.x);
                float y = Mathf.Lerp(startY, endY, cumulative[i] / totalLength) - parent.position.y;
                Vector2 left = river.points[i] - normal * halfWidth;
                Vector2 right = river.points[i] + normal * halfWidth;
                vertices[i * 2] = new Vector3(left.x, y, left.y);
                vertices[i * 2 + 1] = new Vector3(right.x, y, right.y);
            }

            // Two triangles per segment, six indices each.
            int[] triangles = new int[(count - 1) * 6];
            int t = 0;
            for (int i = 0; i < count - 1; i++)
            {
                int l0 = i * 2;
                int r0 = i * 2 + 1;
                int l1 = (i + 1) * 2;
                int r1 = (i + 1) * 2 + 1;
                // Clockwise seen from above, so the surface faces up.
                triangles[t++] = l0;
                triangles[t++] = r0;
                triangles[t++] = l1;
                triangles[t++] = r0;
                triangles[t++] = r1;
                triangles[t++] = l1;
            }

            Mesh mesh = new Mesh { name = "RiviereMesh" };
            mesh.vertices = vertices;
            mesh.triangles = triangles;
            mesh.RecalculateNormals();
            mesh.RecalculateBounds();
            GameObject water = new GameObject("Riviere_Eau");
            water.transform.SetParent(parent, false);
            water.AddComponent<MeshFilter>().sharedMesh = mesh;
            water.AddComponent<MeshRenderer>().sharedMaterial = forestLakeMaterial;
        }

        /// <summary>
        /// Niveau d'eau de chaque lac : la plus basse hauteur de rive échantillonnée, ou le sol
        /// à 1.4 rayon du centre faute d'échantillon. Profondeur fixe de 0.5.
        /// </summary>
        private Dictionary<ZonePointOfInterest, (float waterY, float depth)> ComputeLakeWaterLevels(Transform parent, Terrain terrain,
            List<ZonePointOfInterest> lakes, List<ZoneRiver> rivers = null)
        {
            var result = new Dictionary<ZonePointOfInterest, (float waterY, float depth)>();
            foreach (ZonePointOfInterest lake in lakes)
            {
                float lowest = float.MaxValue;
                int samples = 0;
                // Every shore sample counts. If there are none, the fallback samples the terrain
                // 1.4 radii along +X from the centre.
                foreach (float shoreY in SampleShoreHeights(parent, terrain, lake, lakes, rivers))
                {
                    if (shoreY < lowest) lowest = shoreY;
                    samples++;
                }
                float waterY = samples > 0
                    ? lowest
                    : terrain.SampleHeight(parent.TransformPoint(new Vector3(lake.position.x + lake.radius * 1.4f, 0f, lake.position.y))) + terrain.transform.position.y;
                float depth = 0.5f;
                // Assigning through the indexer means a lake listed twice just overwrites its own
                // entry.
                result[lake] = (waterY, depth);
            }
            return result;
        }
    }
}
