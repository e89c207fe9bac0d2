using UnityEngine;
using System.Collections.Generic;

namespace Antigravity.Combat
{


	public partial class ProceduralArenaGenerator : MonoBehaviour
	{
		private void BuildSharedTerrainArena(Transform parent, List<ArenaRoomNode> rooms)
		{
			// Créer la forme de chaque zone
			Dictionary<Vector2Int, ZoneShape> shapes = new Dictionary<Vector2Int, ZoneShape>();
			int zIdx = 0;
			foreach (ArenaRoomNode room in rooms)
			{
				// A forced kind is matched to rooms by list order. Past the end of that list, an
				// int Random.Range with an exclusive max rolls a kind from 0 to 2.
				ZoneKind kind = _forcedZoneKinds != null && zIdx < _forcedZoneKinds.Count ? _forcedZoneKinds[zIdx] : (ZoneKind)UnityEngine.Random.Range(0, 3);
				zIdx++;
				shapes[room.gridPos] = new ZoneShape
				{
					kind = kind,
					center = Vector2.zero,
					radiusX = UnityEngine.Random.Range(roomWidthRange.x, roomWidthRange.y) / 2f,
					radiusZ = UnityEngine.Random.Range(roomDepthRange.x, roomDepthRange.y) / 2f,
					h1 = UnityEngine.Random.Range(0.05f, 0.18f),
					p1 = UnityEngine.Random.Range(0f, Mathf.PI * 2f),
					h2 = UnityEngine.Random.Range(0.04f, 0.12f),
					p2 = UnityEngine.Random.Range(0f, Mathf.PI * 2f),
					h3 = UnityEngine.Random.Range(0.03f, 0.09f),
					p3 = UnityEngine.Random.Range(0f, Mathf.PI * 2f),
					level = room.level
				};
				// The fields are set through this reference after the dictionary insert. The later
				// center writes on shapes read from the dictionary also rely on that.
				ZoneShape created = shapes[room.gridPos];
				created.fullForestRoom = created.kind == ZoneKind.Foret && UnityEngine.Random.value < 0.35f;
				created.useCrevasse = UnityEngine.Random.value < 0.35f;
				created.boundaryHeight = created.useCrevasse ? -wallHeight : wallHeight;
				created.mountainArcCenter = UnityEngine.Random.Range(0f, Mathf.PI * 2f);
				created.mountainArcHalfSpan = UnityEngine.Random.Range(45f, 100f) * Mathf.Deg2Rad;
				created.mountainStrength = UnityEngine.Random.Range(0.85f, 1f);
				created.forestWallStrength = UnityEngine.Random.Range(0.1f, 0.25f);
			}
			_lastZoneKinds.Clear();
			foreach (ZoneShape zoneKind in shapes.Values)
				_lastZoneKinds.Add(zoneKind.kind);

			// Positions : placement BFS — chaque voisin accolé à bord droit au précédent (aucun chevauchement)
			var placed = new HashSet<Vector2Int>();
			var placeQueue = new Queue<ArenaRoomNode>();
			// rooms[0] is the spawn room and the anchor at the origin, so an empty list throws
			// here.
			ArenaRoomNode spawnRoom = rooms[0];
			shapes[spawnRoom.gridPos].center = Vector2.zero;
			placed.Add(spawnRoom.gridPos);
			placeQueue.Enqueue(spawnRoom);
			// This gap is rolled once and used for every pair of zones.
			float plateauGap = UnityEngine.Random.Range(12f, 20f); // Zone dégagée entre les zones pour que les montagnes ne se rejoignent pas au centre
			Vector2Int[] dirGrid = { new Vector2Int(0, 1), new Vector2Int(1, 0), new Vector2Int(0, -1), new Vector2Int(-1, 0) };
			Vector2[] dirVec = { new Vector2(0, 1), new Vector2(1, 0), new Vector2(0, -1), new Vector2(-1, 0) };

			while (placeQueue.Count > 0)
			{
				var current = placeQueue.Dequeue();
				ZoneShape curShape = shapes[current.gridPos];
				bool[] doors = { current.doorNorth, current.doorEast, current.doorSouth, current.doorWest };

				for (int dir = 0; dir < 4; dir++)
				{
					if (!doors[dir]) continue;
					Vector2Int neighborPos = current.gridPos + dirGrid[dir];
					if (placed.Contains(neighborPos)) continue;
					// Only doors that lead to a room in _roomGrid are followed. A room that no
					// door reaches keeps its centre at zero.
					if (!_roomGrid.TryGetValue(neighborPos, out var neighbor)) continue;

					ZoneShape neighborShape = shapes[neighborPos];
					float angleToNeighbor = Mathf.Atan2(dirVec[dir].y, dirVec[dir].x);
					// Gap between the centres is both radii facing each other plus plateauGap. For
					// example, radii 20 and 15 with a gap of 14 put the centres 49 apart.
					float gap = curShape.RadiusAt(angleToNeighbor) + neighborShape.RadiusAt(angleToNeighbor + Mathf.PI) + plateauGap;
					// This is the horizontal run a level change needs to stay within MaxPathGrade.
					// For example, 2 levels × 1.5 m / 0.15 gives 20 m. The centres are pushed apart
					// at least that far.
					float heightDiff = Mathf.Abs(neighbor.level - current.level) * jumpStepHeight / MaxPathGrade;
					gap = Mathf.Max(gap, heightDiff);
					neighborShape.center = curShape.center + dirVec[dir] * gap;

					placed.Add(neighborPos);
					placeQueue.Enqueue(neighbor);
				}
			}

			// Renforts de terrain : chaque porte prolonge sa zone jusqu'au voisin, sur une fraction de la largeur de la porte
			float bulgeDepth = UnityEngine.Random.Range(3f, 6f); // Épaisseur des renforts, identique pour tous
			var bulgeWidths = new Dictionary<(Vector2Int, Vector2Int), (float relWidth, float offsetScale)>(); // Une porte = un pont : la même largeur et le même décalage pour les deux côtés
			foreach (ArenaRoomNode room in rooms)
			{
				bool[] hasDoor = { room.doorNorth, room.doorEast, room.doorSouth, room.doorWest };
				for (int dir = 0; dir < 4; dir++)
				{
					if (!hasDoor[dir]) continue;
					Vector2Int neighborPos = room.gridPos + dirGrid[dir];
					if (!_roomGrid.TryGetValue(neighborPos, out var neighbor)) continue;

					Vector2 along = dirGrid[dir].x != 0 ? new Vector2(dirGrid[dir].x, 0) : new Vector2(0, dirGrid[dir].y);
					Vector2 perp = new Vector2(-along.y, along.x);
					ZoneShape curShape = shapes[room.gridPos];
					ZoneShape nShape = shapes[neighborPos];
					float ownRadius = dirGrid[dir].x != 0 ? curShape.radiusX : curShape.radiusZ; // Largeur réelle de la porte
					// This is the neighbour's radius along the direction back toward this room.
					float neighborRadius = nShape.RadiusAt(Mathf.Atan2(-along.y, -along.x));
					float dist = Vector2.Distance(curShape.center, nShape.center);
					// Sorting the pair by x, then y, gives both doors of a bridge the same key, so
					// whichever room comes first draws the width and offset and the other reuses
					// them.
					bool isPrimary = room.gridPos.x < neighborPos.x || (room.gridPos.x == neighborPos.x && room.gridPos.y < neighborPos.y); // Clé unique commune aux deux portes du pont
					var bridgeKey = isPrimary ? (room.gridPos, neighborPos) : (neighborPos, room.gridPos);
					if (!bulgeWidths.TryGetValue(bridgeKey, out var bridge))
					{
						float[] widthChoices = { 0.35f, 0.55f, 0.8f };
						float minAcross = Mathf.Min(dirGrid[dir].x != 0 ? curShape.radiusZ : curShape.radiusX, dirGrid[dir].x != 0 ? nShape.radiusZ : nShape.radiusX);
						// The offset is 10–30% of the narrower cross-axis radius of the two rooms,
						// with a random sign.
						bridge = (widthChoices[UnityEngine.Random.Range(0, 3)], UnityEngine.Random.Range(0.1f, 0.3f) * minAcross * (UnityEngine.Random.value < 0.5f ? 1f : -1f));
						bulgeWidths[bridgeKey] = bridge;
					}
					curShape.bulges.Add(new ZoneBulge
					{
						dir = along, perp = perp, reach = dist - neighborRadius + bulgeDepth,
						halfWidth = ownRadius * bridge.relWidth, minAlong = ownRadius * 0.7f, perpOffset = isPrimary ? bridge.offsetScale : -bridge.offsetScale
					});
				}
			}

			// Points d'intérêt et routes : une proposition par zone, consommée par la pente (routes), la carte et les spawns (POI)
			RollZonePointsOfInterest(shapes);

			// === Calcul du bounding box global ===
			float minX = float.MaxValue, maxX = float.MinValue;
			float minZ = float.MaxValue, maxZ = float.MinValue;
			int minLevel = int.MaxValue, maxLevel = int.MinValue;

			foreach (var shape in shapes.Values)
			{
				// A zone without a bulge on an axis is padded to 1.3× its radius on that axis. A
				// bulge on that axis replaces the pad with its reach if the reach is larger.
				float extX = shape.radiusX * 1.3f; // Extent directionnel : un bulge étend la zone dans l'axe de sa porte
				float extZ = shape.radiusZ * 1.3f;
				foreach (var bulge in shape.bulges)
				{
					if (Mathf.Abs(bulge.dir.x) > 0.5f) extX = Mathf.Max(extX, bulge.reach);
					else extZ = Mathf.Max(extZ, bulge.reach);
				}
				minX = Mathf.Min(minX, shape.center.x - extX);
				maxX = Mathf.Max(maxX, shape.center.x + extX);
				minZ = Mathf.Min(minZ, shape.center.y - extZ);
				maxZ = Mathf.Max(maxZ, shape.center.y + extZ);
				minLevel = Mathf.Min(minLevel, shape.level);
				maxLevel = Mathf.Max(maxLevel, shape.level);
			}

			// Buffer autour de la zone jouable pour le brouillard (le terrain fade au noir)
			float fogBuffer = FogBubbleRadiusMax;
			minX -= fogBuffer; maxX += fogBuffer;
			minZ -= fogBuffer; maxZ += fogBuffer;

			var allZones = new List<ZoneShape>(shapes.Values);

			// Centre de la zone de départ et rayon à garder dégagé
			var spawnZone = shapes[rooms[0].gridPos];
			_sharedSpawnCenter = spawnZone.center;
			_sharedSpawnClearRadius = spawnZone.AvgRadius * 0.3f;

			// === Tirage des massifs (placement dans le terrain unifié) ===
			RollSharedMassifs(minX, maxX, minZ, maxZ, allZones);
			float mountainAmp = SharedMountainMaxAmplitude();
			RollZoneRoads(shapes);
			// Lacs et rivières cheminent le long des combes creusées par les massifs : il faut connaître l'amplitude maximale des vagues avant de les placer.
			PlaceZoneRivers(shapes);

			// === Construction du Terrain unique ===
			float noiseAmp = Mathf.Max(0.5f, wallHeight * 0.1f);
			// The range is at least 1, so a single-level arena still has a nonzero height span.
			float levelRange = Mathf.Max(1f, (maxLevel - minLevel) * jumpStepHeight);
			float bufferBelow = Mathf.Max(noiseAmp, wallHeight);
			float bufferAbove = Mathf.Max(noiseAmp, wallHeight);
			float minH = -bufferBelow;
			float maxH = levelRange + bufferAbove + mountainAmp;

			var terrainGO = new GameObject("Terrain_Arene");
			terrainGO.transform.SetParent(parent, false);
			var terrain = terrainGO.AddComponent<Terrain>();
			var terrainCollider = terrainGO.AddComponent<TerrainCollider>();

			float sizeX = maxX - minX;
			float sizeZ = maxZ - minZ;
			var terrainData = new TerrainData();

			// Résolution selon la taille
			int heightRes = Mathf.Max(sizeX, sizeZ) > 600 ? 513 : 257;
			terrainData.heightmapResolution = heightRes;
			terrainData.size = new Vector3(sizeX, maxH - minH, sizeZ);
			terrain.terrainData = terrainData;
			terrainCollider.terrainData = terrainData;
			// The terrain origin sits at the lowest level's floor minus the bottom buffer. This is
			// why finalH subtracts minLevel × jumpStepHeight.
			terrainGO.transform.localPosition = new Vector3(minX, minLevel * jumpStepHeight + minH, minZ);

			// Matériau URP du terrain
			var terrainShader = Shader.Find("Universal Render Pipeline/Terrain/Lit");
			if (terrainShader != null)
				terrain.materialTemplate = new Material(terrainShader);

			ApplyHorizonDressing(sizeX, sizeZ);

			// Hauteurs et cellules pleines du terrain
			var heights = new float[heightRes, heightRes];
			var holes = new bool[heightRes, heightRes];

			// Fréquence du vallonnement tirée à chaque génération
			_roomNoiseFrequency = UnityEngine.Random.Range(0.006f, 0.014f);
			_roomMountain = default;

			// Offsets Perlin aléatoires
			float offsetX = UnityEngine.Random.Range(0f, 1000f);
			float offsetZ = UnityEngine.Random.Range(0f, 1000f);

			for (int hz = 0; hz < heightRes; hz++)
			{
				for (int hx = 0; hx < heightRes; hx++)
				{
					// Position monde
					float worldX = minX + (hx / (float)(heightRes - 1)) * sizeX;
					float worldZ = minZ + (hz / (float)(heightRes - 1)) * sizeZ;
					Vector2 worldPos = new Vector2(worldX, worldZ);

					// Zone la plus proche et moyenne pondérée des hauteurs de plateau
					float sumW = 0f, sumWh = 0f, bestW = float.MinValue;
					ZoneShape bestZone = null;
					float bestPathW = float.MinValue;

					foreach (ZoneShape shape in allZones)
					{
						float zw = shape.EdgeDist(worldPos, out bool leakedThroughWall, out float pathW);
						if (pathW > bestPathW) bestPathW = pathW;
						if (zw > bestW) { bestW = zw; bestZone = shape; }
						if (zw <= 0f) continue; // Hors de cette zone

						float zh = shape.level * jumpStepHeight;
						if (!leakedThroughWall)
						{
							float rampWidth = shape.AvgRadius * 0.15f; // Rampe proportionnelle : un plateau plus grand monte plus loin, gardant la pente douce
							// The ramp only applies within rampWidth of the zone edge, and only
							// where the sample did not leak through a wall.
							if (zw < rampWidth)
							{
								Vector2 dirToCenter = worldPos - shape.center;
								float angle = Mathf.Atan2(dirToCenter.y, dirToCenter.x);
								float boundary = zh + shape.boundaryHeight * shape.EdgeStrengthAt(angle); // Bord à la porte, plateau haut intact ailleurs
								zh = Mathf.Lerp(zh, boundary, SmoothCliffFactor(zw, rampWidth));
							}
						}

						sumW += zw;
						sumWh += zw * zh;
					}

					// One dominating zone gives 1. Two equally deep overlapping zones give 0.5,
					// and this damps the noise where zones meet.
					float wallBlend = sumW > 0f ? Mathf.Clamp01(bestW / sumW) : 1f; // Plein bruit loin des bords, aplani sous les renforts

					// Fractal noise
					float sampleX = worldX + offsetX;
					float sampleZ = worldZ + offsetZ;
					float noise = FractalNoise(sampleX, sampleZ, _roomNoiseFrequency, 3);

					float heightVal = (noise - 0.5f) * 2f * noiseAmp * 0.5f;

					// Les plaines ont moins de reliefs que les montagnes et les forêts
					if (bestZone != null && bestZone.kind == ZoneKind.Plaine)
						heightVal *= 0.3f;

					// Blend pondéré entre zones adjacentes
					float baseHeight = sumW > 0f ? sumWh / sumW : 0f;

					// Massifs : tirés dans le terrain unifié, continus d'une zone à l'autre
					float mountainH = SharedMountainHeightAt(worldX, worldZ, bestW, bestPathW, bestZone);
					float plateauH = SharedPlateauHeightAt(worldX, worldZ, bestW, bestPathW, bestZone, out float peakWeight);
					// Noise fades to 12% of its strength under the peaks.
					heightVal *= Mathf.Lerp(1f, 0.12f, peakWeight);

					float finalH = baseHeight - minLevel * jumpStepHeight + heightVal * Mathf.Lerp(0.4f, 1f, wallBlend);
					finalH += Mathf.Max(mountainH, plateauH);

					if (bestZone != null)
					{
						// Creusement : chemins, lacs et rivières
						float meshH = finalH - heightVal * Mathf.Lerp(0.4f, 1f, wallBlend);

						float roadSink = 0f, roadDepth = 0f; // Enfoncement max, pour le fondu au même sol que le lac
						for (int i = 0; i < bestZone.roads.Count; i++)
						{
							float prox = PathProximityFactor(worldX, worldZ, bestZone.roads[i].points, bestZone.roads[i].flattenHalfWidth);
							// Only the closest road counts, so crossing roads do not add their
							// depths together.
							if (prox > roadSink) { roadSink = prox; roadDepth = bestZone.roads[i].sinkDepth; }
						}
						if (roadSink > 0f) finalH = Mathf.Lerp(finalH, meshH - roadDepth, roadSink);

						for (int i = 0; i < bestZone.pointsOfInterest.Count; i++)
						{
							var poi = bestZone.pointsOfInterest[i];
							if (poi.type != PoiType.Lac) continue;
							LakeSample lake = SampleLake(poi, new Vector2(worldX, worldZ), 0f);
							if (lake.lakeWeight <= 0f) continue;
							finalH = Mathf.Lerp(finalH, meshH - lake.depthMeters, lake.lakeWeight);
						}

						for (int i = 0; i < bestZone.rivers.Count; i++)
						{
							LakeSample riv = SampleRiverBed(bestZone.rivers[i], new Vector2(worldX, worldZ), 0f);
							if (riv.lakeWeight <= 0f) continue;
							finalH = Mathf.Lerp(finalH, meshH - riv.depthMeters, riv.lakeWeight);
						}
					}

					// InverseLerp clamps, so anything carved below minH or raised above maxH is
					// flattened at the limit.
					heights[hz, hx] = Mathf.InverseLerp(minH, maxH, finalH);

					// Trous : seules les cellules situées dans une zone restent pleines
					holes[hz, hx] = bestW > 0f;
				}
			}

			SmoothHeights(heights, heightRes, 2); // Atténuer les dents de scie sur les pentes
			terrainData.SetHeights(0, 0, heights);

			// Splatmaps : prairie partout, sentier dans les couloirs de zone, roche sur les pentes
			var holeRes = heightRes - 1;
			var splatHoles = new bool[holeRes, holeRes];
			for (int z = 0; z < holeRes; z++)
				for (int x = 0; x < holeRes; x++)
					splatHoles[z, x] = holes[z, x] && holes[z, x + 1] && holes[z + 1, x] && holes[z + 1, x + 1];
			terrainData.SetHoles(0, 0, splatHoles);

			TerrainLayer grassLayer = _currentBiome != null && _currentBiome.realGrassLayerOverride != null ? _currentBiome.realGrassLayerOverride : new TerrainLayer { diffuseTexture = MakeNoiseTexture(new Color(0.22f, 0.3f, 0.18f), 0.22f), tileSize = new Vector2(8, 8), smoothness = 0.05f, metallic = 0 };
			TerrainLayer pathLayer = _currentBiome != null && _currentBiome.realPathLayerOverride != null ? _currentBiome.realPathLayerOverride : new TerrainLayer { diffuseTexture = MakeNoiseTexture(new Color(0.36f, 0.26f, 0.18f), 0.3f), tileSize = new Vector2(6, 6), smoothness = 0.05f, metallic = 0 };
			TerrainLayer rockLayer = _currentBiome != null && _currentBiome.realRockLayerOverride != null ? _currentBiome.realRockLayerOverride : new TerrainLayer { diffuseTexture = MakeNoiseTexture(new Color(0.45f, 0.44f, 0.41f), 0.32f), tileSize = new Vector2(5, 5), smoothness = 0.05f, metallic = 0 };

			var terrainLayers = new TerrainLayer[] { grassLayer, pathLayer, rockLayer };
			int tidalLayerId = EnsureLakeLayer(ref terrainLayers, "LakeTidalPools", lakeTidalPoolsLayer, new Color(0.16f, 0.3f, 0.32f), 4f);
			int bankRockLayerId = EnsureLakeLayer(ref terrainLayers, "LakeBankRock", lakeBankRockLayer, new Color(0.35f, 0.34f, 0.32f), 5f);
			int shoreSoilLayerId = EnsureLakeLayer(ref terrainLayers, "LakeShoreSoil", lakeShoreSoilLayer, new Color(0.3f, 0.24f, 0.16f), 6f);
			int shoreHeatherLayerId = EnsureLakeLayer(ref terrainLayers, "LakeShoreHeather", lakeShoreHeatherLayer, new Color(0.34f, 0.28f, 0.3f), 6f);
			terrainData.terrainLayers = terrainLayers;

			int alphaRes = Mathf.Clamp(Mathf.RoundToInt(Mathf.Max(sizeX, sizeZ)), 64, 256);
			terrainData.alphamapResolution = alphaRes;
			// Seven channels hold the three base layers and the four lake layers. The lake layer
			// indices must stay below 7.
			var splats = new float[alphaRes, alphaRes, 7];
			for (int sz = 0; sz < alphaRes; sz++)
			{
				for (int sx = 0; sx < alphaRes; sx++)
				{
					float worldX = minX + (sx / (float)(alphaRes - 1)) * sizeX;
					float worldZ = minZ + (sz / (float)(alphaRes - 1)) * sizeZ;
					Vector2 worldPos = new Vector2(worldX, worldZ);

					float bestW = float.MinValue;
					bool bestLeakedThroughWall = false;
					ZoneShape bestZone = null;
					float bestPathW = float.MinValue;
					foreach (var zoneShape in allZones)
					{
						float zw = zoneShape.EdgeDist(worldPos, out bool leaked, out float pathW);
						if (pathW > bestPathW) bestPathW = pathW;
						if (zw > bestW) { bestW = zw; bestLeakedThroughWall = leaked; bestZone = zoneShape; }
					}

					float mountainWeight = SharedPeakWeightAt(worldX, worldZ);
					float snowWeight = 0f;
					if (bestZone != null && bestZone.kind == ZoneKind.Montagne && mountainAmp > 0.01f)
					{
						float massifH = SharedMountainHeightAt(worldX, worldZ, bestW, bestPathW, bestZone);
						snowWeight = Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(mountainAmp * 0.25f, mountainAmp * 0.65f, massifH));
					}

					// Le sentier suit les routes de la zone
					float pathWeight = 0f;
					if (bestZone != null)
						for (int i = 0; i < bestZone.roads.Count; i++)
						{
							float w = PathProximityFactor(worldX, worldZ, bestZone.roads[i].points, bestZone.roads[i].halfWidth);
							if (w > pathWeight) pathWeight = w;
						}

					// Steepness is read from the heights written above, so this loop must run
					// after SetHeights.
					float slope = terrainData.GetSteepness(sx / (float)(alphaRes - 1), sz / (float)(alphaRes - 1));
					float slopeHalfBand = Mathf.Max(0.01f, rockSlopeFeatherDegrees);
					float rockWeight = Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(rockSlopeThresholdDegrees - slopeHalfBand, rockSlopeThresholdDegrees + slopeHalfBand, slope));

					float grassWeight = Mathf.Max(bestLeakedThroughWall ? 1f : 0f, pathWeight);

					float paintedSum = Mathf.Max(mountainWeight, Mathf.Max(snowWeight, rockWeight));
					// The path and painted weights are capped so their sum never exceeds 1, with
					// the path taking priority.
					if (grassWeight + paintedSum > 1f)
						paintedSum = Mathf.Max(0f, 1f - grassWeight);

					LakeSample lake = default;
					if (bestZone != null)
					{
						for (int i = 0; i < bestZone.pointsOfInterest.Count; i++)
						{
							var poi = bestZone.pointsOfInterest[i];
							if (poi.type != PoiType.Lac) continue;
							LakeSample s = SampleLake(poi, worldPos, slope);
							if (s.lakeWeight > lake.lakeWeight) lake = s;
						}
						for (int i = 0; i < bestZone.rivers.Count; i++)
						{
							LakeSample s = SampleRiverBed(bestZone.rivers[i], worldPos, slope);
							if (s.lakeWeight > lake.lakeWeight) lake = s;
						}
					}

					float lakeWeight = lake.lakeWeight;
					// Lake and river weight takes its share first. Path, rock and grass split what
					// is left.
					float terrainShare = 1f - lakeWeight;
					splats[sz, sx, 1] = grassWeight * terrainShare;         // Sentier
					splats[sz, sx, 2] = paintedSum * terrainShare;          // Roche, neige, massifs
					splats[sz, sx, tidalLayerId] = lakeWeight * lake.tidalW;     // Plages, sable mouillé
					splats[sz, sx, bankRockLayerId] = lakeWeight * lake.rockW;      // Rives rocheuses
					splats[sz, sx, shoreSoilLayerId] = lakeWeight * lake.soilW;      // Hautes rives
					splats[sz, sx, shoreHeatherLayerId] = lakeWeight * lake.heatherW;  // Plats des rives hautes
					// Grass fills the remainder, so each texel's weights add up to about 1.
					splats[sz, sx, 0] = Mathf.Max(0f, terrainShare - grassWeight * terrainShare - paintedSum * terrainShare); // Couche de base : herbe
				}
			}
			terrainData.SetAlphamaps(0, 0, splats);

