/*
 * Builds the floors, walls, paths and scenery inside one arena room. BuildRoomContent picks a
 * feature builder, and rooms with no listed feature fall back to SpawnDecorations. That method
 * either plants terrain trees, grows a forest that is dense at the walls, or scatters single
 * props. Switchback paths are built as smoothed polylines with heights, and SwitchbackContribution
 * reads them back as a height offset. Every cube goes through SpawnCube and then JitterColor. A
 * forest may carve a real lake into the room terrain, which changes heights, shore paint and grass
 * detail in that order.
 */
namespace Antigravity.Combat
{
    using System.Collections.Generic;
    using UnityEngine;

    /// <summary>
    /// Creates a traversable, hub-centered voxel arena.
    /// </summary>
    public partial class ProceduralArenaGenerator : MonoBehaviour
    {
      /// <summary>
      /// Returns a winding path from a doorway to the hub with a height at each point. Heights run
      /// from totalDelta at the door down to 0 at the hub, so they are offsets relative to the hub.
      /// The zigzag count is the first n from 2 to 14 whose straight legs reach the length needed
      /// to keep the climb within MaxPathGrade. If no n is long enough, it stays at 14.
      /// </summary>
      private SwitchbackPath BuildSwitchbackPath(Vector2 doorPos, Vector2 hub, float totalDelta)
      {
        Vector2 axis = hub - doorPos;
        // If the door and hub sit on the same spot, there is no direction to turn, so the sideways
        // axis falls back to world X.
        Vector2 normal = axis.sqrMagnitude > 0.0001f ? new Vector2(-axis.y, axis.x).normalized : Vector2.right;
        // Example: a 50 by 40 room gives a sideways swing of 40 * 0.22 = 8.8.
        float amp = Mathf.Min(roomWidth, roomDepth) * 0.22f;
        float firstSide = Random.value < 0.5f ? 1f : -1f;
        float axisLen = Mathf.Max(1f, axis.magnitude);
        // This is the horizontal distance needed so that height change divided by distance does
        // not go above MaxPathGrade.
        float need = Mathf.Abs(totalDelta) / MaxPathGrade;
        int zigs = 2;
        for (int n = 2; n <= 14; n++)
        {
            // Each leg is treated as a straight hop of axisLen / n along the axis plus amp
            // sideways. Example: axisLen 40, amp 10 and need 60 give these totals: n=2 gives 44.7,
            // n=3 gives 50, n=4 gives 56.6, n=5 gives 64. So zigs becomes 5.
            float seg = Mathf.Sqrt(Mathf.Pow(axisLen / n, 2f) + amp * amp);
            zigs = n;
            if (n * seg >= need) break;
        }
        var segments = new List<Vector2>();
        var segmentHeights = new List<float>();
        // Creates zigs + 1 control points. The door and hub ends stay on the straight axis. The
        // inner points alternate sides, and their swing shrinks toward the hub, down to 40% of amp
        // at t = 1.
        for (int i = 0; i <= zigs; i++)
        {
            float t = (float)i / zigs;
            Vector2 basePoint = Vector2.Lerp(doorPos, hub, t);
            bool anchor = i == 0 || i == zigs;
            float side = (i % 2 == 0) ? firstSide : -firstSide;
            Vector2 point = anchor ? basePoint : basePoint + normal * side * amp * (1f - t * 0.6f);
            segments.Add(point);
            segmentHeights.Add(Mathf.Lerp(totalDelta, 0f, t));
        }
        var points = new List<Vector2>();
        var heights = new List<float>();
        int segs = segments.Count;
        // Each span between control points is sampled with Catmull-Rom. At the two ends, the end
        // point is reused as its own missing neighbour. Spans take s = 0 to 5/6, so the next span
        // supplies the shared point. Only the last span takes a seventh sample, at s = 1, to
        // include the hub. With 6 control points this gives 5 * 6 + 1 = 31 points.
        for (int i = 0; i < segs - 1; i++)
        {
            Vector2 p0 = segments[Mathf.Max(0, i - 1)];
            Vector2 p1 = segments[i];
            Vector2 p2 = segments[i + 1];
            Vector2 p3 = segments[Mathf.Min(segs - 1, i + 2)];
            int steps = i == segs - 2 ? 7 : 6;
            for (int j = 0; j < steps; j++)
            {
                float s = j / 6f;
                points.Add(CatmullRom(p0, p1, p2, p3, s));
                // Height is interpolated straight along each span, while position follows the
                // curve. Height is therefore linear in s, not in the distance travelled.
                heights.Add(Mathf.Lerp(segmentHeights[i], segmentHeights[i + 1], s));
            }
        }
        return new SwitchbackPath { points = points, heights = heights };
      }

