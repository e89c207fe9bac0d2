/*
 * Drives ProceduralArenaGenerator through the test runner's Run commands, then reads back the
 * hierarchy it builds: one top-level root per arena, named by arena kind and biome, whose "Piece_"
 * children are rooms or zones holding walls, terrains, lights and zone markers. StartArena seeds
 * Unity's random generator and sets up the generator, the zone banner and the player cube; Root,
 * Rooms and GroundY then locate what was built. AssertNeighboursMeet walks every pair of rooms
 * that touch and checks that their terrains meet at doors and along shared edges. The other tests
 * cover player placement, the banner after some frames, mountains, lakes, fog and lighting
 * presets.
 */
using System.Collections.Generic;
using System.Linq;
using Antigravity.Combat;
using TMPro;
using UnityEngine;
using Xunit;

namespace Antigravity.Tests
{
    public class ArenaTests : GameTest
    {
        /// <summary>
        /// The biome is given as JSON: passed as an argument to GenerateArena or set as the
        /// generator's biome list. Its name, "Forêt", then shows up in the arena root's name and in
        /// each zone marker.
        /// </summary>
        const string ForestJson = "{\"biomeName\":\"Forêt\",\"undulatingTerrain\":true}";

        // The generator, the zone banner and the player cube (the Player view, with the cube's collider), as a scene holds them.
        static (ProceduralArenaGenerator gen, PlayerCubeController player) StartArena()
        {
            // One fixed draw of the generator's random choices, so a run is repeatable.
            UnityEngine.Random.InitState(7);
            var gen = Start<ProceduralArenaGenerator>();
            Start<ArenaZoneBanner>();
            Run("add Player");
            // The player is looked up only after "add Player" has created it. Tests then read its
            // transform once generation has placed it.
            return (gen, Object.FindObjectOfType<PlayerCubeController>());
        }

        /// <summary>
        /// Single throws if no top-level object, or more than one, starts with the prefix. Each
        /// lookup therefore also proves that exactly one arena of that kind is in the scene.
        /// </summary>
        static GameObject Root(string prefix) =>
            Object.FindObjectsOfType<Transform>().Select(t => t.gameObject).Single(g => g.transform.parent == null && g.name.StartsWith(prefix));

        /// <summary>
        /// Only direct children whose names start with "Piece_" are kept, in child order, so
        /// rooms[0] is the first room. Siblings such as Terrain_Arene, POI_Lac_Eau or decorations
        /// are skipped.
        /// </summary>
        static List<Transform> Rooms(GameObject root) => root.transform.Cast<Transform>().Where(t => t.name.StartsWith("Piece_")).ToList();

        /// <summary>
        /// SampleHeight gives a height relative to the terrain's own origin, so the terrain's world
        /// y is added. For example, a terrain placed at y = 19.5 that samples 2 gives a ground
        /// height of 21.5.
        /// </summary>
        static float GroundY(Terrain t, float x, float z) => t.SampleHeight(new Vector3(x, 0f, z)) + t.transform.position.y;

        static string Banner() => Find("ArenaZoneBanner/titleText").GetComponent<TMP_Text>().text;

        [Fact]
        public void RandomArena_WithoutBiome_BuildsWalledRoomsOnSlabs_AndDropsThePlayerInTheFirst()
        {
            var (gen, player) = StartArena();
            // With no biome given, the root and the zone markers take the "Générique" name.
            Run("call ProceduralArenaGenerator.GenerateRandomArena");

            var root = Root("ArenaProcedurale_Générique_");
            var rooms = Rooms(root);
            Assert.InRange(rooms.Count, 1, 10);
            // The arena is built away from the scene origin, at x = 3000; the player is expected
            // at that x, 0.5 above the first room's slab.
            Assert.Equal(3000f, root.transform.position.x);
            foreach (var room in rooms)
            {
                // Rooms without an undulating biome stand on a floor named "Sol" instead of a
                // Terrain.
                Assert.Null(room.GetComponentInChildren<Terrain>());
                Assert.Contains(room.Cast<Transform>(), c => c.name == "Sol");
                foreach (string side in new[] { "Mur_Nord", "Mur_Sud", "Mur_Est", "Mur_Ouest" })
                    Assert.Contains(room.Cast<Transform>(), c => c.name.StartsWith(side));
                Assert.Equal(LightType.Point, room.Find("Lumiere").GetComponent<Light>().type);
                Assert.Equal("Générique", room.Find("ZoneMarker").GetComponent<ArenaZoneMarker>().displayName);
                // Rooms tile the grid; each level lifts a room by one jump step.
                Assert.Equal(Mathf.Round(room.localPosition.x / gen.roomWidth) * gen.roomWidth, room.localPosition.x, 2);
                Assert.Equal(Mathf.Round(room.localPosition.y / gen.jumpStepHeight) * gen.jumpStepHeight, room.localPosition.y, 2);
            }
            Assert.Equal(new Vector3(3000f, 0.5f, 0f), player.transform.position);

            // Three frames let the zone marker's trigger reach the banner before its title is
            // read.
            Run("frames 3");
            Assert.Equal("Générique", Banner());
        }