			for (int zi = 0; zi < rooms.Count; zi++)
			{
				var room = rooms[zi];
				var shape = shapes[room.gridPos];
				var zoneGO = new GameObject($"Piece_{zi}");
				zoneGO.transform.SetParent(parent, false);
				zoneGO.transform.localPosition = new Vector3(shape.center.x, room.level * jumpStepHeight, shape.center.y);

				Vector3 centerWorld = parent.TransformPoint(new Vector3(shape.center.x, 0f, shape.center.y));
				// SampleHeight is relative to the terrain's own position, so the terrain's world y
				// is added back.
				float floorY = terrain.SampleHeight(centerWorld) + terrain.transform.position.y;

				// Marker pour le compas et les indications dans cette zone
				var markerGO = new GameObject("ZoneMarker");
				markerGO.transform.SetParent(zoneGO.transform, false);
				var markerCol = markerGO.AddComponent<BoxCollider>();
				markerCol.isTrigger = true;
				markerCol.size = new Vector3(shape.radiusX * 2f, wallHeight * 6f, shape.radiusZ * 2f);
				var marker = markerGO.AddComponent<ArenaZoneMarker>();
				var zoneText = ZoneMarkerTextForShape(shape);
				marker.displayName = zoneText.name;
				marker.description = zoneText.description;

				Color roomColor = _currentBiome != null ? _currentBiome.lightColor : lightColor;

				// Lumière ponctuelle au centre de la zone
				var lightGO = new GameObject("Lumiere");
				lightGO.transform.SetParent(zoneGO.transform, false);
				// The light sits 0.8 × wallHeight above the sampled ground, converted into the
				// zone object's local space.
				lightGO.transform.localPosition = new Vector3(0, floorY - zoneGO.transform.position.y + wallHeight * 0.8f, 0);
				var light = lightGO.AddComponent<Light>();
				light.type = LightType.Point;
				light.color = roomColor;
				light.range = lightRange;
				light.intensity = lightIntensity;

				// This position is stored relative to the parent's y, using the sampled floor
				// height rather than the level height.
				if (zi == 0) _firstRoomLocalPosition = new Vector3(shape.center.x, floorY - parent.position.y, shape.center.y);
			}