      /// <summary>
      /// Uniform Catmull-Rom spline between p1 and p2, with p0 and p3 shaping the tangents. It
      /// returns exactly p1 at t = 0 and p2 at t = 1, so adjacent spans join without gaps.
      /// </summary>
      private static Vector2 CatmullRom(Vector2 p0, Vector2 p1, Vector2 p2, Vector2 p3, float t)
      {
        float t2 = t * t;
        float t3 = t2 * t;
        return 0.5f * (2f * p1 +
                       (p2 - p0) * t +
                       (2f * p0 - 5f * p1 + 4f * p2 - p3) * t2 +
                       (3f * p1 - p0 - 3f * p2 + p3) * t3);
      }

      /// <summary>
      /// Returns the height offset that the current switchback paths add at a room-local point. It
      /// returns 0 when there are no paths or the point is farther than width from every segment.
      /// Among the segments in reach, only the one with the largest falloff weight counts. Its
      /// height at the closest point is multiplied by that weight, so paths are not summed.
      /// </summary>
      private float SwitchbackContribution(float localX, float localZ)
      {
        if (_currentSwitchbacks == null || _currentSwitchbacks.Count == 0) return 0f;
        Vector2 o = new Vector2(localX, localZ);
        // The band of influence is at least 30 units wide, even when doorways are narrow.
        float width = Mathf.Max(doorwayWidth * 1.8f, 30f);
        float best = 0f;
        float bestWeight = 0f;
        foreach (SwitchbackPath sw in _currentSwitchbacks)
        {
          for (int i = 0; i < sw.points.Count - 1; i++)
          {
            Vector2 a = sw.points[i];
            Vector2 segment = sw.points[i + 1] - a;
            float lenSq = segment.sqrMagnitude;
            // Projects the point onto the segment and clamps it to the segment's ends. A segment
            // of near-zero length is treated as its start point.
            float u = lenSq > 0.0001f ? Mathf.Clamp01(Vector2.Dot(o - a, segment) / lenSq) : 0f;
            Vector2 closest = a + segment * u;
            float d = Vector2.Distance(o, closest);
            if (d > width) continue;
            // Weight goes smoothly from 1 on the path to 0 at the band edge. Example: at half the
            // width, SmoothStep gives 0.5, so half the path height is applied.
            float weight = Mathf.SmoothStep(1f, 0f, Mathf.Clamp01(d / width));
            if (weight <= bestWeight) continue;
            bestWeight = weight;
            best = Mathf.Lerp(sw.heights[i], sw.heights[i + 1], u) * weight;
          }
        }
        return best;
      }

      /// <summary>
      /// Standard quadratic Bezier from a to c, pulled toward the control point b.
      /// </summary>
      private Vector2 QuadraticBezier(Vector2 a, Vector2 b, Vector2 c, float t)
      {
        float m = 1f - t;
        return m * m * a + 2f * m * t * b + t * t * c;
      }

      /// <summary>
      /// Gives 1 on a path point, falling linearly to 0 at distance width. Only the listed points
      /// are measured, not the segments between them. An empty list leaves best at float.MaxValue,
      /// which clamps to 0.
      /// </summary>
      private float PathProximityFactor(float localX, float localZ, List<Vector2> pathPoints, float width)
      {
        Vector2 o = new Vector2(localX, localZ);
        float best = float.MaxValue;
        for (int i = 0; i < pathPoints.Count; i++)
        {
          float d = Vector2.Distance(o, pathPoints[i]);
          if (d < best) best = d;
        }
        return Mathf.Clamp01(1f - best / width);
      }

      /// <summary>
      /// The slab is placed half its thickness below yLevel, so its top face sits exactly at
      /// yLevel. The y component of centerXZ is ignored.
      /// </summary>
      private GameObject BuildFloorSlab(Transform roomParent, Vector3 centerXZ, float width, float depth, string name, float yLevel)
      {
        GameObject slab = SpawnCube(
          roomParent,
          new Vector3(centerXZ.x, yLevel - floorThickness / 2f, centerXZ.z),
          new Vector3(width, floorThickness, depth),
          CurrentFloorMaterial,
          name);
        JitterColor(slab);
        return slab;
      }

      /// <summary>
      /// Splits the floor into two walkable halves with a sunken trench between them. The trench is
      /// 8% of the room width, clamped to 3 to 8 units. Its floor sits 1.3 to 1.8 jump steps down.
      /// Example: roomWidth 60 gives a 4.8 gap, two 27.6-wide halves centred at x = ±16.2, and the
      /// trench slab centred at x = 0.
      /// </summary>
      private void BuildFailleFloor(Transform roomParent)
      {
        float gapWidth = Mathf.Clamp(roomWidth * 0.08f, 3f, 8f);
        float floorWidth = (roomWidth - gapWidth) / 2f;
        float drop = jumpStepHeight * Random.Range(1.3f, 1.8f);

        BuildFloorSlab(roomParent, new Vector3(-gapWidth / 2f - floorWidth / 2f, 0f, 0f), floorWidth, roomDepth, "Sol_A", 0f);
        BuildFloorSlab(roomParent, new Vector3(gapWidth / 2f + floorWidth / 2f, 0f, 0f), floorWidth, roomDepth, "Sol_B", 0f);
        BuildFloorSlab(roomParent, new Vector3(0f, -drop, 0f), gapWidth, roomDepth, "Faille_Fond", -drop);

        // Subtle dark walls on the inner edges of both floors for depth perception.
        Material darkMat = MakeMaterial(new Color(0.12f, 0.11f, 0.1f));
        // Each wall is centred at half the drop, so it fills exactly from the trench floor up to
        // level 0 at the gap edge.
        SpawnCube(roomParent, new Vector3(-gapWidth / 2f, -drop / 2f, 0f), new Vector3(wallThickness * 0.6f, drop, roomDepth), darkMat, "Faille_Paroi_A");
        SpawnCube(roomParent, new Vector3(gapWidth / 2f, -drop / 2f, 0f), new Vector3(wallThickness * 0.6f, drop, roomDepth), darkMat, "Faille_Paroi_B");
      }