        // Where two rooms share an edge, their terrains meet: at the door both grounds come to the same
        // height, halfway between the two floors (path trench below); away from the door and the paths
        // the partition is the same wall seen from both sides, unless one terrain's height range cuts it.
        static void AssertNeighboursMeet(ProceduralArenaGenerator gen, List<Transform> rooms)
        {
            // The path trench sinks the door's ground below the midpoint: 0.025 of the wall
            // height, but at least 0.3. With a wall height of 20 that gives 0.5; with 8 it gives
            // 0.3.
            float trench = Mathf.Max(0.3f, gen.wallHeight * 0.025f);
            int doors = 0;
            // Pairs are ordered, but only a b lying one room north or east of a passes the test
            // below, so each touching pair is checked once.
            foreach (var a in rooms)
                foreach (var b in rooms)
                {
                    Vector3 d = b.localPosition - a.localPosition;
                    // "North" means b has the same x and lies exactly one room depth further along
                    // z, within 0.01; "east" is the same along x with the room width.
                    bool north = Mathf.Abs(d.x) < 0.01f && Mathf.Abs(d.z - gen.roomDepth) < 0.01f;
                    bool east = Mathf.Abs(d.z) < 0.01f && Mathf.Abs(d.x - gen.roomWidth) < 0.01f;
                    if (!north && !east) continue;
                    var ta = a.Find("Terrain").GetComponent<Terrain>();
                    var tb = b.Find("Terrain").GetComponent<Terrain>();
                    // A north neighbour shares an edge running along x, so its length is the room
                    // width; an east neighbour's edge runs along z.
                    float length = north ? gen.roomWidth : gen.roomDepth;
                    // Returns a point on a's side of the shared edge, half a room from a's centre,
                    // offset by along from the edge's middle.
                    Vector3 EdgePoint(float along) => a.position + (north ? new Vector3(along, 0f, gen.roomDepth / 2f) : new Vector3(gen.roomWidth / 2f, 0f, along));

                    float door = float.NaN;
                    // A side with no Rideau curtain is taken as the door. Its exact place on the
                    // edge is then found by sampling.
                    if (a.Find(north ? "Rideau_Nord" : "Rideau_Est") == null)
                    {
                        doors++;
                        // The target is the midpoint of the two floors minus the trench. With
                        // floors at 19.5 and 0 and a trench of 0.5, that is 9.25.
                        float mid = (a.position.y + b.position.y) / 2f - trench, best = float.MaxValue;
                        // The scan covers the middle 90% of the edge in 0.5 m steps: on a 300 m
                        // edge, from −135 to 135.
                        for (float along = -0.45f * length; along <= 0.45f * length; along += 0.5f)
                        {
                            Vector3 p = EdgePoint(along);
                            // The gap is the worse of the two terrains at that point. The best
                            // point is therefore where both grounds come nearest the target
                            // together.
                            float gap = Mathf.Max(Mathf.Abs(GroundY(ta, p.x, p.z) - mid), Mathf.Abs(GroundY(tb, p.x, p.z) - mid));
                            if (gap < best) { best = gap; door = along; }
                        }
                        // Within what the terrain smoothing takes off a narrow cut.
                        Assert.True(best < 0.6f, $"{a.name}->{b.name}: no door at {mid} (closest {best} at {door})");
                    }

                    // Past three steps the rooms climb to the door in switchbacks, whose path beds reach the edge.
                    if (Mathf.Abs(a.position.y - b.position.y) >= 3f * gen.jumpStepHeight) continue;
                    // Each terrain spans from its own y up to y plus its height size. Ground
                    // within 0.05 of either bound counts as cut, and such points are excused
                    // below.
                    var (loA, hiA) = (ta.transform.position.y, ta.transform.position.y + ta.terrainData.size.y);
                    var (loB, hiB) = (tb.transform.position.y, tb.transform.position.y + tb.terrainData.size.y);
                    // The scan takes seven points, from −30% to +30% of the edge in steps of 10%.
                    for (float along = -0.3f * length; along <= 0.3f * length; along += 0.1f * length)
                    {
                        // Points within 60 m of the door are skipped. When there is no door, door
                        // stays NaN, the comparison is false, and no point is skipped.
                        if (Mathf.Abs(along - door) < 60f) continue;
                        Vector3 p = EdgePoint(along);
                        float ha = GroundY(ta, p.x, p.z), hb = GroundY(tb, p.x, p.z);
                        bool cut = ha < loA + 0.05f || ha > hiA - 0.05f || hb < loB + 0.05f || hb > hiB - 0.05f;
                        // Away from doors and cuts, the two terrains must be within 0.3 of each
                        // other, so they show one wall from both sides.
                        if (!cut) Assert.True(Mathf.Abs(ha - hb) < 0.3f, $"{a.name}->{b.name} at {along}: {ha} vs {hb}");
                    }
                }
            // Rooms are joined by one door fewer than there are rooms. For example, 5 rooms need
            // exactly 4 doors, and an extra door or a missing one fails.
            Assert.Equal(rooms.Count - 1, doors);
        }