			_currentRoomTerrain = terrain;

			// Forêt : les décorations du biome, hors rochers et buissons, peuplent les zones
			if (_currentBiome != null && _currentBiome.densityGradient && _currentBiome.decorationPrefabs != null && _currentBiome.decorationPrefabs.Length > 0)
			{
				// Decorations whose names contain "Rock" or "Bush" are excluded, ignoring case.
				// Null entries are also excluded.
				var treeDecos = System.Array.FindAll(_currentBiome.decorationPrefabs, pf => pf != null && pf.name.IndexOf("Rock", System.StringComparison.OrdinalIgnoreCase) < 0 && pf.name.IndexOf("Bush", System.StringComparison.OrdinalIgnoreCase) < 0);
				if (treeDecos.Length > 0)
					SpawnZoneForest(parent, terrain, allZones, minX, minZ, sizeX, sizeZ, treeDecos);
			}

			// The heightmap is switched off and on again before Flush.
			terrain.drawHeightmap = false;
			terrain.drawHeightmap = true;
			terrain.Flush();
		}

		/// <summary>
		/// The material is created on first use, and the same instance is then shared by every
		/// trunk.
		/// </summary>
		private PhysicsMaterial GetLowFrictionTreeMaterial()
		{
			if (_lowFrictionTreeMaterial == null)
			{
				_lowFrictionTreeMaterial = new PhysicsMaterial("TreeTrunk_LowFriction")
				{
					dynamicFriction = 0.05f,
					staticFriction = 0.05f,
					frictionCombine = PhysicsMaterialCombine.Minimum,
					bounciness = 0f,
					bounceCombine = PhysicsMaterialCombine.Minimum,
				};
			}
			return _lowFrictionTreeMaterial;
		}

		// Rayon du tronc mesuré sur les 3 % inférieurs de la hauteur du mesh
		float GetTreeBaseRadius(GameObject prefab) => MeasureTreeRadiusInBand(prefab, _treeBaseRadiusCache, 0f, 0.03f);

		float MeasureTreeRadiusInBand(GameObject prefab, Dictionary<GameObject, float> cache, float bandMinPct, float bandMaxPct)
		{
			// Results are cached per prefab, fallback values included, so each mesh is measured
			// only once.
			if (cache.TryGetValue(prefab, out float cached)) return cached;
			float fallback = 0.30f;
			MeshFilter[] filters = prefab.GetComponentsInChildren<MeshFilter>(true);
			MeshFilter chosen = null;
			// A readable mesh whose name contains "LOD0" wins. Otherwise the first readable mesh
			// is used.
			foreach (var f in filters) if (f.sharedMesh != null && f.sharedMesh.isReadable) {
				if (f.gameObject.name.IndexOf("LOD0", System.StringComparison.OrdinalIgnoreCase) >= 0) { chosen = f; break; }
				if (chosen == null) chosen = f; // fallback: premier mesh lisible
			}
			// If no readable mesh exists, the prefab gets the 0.30 fallback.
			if (chosen == null) { cache[prefab] = fallback; return fallback; }
			Mesh mesh = chosen.sharedMesh;
			Vector3[] verts = mesh.vertices;
			Bounds b = mesh.bounds;
			float yLo = b.min.y + b.size.y * bandMinPct;
			float yHi = b.min.y + b.size.y * bandMaxPct;
			float minX = float.MaxValue, maxX = float.MinValue, minZ = float.MaxValue, maxZ = float.MinValue;
			int n = 0;
			for (int i = 0; i < verts.Length; i++)
			{
				// Only vertices inside the height band are measured, so branches and the canopy do
				// not widen the trunk.
				if (verts[i].y < yLo || verts[i].y > yHi) continue;
				n++;
				if (verts[i].x < minX) minX = verts[i].x; if (verts[i].x > maxX) maxX = verts[i].x;
				if (verts[i].z < minZ) minZ = verts[i].z; if (verts[i].z > maxZ) maxZ = verts[i].z;
			}
			// This is the child's x scale relative to the root. Only the x axis is used for both
			// spans.
			float lossy = chosen.transform.lossyScale.x / Mathf.Max(0.0001f, prefab.transform.lossyScale.x); // Le mesh de référence peut avoir une autre échelle que la racine du prefab
			// The X and Z spans are averaged, then halved. For example, spans of 0.8 and 0.6 give
			// (0.8 + 0.6) × 0.25 = 0.35. A band with no vertices falls back to 0.30.
			float halfExtent = n > 0 ? (maxX - minX + (maxZ - minZ)) * 0.25f * lossy : fallback;
			// The radius never goes below 0.08, even for very thin or flat bands.
			halfExtent = Mathf.Max(0.08f, halfExtent);
			cache[prefab] = halfExtent;
			return halfExtent;
		}
	}
}