      /// <summary>
      /// Splits the room along Z. The south half sits at ground level and the north half is raised
      /// by 0.8 to 1.1 jump steps. A wall-material face fills the step at z = 0.
      /// </summary>
      private void BuildDeniveleFloor(Transform roomParent)
      {
        float rise = jumpStepHeight * Random.Range(0.8f, 1.1f);
        BuildFloorSlab(roomParent, new Vector3(0f, 0f, -roomDepth / 4f), roomWidth, roomDepth / 2f, "Sol_Bas", 0f);
        BuildFloorSlab(roomParent, new Vector3(0f, rise, roomDepth / 4f), roomWidth, roomDepth / 2f, "Sol_Haut", rise);

        GameObject facade = SpawnCube(
          roomParent,
          new Vector3(0f, rise / 2f, 0f),
          new Vector3(roomWidth, rise, wallThickness),
          CurrentWallMaterial,
          "Denivele_Face");
        JitterColor(facade);
      }

      /// <summary>
      /// The wall stands on y = 0 and is height tall, laid along X or Z. With a gap, two equal
      /// pieces are placed so that their inner ends are at ±gapWidth/2 and their outer ends at
      /// ±length/2. Example: length 40 and gap 6 give pieces 17 long, centred at ±11.5.
      /// </summary>
      private void BuildWallWithGap(Transform parent, Vector3 centerXZ, float length, bool hasGap, string baseName, bool runsAlongX, float height, float thickness, float gapWidth)
      {
        Vector3 wallCenter = new Vector3(centerXZ.x, height / 2f, centerXZ.z);
        Vector3 wallSize = runsAlongX ? new Vector3(length, height, thickness) : new Vector3(thickness, height, length);

        if (!hasGap)
        {
          GameObject solid = SpawnCube(parent, wallCenter, wallSize, CurrentWallMaterial, baseName);
          JitterColor(solid);
          return;
        }

        float segmentLength = (length - gapWidth) / 2f;

        // If the gap leaves pieces of 0.05 or less, nothing at all is spawned for this wall.
        if (segmentLength <= 0.05f)
        {
          return;
        }

        float segmentOffset = (gapWidth + segmentLength) / 2f;
        Vector3 offsetA;
        Vector3 offsetB;
        Vector3 segSize;
        if (runsAlongX)
        {
          offsetA = new Vector3(-segmentOffset, 0f, 0f);
          offsetB = new Vector3(segmentOffset, 0f, 0f);
          segSize = new Vector3(segmentLength, height, thickness);
        }
        else
        {
          offsetA = new Vector3(0f, 0f, -segmentOffset);
          offsetB = new Vector3(0f, 0f, segmentOffset);
          segSize = new Vector3(thickness, height, segmentLength);
        }

        GameObject wallA = SpawnCube(parent, wallCenter + offsetA, segSize, CurrentWallMaterial, baseName + "_A");
        GameObject wallB = SpawnCube(parent, wallCenter + offsetB, segSize, CurrentWallMaterial, baseName + "_B");
        JitterColor(wallA);
        JitterColor(wallB);
      }

      /// <summary>
      /// The primitive keeps Unity's default BoxCollider, so every spawned cube is solid. SetParent
      /// with worldPositionStays false makes the position and scale given here local to the parent.
      /// A null material leaves the primitive's default material in place.
      /// </summary>
      private GameObject SpawnCube(Transform parent, Vector3 localCenter, Vector3 size, Material mat, string name)
      {
        GameObject cube = GameObject.CreatePrimitive(PrimitiveType.Cube);
        cube.name = name;
        cube.transform.SetParent(parent, false);
        cube.transform.localPosition = localCenter;
        cube.transform.localScale = size;

        Renderer rend = cube.GetComponent<Renderer>();
        if (rend != null && mat != null)
        {
          rend.sharedMaterial = mat;
        }

        return cube;
      }

