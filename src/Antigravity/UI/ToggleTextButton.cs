using UnityEngine;
using UnityEngine.UI;
using TMPro;

namespace Antigravity.UI
{
    // Bouton deux etats avec label qui change selon l'etat.
    // Ex : Session "Public" / "Privé" sans recolorer ni changer l'icone.
    public class ToggleTextButton : MonoBehaviour
    {
        public TextMeshProUGUI label;
        public string textA = "Public";
        public string textB = "Privé";
        [Tooltip("Etat de depart : true = textA affiche, false = textB affiche.")]
        public bool startOnA = true;
        private bool _stateA;

        private void OnEnable()
        {
            // Every enable resets to startOnA, so a toggled state is lost when the object is
            // disabled.
            _stateA = startOnA;
            ApplyLabel();
        }

        /// <summary>
        /// Has no Button of its own; something else must call this, e.g. from an onClick.
        /// </summary>
        public void Toggle()
        {
            _stateA = !_stateA;
            ApplyLabel();
        }

        private void ApplyLabel()
        {
            if (label != null)
            {
                label.text = _stateA ? textA : textB;
            }
        }
    }
}