        [Fact]
        public void Arena_OfRoomsAndLevels_GivesEachRoomATerrain_WhoseDoorsAndSharedEdgesMeetTheNeighbours()
        {
            var (gen, player) = StartArena();
            // Setting the minimum and maximum of both ranges to 300 gives every room the same 300
            // m size, so the neighbour offsets in AssertNeighboursMeet line up.
            gen.roomWidthRange = gen.roomDepthRange = new Vector2(300f, 300f);
            Run("call ProceduralArenaGenerator.GenerateArena 5 4 " + ForestJson);

            var root = Root("ArenaProcedurale_Forêt_");
            var rooms = Rooms(root);
            // The root's name encodes the biome, the number of rooms actually built and the 4
            // levels asked for.
            Assert.Equal($"ArenaProcedurale_Forêt_{rooms.Count}pieces_4niveaux", root.name);
            Assert.All(rooms, r => Assert.NotNull(r.Find("Terrain").GetComponent<Terrain>()));
            Assert.All(rooms, r => Assert.Equal("Forêt", r.Find("ZoneMarker").GetComponent<ArenaZoneMarker>().displayName));
            // Rooms sit on at most as many heights as there are levels.
            Assert.True(rooms.Select(r => r.localPosition.y).Distinct().Count() <= 4);
            // The player is dropped just above the ground at the centre of the first room.
            var first = rooms[0].Find("Terrain").GetComponent<Terrain>();
            Assert.InRange(player.transform.position.y - GroundY(first, player.transform.position.x, player.transform.position.z), 0f, 2f);
            AssertNeighboursMeet(gen, rooms);
            // The path paint lies on the room's paths: the terrain's outer edge, 25 m past the walls, holds none.
            foreach (var room in rooms)
            {
                var data = room.Find("Terrain").GetComponent<Terrain>().terrainData;
                int last = data.alphamapResolution - 1;
                var paint = data.GetAlphamaps(0, 0, last + 1, last + 1);
                // Layer 1 of the alphamap is the path paint; somewhere a cell must be almost fully
                // painted. The flat index k splits into row k / size and column k % size: with a
                // size of 4, k = 5 is cell [1,1].
                Assert.True(Enumerable.Range(0, (last + 1) * (last + 1)).Max(k => paint[k / (last + 1), k % (last + 1), 1]) > 0.9f);
                // Every cell on the four borders of the map carries zero path weight.
                for (int i = 0; i <= last; i++)
                    Assert.Equal(new[] { 0f, 0f, 0f, 0f }, new[] { paint[0, i, 1], paint[last, i, 1], paint[i, 0, 1], paint[i, last, 1] });
            }
        }

