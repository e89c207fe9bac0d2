using System.Collections.Generic;
using UnityEngine;

namespace Antigravity.Combat
{
    public partial class ProceduralArenaGenerator : MonoBehaviour
    {
        // ====================================================================
        // Types des zones, lacs et massifs
        // ====================================================================

        private enum ZoneKind
        {
            Plaine,
            Foret,
            Montagne,
        }

        private enum PoiType
        {
            Lac,
            Cabane,
            Bosquet,
            Grotte,
        }

        /// <summary>
        /// Un point de lac ou de rivière : poids de l'eau (0 = terre ferme, 1 = plein lit), profondeur
        /// sous le sol, et part de chacune des 4 layers de rive (normalisées, somme 1 quand il y a de l'eau).
        /// </summary>
        private struct LakeSample
        {
            public float lakeWeight;
            public float depthMeters;
            public float tidalW;
            public float rockW;
            public float soilW;
            public float heatherW;
        }

        // Coup de brush sur le fond d'un lac, relatif au centre du lac (voir LakeStampDepthAt).
        private struct LakebedStamp
        {
            public float offsetX;
            public float offsetZ;
            public float radius;
            public float delta;
        }

        /// <summary>Résumé d'un lac généré, publié dans LastLakes.</summary>
        public struct LakeInfo
        {
            public float radius;
            public float depth;
        }

        /// <summary>Palier du massif principal, publié dans LastMainMassifTiers.</summary>
        public struct MassifTierInfo
        {
            public float height;
            public float radiusPercent;
        }

        /// <summary>Sommet du massif principal, publié dans LastMainMassifPeaks.</summary>
        public struct MassifPeakInfo
        {
            public float height;
        }

        // Chaîne de montagnes d'une pièce (chemin par pièces) : bande orientée autour d'un axe.
        private struct MountainRangeSettings
        {
            public bool active;
            public float amplitude;
            public float ridgeFrequency;
            public float wanderFrequency;
            public float normalX;
            public float normalZ;
            public float anchorX;
            public float anchorZ;
            public float halfWidth;
            public float offsetX;
            public float offsetZ;
        }

        // Massif radial du Terrain unique : paliers empilés, micro-déformations et sommets.
        private class MountainMassifSettings
        {
            public ZoneShape ownerZone;
            public float centerX;
            public float centerZ;
            public float radius;
            public float amplitude;
            public float ridgeFrequency;
            public float shapeFrequency;
            public float shapeAmount;
            public float offsetX;
            public float offsetZ;
            public float ownerRadius;
            public Texture2D heightmap;
            public bool heightmapFlipX;
            public bool heightmapFlipZ;
            public List<MountainTier> tiers;
            public List<MicroStamp> microStamps;
            public List<MountainPeak> peaks;
        }

        private struct MountainTier
        {
            public float radius;
            public float height;
            public float offsetX;
            public float offsetZ;
            public float rampAngleCenter;
            public float rampAngleHalfSpan;
            public float heightStep;
        }

        private struct MicroStamp
        {
            public float offsetX;
            public float offsetZ;
            public float radius;
            public float delta;
        }

        private struct MountainPeak
        {
            public float offsetX;
            public float offsetZ;
            public float radius;
            public float overshootFactor;
        }

        // Plateau isolé (ancien système, voir plateauHeightFactor) : dessus plat, bord adouci.
        private struct MountainPlateauSettings
        {
            public float centerX;
            public float centerZ;
            public float radius;
            public float height;
        }

        private partial class ZoneShape
        {
            public List<ZoneBulge> bulges = new List<ZoneBulge>();
            public List<ZonePointOfInterest> pointsOfInterest = new List<ZonePointOfInterest>();
            public List<ZoneRoad> roads = new List<ZoneRoad>();
            public List<ZoneRiver> rivers = new List<ZoneRiver>();
        }

        // ====================================================================
        // Pièces : falaises de bord, portes, chemins
        // ====================================================================

        /// <summary>
        /// 1 au bord (dist &lt;= 0), 0 à width vers l'intérieur, en S entre les deux : profil d'une
        /// falaise qui redescend en pente douce vers le plateau.
        /// </summary>
        private float SmoothCliffFactor(float dist, float width)
        {
            if (width <= 0f) return dist <= 0f ? 1f : 0f;
            float t = Mathf.Clamp01(dist / width);
            return 1f - t * t * (3f - 2f * t);
        }

