using UnityEngine;
using TMPro;

namespace Antigravity.Social
{
    /// <summary>
    /// Toggle un TMP_InputField : icône loupe -> click -> champ de recherche apparaît ;
    /// un nouveau click sur la loupe le referme.
    ///
    /// <para>Quand le champ est ouvert, <see cref="hideWhileOpen"/> est masqué pour libérer
    /// la place, puis réaffiché à la fermeture.</para>
    /// </summary>
    public class ToggleSearchField : MonoBehaviour
    {
        public TMP_InputField field;
        public GameObject hideWhileOpen;

        public void Toggle()
        {
            if (field == null) return;
            // Uses activeSelf, not activeInHierarchy, so the toggle still flips correctly while a
            // parent is hidden.
            bool newActive = !field.gameObject.activeSelf;
            field.gameObject.SetActive(newActive);

            // Always the opposite of the field, so the field and the hidden object are never shown
            // together.
            if (hideWhileOpen != null) hideWhileOpen.SetActive(!newActive);

            // Focus is taken only when opening, so the user can type right away.
            if (newActive) field.ActivateInputField();
        }
    }
}