      /// <summary>
      /// Reading Renderer.material gives this renderer its own material instance. The brightness
      /// change therefore affects only this object, not others sharing the material. One factor
      /// from 0.85 to 1.15 scales all three channels, so the hue is kept. Alpha is left untouched.
      /// </summary>
      private void JitterColor(GameObject go)
      {
        Renderer rend = go.GetComponent<Renderer>();
        if (rend == null) { return; }

        Material mat = rend.material;
        float b = Random.Range(0.85f, 1.15f);
        Color c = mat.color;
        mat.color = new Color(Mathf.Clamp01(c.r * b), Mathf.Clamp01(c.g * b), Mathf.Clamp01(c.b * b), c.a);

        // Both smoothness property names are checked, so the matte look holds whichever shader the
        // material uses.
        if (mat.HasProperty("_Smoothness")) { mat.SetFloat("_Smoothness", 0.08f); }
        if (mat.HasProperty("_Glossiness")) { mat.SetFloat("_Glossiness", 0.08f); }
        if (mat.HasProperty("_Metallic")) { mat.SetFloat("_Metallic", 0f); }
        // A grain texture is applied only when the material has no texture of its own. Tiling is
        // set to 4 by 4 either way.
        if (mat.mainTexture == null) { mat.mainTexture = GetSharedGrainTexture(); }
        mat.mainTextureScale = new Vector2(4f, 4f);
      }

      /// <summary>
      /// Sends the room to the builder for its feature. Any value not listed, including none, gets
      /// the generic decoration scatter.
      /// </summary>
      private void BuildRoomContent(Transform roomParent, ArenaRoomFeature feature)
      {
        switch (feature)
        {
          case ArenaRoomFeature.Grotte:
            BuildGrotteFeature(roomParent);
            break;
          case ArenaRoomFeature.Souche:
            BuildSoucheFeature(roomParent);
            break;
          case ArenaRoomFeature.Clairiere:
            BuildClairiereFeature(roomParent);
            break;
          case ArenaRoomFeature.Denivele:
            BuildDeniveleContent(roomParent);
            break;
          case ArenaRoomFeature.Faille:
            BuildFailleContent(roomParent);
            break;
          case ArenaRoomFeature.Cabane:
            BuildCabaneFeature(roomParent);
            break;
          case ArenaRoomFeature.GrandArbre:
            BuildGrandArbreFeature(roomParent);
            break;
          case ArenaRoomFeature.PlateformeBois:
            BuildPlateformeBoisFeature(roomParent);
            break;
          case ArenaRoomFeature.GrotteProfonde:
            BuildGrotteProfondeFeature(roomParent);
            break;
          default:
            SpawnDecorations(roomParent);
            break;
        }
      }

       /// <summary>
       /// Picks one of three ways to fill the room. A terrain room whose biome is tree-shaped and
       /// has no prefabs gets terrain tree and bush instances. A biome with densityGradient and
       /// usable tree prefabs gets the edge-dense forest. Everything else gets count random props.
       /// </summary>
       private void SpawnDecorations(Transform roomParent)
       {
         float area = roomWidth * roomDepth;
         // A biome override of (0, 0) counts as unset and falls back to the generator's own range.
         Vector2 densityRange = _currentBiome != null && _currentBiome.decorationDensityOverride != Vector2.zero
           ? _currentBiome.decorationDensityOverride
           : decorationDensityRange;
         float density = Random.Range(densityRange.x, densityRange.y);
         // density is the area per decoration. Example: a 60 by 40 room with density 100 gives 24,
         // then clamped to the per-room range.
         int count = Mathf.Clamp(Mathf.RoundToInt(area / density), decorationCountPerRoomRange.x, decorationCountPerRoomRange.y);

         // Biome prefabs win only when the array has entries.
         GameObject[] prefabs = _currentBiome != null && _currentBiome.decorationPrefabs != null && _currentBiome.decorationPrefabs.Length > 0
           ? _currentBiome.decorationPrefabs
           : decorationPrefabs;
         if (_currentRoomTerrain != null && _currentBiome != null && _currentBiome.decorationShape == ArenaDecorationShape.Tree &&
           (prefabs == null || prefabs.Length == 0))
         {
           // Tree/bush-only biome → real terrain tree instances (proper hitboxes + colliders).
           int bushCount = Mathf.RoundToInt(count * 1.5f);
           SpawnTreeAndBushInstances(count, bushCount);
           PaintGrassDetail(); // open ground gets grass detail
           return;
         }

         // Margin from the arena box edge. Keeps decorations clear of the walls, which sit
         // exactly on the edge: a decoration AT the edge got buried inside (or across) the wall.
         float margin = _currentRoomTerrain != null ? CliffMarginFor() : Mathf.Max(1f, Mathf.Min(roomWidth, roomDepth) * 0.02f);

         if (_currentBiome != null && _currentBiome.densityGradient && prefabs != null && prefabs.Length > 0)
         {
           // Only prefabs whose names contain neither "Rock" nor "Bush" count as trees. If none
           // are left, the method falls through to the random scatter below.
           GameObject[] treePrefabs = System.Array.FindAll(prefabs, p => p != null &&
             p.name.IndexOf("Rock", System.StringComparison.OrdinalIgnoreCase) < 0 &&
             p.name.IndexOf("Bush", System.StringComparison.OrdinalIgnoreCase) < 0);
           if (treePrefabs.Length > 0)
           {
             SpawnEdgeDensityForest(roomParent, treePrefabs);
             return;
           }
         }

         for (int i = 0; i < count; i++)
         {
           float x = Random.Range(-roomWidth / 2f + margin, roomWidth / 2f - margin);
           float z = Random.Range(-roomDepth / 2f + margin, roomDepth / 2f - margin);
           // GroundY places each prop on the room's ground height at that point.
           Vector3 localPos = new Vector3(x, GroundY(x, z), z);

           if (prefabs != null && prefabs.Length > 0)
           {
             GameObject prefab = prefabs[Random.Range(0, prefabs.Length)];
             if (prefab != null)
             {
               GameObject instance = Object.Instantiate(prefab, roomParent);
               instance.transform.localPosition = localPos;
               instance.transform.localRotation = Quaternion.Euler(0f, Random.Range(0f, 360f), 0f);

               // Scales each prop so that the diagonal of its renderer bounds is 20% to 55% of
               // wallHeight, whatever the mesh's own size. Bounds of near-zero size are skipped to
               // avoid dividing by zero.
               Renderer rend = instance.GetComponentInChildren<Renderer>();
               if (rend != null && rend.bounds.size.magnitude > 0.001f)
               {
                 float targetSize = Random.Range(0.2f, 0.55f) * wallHeight;
                 instance.transform.localScale *= targetSize / rend.bounds.size.magnitude;
               }
               continue;
             }
           }

           // A null prefab entry, or an empty prefab list, falls back to a biome decoration. With
           // no biome, it falls back to a coloured cube.
           if (_currentBiome != null)
           {
             SpawnBiomeDecoration(roomParent, localPos, _currentBiome);
           }
           else
           {
             float height = Random.Range(0.1f, 0.3f) * wallHeight;
             // The cube is raised by half its height so it sits on the ground instead of sinking
             // halfway in.
             SpawnCube(roomParent, localPos + new Vector3(0f, height / 2f, 0f), Vector3.one * height, MakeMaterial(Random.ColorHSV(0f, 1f, 0.3f, 0.6f, 0.4f, 0.8f)), "Decoration");
           }
         }
       }

