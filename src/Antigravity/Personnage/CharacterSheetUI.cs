using System.Collections.Generic;
using UnityEngine;

namespace Antigravity.Personnage
{
    /// <summary>
    /// Fiche personnage : une StatSlotUI par stat (valeurs dérivées comprises, stats principales en
    /// gras) et les EquipmentSlotUI placées sous la fiche, remplies depuis les events de
    /// CharacterManager tant que la fiche est ouverte.
    /// </summary>
    public class CharacterSheetUI : MonoBehaviour
    {
        [SerializeField] private Transform statsContainer;
        [SerializeField] private StatSlotUI statSlotPrefab;

        private readonly List<StatSlotUI> _statSlots = new List<StatSlotUI>();
        private CharacterManager _manager;

        private void OnEnable()
        {
            // Abonnée seulement tant qu'elle est ouverte ; OnEnable la remet à jour à chaque ouverture.
            _manager = CharacterManager.Instance;
            _manager.OnStatsChanged += RefreshStats;
            _manager.OnEquipmentChanged += RefreshEquipment;
            RefreshStats(_manager.CurrentStats);
            RefreshEquipment(_manager.CurrentEquipment);
        }

        private void OnDisable()
        {
            if (_manager == null) return;
            _manager.OnStatsChanged -= RefreshStats;
            _manager.OnEquipmentChanged -= RefreshEquipment;
        }

        public void ToggleFiche()
        {
            gameObject.SetActive(!gameObject.activeSelf);
        }

        private void RefreshStats(List<Stat> stats)
        {
            List<Stat> effectives = StatDerivation.ComputeEffectiveStats(stats);
            while (_statSlots.Count < effectives.Count)
                _statSlots.Add(Instantiate(statSlotPrefab, statsContainer));
            while (_statSlots.Count > effectives.Count)
            {
                Destroy(_statSlots[_statSlots.Count - 1].gameObject);
                _statSlots.RemoveAt(_statSlots.Count - 1);
            }
            for (int i = 0; i < effectives.Count; i++)
            {
                string nom = effectives[i].Name;
                bool principale = nom == StatDerivation.Force || nom == StatDerivation.Agilite || nom == StatDerivation.Intelligence;
                _statSlots[i].Setup(nom, effectives[i].Value, principale);
            }
        }

        // Chaque case montre l'objet équipé sous son nom d'emplacement, ou redevient vide.
        private void RefreshEquipment(List<EquipmentItem> equipment)
        {
            foreach (EquipmentSlotUI slot in GetComponentsInChildren<EquipmentSlotUI>(true))
                slot.Setup(equipment.Find(e => e.SlotName == slot.SlotName));
        }
    }
}
