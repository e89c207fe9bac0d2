using UnityEngine;

namespace Antigravity.Combat
{
    /// <summary>
    /// Un biome = un lot cohérent de matériaux (murs/sol), palette de décorations et lumière
    /// d'ambiance.
    ///
    /// wallMaterials/floorMaterials : plusieurs variantes possibles → une piochée au hasard par
    /// mur/tuile de sol pour casser l'aplat uniforme sur des pièces qui font 50 à 250 m.
    ///
    /// decorationMaterials/decorationShape : palette de matériaux des décorations et forme
    /// utilisée ; decorationPrefabs (si non vide) les remplace par de vrais prefabs.
    /// </summary>
    [System.Serializable]
    public class ArenaBiomeDefinition
    {
        public string biomeName = "Générique";
        /// <summary>
        /// One variant is drawn per wall or floor tile, so a single entry gives the uniform flat
        /// look that multiple entries avoid.
        /// </summary>
        [Tooltip("Plusieurs variantes possibles — une piochée au hasard par mur/tuile de sol pour éviter l'aplat de couleur uniforme sur des pièces de 50 à 250 m.")]
        public Material[] wallMaterials;
        public Material[] floorMaterials;
        [Tooltip("Palette de matériaux pour les décorations de ce biome (tronc+feuillage pour Forêt, 2-3 teintes pour Ville/Mer). Piochée aléatoirement selon decorationShape.")]
        public Material[] decorationMaterials;
        public ArenaDecorationShape decorationShape;
        /// <summary>
        /// When non-empty, these prefabs are picked at random and replace decorationShape and
        /// decorationMaterials for this biome only.
        /// </summary>
        [Tooltip("Vrais prefabs de décoration pour CE biome (ex. pack low-poly) — piochés au hasard à la place de decorationShape/decorationMaterials si non vide. Prime sur ArenaGenerator.decorationPrefabs (générique) mais est lui-même prioritaire : permet à chaque biome d'avoir son propre pack sans affecter les autres. Vide = comportement d'origine (placeholder ou ArenaGenerator.decorationPrefabs).")]
        public GameObject[] decorationPrefabs;
        /// <summary>
        /// Null keeps the noise-generated layer; the same rule applies to the path and rock
        /// overrides, which map to alphamap indices 1 and 2.
        /// </summary>
        [Tooltip("Remplace le TerrainLayer d'herbe généré par bruit (BuildForestTerrain) par un vrai TerrainLayer (texture peinte, ex. pack). Null = comportement d'origine.")]
        public TerrainLayer realGrassLayerOverride;
        [Tooltip("Idem pour le TerrainLayer du chemin (index 1 de l'alphamap). Null = gravier généré par bruit d'origine.")]
        public TerrainLayer realPathLayerOverride;
        [Tooltip("Idem pour le TerrainLayer de roche (sommets/falaises de montagne, index 2 de l'alphamap). Null = gris de bruit généré d'origine.")]
        public TerrainLayer realRockLayerOverride;
        /// <summary>
        /// Zero on both components means no override and the generator's global density range is
        /// used, so an override of exactly zero density cannot be expressed here.
        /// </summary>
        [Tooltip("Remplace decorationDensityRange du générateur pour ce biome (Vector2.zero = utiliser la valeur globale) — permet une forêt plus dense sans changer la densité des autres biomes.")]
        public Vector2 decorationDensityOverride = Vector2.zero;
        [Tooltip("Les décorations (via decorationPrefabs) se concentrent vers un coin de la pièce tiré au hasard plutôt que d'être uniformément réparties — un \"mur\" de forêt qui s'éclaircit en s'éloignant, plutôt qu'une densité plate partout. Sans effet si decorationPrefabs est vide (TreeInstance reste uniforme).")]
        public bool densityGradient;
        [Tooltip("Terrain vallonné (relief léger, aplati en bordure de pièce pour garder portes/murs alignés) + chemins de terre courbes reliant chaque porte au centre de la pièce. Pensé pour la Forêt — laisser à false pour un sol plat classique.")]
        public bool undulatingTerrain;
        /// <summary>
        /// Only secondary rooms draw from this list, and the root room always keeps the standard
        /// decoration; an empty array yields standard rooms only.
        /// </summary>
        [Tooltip("Types de pièces spéciales piochés pour les pièces secondaires (pas la 1ère/racine, qui reste toujours la déco standard ci-dessus). Vide = uniquement des pièces standard.")]
        public ArenaRoomFeature[] specialRoomFeatures;
        public Color lightColor = new Color(1f, 0.75f, 0.45f);
    }

    /// <summary>Nœud de la grille logique de l'arène (avant instanciation physique).</summary>
    internal class ArenaRoomNode
    {
        public Vector2Int gridPos;
        public int level;
        public bool doorNorth, doorSouth, doorEast, doorWest;
        /// <summary>
        /// Nullable so that "no forced feature" stays distinct from any enum value, including the
        /// default one.
        /// </summary>
        public ArenaRoomFeature? forcedFeature;
        // Décalage latéral de chaque porte, en m (0 = centrée, négatif/positif = vers
        // cette extrémité du mur).
        public float doorNorthOffset, doorSouthOffset, doorEastOffset, doorWestOffset;
    }
}
