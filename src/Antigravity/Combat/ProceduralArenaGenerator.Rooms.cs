/*
 * Builds the room-based arena and its lake water. BuildLayoutGraph grows a random grid of rooms,
 * each with a level and doors, starting from the origin. BuildRoom then builds each room:
 * BuildFloor makes either flat slabs or a generated Unity Terrain with sculpted edges and carved
 * paths, and walls are added only when no terrain was made. A trigger marker names the room's
 * zone. BuildFloor resets and refills the per-room fields (_currentRoomTerrain, path points, edge
 * strengths and door styles), which later steps in the same room read, so it must run first.
 * Per-edge dictionaries keep boundary heights and door styles so that neighbouring rooms agree.
 * Fallback materials share one lazily built grain texture.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Antigravity.Combat
{
    public partial class ProceduralArenaGenerator : MonoBehaviour
    {
        /// <summary>
        /// Lazily yields one world height per usable direction, 16 at most and possibly none. Each
        /// direction marches 40 equal steps out to 1.5 times the lake's influence radius and keeps
        /// the farthest step where the lake weight exceeds 0.02. A direction is skipped if it never
        /// gets wet, or if the ground just past that shore lies in another lake of the group or in
        /// a river bed. Otherwise it yields the median of five terrain heights sampled just beyond
        /// the shore.
        /// </summary>
        private IEnumerable<float> SampleShoreHeights(Transform parent, Terrain terrain, ZonePointOfInterest poi, List<ZonePointOfInterest> group, List<ZoneRiver> rivers = null)
        {
            float maxR = LakeInfluenceRadius(poi) * 1.5f;
            // For example, an influence radius of 40 gives maxR = 60 and a step of 1.5 units.
            float dirStep = maxR / 40f;
            for (int i = 0; i < 16; i++)
            {
                float angle = i / 16f * Mathf.PI * 2f;
                Vector2 dir = new Vector2(Mathf.Cos(angle), Mathf.Sin(angle));
                // Stays 0 when no step is wet; the check below relies on that.
                float lastWet = 0f;
                for (int s = 1; s <= 40; s++)
                {
                    float d = s * dirStep;
                    Vector2 p = poi.position + dir * d;
                    if (SampleLake(poi, p, 0f).lakeWeight > 0.02f)
                    {
                        lastWet = d;
                    }
                }
                // The lake never reaches this direction, so it has no shore to sample.
                if (lastWet <= 0f)
                {
                    continue;
                }

                // On saute la direction si elle plonge sur le voisinage d'un autre lac/rivière.
                Vector2 shorePoint = poi.position + dir * Mathf.Min(lastWet + dirStep * 3f, maxR);
                // The test point lies three steps past the last wet sample, clamped to maxR.
                bool blocked = false;
                foreach (ZonePointOfInterest other in group)
                {
                    // The lake itself must be excluded, because its own weight would block every
                    // direction.
                    if (other == poi)
                    {
                        continue;
                    }
                    if (SampleLake(other, shorePoint, 0f).lakeWeight > 0.02f)
                    {
                        blocked = true;
                        break;
                    }
                }
                // The river check only runs when a river list was passed and no other lake has
                // already blocked the direction.
                if (!blocked && rivers != null)
                {
                    foreach (ZoneRiver r in rivers)
                    {
                        if (SampleRiverBed(r, shorePoint, 0f).lakeWeight > 0.02f)
                        {
                            blocked = true;
                            break;
                        }
                    }
                }
                if (blocked)
                {
                    continue;
                }

                // Médian de plusieurs offsets autour pour éviter un faux positif juste sur une pente.
                float[] samples = new float[5];
                for (int k = 0; k < 5; k++)
                {
                    // Offsets run from one to five steps past the last wet sample, each clamped to
                    // maxR, so near the edge of the range several samples can fall on the same
                    // point.
                    Vector2 p = poi.position + dir * Mathf.Min(lastWet + dirStep * (k + 1), maxR);
                    // poi.position is in the parent's local space, with its y standing for z. It
                    // is converted to world space because Terrain.SampleHeight takes a world
                    // position.
                    Vector3 world = parent.TransformPoint(new Vector3(p.x, 0f, p.y));
                    // SampleHeight returns a height relative to the terrain's own position, so
                    // adding the terrain's world y gives an absolute height.
                    samples[k] = terrain.SampleHeight(world) + terrain.transform.position.y;
                }
                // After sorting, index 2 of the five values is the median, so a single sample on a
                // slope or bump cannot pull the result.
                Array.Sort(samples);
                yield return samples[2];
            }
        }

        /// <summary>
        /// Places a flat water surface 0.3 units below the given shore height, centred on the lake.
        /// waterY is a world height; subtracting the parent's world y turns it into a local offset.
        /// </summary>
        private void BuildLakeMarker(Transform parent, Terrain terrain, ZonePointOfInterest poi, float shoreY, float edgeMargin)
        {
            float waterY = shoreY - 0.3f;

            GameObject marker = new GameObject("POI_Lac_Eau");
            marker.transform.SetParent(parent, false);
            marker.transform.localPosition = new Vector3(poi.position.x, waterY - parent.position.y, poi.position.y);

            MeshFilter mf = marker.AddComponent<MeshFilter>();
            // The mesh vertices are relative to the marker's origin, which is already at the lake
            // centre and at water height.
            mf.sharedMesh = BuildLakeMesh(poi, edgeMargin, parent, terrain, waterY);

            MeshRenderer mr = marker.AddComponent<MeshRenderer>();
            mr.sharedMaterial = forestLakeMaterial;
        }

        /// <summary>
        /// Construit un mesh d'eau en éventail autour du centre du lac : le bord suit la forme réelle
        /// du lac sur 32 directions, élargie de edgeMargin.
        /// </summary>
        private Mesh BuildLakeMesh(ZonePointOfInterest poi, float edgeMargin, Transform parent, Terrain terrain, float waterY)
        {
            const int directions = 32;
            Vector3[] vertices = new Vector3[1 + directions];
            int[] triangles = new int[directions * 3];
            // Vertex 0 is the fan's hub at the marker origin. All rim vertices have y = 0, so the
            // surface stays flat at the marker's height.
            vertices[0] = Vector3.zero;
            for (int i = 0; i < directions; i++)
            {
                float angle = i / (float)directions * Mathf.PI * 2f;
                // Each rim vertex sits at the lake's measured radius for that angle, pushed
                // outward by edgeMargin.
                float radius = ActualLakeRadiusAt(poi, angle, parent, terrain, waterY) + edgeMargin;
                vertices[1 + i] = new Vector3(Mathf.Cos(angle) * radius, 0f, Mathf.Sin(angle) * radius);
            }
            int triIndex = 0;
            for (int i = 0; i < directions; i++)
            {
                int innerA = 1 + i;
                // The modulo closes the fan: for i = 31, innerB wraps back to vertex 1.
                int innerB = 1 + (i + 1) % directions;
                // The winding is centre, angle i+1, angle i: clockwise seen from above, so the
                // recalculated normals face up.
                triangles[triIndex++] = 0;
                triangles[triIndex++] = innerB;
                triangles[triIndex++] = innerA;
            }
            Mesh mesh = new Mesh
            {
                name = "LacMesh",
                vertices = vertices,
                triangles = triangles
            };
            mesh.RecalculateNormals();
            mesh.RecalculateBounds();
            return mesh;
        }

        /// <summary>
        /// Gives a fixed colour to each of the three listed types and dark grey to every other
        /// type.
        /// </summary>
        private static Color PoiMarkerColor(PoiType type)
        {
            switch (type)
            {
                case PoiType.Lac: return new Color(0.18f, 0.32f, 0.42f);
                case PoiType.Cabane: return new Color(0.45f, 0.32f, 0.18f);
                case PoiType.Bosquet: return new Color(0.2f, 0.45f, 0.2f);
                default: return new Color(0.2f, 0.2f, 0.2f);
            }
        }

        private void ApplyAtmosphereForBiome(ArenaBiomeDefinition biome)
        {
            // Le brouillard n'est utile qu'en Forêt ; en Plaine/Montagne les reliefs
            // doivent rester lisibles sur toute leur longueur.
            bool forest = biome != null && biome.undulatingTerrain;
            // When there is no biome, or it is not undulating, fog is switched off and the
            // settings below are left as they were.
            RenderSettings.fog = forest;
            if (forest)
            {
                RenderSettings.fogMode = FogMode.ExponentialSquared;
                RenderSettings.fogColor = new Color(0.62f, 0.66f, 0.58f);
                // The density shrinks as the room grows. A largest side of 1000 gives 0.006; a
                // largest side of 400 gives 0.015, which is clamped to 0.01.
                RenderSettings.fogDensity = Mathf.Clamp(6f / Mathf.Max(roomWidth, roomDepth), 0.0015f, 0.01f);
            }
        }

        /// <summary>
        /// Grows the room layout from a start room at grid (0,0), level 0. Each pass picks a random
        /// frontier room and tries its directions in shuffled order. It places a new room on the
        /// first free cell and links the two with doors. A room with no free neighbour leaves the
        /// frontier. Because each new room gets doors only to the room it grew from, the doors form
        /// a tree; rooms that are adjacent but not linked have no door between them. The list is
        /// returned in placement order.
        /// </summary>
        private List<ArenaRoomNode> BuildLayoutGraph(int roomCount, int levelCount)
        {
            Dictionary<Vector2Int, ArenaRoomNode> gridMap = new Dictionary<Vector2Int, ArenaRoomNode>();
            List<ArenaRoomNode> generationOrder = new List<ArenaRoomNode>();
            List<ArenaRoomNode> frontier = new List<ArenaRoomNode>();

            ArenaRoomNode start = new ArenaRoomNode { gridPos = Vector2Int.zero, level = 0 };
            gridMap[start.gridPos] = start;
            generationOrder.Add(start);
            frontier.Add(start);

            while (generationOrder.Count < roomCount && frontier.Count > 0)
            {
                int frontierIndex = UnityEngine.Random.Range(0, frontier.Count);
                ArenaRoomNode current = frontier[frontierIndex];

                // The array is cloned so that shuffling it does not reorder the shared Directions
                // array.
                Vector2Int[] dirs = (Vector2Int[])Directions.Clone();
                ShuffleDirections(dirs);

                bool placed = false;
                for (int i = 0; i < dirs.Length; i++)
                {
                    Vector2Int dir = dirs[i];
                    Vector2Int neighborPos = current.gridPos + dir;
                    if (gridMap.ContainsKey(neighborPos))
                    {
                        continue;
                    }

                    int levelDelta;
                    // A 15% chance of a large jump of up to ±6 levels; otherwise the change is at
                    // most one level.
                    if (levelCount > 1 && UnityEngine.Random.value < 0.15f)
                    {
                        // Random.Range with ints excludes its upper bound, so this gives a value
                        // from -6 to 6.
                        levelDelta = UnityEngine.Random.Range(-6, 7);
                    }
                    else
                    {
                        // Gives -1, 0 or 1. With a single level, every room stays at level 0.
                        levelDelta = levelCount > 1 ? UnityEngine.Random.Range(-1, 2) : 0;
                    }
                    // The level is clamped to the valid range. For example, level 1 with a delta
                    // of -4 becomes level 0, and with 4 levels a result of 7 becomes 3.
                    int level = Mathf.Clamp(current.level + levelDelta, 0, levelCount - 1);
                    ArenaRoomNode neighbor = new ArenaRoomNode { gridPos = neighborPos, level = level };

                    SetDoor(current, dir, true);
                    SetDoor(neighbor, new Vector2Int(-dir.x, -dir.y), true);

                    // Décale l'emplacement de ce passage si les deux pièces ont au moins trois
                    // marches d'écart, pour que la cassure de terrain ne tombe pas pile au milieu
                    // de la largeur de la pièce.
                    if (Mathf.Abs(level - current.level) * jumpStepHeight >= jumpStepHeight * LargeGapJumpSteps)
                    {
                        // A north or south passage runs along a wall of length roomWidth, and an
                        // east or west one along roomDepth. The same offset is stored on both
                        // sides of the edge so the two rooms agree.
                        float doorOffset = RandomDoorOffset(dir.y != 0 ? roomWidth : roomDepth);
                        SetDoorOffset(current, dir, doorOffset);
                        SetDoorOffset(neighbor, new Vector2Int(-dir.x, -dir.y), doorOffset);
                    }

                    gridMap[neighborPos] = neighbor;
                    generationOrder.Add(neighbor);
                    frontier.Add(neighbor);
                    placed = true;
                    break;
                }

                if (!placed)
                {
                    // Only a room that has no free neighbour cell is dropped, so the loop can also
                    // end when the frontier runs out before roomCount is reached.
                    frontier.RemoveAt(frontierIndex);
                }
            }

            return generationOrder;
        }

        /// <summary>
        /// Fisher–Yates shuffle in place: each slot from the end swaps with a random slot at or
        /// before it.
        /// </summary>
        private void ShuffleDirections(Vector2Int[] dirs)
        {
            for (int i = dirs.Length - 1; i > 0; i--)
            {
                int j = UnityEngine.Random.Range(0, i + 1);
                Vector2Int temp = dirs[i];
                dirs[i] = dirs[j];
                dirs[j] = temp;
            }
        }

        /// <summary>
        /// Maps a unit grid vector to a door flag, with +y as north. Any other vector changes
        /// nothing.
        /// </summary>
        private void SetDoor(ArenaRoomNode room, Vector2Int dir, bool value)
        {
            if (dir == new Vector2Int(0, 1))
            {
                room.doorNorth = value;
            }
            else if (dir == new Vector2Int(0, -1))
            {
                room.doorSouth = value;
            }
            else if (dir == new Vector2Int(1, 0))
            {
                room.doorEast = value;
            }
            else if (dir == new Vector2Int(-1, 0))
            {
                room.doorWest = value;
            }
        }

        /// <summary>
        /// Uses the same direction mapping as SetDoor, but for the passage offsets.
        /// </summary>
        private void SetDoorOffset(ArenaRoomNode room, Vector2Int dir, float offset)
        {
            if (dir == new Vector2Int(0, 1))
            {
                room.doorNorthOffset = offset;
            }
            else if (dir == new Vector2Int(0, -1))
            {
                room.doorSouthOffset = offset;
            }
            else if (dir == new Vector2Int(1, 0))
            {
                room.doorEastOffset = offset;
            }
            else if (dir == new Vector2Int(-1, 0))
            {
                room.doorWestOffset = offset;
            }
        }

        /// <summary>
        /// The gap fraction lies between 0.1 and 0.3, so the offset is between 0.2 and 0.4 of the
        /// wall length, on a random side of the centre. For example, a wall of 100 with a fraction
        /// of 0.2 gives +30 or -30.
        /// </summary>
        private float RandomDoorOffset(float wallLength)
        {
            float gapFraction = UnityEngine.Random.Range(0.1f, 0.3f);
            float sign = UnityEngine.Random.value < 0.5f ? 1f : -1f;
            return sign * (0.5f - gapFraction) * wallLength;
        }

        private void ClearPrevious()
        {
            // Scans every Transform in the scene, but only root objects whose names match are
            // destroyed; their children go with them. DestroyImmediate also works outside Play
            // mode.
            Transform[] objects = FindObjectsByType<Transform>(FindObjectsSortMode.None);
            for (int i = 0; i < objects.Length; i++)
            {
                Transform t = objects[i];
                if (t == null || t.parent != null)
                {
                    continue;
                }

                if (t.name.StartsWith("ArenaZones") || t.name.StartsWith("ArenaProcedurale") || t.name.StartsWith("ArenaDemo"))
                {
                    DestroyImmediate(t.gameObject);
                }
            }
            // The cached root is cleared because the object it pointed to may just have been
            // destroyed.
            _generatedRoot = null;
        }

        /// <summary>
        /// Each fallback material is created once and then reused on later generations.
        /// </summary>
        private void EnsureFallbackMaterials()
        {
            if (_fallbackWallMaterial == null)
            {
                _fallbackWallMaterial = MakeMaterial(new Color(0.55f, 0.53f, 0.5f));
            }

            if (_fallbackFloorMaterial == null)
            {
                _fallbackFloorMaterial = MakeMaterial(new Color(0.35f, 0.33f, 0.3f));
            }
        }

        private Material MakeMaterial(Color color)
        {
            // Uses the URP Lit shader when it is available and falls back to the built-in Standard
            // shader.
            Shader shader = Shader.Find("Universal Render Pipeline/Lit") ?? Shader.Find("Standard");
            Material material = new Material(shader);
            material.color = color;
            // Mat (pas brillant) — sans ça, URP/Lit applique un _Smoothness par défaut (~0.5) qui donne un reflet brillant.
            if (material.HasProperty("_Smoothness")) material.SetFloat("_Smoothness", 0.08f);
            // _Glossiness is the Standard shader's name for smoothness, so both pipelines get the
            // same matte value.
            if (material.HasProperty("_Glossiness")) material.SetFloat("_Glossiness", 0.08f);
            if (material.HasProperty("_Metallic")) material.SetFloat("_Metallic", 0f);
            // All fallback materials share one grain texture, tiled four times across each
            // surface.
            material.mainTexture = GetSharedGrainTexture();
            material.mainTextureScale = new Vector2(4f, 4f);
            return material;
        }

        /// <summary>
        /// Lazily builds a single 32×32 grey noise texture and caches it for all later calls.
        /// </summary>
        private Texture2D GetSharedGrainTexture()
        {
            if (_sharedGrainTexture != null)
            {
                return _sharedGrainTexture;
            }

            const int size = 32;
            Texture2D texture = new Texture2D(size, size, TextureFormat.RGBA32, false);
            texture.wrapMode = TextureWrapMode.Repeat;
            texture.filterMode = FilterMode.Bilinear;
            Color[] pixels = new Color[size * size];
            for (int y = 0; y < size; y++)
            {
                for (int x = 0; x < size; x++)
                {
                    float n = FractalNoise(x, y, 0.09f, 3);
                    // For n between 0 and 1, v spans 0.82 to 1.18; for example, n = 0.5 gives 1.0.
                    // The RGBA32 format cannot store values above 1.
                    float v = 0.82f + n * 0.36f;
                    pixels[y * size + x] = new Color(v, v, v, 1f);
                }
            }
            texture.SetPixels(pixels);
            texture.Apply();
            _sharedGrainTexture = texture;
            return texture;
        }

        /// <summary>
        /// A material is picked at random on every read, so two reads can return different
        /// materials. A null entry falls back to the plain material without trying another pick.
        /// </summary>
        private Material CurrentWallMaterial
        {
            get
            {
                if (_currentBiome != null && _currentBiome.wallMaterials != null && _currentBiome.wallMaterials.Length > 0)
                {
                    Material material = _currentBiome.wallMaterials[UnityEngine.Random.Range(0, _currentBiome.wallMaterials.Length)];
                    if (material != null)
                    {
                        return material;
                    }
                }

                return _fallbackWallMaterial;
            }
        }

        private Material CurrentFloorMaterial
        {
            get
            {
                if (_currentBiome != null && _currentBiome.floorMaterials != null && _currentBiome.floorMaterials.Length > 0)
                {
                    Material material = _currentBiome.floorMaterials[UnityEngine.Random.Range(0, _currentBiome.floorMaterials.Length)];
                    if (material != null)
                    {
                        return material;
                    }
                }

                return _fallbackFloorMaterial;
            }
        }

        private void BuildRoom(Vector3 centerLocal, ArenaRoomNode node, int index)
        {
            GameObject room = new GameObject($"Piece_{index}");
            room.transform.SetParent(_generatedRoot, false);
            room.transform.localPosition = centerLocal;

            // A forced feature always wins. Room 0, a missing biome or an empty feature list give
            // None; otherwise a feature is drawn at random from the biome's list.
            ArenaRoomFeature feature =
                node.forcedFeature.HasValue
                    ? node.forcedFeature.Value
                    : (index == 0 || _currentBiome == null || _currentBiome.specialRoomFeatures == null || _currentBiome.specialRoomFeatures.Length == 0
                        ? ArenaRoomFeature.None
                        : _currentBiome.specialRoomFeatures[UnityEngine.Random.Range(0, _currentBiome.specialRoomFeatures.Length)]);

            // BuildFloor must run before the wall check, because it resets _currentRoomTerrain and
            // sets it for terrain floors.
            BuildFloor(room.transform, node, feature);
            // Walls are built only when the floor step made no terrain. BuildStandardFloor leaves
            // the terrain null for biomes that are not undulating.
            if (_currentRoomTerrain == null)
            {
                // The north and south walls sit at plus and minus half the depth and span the
                // room's width; the east and west walls span its depth.
                BuildWallWithGap(room.transform, new Vector3(0f, 0f, roomDepth * 0.5f), roomWidth, node.doorNorth, "Mur_Nord", true, wallHeight, wallThickness, doorwayWidth);
                BuildWallWithGap(room.transform, new Vector3(0f, 0f, -roomDepth * 0.5f), roomWidth, node.doorSouth, "Mur_Sud", true, wallHeight, wallThickness, doorwayWidth);
                BuildWallWithGap(room.transform, new Vector3(roomWidth * 0.5f, 0f, 0f), roomDepth, node.doorEast, "Mur_Est", false, wallHeight, wallThickness, doorwayWidth);
                BuildWallWithGap(room.transform, new Vector3(-roomWidth * 0.5f, 0f, 0f), roomDepth, node.doorWest, "Mur_Ouest", false, wallHeight, wallThickness, doorwayWidth);
            }
            BuildRoomContent(room.transform, feature);
            SpawnLightAndVfx(room.transform);
            BuildZoneMarker(room.transform, feature);
        }

        private void BuildZoneMarker(Transform roomParent, ArenaRoomFeature feature)
        {
            GameObject markerObject = new GameObject("ZoneMarker");
            markerObject.transform.SetParent(roomParent, false);
            markerObject.transform.localPosition = Vector3.zero;

            // The trigger covers the whole room footprint and is six wall heights tall, centred on
            // the room origin, so half of it lies below floor level.
            BoxCollider trigger = markerObject.AddComponent<BoxCollider>();
            trigger.isTrigger = true;
            trigger.size = new Vector3(roomWidth, wallHeight * 6f, roomDepth);
            trigger.center = Vector3.zero;

            ArenaZoneMarker marker = markerObject.AddComponent<ArenaZoneMarker>();
            string biomeLabel = _currentBiome != null ? _currentBiome.biomeName : "Générique";
            (string name, string description) = ZoneMarkerTextFor(feature, biomeLabel);
            marker.displayName = name;
            marker.description = description;
        }

        /// <summary>
        /// Texte du marqueur selon le type de zone (Plaine/Montagne/Forêt) ; une Forêt
        /// entièrement boisée est nommée Forêt dense.
        /// </summary>
        private (string name, string description) ZoneMarkerTextForShape(ZoneShape shape)
        {
            switch (shape.kind)
            {
                case ZoneKind.Plaine: return ("Plaine", "Terrain plat et dégagé, peu d'arbres.");
                case ZoneKind.Montagne:
                    return ("Montagne", "Relief escarpé, un massif domine la zone, peu d'arbres.");
                default:
                    // Forêt (mur d'arbres en bordure) ou Forêt dense (couverture totale).
                    if (shape.fullForestRoom)
                    {
                        return ("Forêt dense", "Arbres denses sur toute la pièce, pas juste en bordure.");
                    }
                    return ("Forêt", "Dégagée au centre, mur d'arbres seulement en bordure.");
            }
        }

        private (string name, string description) ZoneMarkerTextFor(ArenaRoomFeature feature, string biomeLabel)
        {
            switch (feature)
            {
                case ArenaRoomFeature.Grotte: return ("Grotte", "Plafond bas, rochers et stalactites.");
                case ArenaRoomFeature.Souche: return ("Souche", "Une immense souche d'arbre coupé, entourée de racines.");
                case ArenaRoomFeature.Clairiere: return ("Clairière", "Un espace dégagé, peu d'obstacles au centre.");
                case ArenaRoomFeature.Denivele: return ("Dénivelé", "La pièce est coupée en deux hauteurs différentes.");
                case ArenaRoomFeature.Faille: return ("Faille", "Une fissure traverse la pièce — franchissable au saut.");
                case ArenaRoomFeature.Cabane: return ("Cabane", "Une petite cabane en bois se dresse ici.");
                case ArenaRoomFeature.GrandArbre: return ("Grand Arbre", "Un arbre gigantesque domine la pièce.");
                case ArenaRoomFeature.PlateformeBois: return ("Plateforme", "Une plateforme en bois surélevée sur pilotis.");
                case ArenaRoomFeature.GrotteProfonde: return ("Grotte profonde", "Une ouverture dans la roche mène à une zone souterraine, bien plus bas.");
                // Features without their own text, None included, are named after the biome, or
                // "Générique" when there is no biome.
                default: return (biomeLabel, $"Zone standard du biome {biomeLabel}.");
            }
        }

        private void BuildFloor(Transform roomParent, ArenaRoomNode node, ArenaRoomFeature feature)
        {
            // Clearing the per-room state first keeps values from the previous room from leaking
            // into floors that do not set them.
            _currentRoomTerrain = null;
            _currentRoomPathPoints = null;
            _currentPathFlattenWidth = 0f;
            _currentSwitchbacks = null;
            _currentRoomNode = node;

            if (feature == ArenaRoomFeature.Faille)
            {
                BuildFailleFloor(roomParent);
                return;
            }

            if (feature == ArenaRoomFeature.Denivele)
            {
                BuildDeniveleFloor(roomParent);
                return;
            }

            BuildStandardFloor(roomParent, node);
        }
        private void BuildStandardFloor(Transform roomParent, ArenaRoomNode node)
        {
            bool undulating = _currentBiome != null && _currentBiome.undulatingTerrain;
            // The noise offsets are the room's grid position scaled by the room size, and the
            // frequency is drawn anew for each room.
            _roomNoiseOffsetX = node.gridPos.x * roomWidth;
            _roomNoiseOffsetZ = node.gridPos.y * roomDepth;
            _roomNoiseFrequency = UnityEngine.Random.Range(0.004f, 0.01f);
            // RollMountainRange runs before the terrain is built, and BuildForestTerrain reads
            // _roomMountain later.
            RollMountainRange(node);
            _currentRoomPathPoints = null;
            _currentPathFlattenWidth = 0f;

            if (undulating)
            {
                _currentRoomTerrain = BuildForestTerrain(roomParent, node);
                return;
            }

            _currentRoomTerrain = null;

            // Splits the floor into slabs about 25 units wide, using 2 to 8 per side. A width of
            // 120 gives 5 columns of 24; a width of 300 rounds to 12, which is clamped to 8
            // columns of 37.5.
            int cols = Mathf.Clamp(Mathf.RoundToInt(roomWidth / 25f), 2, 8);
            int rows = Mathf.Clamp(Mathf.RoundToInt(roomDepth / 25f), 2, 8);
            float cellW = roomWidth / cols;
            float cellD = roomDepth / rows;
            for (int c = 0; c < cols; c++)
            {
                for (int r = 0; r < rows; r++)
                {
                    // Each slab is centred in its cell, measured from the room's minimum corner.
                    float cx = -roomWidth * 0.5f + cellW * (c + 0.5f);
                    float cz = -roomDepth * 0.5f + cellD * (r + 0.5f);
                    BuildFloorSlab(roomParent, new Vector3(cx, 0f, cz), cellW, cellD, "Sol", 0f);
                }
            }
        }

        /// <summary>
        /// Sol "Forêt" : champ de hauteurs lisse 100% relatif au pivot du terrain (planete plate,
        /// zero dalle plate dessous), paliers adoucis aux bords, allees connectees entre les
        /// portes. Bord d'arene generalement montant (pente descendante vers l'interieur) ou,
        /// plus rare, descendant.
        /// </summary>
        private Terrain BuildForestTerrain(Transform roomParent, ArenaRoomNode node)
        {
            // For example, a wall height of 20 gives 2, and a wall height of 3 gives the floor
            // value of 0.5.
            float boundaryMinHeight = Mathf.Max(0.5f, wallHeight * 0.1f);

            // A 35% chance of a crevasse room, whose edges sink down to -wallHeight; otherwise
            // edges rise up to +wallHeight.
            bool useCrevasse = UnityEngine.Random.value < 0.35f;
            float maxBoundary = useCrevasse ? -wallHeight : wallHeight;
            // In a crevasse room the height range runs from -wallHeight up to the small positive
            // margin; otherwise it runs from the small negative margin up to +wallHeight.
            float minHeight = useCrevasse ? -wallHeight : -boundaryMinHeight;
            float maxHeight = useCrevasse ? boundaryMinHeight : wallHeight;

            // Pentes variées : on tire un nombre de côtés "montants" (1 ou 2) et un côté de départ
            // aléatoires. L'altitude réelle d'une cloison se dérive de ces forces par arête via
            // ResolveSharedBoundary, pour ne jamais désynchroniser les deux pièces d'une même arête.
            int startCorner = UnityEngine.Random.Range(0, 4);
            // Random.Range with ints excludes its upper bound, so one or two sides rise.
            int numRise = UnityEngine.Random.Range(1, 3);
            float[] strengths = new float[4]; // 0=Nord 1=Est 2=Sud 3=Ouest
            for (int i = 0; i < 4; i++)
            {
                // The rising sides are numRise consecutive sides, in the order north, east, south,
                // west, starting at startCorner. For example, startCorner 3 with numRise 2 makes
                // west (i = 3) and north (i = 0) rise.
                bool rising = ((i - startCorner + 4) % 4) < numRise;
                strengths[i] = rising
                    ? UnityEngine.Random.Range(0.85f, 1f)
                    : UnityEngine.Random.Range(0.1f, 0.25f);
            }
            float northStrength = strengths[0];
            float eastStrength = strengths[1];
            float southStrength = strengths[2];
            float westStrength = strengths[3];

            float northBoundary = ResolveSharedBoundary(node, new Vector2Int(0, 1), maxBoundary * northStrength);
            float eastBoundary = ResolveSharedBoundary(node, new Vector2Int(1, 0), maxBoundary * eastStrength);
            float southBoundary = ResolveSharedBoundary(node, new Vector2Int(0, -1), maxBoundary * southStrength);
            float westBoundary = ResolveSharedBoundary(node, new Vector2Int(-1, 0), maxBoundary * westStrength);
            // The resolved heights are stored in the order north, east, south, west, under this
            // room's grid position.
            _roomEdgeBoundary[node.gridPos] = new[] { northBoundary, eastBoundary, southBoundary, westBoundary };

            // Le style de porte (virage à gauche/droite/pile) est aussi une propriété de l'arête
            // partagée — les deux pièces ouvrent la même cloison avec la même orientation de faille.
            int northDoorStyle = ResolveSharedDoorStyle(node, new Vector2Int(0, 1), UnityEngine.Random.Range(0, 3));
            int southDoorStyle = ResolveSharedDoorStyle(node, new Vector2Int(0, -1), UnityEngine.Random.Range(0, 3));
            int eastDoorStyle = ResolveSharedDoorStyle(node, new Vector2Int(1, 0), UnityEngine.Random.Range(0, 3));
            int westDoorStyle = ResolveSharedDoorStyle(node, new Vector2Int(-1, 0), UnityEngine.Random.Range(0, 3));
            // Stored in the same order as the boundaries, even though the styles were drawn in the
            // order north, south, east, west.
            _roomEdgeDoorStyle[node.gridPos] = new[] { northDoorStyle, eastDoorStyle, southDoorStyle, westDoorStyle };

            // These copies are read by the height helpers during the sampling loop below.
            _currentBoundaryHeight = maxBoundary;
            _currentDoorStyleNorth = northDoorStyle;
            _currentDoorStyleSouth = southDoorStyle;
            _currentDoorStyleEast = eastDoorStyle;
            _currentDoorStyleWest = westDoorStyle;
            _currentEdgeStrengthNorth = northStrength;
            _currentEdgeStrengthSouth = southStrength;
            _currentEdgeStrengthEast = eastStrength;
            _currentEdgeStrengthWest = westStrength;

            // Une fosse/saut de vraie amplitude (>= 3 marches) doit rester franchissable depuis les
            // portes : on élargit la plage autorisée du terrain de sorte qu'elle contienne toujours
            // la hauteur du sol de la pièce connectée.
            float connectorStride = jumpStepHeight * LargeGapJumpSteps;
            if (_roomGrid != null)
            {
                Vector2Int[] connectorDirs = { new Vector2Int(0, 1), new Vector2Int(0, -1), new Vector2Int(1, 0), new Vector2Int(-1, 0) };
                bool[] doorFlags = { node.doorNorth, node.doorSouth, node.doorEast, node.doorWest };
                for (int i = 0; i < 4; i++)
                {
                    if (!doorFlags[i])
                    {
                        continue;
                    }
                    if (!_roomGrid.TryGetValue(node.gridPos + connectorDirs[i], out ArenaRoomNode otherNode))
                    {
                        continue;
                    }
                    // For example, with a jumpStepHeight of 2 and a stride of 6, a neighbour four
                    // levels up gives an offset of 8. That passes the check and raises maxHeight
                    // to at least 11.
                    float otherLevelOffset = (otherNode.level - node.level) * jumpStepHeight;
                    // Neighbours closer than the stride leave the range as it is.
                    if (Mathf.Abs(otherLevelOffset) < connectorStride)
                    {
                        continue;
                    }
                    maxHeight = Mathf.Max(maxHeight, otherLevelOffset + 3f);
                    minHeight = Mathf.Min(minHeight, otherLevelOffset - 3f);
                }
            }

            // Une montagne dans la pièce impose une hauteur plus grande : on étend aussi la plage
            // pour toujours l'atteindre.
            if (_roomMountain.active)
            {
                maxHeight = Mathf.Max(maxHeight, _roomMountain.amplitude + wallHeight * 0.22f + 5f);
            }

            // Unity heightmaps need a resolution of 2^n + 1; 129 is 2^7 + 1.
            const int resolution = 129;
            const int edgeMargin = 25;
            const int edgeMarginEast = 25;
            const int edgeMarginWest = 25;
            // The terrain extends 25 units beyond the room on every side, so it is 50 units larger
            // than the room in X and in Z.
            float totalSizeX = roomWidth + edgeMarginWest + edgeMarginEast;
            float totalSizeZ = roomDepth + edgeMargin * 2;

            _currentTerrainMinH = minHeight;
            _currentTerrainMaxH = maxHeight;

            TerrainData terrainData = new TerrainData();
            terrainData.heightmapResolution = resolution;
            // The terrain's vertical size is the full height range. Heights are stored normalized,
            // and the object is placed at y = minHeight, so the value 0 maps back to minHeight.
            terrainData.size = new Vector3(totalSizeX, maxHeight - minHeight, totalSizeZ);
            _currentSwitchbacks = new List<SwitchbackPath>();

            List<Vector2> pathPoints = ComputePathPoints(node);
            _currentRoomPathPoints = pathPoints;

            float flattenRadius = UnityEngine.Random.Range(15f, 25f);
            // The carved bed is 1.8 times as wide as the painted path, so the trench shoulders
            // blend outside the paint.
            float pathBedHalfWidth = flattenRadius * 1.8f;
            _currentPathFlattenWidth = pathBedHalfWidth;
            // Indexed [z, x], which matches the row order that TerrainData.SetHeights expects.
            float[,] heights = new float[resolution, resolution];
            for (int z = 0; z < resolution; z++)
            {
                for (int x = 0; x < resolution; x++)
                {
                    // Index 0 maps to -roomWidth/2 - 25 and index 128 maps to roomWidth/2 + 25, in
                    // room-local coordinates.
                    float localX = (x / (float)(resolution - 1)) * totalSizeX - roomWidth / 2 - edgeMarginWest;
                    float localZ = (z / (float)(resolution - 1)) * totalSizeZ - roomDepth / 2 - edgeMargin;
                    float worldHeight = ComputeTerrainHeightWithCliffs(localX, localZ, node, maxBoundary,
                        northDoorStyle, southDoorStyle, eastDoorStyle, westDoorStyle,
                        northBoundary, southBoundary, eastBoundary, westBoundary);

                    if (pathPoints.Count > 0)
                    {
                        float pathBlend = PathProximityFactor(localX, localZ, pathPoints, pathBedHalfWidth);
                        if (pathBlend > 0f)
                        {
                            // Pulls the ground toward the door-level height minus a shallow
                            // trench. A wall height of 20 gives a trench of 0.5; with a wall
                            // height of 8, the minimum of 0.3 applies.
                            float doorHeight = TerrainHeightAt(localX, localZ, 2) + DoorRampOffset(localX, localZ, node);
                            float trenchDepth = Mathf.Max(0.3f, wallHeight * 0.025f);
                            float targetHeight = doorHeight - trenchDepth;
                            worldHeight = Mathf.Lerp(worldHeight, targetHeight, pathBlend);
                        }
                    }

                    // InverseLerp clamps, so any height outside the range lies flat at its limit.
                    // For example, with a range of -2 to 20, a height of 9 becomes 0.5.
                    heights[z, x] = Mathf.InverseLerp(minHeight, maxHeight, worldHeight);
                }
            }

            // Smoothing runs after the paths are carved, so the trench edges are softened too.
            SmoothHeights(heights, resolution, 2);
            terrainData.SetHeights(0, 0, heights);

            Color grassColor = CurrentFloorMaterial != null ? CurrentFloorMaterial.color : new Color(0.2f, 0.32f, 0.14f);
            // Couche peinte via TerrainLayer (terrain éditable), pas le shader URP.
            TerrainLayer grassLayer;
            if (_currentBiome != null && _currentBiome.realGrassLayerOverride != null)
            {
                // Asset TerrainLayer réel sur le biome — plus de texture bruitée en code.
                grassLayer = _currentBiome.realGrassLayerOverride;
            }
            else
            {
                // Filet de sécurité : texture bruitée générée en code.
                grassLayer = new TerrainLayer
                {
                    diffuseTexture = MakeNoiseTexture(grassColor, 0.22f, 64),
                    tileSize = new Vector2(8f, 8f),
                    smoothness = 0.05f,
                    metallic = 0f,
                };
            }

            TerrainLayer pathLayer;
            if (_currentBiome != null && _currentBiome.realPathLayerOverride != null)
            {
                pathLayer = _currentBiome.realPathLayerOverride;
            }
            else
            {
                pathLayer = new TerrainLayer
                {
                    diffuseTexture = MakeNoiseTexture(new Color(0.36f, 0.26f, 0.15f), 0.3f, 64),
                    tileSize = new Vector2(6f, 6f),
                    smoothness = 0.05f,
                    metallic = 0f,
                };
            }
            // The order matters: layer 0 is grass and layer 1 is path, matching the alphamap
            // channels below and the numbered material properties set later.
            terrainData.terrainLayers = new[] { grassLayer, pathLayer };

            if (pathPoints.Count > 0)
            {
                // One alphamap texel per unit of the room's larger side, clamped between 64 and
                // 256. Splat weights are written only when the room has paths.
                int alphaResolution = Mathf.Clamp(Mathf.RoundToInt(Mathf.Max(roomWidth, roomDepth)), 64, 256);
                terrainData.alphamapResolution = alphaResolution;
                float[,,] alphas = new float[alphaResolution, alphaResolution, 2];
                for (int az = 0; az < alphaResolution; az++)
                {
                    for (int ax = 0; ax < alphaResolution; ax++)
                    {
                        // Alphamap coordinates cover the whole terrain, 25-unit margins included,
                        // as the heightmap's do, so the path paint lies on the carved trench.
                        float localX = (ax / (float)(alphaResolution - 1)) * totalSizeX - roomWidth / 2f - edgeMarginWest;
                        float localZ = (az / (float)(alphaResolution - 1)) * totalSizeZ - roomDepth / 2f - edgeMargin;
                        // Uses the narrower flattenRadius, so the paint covers less ground than
                        // the carved bed.
                        float linear = PathProximityFactor(localX, localZ, pathPoints, flattenRadius);
                        // The exponent 0.4 pushes partial weights toward 1; for example, 0.25
                        // becomes about 0.57. The two channels always add up to 1.
                        float weight = Mathf.Pow(linear, 0.4f);
                        alphas[az, ax, 1] = weight;
                        alphas[az, ax, 0] = 1f - weight;
                    }
                }
                terrainData.SetAlphamaps(0, 0, alphas);
            }

            GameObject[] treePrefabs = GetOrCreateTreePrototypes();
            GameObject[] bushPrefabs = GetOrCreateBushPrototypes();
            // Tree prototypes come first, then bushes. The recorded start index and counts let
            // later placement pick from either group.
            TreePrototype[] prototypes = new TreePrototype[treePrefabs.Length + bushPrefabs.Length];
            for (int i = 0; i < treePrefabs.Length; i++)
            {
                prototypes[i] = new TreePrototype { prefab = treePrefabs[i] };
            }
            for (int i = 0; i < bushPrefabs.Length; i++)
            {
                prototypes[treePrefabs.Length + i] = new TreePrototype { prefab = bushPrefabs[i] };
            }
            terrainData.treePrototypes = prototypes;
            _treePrototypeCount = treePrefabs.Length;
            _bushPrototypeStartIndex = treePrefabs.Length;
            _bushPrototypeCount = bushPrefabs.Length;

            GameObject terrainObject = Terrain.CreateTerrainGameObject(terrainData);
            terrainObject.name = "Terrain";
            terrainObject.transform.SetParent(roomParent, false);
            // Puts the terrain's corner at the room's minimum corner minus the margin, and at
            // minHeight, so the room area is centred on the room origin.
            terrainObject.transform.localPosition = new Vector3(-roomWidth / 2f - edgeMarginWest, minHeight, -roomDepth / 2f - edgeMargin);

            Terrain terrain = terrainObject.GetComponent<Terrain>();

            // Culling de la forêt lointaine : les arbres au-delà de cette distance ne sont plus rendus ;
            // en deçà, un maximum d'arbres proches reste rendu en détail.
            terrain.treeDistance = Mathf.Max(roomWidth, roomDepth) * 2f;
            terrain.treeBillboardDistance = terrain.treeDistance;
            // At least 200 nearby trees, or the largest decoration count if that is higher, stay
            // at full detail.
            terrain.treeMaximumFullLODCount = Mathf.Max(decorationCountPerRoomRange.y, 200);

            // Copies each layer's smoothness and metallic values into the template's numbered
            // properties (_Smoothness0, _Metallic0 and so on), when the template has them.
            Material terrainMaterialTemplate = terrain.materialTemplate;
            if (terrainMaterialTemplate != null)
            {
                TerrainLayer[] registeredLayers = terrainData.terrainLayers;
                for (int i = 0; i < registeredLayers.Length; i++)
                {
                    string smoothnessName = "_Smoothness" + i;
                    string metallicName = "_Metallic" + i;
                    if (terrainMaterialTemplate.HasProperty(smoothnessName))
                    {
                        terrainMaterialTemplate.SetFloat(smoothnessName, registeredLayers[i].smoothness);
                    }
                    if (terrainMaterialTemplate.HasProperty(metallicName))
                    {
                        terrainMaterialTemplate.SetFloat(metallicName, registeredLayers[i].metallic);
                    }
                }
            }

            // Receives the final height range, including any widening for neighbours and
            // mountains.
            BuildMountainEdgeSkirt(roomParent, node, minHeight, maxHeight);

            return terrain;
        }
    }
}