       /// <summary>
       /// Walks a jittered grid over the room and places trees by how close each cell is to a wall.
       /// The outer ring is packed, a narrow band is medium, and the interior is sparse unless
       /// largeForest is rolled. Cells in front of doorways, inside the lake circle or near the
       /// room path are thinned or skipped. The odds chain gives a lake in 21% of calls and a
       /// carved real lake in 10.5%. Without a real lake, the lake circle is only kept clear of
       /// trees.
       /// </summary>
       private void SpawnEdgeDensityForest(Transform roomParent, GameObject[] treePrefabs)
       {
         bool largeForest = Random.value < 0.35f;
         bool hasLake = largeForest && Random.value < 0.6f;
         bool hasRealLake = hasLake && Random.value < 0.5f;
         Vector2 lakeCenter = Vector2.zero;
         float lakeRadius = 0f;
         if (hasLake)
         {
           lakeCenter = new Vector2(Random.Range(-roomWidth * 0.25f, roomWidth * 0.25f), Random.Range(-roomDepth * 0.25f, roomDepth * 0.25f));
           lakeRadius = Mathf.Min(roomWidth, roomDepth) * Random.Range(0.08f, 0.15f);
         }

         ArenaRoomNode node = _currentRoomNode;
         float doorGap = doorwayWidth * 1.5f;
         float wallMargin = 2f;

         bool hasPath = _currentRoomPathPoints != null && _currentRoomPathPoints.Count > 0;
         float pathWidth = _currentPathFlattenWidth;

         // The grid step is 1/40 of the shorter side, clamped to 3 to 8. Example: a 200 by 160
         // room gives a step of 4.
         float stepSize = Mathf.Clamp(Mathf.Min(roomWidth, roomDepth) / 40f, 3f, 8f);

         for (float z = -roomDepth / 2f + wallMargin; z <= roomDepth / 2f - wallMargin; z += stepSize)
         {
           for (float x = -roomWidth / 2f + wallMargin; x <= roomWidth / 2f - wallMargin; x += stepSize)
           {
             float jx = x + Random.Range(-stepSize * 0.4f, stepSize * 0.4f);
             float jz = z + Random.Range(-stepSize * 0.4f, stepSize * 0.4f);

             // Normalised distance to the nearest wall: 0 at a wall, 1 at the centre. Example:
             // roomWidth 100 and jx = -48 give min(2, 98) / 50 = 0.04 on X.
             float distX = Mathf.Min(jx + roomWidth / 2f, roomWidth / 2f - jx) / (roomWidth / 2f);
             float distZ = Mathf.Min(jz + roomDepth / 2f, roomDepth / 2f - jz) / (roomDepth / 2f);
             float edgeDist = Mathf.Min(distX, distZ);

             // Thin out the dense wall ring in front of doorways.
             bool nearDoor = node != null && (
               (node.doorNorth && jz > roomDepth / 2f - stepSize * 2f && Mathf.Abs(jx - node.doorNorthOffset) < doorGap) ||
               (node.doorSouth && jz < -roomDepth / 2f + stepSize * 2f && Mathf.Abs(jx - node.doorSouthOffset) < doorGap) ||
               (node.doorEast && jx > roomWidth / 2f - stepSize * 2f && Mathf.Abs(jz - node.doorEastOffset) < doorGap) ||
               (node.doorWest && jx < -roomWidth / 2f + stepSize * 2f && Mathf.Abs(jz - node.doorWestOffset) < doorGap));
             // Within two steps of a door's wall and within doorGap of its offset, the cell is
             // pushed to at least 0.2. This drops it out of both edge bands into the interior
             // odds, keeping the doorway passable.
             if (nearDoor) edgeDist = Mathf.Max(edgeDist, 0.2f);

             if (hasLake && Vector2.Distance(new Vector2(jx, jz), lakeCenter) < lakeRadius)
             {
               continue;
             }

             // Any factor above 0 means the cell is within pathWidth of some path point, so the
             // path stays clear of trees.
             if (hasPath && PathProximityFactor(jx, jz, _currentRoomPathPoints, pathWidth) > 0f)
             {
               continue;
             }

             float prob;
             int treesToPlace = 1;
             // The wall ring tries three trees per cell, each certain since Random.value never
             // goes above 1. Trees after the first are shifted up to 1.5 units so they don't
             // stack.
             if (edgeDist < 0.05f)
             {
               prob = 1.0f;
               treesToPlace = 3; // Increase tree density heavily at the walls.
             }
             else if (edgeDist < 0.15f)
             {
               prob = 0.65f;
             }
             else
             {
               prob = largeForest ? Random.Range(0.25f, 0.45f) : 0.05f;
             }

             for (int drawn = 0; drawn < treesToPlace; drawn++)
             {
               if (Random.value > prob)
               {
                 continue;
               }

               float localX = jx + (drawn > 0 ? Random.Range(-1.5f, 1.5f) : 0f);
               float localZ = jz + (drawn > 0 ? Random.Range(-1.5f, 1.5f) : 0f);

               GameObject prefab = treePrefabs[Random.Range(0, treePrefabs.Length)];
               GameObject instance = Object.Instantiate(prefab, roomParent);
               instance.transform.localPosition = new Vector3(localX, GroundY(localX, localZ), localZ);
               instance.transform.localRotation = Quaternion.Euler(0f, Random.Range(0f, 360f), 0f);

               Renderer rend = instance.GetComponentInChildren<Renderer>();
               if (rend != null && rend.bounds.size.magnitude > 0.001f)
               {
                 // Forest trees are scaled like scattered props, then enlarged 2.5 to 5 times. The
                 // final bounds diagonal is therefore 0.5 to 2.75 times wallHeight.
                 float scaleMultiplier = Random.Range(2.5f, 5.0f);
                 float targetSize = Random.Range(0.2f, 0.55f) * wallHeight * scaleMultiplier;
                 instance.transform.localScale *= targetSize / rend.bounds.size.magnitude;
               }
             }
           }
         }

         if (hasLake)
         {
           if (hasRealLake)
           {
             BuildRealLake(roomParent, lakeCenter, lakeRadius);
           }
         }
       }