        [Fact]
        public void ShowcaseArena_TwoRoomsTwentyMetresApart_MeetAtTheirDoor_AndTheNextArenaReplacesIt()
        {
            var (gen, player) = StartArena();
            // Only the forest biome is offered to the showcase.
            Run($"set ProceduralArenaGenerator.biomes [{ForestJson}]");
            Run("call ProceduralArenaGenerator.GenerateShowcaseArena");

            var rooms = Rooms(Root("ArenaDemo_Denivele"));
            // Two rooms: the first raised to 19.5, the second on the ground, placed one room depth
            // north of the first.
            Assert.Equal(new[] { 19.5f, 0f }, rooms.Select(r => r.localPosition.y));
            Assert.Equal(gen.roomDepth, rooms[1].localPosition.z);
            Assert.InRange(player.transform.position.y, 19.5f, 21f);
            // Each room climbs half the gap to the door in switchbacks.
            AssertNeighboursMeet(gen, rooms);

            // Building the showcase again and then a random arena must leave no ArenaDemo root
            // behind.
            Run("call ProceduralArenaGenerator.GenerateShowcaseArena");
            Run("call ProceduralArenaGenerator.GenerateRandomArena");
            Assert.DoesNotContain(Object.FindObjectsOfType<Transform>(), t => t.parent == null && t.name.StartsWith("ArenaDemo"));
        }

        [Fact]
        public void ForestArena_PicksTheForestBiome_AndBuildsTerrainRooms()
        {
            var (gen, player) = StartArena();
            // Limiting the arena to 2 or 3 rooms keeps this test small.
            gen.roomCountRange = new Vector2Int(2, 3);
            // Two biomes are listed and only the second, Forêt, has a green light. The green
            // lights asserted below show that Forêt was picked by name, not by its place in the
            // list.
            Run("set ProceduralArenaGenerator.biomes [{\"biomeName\":\"Ville\"},{\"biomeName\":\"Forêt\",\"undulatingTerrain\":true,\"lightColor\":{\"r\":0,\"g\":1,\"b\":0,\"a\":1}}]");
            Run("call ProceduralArenaGenerator.GenerateForestArena");

            var rooms = Rooms(Root("ArenaProcedurale_Forêt_"));
            Assert.All(rooms, r => Assert.NotNull(r.Find("Terrain")));
            Assert.All(rooms, r => Assert.Equal(Color.green, r.Find("Lumiere").GetComponent<Light>().color));
            Assert.Equal(3000f, player.transform.position.x, 2);
            // Fog is expected to be switched on for the forest.
            Assert.True(RenderSettings.fog);
        }

        [Fact]
        public void ZoneArena_OneTerrainForAllZones_NamesEachZone_AndShowsItWhenThePlayerEnters()
        {
            var (gen, player) = StartArena();
            Run("call ProceduralArenaGenerator.GenerateZoneArena");

            var root = Root("ArenaZones_");
            var zones = Rooms(root);
            // A zone arena has one terrain, Terrain_Arene, shared by all zones, each zone a Piece_
            // child over it.
            var terrain = root.transform.Find("Terrain_Arene").GetComponent<Terrain>();
            Assert.NotNull(root.transform.Find("Terrain_Arene").GetComponent<TerrainCollider>());
            foreach (var zone in zones)
            {
                Assert.Contains(zone.Find("ZoneMarker").GetComponent<ArenaZoneMarker>().displayName, new[] { "Plaine", "Forêt", "Forêt dense", "Montagne" });
                // The marker's box is a trigger; the player entering it is what updates the
                // banner.
                Assert.True(zone.Find("ZoneMarker").GetComponent<BoxCollider>().isTrigger);
                // The zone light hangs above the zone's own ground.
                Vector3 c = zone.position;
                // The light hangs 0.8 of a wall height above the ground sampled at the zone's
                // centre.
                Assert.Equal(GroundY(terrain, c.x, c.z) + gen.wallHeight * 0.8f, zone.Find("Lumiere").position.y, 2);
            }
            Vector3 at = player.transform.position;
            Assert.Equal(GroundY(terrain, at.x, at.z) + 0.5f, at.y, 2);

            // After ten frames the player, dropped into the first zone, has set the banner to that
            // zone's name, with its canvas group faded in.
            Run("frames 10");
            Assert.Equal(zones[0].Find("ZoneMarker").GetComponent<ArenaZoneMarker>().displayName, Banner());
            Assert.True(Find("ArenaZoneBanner/canvasGroup").GetComponent<CanvasGroup>().alpha > 0f);
        }

