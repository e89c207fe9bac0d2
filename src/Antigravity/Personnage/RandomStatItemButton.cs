/*
 * Builds a random test item at runtime and puts it in the bag. The item gets one of three stats, a
 * bonus in the configured inclusive range, and a slot and rarity drawn from all values of their
 * enums. The icon is borrowed from a random ItemData asset under Resources/Items that has one.
 * Each call creates a new in-memory ScriptableObject, marks it procedural and hands it to
 * CharacterManager.AddToInventory.
 */
using UnityEngine;

namespace Antigravity.Personnage
{
    /// <summary>
    /// Bouton de test : génère un ItemData procedural avec un stat aléatoire
    /// (+10 à 100) dans un slot aléatoire, puis l'ajoute au sac de CharacterManager.
    /// L'icône est tirée d'un item déjà défini dans Resources/Items pour rester présentable.
    /// </summary>
    public class RandomStatItemButton : MonoBehaviour
    {
        [Tooltip("Bonus min/max attribué à l'objet généré (inclusif).")]
        [SerializeField] private int bonusMin = 10;
        /// <summary>
        /// Both bounds are inclusive; GenerateAndAddRandomItem adds 1 to the maximum for the
        /// integer Random.Range.
        /// </summary>
        [SerializeField] private int bonusMax = 100;

        private static readonly string[] StatsPossibles = { StatDerivation.Force, StatDerivation.Agilite, StatDerivation.Intelligence };

        public void GenerateAndAddRandomItem()
        {
            if (CharacterManager.Instance == null)
            {
                Debug.LogWarning("[RandomStatItemButton] CharacterManager introuvable.");
                return;
            }

            string randomStat = StatsPossibles[Random.Range(0, StatsPossibles.Length)];
            // Example: bounds 10 and 100 call Random.Range(10, 101), which yields 10 to 100.
            int randomBonus = Random.Range(bonusMin, bonusMax + 1);

            // Slot and rarity are drawn uniformly from the arrays returned by Enum.GetValues, so
            // every declared value can come out.
            var slots = (EquipmentSlot[])System.Enum.GetValues(typeof(EquipmentSlot));
            var rarities = (ItemRarity[])System.Enum.GetValues(typeof(ItemRarity));
            EquipmentSlot randomSlot = slots[Random.Range(0, slots.Length)];
            ItemRarity randomRarity = rarities[Random.Range(0, rarities.Length)];

            ItemData generated = ScriptableObject.CreateInstance<ItemData>();
            // The id is the first 8 hex digits of a new GUID in "N" format, which has no hyphens.
            generated.id = System.Guid.NewGuid().ToString("N").Substring(0, 8);
            generated.itemName = $"Talisman de {randomStat} +{randomBonus}";
            generated.slot = randomSlot;
            generated.rarity = randomRarity;
            generated.description = $"Objet de test généré aléatoirement (+{randomBonus} {randomStat}).";
            generated.statModifiers = new System.Collections.Generic.List<Stat>
            {
                new Stat { Name = randomStat, Value = randomBonus }
            };
            // This flag is NonSerialized on ItemData, so it exists only at runtime.
            generated.isProcedural = true;
            AssignRandomExistingIcon(generated);

            CharacterManager.Instance.AddToInventory(generated);
            Debug.Log($"[RandomStatItemButton] Généré : {generated.itemName} → ajouté au sac.");
        }

        /// <summary>Picks a random existing ItemData's icon and assigns it to the generated item.</summary>
        private static void AssignRandomExistingIcon(ItemData item)
        {
            // Every ItemData under a Resources folder named Items is loaded again on each call.
            ItemData[] all = Resources.LoadAll<ItemData>("Items");
            var withIcons = new System.Collections.Generic.List<ItemData>();
            foreach (var it in all)
            {
                if (it != null && it.icon != null) withIcons.Add(it);
            }
            // With no donor icon, the item keeps a null icon and an unset iconSourceId; inventory
            // cells then show the placeholder and the default contour.
            if (withIcons.Count == 0) return;

            var source = withIcons[Random.Range(0, withIcons.Count)];
            item.icon = source.icon;
            // Records the id of the asset that lent the icon.
            item.iconSourceId = source.id;
        }
    }
}