        /// <summary>
        /// Largeur de la bande de falaise au bord de la pièce courante : environ 1 m de large par
        /// mètre de hauteur du bord le plus fort (pente ~45°), jamais plus étroite qu'une porte.
        /// </summary>
        private float CliffMarginFor()
        {
            float strongest = Mathf.Max(Mathf.Max(_currentEdgeStrengthNorth, _currentEdgeStrengthSouth),
                                        Mathf.Max(_currentEdgeStrengthEast, _currentEdgeStrengthWest));
            return Mathf.Max(doorwayWidth, Mathf.Abs(_currentBoundaryHeight) * strongest);
        }

        /// <summary>
        /// Hauteur du sol dans le repère local de la pièce en cours de construction : le terrain réel
        /// s'il existe (falaises, chemins et lacs compris), sinon le dessus des dalles (y = 0).
        /// </summary>
        private float GroundY(float localX, float localZ)
        {
            if (_currentRoomTerrain == null) return 0f;
            Transform terrainTransform = _currentRoomTerrain.transform;
            Vector3 world = terrainTransform.parent.TransformPoint(new Vector3(localX, 0f, localZ));
            // SampleHeight est relatif au terrain, posé à minHeight sous le pivot de la pièce.
            return _currentRoomTerrain.SampleHeight(world) + terrainTransform.localPosition.y;
        }