        [Fact]
        public void ForestMountainDemo_RaisesTheMassifOfTheMountainZone_WithinTheTerrainHeight_AndWalkingIntoItShowsItsName()
        {
            var (gen, player) = StartArena();
            Run("call ProceduralArenaGenerator.GenerateForestMountainDemo");

            // The demo builds a two-zone arena: forest first, then mountain.
            var root = Root("ArenaZones_2pieces");
            var zones = Rooms(root);
            Assert.StartsWith("Forêt", zones[0].Find("ZoneMarker").GetComponent<ArenaZoneMarker>().displayName);
            Assert.Equal("Montagne", zones[1].Find("ZoneMarker").GetComponent<ArenaZoneMarker>().displayName);
            // The last massif tier's height is the reference for how far the mountain must rise.
            Assert.NotEmpty(gen.LastMainMassifTiers);

            var terrain = root.transform.Find("Terrain_Arene").GetComponent<Terrain>();
            var data = terrain.terrainData;
            // Heights are normalised from 0 to 1 and indexed [z, x].
            var heights = data.GetHeights(0, 0, data.heightmapResolution, data.heightmapResolution);
            Vector3 origin = terrain.transform.position, size = data.size, mountain = zones[1].position;
            float top = float.MinValue, forestTop = float.MinValue, highest = 0f;
            for (int z = 0; z < data.heightmapResolution; z++)
                for (int x = 0; x < data.heightmapResolution; x++)
                {
                    highest = Mathf.Max(highest, heights[z, x]);
                    // A grid index becomes a world position: x × size.x / (resolution − 1) from
                    // the origin. For example, with a resolution of 5 and a width of 100, x = 4
                    // lands at 100.
                    Vector3 p = origin + new Vector3(x * size.x / (data.heightmapResolution - 1), heights[z, x] * size.y, z * size.z / (data.heightmapResolution - 1));
                    // The highest ground within 40 m of each zone's centre is kept, horizontally,
                    // for the mountain and the forest.
                    if (Vector2.Distance(new Vector2(p.x, p.z), new Vector2(mountain.x, mountain.z)) < 40f) top = Mathf.Max(top, p.y);
                    if (Vector2.Distance(new Vector2(p.x, p.z), new Vector2(zones[0].position.x, zones[0].position.z)) < 40f) forestTop = Mathf.Max(forestTop, p.y);
                }
            // The massif's upper tiers stand at the heart of the mountain zone, well above the forest.
            float massif = gen.LastMainMassifTiers[gen.LastMainMassifTiers.Count - 1].height;
            // The mountain's peak must rise above the forest's by more than half of the top tier's
            // height.
            Assert.True(top - forestTop > massif * 0.5f, $"massif {massif}: mountain {top}, forest {forestTop}");
            // Nothing is cut at the top of the terrain: peaks included, the massifs fit its height.
            Assert.True(highest < 0.999f, $"highest {highest}");

            // Facing the mountain, the player runs from the forest into it.
            Run("frames 5");
            Assert.StartsWith("Forêt", Banner());
            Vector3 towards = mountain - player.transform.position;
            // The player is turned towards the mountain on the horizontal plane only.
            player.transform.rotation = Quaternion.LookRotation(new Vector3(towards.x, 0f, towards.z));
            Run("hold LeftShift");
            // Holding LeftShift and W makes the player cube run forward into the mountain zone.
            Run("hold W");
            // The test checks the banner every 10 frames for up to 400 frames, stopping as soon as
            // it reads Montagne.
            for (int i = 0; i < 40 && Banner() != "Montagne"; i++) Run("frames 10");
            Assert.Equal("Montagne", Banner());
        }