       /// <summary>
       /// Fallback water for rooms without terrain: a flat disc 0.3 below the ground at the lake
       /// centre. The collider is removed so the disc does not block movement. Unity's cylinder is
       /// 1 across and 2 tall, so this scale gives the requested radius and a thickness of 0.3.
       /// </summary>
       private void BuildSimpleLake(Transform roomParent, Vector2 center, float radius)
       {
         float centerGroundY = GroundY(center.x, center.y);
         // Water surface a bit under the bank.
         float waterY = centerGroundY - 0.3f;

         GameObject lake = GameObject.CreatePrimitive(PrimitiveType.Cylinder);
         lake.name = "Lac";
         DestroyImmediate(lake.GetComponent<Collider>());
         lake.transform.SetParent(roomParent, false);
         lake.transform.localPosition = new Vector3(center.x, waterY, center.y);
         lake.transform.localScale = new Vector3(radius * 2f, 0.15f, radius * 2f);

         Material lakeMat = MakeMaterial(new Color(0.18f, 0.32f, 0.42f, 1f));
         if (lakeMat.HasProperty("_Smoothness"))
         {
           lakeMat.SetFloat("_Smoothness", 0.65f);
         }

         lake.GetComponent<MeshRenderer>().sharedMaterial = lakeMat;
       }