        /// <summary>
        /// Décalage de hauteur des portes vers une pièce d'un autre niveau. Les deux pièces d'une porte
        /// se rejoignent à mi-hauteur sur le bord partagé : chacune porte la moitié de l'écart de son
        /// côté, et au-delà du bord continue jusqu'au sol de la voisine (même rampe vue des deux côtés).
        /// Écart &lt; LargeGapJumpSteps marches : rampe droite, pente max MaxPathGrade. Au-delà : la
        /// moitié intérieure suit les lacets (SwitchbackContribution).
        /// </summary>
        private float DoorRampOffset(float localX, float localZ, ArenaRoomNode node)
        {
            float offset = SwitchbackContribution(localX, localZ);

            bool[] doors = { node.doorNorth, node.doorSouth, node.doorEast, node.doorWest };
            Vector2Int[] dirs = { new Vector2Int(0, 1), new Vector2Int(0, -1), new Vector2Int(1, 0), new Vector2Int(-1, 0) };
            float[] doorOffsets = { node.doorNorthOffset, node.doorSouthOffset, node.doorEastOffset, node.doorWestOffset };
            for (int i = 0; i < 4; i++)
            {
                if (!doors[i]) continue;
                if (!_roomGrid.TryGetValue(node.gridPos + dirs[i], out ArenaRoomNode other)) continue;
                float delta = (other.level - node.level) * jumpStepHeight;
                if (Mathf.Approximately(delta, 0f)) continue;

                // Distance signée au-delà du bord (positive = chez la voisine) et position le long du mur.
                float halfExtent = dirs[i].y != 0 ? roomDepth * 0.5f : roomWidth * 0.5f;
                float beyond = (dirs[i].x * localX + dirs[i].y * localZ) - halfExtent;
                float along = dirs[i].y != 0 ? localX : localZ;

                bool largeGap = Mathf.Abs(delta) >= LargeGapJumpSteps * jumpStepHeight;
                // Demi-longueur de rampe : la pente d'un SmoothStep culmine à 1.5x la pente moyenne.
                float rampDelta = largeGap ? delta * 0.5f : delta;
                float rampHalfLength = Mathf.Max(doorwayWidth, 0.75f * Mathf.Abs(rampDelta) / MaxPathGrade);
                float lateral = 1f - Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(doorwayWidth, doorwayWidth + rampHalfLength, Mathf.Abs(along - doorOffsets[i])));
                if (lateral <= 0f) continue;

                if (largeGap)
                {
                    // L'intérieur monte par les lacets ; passé le bord, l'autre moitié jusqu'au sol voisin.
                    if (beyond > 0f)
                        offset += rampDelta * Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(0f, 2f * rampHalfLength, beyond)) * lateral;
                }
                else
                {
                    // 0 loin dans la pièce, delta/2 sur le bord, delta loin chez la voisine.
                    offset += delta * Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(-rampHalfLength, rampHalfLength, beyond)) * lateral;
                }
            }
            return offset;
        }

        /// <summary>
        /// Allées de la pièce : de chaque porte, à travers la faille de la falaise (orientée selon le
        /// style de porte), puis une courbe jusqu'au centre. Une porte vers une pièce à grand écart
        /// (&gt;= LargeGapJumpSteps marches) part en lacets, ajoutés à _currentSwitchbacks.
        /// </summary>
        private List<Vector2> ComputePathPoints(ArenaRoomNode node)
        {
            List<Vector2> points = new List<Vector2>();
            Vector2 hub = Vector2.zero;
            float cutLength = CliffMarginFor();
            bool[] doors = { node.doorNorth, node.doorSouth, node.doorEast, node.doorWest };
            Vector2Int[] dirs = { new Vector2Int(0, 1), new Vector2Int(0, -1), new Vector2Int(1, 0), new Vector2Int(-1, 0) };
            float[] doorOffsets = { node.doorNorthOffset, node.doorSouthOffset, node.doorEastOffset, node.doorWestOffset };
            int[] styles = { _currentDoorStyleNorth, _currentDoorStyleSouth, _currentDoorStyleEast, _currentDoorStyleWest };

            for (int i = 0; i < 4; i++)
            {
                if (!doors[i]) continue;
                Vector2 outward = new Vector2(dirs[i].x, dirs[i].y);
                Vector2 wallAxis = new Vector2(Mathf.Abs(dirs[i].y), Mathf.Abs(dirs[i].x));
                float halfExtent = dirs[i].y != 0 ? roomDepth * 0.5f : roomWidth * 0.5f;
                Vector2 doorPos = outward * halfExtent + wallAxis * doorOffsets[i];

                float delta = 0f;
                if (_roomGrid.TryGetValue(node.gridPos + dirs[i], out ArenaRoomNode other))
                    delta = (other.level - node.level) * jumpStepHeight;

                if (Mathf.Abs(delta) >= LargeGapJumpSteps * jumpStepHeight)
                {
                    // La pièce grimpe la moitié de l'écart en lacets, la voisine l'autre moitié.
                    SwitchbackPath switchback = BuildSwitchbackPath(doorPos, hub, delta * 0.5f);
                    _currentSwitchbacks.Add(switchback);
                    points.AddRange(switchback.points);
                    continue;
                }

                // Faille : le centre de l'ouverture dérive le long du mur de 0.5 m par mètre traversé,
                // vers -axe (style 0), +axe (style 1) ou pas du tout (style 2) — mêmes axes monde pour
                // les deux pièces, donc une seule faille droite à travers la cloison.
                float slant = styles[i] == 0 ? -0.5f : (styles[i] == 1 ? 0.5f : 0f);
                float acrossSign = dirs[i].x + dirs[i].y;
                Vector2 cutEnd = doorPos - outward * cutLength - wallAxis * (slant * cutLength * acrossSign);
                int cutSteps = Mathf.Max(2, Mathf.CeilToInt(cutLength / 3f));
                for (int s = 0; s < cutSteps; s++)
                    points.Add(Vector2.Lerp(doorPos, cutEnd, (float)s / cutSteps));

                // Courbe de Bézier vers le centre, le point de contrôle écarté d'un côté tiré au hasard.
                Vector2 toHub = hub - cutEnd;
                float length = toHub.magnitude;
                Vector2 side = length > 0.01f ? new Vector2(-toHub.y, toHub.x) / length : Vector2.zero;
                Vector2 control = (cutEnd + hub) * 0.5f + side * (length * UnityEngine.Random.Range(-0.3f, 0.3f));
                points.AddRange(SampleQuadraticBezier(cutEnd, control, hub, Mathf.Max(8, Mathf.CeilToInt(length / 4f))));
            }
            return points;
        }

        /// <summary>
        /// Hauteur du terrain d'une pièce Forêt (relative au sol de la pièce) : relief et montagne
        /// (TerrainHeightAt), rampes de portes, puis falaise de bord qui monte (ou descend) jusqu'à la
        /// hauteur de chaque cloison sur CliffMarginFor() mètres, symétrique de part et d'autre du
        /// bord (crête plate de wallThickness de chaque côté). Devant une porte la falaise est ouverte
        /// par une faille orientée selon le style de porte.
        /// </summary>
        private float ComputeTerrainHeightWithCliffs(float localX, float localZ, ArenaRoomNode node, float maxBoundary,
            int northDoorStyle, int southDoorStyle, int eastDoorStyle, int westDoorStyle,
            float northBoundary, float southBoundary, float eastBoundary, float westBoundary)
        {
            float baseHeight = TerrainHeightAt(localX, localZ) + DoorRampOffset(localX, localZ, node);
            float cliffWidth = CliffMarginFor();

            bool[] doors = { node.doorNorth, node.doorSouth, node.doorEast, node.doorWest };
            Vector2Int[] dirs = { new Vector2Int(0, 1), new Vector2Int(0, -1), new Vector2Int(1, 0), new Vector2Int(-1, 0) };
            float[] doorOffsets = { node.doorNorthOffset, node.doorSouthOffset, node.doorEastOffset, node.doorWestOffset };
            int[] styles = { northDoorStyle, southDoorStyle, eastDoorStyle, westDoorStyle };
            float[] boundaries = { northBoundary, southBoundary, eastBoundary, westBoundary };

            float weightSum = 0f;
            float weightedBoundary = 0f;
            float strongest = 0f;
            for (int i = 0; i < 4; i++)
            {
                float halfExtent = dirs[i].y != 0 ? roomDepth * 0.5f : roomWidth * 0.5f;
                // Distance signée au-delà du bord (positive hors de la pièce).
                float beyond = (dirs[i].x * localX + dirs[i].y * localZ) - halfExtent;
                // Un bord faible (force ~0.1-0.25) a une falaise plus courte qu'un bord plein ; la crête
                // de la cloison reste plate sur wallThickness de part et d'autre du bord.
                float edgeWidth = cliffWidth * Mathf.Lerp(0.5f, 1f, Mathf.Clamp01(Mathf.Abs(boundaries[i]) / Mathf.Max(0.01f, Mathf.Abs(maxBoundary))));
                float factor = SmoothCliffFactor(Mathf.Abs(beyond) - wallThickness, Mathf.Max(1f, edgeWidth - wallThickness));
                if (factor <= 0f) continue;

                if (doors[i])
                {
                    float along = dirs[i].y != 0 ? localX : localZ;
                    // Même dérive que l'allée (voir ComputePathPoints) : 0.5 m le long du mur par mètre traversé.
                    float slant = styles[i] == 0 ? -0.5f : (styles[i] == 1 ? 0.5f : 0f);
                    float across = beyond * (dirs[i].x + dirs[i].y);
                    float cutCenter = doorOffsets[i] + slant * across;
                    float open = 1f - Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(doorwayWidth * 0.5f, doorwayWidth, Mathf.Abs(along - cutCenter)));
                    factor *= 1f - open;
                    if (factor <= 0f) continue;
                }

                weightSum += factor;
                weightedBoundary += factor * boundaries[i];
                strongest = Mathf.Max(strongest, factor);
            }
            if (weightSum <= 0f) return baseHeight;
            // Dans un coin, les deux cloisons se mélangent au prorata de leur influence.
            return Mathf.Lerp(baseHeight, weightedBoundary / weightSum, strongest);
        }

        /// <summary>
        /// Hauteur de la cloison partagée avec la voisine dans la direction dir : si la voisine est déjà
        /// construite, sa cloison (même altitude réelle, ramenée au sol de cette pièce), sinon la
        /// proposition de cette pièce.
        /// </summary>
        private float ResolveSharedBoundary(ArenaRoomNode node, Vector2Int dir, float proposed)
        {
            Vector2Int neighborPos = node.gridPos + dir;
            if (!_roomEdgeBoundary.TryGetValue(neighborPos, out float[] neighborEdges)) return proposed;
            ArenaRoomNode neighbor = _roomGrid[neighborPos];
            // Ordre des tableaux : 0=Nord 1=Est 2=Sud 3=Ouest ; l'arête vue de la voisine est l'opposée.
            int index = dir.y > 0 ? 0 : (dir.x > 0 ? 1 : (dir.y < 0 ? 2 : 3));
            return neighborEdges[(index + 2) % 4] + (neighbor.level - node.level) * jumpStepHeight;
        }

        /// <summary>Style de faille de l'arête partagée : celui de la voisine déjà construite, sinon la proposition.</summary>
        private int ResolveSharedDoorStyle(ArenaRoomNode node, Vector2Int dir, int proposed)
        {
            if (!_roomEdgeDoorStyle.TryGetValue(node.gridPos + dir, out int[] neighborStyles)) return proposed;
            int index = dir.y > 0 ? 0 : (dir.x > 0 ? 1 : (dir.y < 0 ? 2 : 3));
            return neighborStyles[(index + 2) % 4];
        }

        // ====================================================================
        // Terrain unique : lacs et massifs
        // ====================================================================

        /// <summary>
        /// Profondeur ajoutée au fond d'un lac par ses tampons : chacun en cosinus surélevé (plein delta
        /// au centre, 0 à son rayon), cumulés. Delta positif = fond plus creux.
        /// </summary>
        private float LakeStampDepthAt(ZonePointOfInterest poi, float x, float z)
        {
            if (poi.stamps == null || poi.stamps.Count == 0) return 0f;
            float sum = 0f;
            for (int i = 0; i < poi.stamps.Count; i++)
            {
                LakebedStamp stamp = poi.stamps[i];
                float dx = x - (poi.position.x + stamp.offsetX);
                float dz = z - (poi.position.y + stamp.offsetZ);
                float d = Mathf.Sqrt(dx * dx + dz * dz);
                if (d >= stamp.radius) continue;
                sum += stamp.delta * 0.5f * (1f + Mathf.Cos(d / stamp.radius * Mathf.PI));
            }
            return sum;
        }

        /// <summary>
        /// Hauteur maximale qu'un massif peut ajouter au terrain (voir SharedMountainHeightAt) : sommet le
        /// plus haut (amplitude × dépassement), trois coups de brush superposés et la marge de l'union
        /// douce des massifs. Sert à dimensionner la hauteur du Terrain pour que rien ne soit écrêté.
        /// </summary>
        private float SharedMountainMaxAmplitude()
        {
            float best = 0f;
            foreach (MountainMassifSettings m in _sharedMassifs)
            {
                float overshoot = 1f;
                foreach (MountainPeak peak in m.peaks) overshoot = Mathf.Max(overshoot, peak.overshootFactor);
                float stampMax = 0f;
                foreach (MicroStamp stamp in m.microStamps) stampMax = Mathf.Max(stampMax, stamp.delta);
                best = Mathf.Max(best, m.amplitude * overshoot + stampMax * 3f);
            }
            if (best <= 0f) return 0f;
            int blended = Mathf.Min(_sharedMassifs.Count, _massifContribBuf.Length);
            return best + (blended - 1) * 0.75f;
        }

        /// <summary>
        /// Relief des massifs en un point du Terrain unique. Chaque massif de la zone du point : paliers
        /// empilés au contour déformé par un bruit (falaise de 1.2 m par m de palier, rampe à
        /// MaxPathGrade dans son secteur de rampe), crêtes (heightmap si fournie, sinon RidgedNoise),
        /// sommets pointus, micro-déformations. Les massifs se cumulent par union douce ; le tout
        /// s'efface au bord de la zone, dans les couloirs des portes et autour du point de départ.
        /// </summary>
        private float SharedMountainHeightAt(float worldX, float worldZ, float bestW, float bestPathW, ZoneShape bestZone)
        {
            if (_sharedMassifs.Count == 0) return 0f;

            int count = 0;
            for (int i = 0; i < _sharedMassifs.Count && count < _massifContribBuf.Length; i++)
            {
                MountainMassifSettings m = _sharedMassifs[i];
                if (m.ownerZone != bestZone) continue;
                float dx = worldX - m.centerX;
                float dz = worldZ - m.centerZ;
                if (dx * dx + dz * dz >= m.radius * m.radius) continue;

                // Contour irrégulier : les distances aux paliers sont étirées/rétrécies par un bruit lent.
                float warp = 1f + (FractalNoise(worldX + m.offsetX, worldZ + m.offsetZ, m.shapeFrequency, 2) - 0.5f) * 2f * m.shapeAmount;
                float tierHeight = 0f;
                float basePresence = 0f;
                for (int t = 0; t < m.tiers.Count; t++)
                {
                    MountainTier tier = m.tiers[t];
                    float tx = dx - tier.offsetX;
                    float tz = dz - tier.offsetZ;
                    float d = Mathf.Sqrt(tx * tx + tz * tz) * warp;
                    float angleDelta = Mathf.Abs(Mathf.DeltaAngle(Mathf.Atan2(tz, tx) * Mathf.Rad2Deg, tier.rampAngleCenter * Mathf.Rad2Deg)) * Mathf.Deg2Rad;
                    float inRamp = 1f - Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(tier.rampAngleHalfSpan * 0.8f, tier.rampAngleHalfSpan, angleDelta));
                    float edgeWidth = Mathf.Lerp(tier.heightStep * 1.2f, tier.heightStep / MaxPathGrade, inRamp);
                    edgeWidth = Mathf.Min(edgeWidth, tier.radius * 0.5f);
                    float covered = SmoothCliffFactor(d - (tier.radius - edgeWidth), edgeWidth);
                    if (t == 0) basePresence = covered;
                    tierHeight += tier.heightStep * covered;
                }
                if (basePresence <= 0f) continue;

                float detail;
                if (m.heightmap != null)
                {
                    float u = dx / (2f * m.radius) + 0.5f;
                    float v = dz / (2f * m.radius) + 0.5f;
                    if (m.heightmapFlipX) u = 1f - u;
                    if (m.heightmapFlipZ) v = 1f - v;
                    detail = m.heightmap.GetPixelBilinear(u, v).r;
                }
                else
                {
                    detail = RidgedNoise(worldX + m.offsetX + 7300f, worldZ + m.offsetZ + 7300f, m.ridgeFrequency, 3);
                }
                // Les crêtes creusent jusqu'à 25 % de la hauteur des paliers entre elles.
                float h = tierHeight * Mathf.Lerp(0.75f, 1f, detail);

                for (int p = 0; p < m.peaks.Count; p++)
                {
                    MountainPeak peak = m.peaks[p];
                    float px = dx - peak.offsetX;
                    float pz = dz - peak.offsetZ;
                    float pd = Mathf.Sqrt(px * px + pz * pz);
                    if (pd >= peak.radius) continue;
                    // Pointe : pente non nulle au sommet, raccord doux au pied.
                    float w = Mathf.Pow(1f - pd / peak.radius, 1.5f);
                    h = Mathf.Max(h, Mathf.Lerp(h, m.amplitude * peak.overshootFactor, w));
                }

                h += MicroStampHeightAt(m, worldX, worldZ) * basePresence;
                h = Mathf.Max(0f, h);
                _massifContribBuf[count++] = h;
            }
            if (count == 0) return 0f;

            // Union douce (max polynomial, rayon 3 m) : deux massifs qui se chevauchent se fondent sans
            // pli ; chaque massif ajouté relève le résultat d'au plus 0.75 m au-dessus du plus haut.
            float union = _massifContribBuf[0];
            for (int i = 1; i < count; i++)
            {
                float blend = Mathf.Max(3f - Mathf.Abs(union - _massifContribBuf[i]), 0f) / 3f;
                union = Mathf.Max(union, _massifContribBuf[i]) + blend * blend * 0.75f;
            }

            float zoneFade = Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(0f, Mathf.Max(1f, bestZone.AvgRadius * 0.15f), bestW));
            float corridorFade = 1f - Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(-jumpStepHeight / MaxPathGrade, 0f, bestPathW));
            float spawnFade = 1f;
            if (_sharedSpawnClearRadius > 0f)
                spawnFade = Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(_sharedSpawnClearRadius, _sharedSpawnClearRadius * 2f, Vector2.Distance(new Vector2(worldX, worldZ), _sharedSpawnCenter)));
            return union * zoneFade * corridorFade * spawnFade;
        }

        /// <summary>
        /// Plateaux isolés (_sharedPlateaus, vide depuis que le 1er palier du massif en tient lieu) :
        /// dessus plat, bord adouci sur le quart du rayon, effacés comme les massifs au bord de la zone
        /// et dans les couloirs. peakWeight = influence des sommets au point (voir SharedPeakWeightAt).
        /// </summary>
        private float SharedPlateauHeightAt(float worldX, float worldZ, float bestW, float bestPathW, ZoneShape bestZone, out float peakWeight)
        {
            float zoneFade = Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(0f, Mathf.Max(1f, bestZone.AvgRadius * 0.15f), bestW));
            float corridorFade = 1f - Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(-jumpStepHeight / MaxPathGrade, 0f, bestPathW));
            float fade = zoneFade * corridorFade;
            peakWeight = SharedPeakWeightAt(worldX, worldZ) * fade;

            float best = 0f;
            foreach (MountainPlateauSettings plateau in _sharedPlateaus)
            {
                float d = Vector2.Distance(new Vector2(worldX, worldZ), new Vector2(plateau.centerX, plateau.centerZ));
                float rim = plateau.radius * 0.25f;
                best = Mathf.Max(best, plateau.height * SmoothCliffFactor(d - (plateau.radius - rim), rim));
            }
            return best * fade;
        }

        /// <summary>
        /// Influence des sommets (0-1), même profil que dans SharedMountainHeightAt : 1 au sommet, 0 au
        /// pied ; nulle dans le rayon dégagé autour du point de départ.
        /// </summary>
        private float SharedPeakWeightAt(float worldX, float worldZ)
        {
            float best = 0f;
            foreach (MountainMassifSettings m in _sharedMassifs)
            {
                float dx = worldX - m.centerX;
                float dz = worldZ - m.centerZ;
                foreach (MountainPeak peak in m.peaks)
                {
                    float px = dx - peak.offsetX;
                    float pz = dz - peak.offsetZ;
                    float pd = Mathf.Sqrt(px * px + pz * pz);
                    if (pd >= peak.radius) continue;
                    best = Mathf.Max(best, Mathf.Pow(1f - pd / peak.radius, 1.5f));
                }
            }
            if (best > 0f && _sharedSpawnClearRadius > 0f)
                best *= Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(_sharedSpawnClearRadius, _sharedSpawnClearRadius * 2f, Vector2.Distance(new Vector2(worldX, worldZ), _sharedSpawnCenter)));
            return best;
        }

        /// <summary>
        /// Part du massif en un point (0-1) : hauteur des paliers rapportée à l'amplitude du massif, donc
        /// ~0.1-0.3 sur le premier palier et 1 au palier le plus haut ; effacée comme le relief au bord
        /// de la zone, dans les couloirs et autour du départ.
        /// </summary>
        private float SharedMountainFactorAt(float worldX, float worldZ, float bestW, float bestPathW, ZoneShape bestZone)
        {
            if (_sharedMassifs.Count == 0) return 0f;
            float best = 0f;
            foreach (MountainMassifSettings m in _sharedMassifs)
            {
                if (m.ownerZone != bestZone) continue;
                float dx = worldX - m.centerX;
                float dz = worldZ - m.centerZ;
                if (dx * dx + dz * dz >= m.radius * m.radius) continue;
                float warp = 1f + (FractalNoise(worldX + m.offsetX, worldZ + m.offsetZ, m.shapeFrequency, 2) - 0.5f) * 2f * m.shapeAmount;
                float tierHeight = 0f;
                foreach (MountainTier tier in m.tiers)
                {
                    float tx = dx - tier.offsetX;
                    float tz = dz - tier.offsetZ;
                    float d = Mathf.Sqrt(tx * tx + tz * tz) * warp;
                    float angleDelta = Mathf.Abs(Mathf.DeltaAngle(Mathf.Atan2(tz, tx) * Mathf.Rad2Deg, tier.rampAngleCenter * Mathf.Rad2Deg)) * Mathf.Deg2Rad;
                    float inRamp = 1f - Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(tier.rampAngleHalfSpan * 0.8f, tier.rampAngleHalfSpan, angleDelta));
                    float edgeWidth = Mathf.Min(Mathf.Lerp(tier.heightStep * 1.2f, tier.heightStep / MaxPathGrade, inRamp), tier.radius * 0.5f);
                    tierHeight += tier.heightStep * SmoothCliffFactor(d - (tier.radius - edgeWidth), edgeWidth);
                }
                best = Mathf.Max(best, Mathf.Clamp01(tierHeight / m.amplitude));
            }
            if (best <= 0f) return 0f;

            float zoneFade = Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(0f, Mathf.Max(1f, bestZone.AvgRadius * 0.15f), bestW));
            float corridorFade = 1f - Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(-jumpStepHeight / MaxPathGrade, 0f, bestPathW));
            float spawnFade = 1f;
            if (_sharedSpawnClearRadius > 0f)
                spawnFade = Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(_sharedSpawnClearRadius, _sharedSpawnClearRadius * 2f, Vector2.Distance(new Vector2(worldX, worldZ), _sharedSpawnCenter)));
            return best * zoneFade * corridorFade * spawnFade;
        }
    }
}