        [Fact]
        public void ForestLakeDemo_DigsItsLakesUnderTheirWater_AndBlankLakeTemplatesDigNothing()
        {
            var (gen, player) = StartArena();
            // A forest biome with only a density gradient is used, so the terrain is otherwise
            // flat.
            Run("set ProceduralArenaGenerator.biomes [{\"biomeName\":\"Forêt\",\"densityGradient\":true}]");
            // The Player's lake and river templates are blank art: an empty mask, so no pit; the player stands on the ground.
            Run("call ProceduralArenaGenerator.GenerateForestLakeDemo");
            // Twenty frames let the player settle before its height is checked.
            Run("frames 20");
            var data = Root("ArenaZones_1pieces").transform.Find("Terrain_Arene").GetComponent<Terrain>().terrainData;
            // The lowest normalised height is turned into world units; staying above −2 shows that
            // no lake pit was dug.
            float lowest = data.GetHeights(0, 0, data.heightmapResolution, data.heightmapResolution).Cast<float>().Min();
            Assert.True(lowest * data.size.y + Root("ArenaZones_1pieces").transform.Find("Terrain_Arene").position.y > -2f);
            Assert.InRange(player.transform.position.y, 0f, 2f);

            // Without templates (a scene with none painted), the lakes follow the procedural recipe.
            Run("set ProceduralArenaGenerator.lakeTemplates []");
            // With both template lists emptied, the generator falls back to its procedural lakes
            // and rivers.
            Run("set ProceduralArenaGenerator.riverTemplates []");
            Run("call ProceduralArenaGenerator.GenerateForestLakeDemo");
            var root = Root("ArenaZones_1pieces");
            Assert.StartsWith("Forêt", Rooms(root)[0].Find("ZoneMarker").GetComponent<ArenaZoneMarker>().displayName);
            var terrain = root.transform.Find("Terrain_Arene").GetComponent<Terrain>();
            var lakes = root.transform.Cast<Transform>().Where(t => t.name == "POI_Lac_Eau").ToList();
            // Each lake the generator records has exactly one POI_Lac_Eau water object.
            Assert.Equal(gen.LastLakes.Count, lakes.Count);
            Assert.NotEmpty(lakes);
            Assert.All(gen.LastLakes, l => Assert.InRange(l.depth, 3f, 6f));
            foreach (var water in lakes)
            {
                Vector3 c = water.position;
                // Each lake bed must lie more than 1 m below its water surface.
                Assert.True(GroundY(terrain, c.x, c.z) < c.y - 1f, $"lake bed {GroundY(terrain, c.x, c.z)} under water {c.y}");
            }
            Assert.Contains(root.transform.Cast<Transform>(), t => t.name.StartsWith("decorationPrefabs"));
            // Lakes and rivers face the sky, so their water is seen from above.
            var waters = root.transform.Cast<Transform>().Where(t => t.name == "POI_Lac_Eau" || t.name == "Riviere_Eau").ToList();
            Assert.Contains(waters, t => t.name == "Riviere_Eau");
            // Every water normal must have y > 0.9, which means within about 26° of straight up.
            Assert.All(waters, w => Assert.All(w.GetComponent<MeshFilter>().sharedMesh.normals, n => Assert.True(n.y > 0.9f, $"{w.name}: {n}")));
        }

        [Fact]
        public void AeroFog_FollowsThePlayer_ToggleHidesAndRestoresIt_AndLightingCyclesThePresets()
        {
            var (gen, player) = StartArena();
            Run("call ProceduralArenaGenerator.GenerateZoneArena");
            Run("frames 1");
            // After one frame the fog material's centre sits on the player's position.
            Vector4 centre = gen.aeroFogMaterial.GetVector("_Fog_Center");
            Assert.Equal(player.transform.position, new Vector3(centre.x, centre.y, centre.z));

            // The density is stored so the test can check that two toggles restore it exactly.
            float density = gen.aeroFogMaterial.GetFloat("_Density");
            Run("call ProceduralArenaGenerator.ToggleAeroFog");
            Assert.Equal(0f, gen.aeroFogMaterial.GetFloat("_Density"));
            Run("call ProceduralArenaGenerator.ToggleAeroFog");
            Assert.Equal(density, gen.aeroFogMaterial.GetFloat("_Density"));

            var sun = Find("Directional Light").GetComponent<Light>();
            Run("call ProceduralArenaGenerator.CycleSceneLighting");
            Assert.True(Quaternion.Euler(50f, 330f, 0f) == sun.transform.rotation);
            // The second preset also sets the sun's intensity and the ambient intensity.
            Run("call ProceduralArenaGenerator.CycleSceneLighting");
            Assert.True(Quaternion.Euler(80f, 200f, 0f) == sun.transform.rotation);
            Assert.Equal(1.5f, sun.intensity);
            Assert.Equal(1.3f, RenderSettings.ambientIntensity);
            // Three more calls make five in all. The fifth must give back the first call's
            // rotation, with the sun's intensity at 1.
            for (int i = 0; i < 3; i++) Run("call ProceduralArenaGenerator.CycleSceneLighting");
            Assert.True(Quaternion.Euler(50f, 330f, 0f) == sun.transform.rotation);
            Assert.Equal(1f, sun.intensity);
        }
    }
}