       /// <summary>
       /// Carves a lake into the room terrain and paints its shore. It then clears grass under the
       /// water and adds a water marker. The height pass runs before the paint pass, so the
       /// steepness read while painting already reflects the carved bowl.
       /// </summary>
       private void BuildRealLake(Transform roomParent, Vector2 center, float radius)
       {
         if (_currentRoomTerrain == null)
         {
           BuildSimpleLake(roomParent, center, radius);
           return;
         }

         Terrain terrain = _currentRoomTerrain;
         TerrainData td = terrain.terrainData;

         // The lake is described as a point of interest with an irregular shape and lakebed stamps.
         ZonePointOfInterest lake = new ZonePointOfInterest
         {
           type = PoiType.Lac,
           position = center,
           radius = radius,
           lakeDepth = Random.Range(3f, 6f),
           shapeH1 = Random.Range(0.12f, 0.22f), shapeP1 = Random.Range(0f, Mathf.PI * 2f),
           shapeH2 = Random.Range(0.08f, 0.16f), shapeP2 = Random.Range(0f, Mathf.PI * 2f),
           stamps = new List<LakebedStamp>()
         };
         // Places 4 to 9 stamps, since the integer Random.Range excludes its upper bound. 70% of
         // them add height and the rest dig deeper, spread within 70% of the radius.
         int stamps = Random.Range(4, 10);
         for (int s = 0; s < stamps; s++)
         {
           float angle = Random.Range(0f, Mathf.PI * 2f);
           float offset = Random.Range(0f, radius * 0.7f);
           float sign = Random.value < 0.7f ? 1f : -1f;
           lake.stamps.Add(new LakebedStamp
           {
             offsetX = Mathf.Cos(angle) * offset,
             offsetZ = Mathf.Sin(angle) * offset,
             radius = Random.Range(radius * 0.15f, radius * 0.35f),
             delta = sign * Random.Range(0.4f, 1.4f)
           });
         }

         // Must run before buildRadius, which reads lakeTemplate and templateScale set by the POI
         // setup.
         SetupLakeTemplate(lake);

         Vector3 terrainOrigin = terrain.transform.position;
         Vector3 terrainSize = td.size;
         float minH = _currentTerrainMinH;
         float maxH = _currentTerrainMaxH;
         float terrainHeightRange = maxH - minH;
         float buildRadius = lake.lakeTemplate != null ? 100f * lake.templateScale : radius * 1.5f;

         // ---- Heightmap pass (only samples inside the build radius are changed) ----
         int hRes = td.heightmapResolution;
         // Terrain arrays are indexed [z, x]. Sample x maps to x / (hRes - 1) of the terrain width
         // in world space. It is then turned into room-local space so it can be compared with the
         // lake centre.
         float[,] heights = td.GetHeights(0, 0, hRes, hRes);
         for (int z = 0; z < hRes; z++)
         {
           for (int x = 0; x < hRes; x++)
           {
             float wx = terrainOrigin.x + ((float)x / (hRes - 1)) * terrainSize.x;
             float wz = terrainOrigin.z + ((float)z / (hRes - 1)) * terrainSize.z;
             Vector3 localPos = roomParent.InverseTransformPoint(new Vector3(wx, 0f, wz));
             float hdx = localPos.x - center.x;
             float hdz = localPos.z - center.y;

             if (Mathf.Sqrt(hdx * hdx + hdz * hdz) > buildRadius) continue;
             LakeSample sample = SampleLake(lake, new Vector2(localPos.x, localPos.z), 0f);
             if (sample.lakeWeight <= 0f) continue;

             float original = heights[z, x];
             // Stored heights are 0 to 1 across _currentTerrainMinH to _currentTerrainMaxH. The
             // sample is lowered by depthMeters in metres, converted back, and blended in by
             // lakeWeight. InverseLerp clamps, so no point goes below minH. A range of 0.01 or
             // less keeps the original value.
             float worldY = minH + original * terrainHeightRange;
             float targetWorldY = worldY - sample.depthMeters;
             float targetNormalized = terrainHeightRange > 0.01f ? Mathf.InverseLerp(minH, maxH, targetWorldY) : original;
             heights[z, x] = Mathf.Lerp(original, targetNormalized, sample.lakeWeight);
           }
         }
         td.SetHeights(0, 0, heights);

         // ---- Alphamap pass (paint the shore layers) ----
         TerrainLayer[] layers = td.terrainLayers;
         // EnsureLakeLayer may grow the layer array and returns the index of each shore layer. The
         // array is assigned back before GetAlphamaps, so the alphamap has a channel for every
         // index used.
         int tidalPoolsIdxGlobal = EnsureLakeLayer(ref layers, "LakeTidalPools", lakeTidalPoolsLayer, new Color(0.16f, 0.30f, 0.32f), 4f);
         int bankRockIdxGlobal = EnsureLakeLayer(ref layers, "LakeBankRock", lakeBankRockLayer, new Color(0.35f, 0.34f, 0.32f), 5f);
         int shoreSoilIdxGlobal = EnsureLakeLayer(ref layers, "LakeShoreSoil", lakeShoreSoilLayer, new Color(0.30f, 0.24f, 0.16f), 6f);
         int shoreHeatherIdxGlobal = EnsureLakeLayer(ref layers, "LakeShoreHeather", lakeShoreHeatherLayer, new Color(0.34f, 0.28f, 0.30f), 6f);
         td.terrainLayers = layers;

         int alphaRes = td.alphamapResolution;
         float[,,] alphamaps = td.GetAlphamaps(0, 0, alphaRes, alphaRes);
         int totalLayers = alphamaps.GetLength(2);
         for (int z = 0; z < alphaRes; z++)
         {
           for (int x = 0; x < alphaRes; x++)
           {
             float wx = terrainOrigin.x + ((float)x / (alphaRes - 1)) * terrainSize.x;
             float wz = terrainOrigin.z + ((float)z / (alphaRes - 1)) * terrainSize.z;
             Vector3 localPos = roomParent.InverseTransformPoint(new Vector3(wx, 0f, wz));
             float adx = localPos.x - center.x;
             float adz = localPos.z - center.y;
             if (Mathf.Sqrt(adx * adx + adz * adz) > buildRadius) continue;
             float steepness = td.GetSteepness((float)x / (alphaRes - 1), (float)z / (alphaRes - 1));
             LakeSample sample = SampleLake(lake, new Vector2(localPos.x, localPos.z), steepness);

             if (sample.lakeWeight <= 0.001f) continue;

             // Scales the existing paint down by the lake weight and adds the shore weights on
             // top. If the existing layers and the four shore weights each sum to 1, the cell
             // still sums to 1.
             float inverseWeight = 1f - sample.lakeWeight;
             for (int i = 0; i < totalLayers; i++)
             {
               alphamaps[z, x, i] *= inverseWeight;
             }

             alphamaps[z, x, tidalPoolsIdxGlobal] += sample.lakeWeight * sample.tidalW;
             alphamaps[z, x, bankRockIdxGlobal] += sample.lakeWeight * sample.rockW;
             alphamaps[z, x, shoreSoilIdxGlobal] += sample.lakeWeight * sample.soilW;
             alphamaps[z, x, shoreHeatherIdxGlobal] += sample.lakeWeight * sample.heatherW;
           }
         }
         td.SetAlphamaps(0, 0, alphamaps);

         // Water surface level for this lake, then the marker built at that level.
         List<ZonePointOfInterest> lakeList = new List<ZonePointOfInterest>();
         lakeList.Add(lake);
         // Water level is computed only after carving, from the terrain as it is now.
         var lakeLevels = ComputeLakeWaterLevels(roomParent, terrain, lakeList, null);
         var levels = lakeLevels[lake];
         // Below the water → bare terrain so grass/flower details don't show through the water.
         ClearDetailUnderwater(td, roomParent, terrain, lake, levels.waterY - 0.3f);
         // Without forestLakeMaterial, the bowl and shore paint stay, but no water surface is
         // built.
         if (forestLakeMaterial != null)
         {
           BuildLakeMarker(roomParent, terrain, lake, levels.waterY, levels.depth);
         }
       }

       /// <summary>
       /// Clears terrain DetailLayers that are UNDERWATER in the lake radius, so grass/flower
       /// billboards don't show through the water. Only terrain detail is removed, never
       /// decoration objects.
       /// </summary>
       private void ClearDetailUnderwater(TerrainData terrainData, Transform roomParent,
         Terrain terrain, ZonePointOfInterest poi, float waterY)
       {
         int layers = terrainData.detailPrototypes != null ? terrainData.detailPrototypes.Length : 0;
         if (layers == 0) return;
         int dw = terrainData.detailWidth, dh = terrainData.detailHeight;
         if (dw <= 0 || dh <= 0) return;
         Vector3 origin = terrain.transform.position;
         Vector3 size = terrainData.size;
         // Detail cells are checked out to 1.3 times the lake's influence radius, which also
         // covers shore ground that ends up under water.
         float reach = LakeInfluenceRadius(poi) * 1.3f;
         for (int layer = 0; layer < layers; layer++)
         {
           int[,] map = terrainData.GetDetailLayer(0, 0, dw, dh, layer);
           bool changed = false;
           for (int dz = 0; dz < dh; dz++)
           {
             for (int dx = 0; dx < dw; dx++)
             {
               // Empty cells are skipped first, so the coordinate conversion only runs where
               // detail exists.
               if (map[dz, dx] == 0) continue;
               float wx = origin.x + (dx / (float)(dw - 1)) * size.x;
               float wz = origin.z + (dz / (float)(dh - 1)) * size.z;
               Vector3 loc = roomParent.InverseTransformPoint(new Vector3(wx, 0f, wz));
               float ddx = loc.x - poi.position.x, ddz = loc.z - poi.position.y;
               if (Mathf.Sqrt(ddx * ddx + ddz * ddz) > reach) continue;
               // SampleHeight is measured from the terrain's own position, so the terrain's Y is
               // added to compare with the world-space water level.
               if (terrain.SampleHeight(new Vector3(wx, 0f, wz)) + terrain.transform.position.y
                   > waterY) continue;
               map[dz, dx] = 0;
               changed = true;
             }
           }
           // Layers with no cleared cells are not written back.
           if (changed) terrainData.SetDetailLayer(0, 0, layer, map);
         }
       }
    }
}
