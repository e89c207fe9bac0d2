/*
 * Awake fills each button field left empty in the inspector: five by name among this object's
 * children, the avatar one by an absolute scene path. Update polls six keys every frame and hands
 * each key pressed this frame to Click. Click fires the button's own onClick listeners, so the
 * menus open exactly as with a mouse click. Several keys pressed in the same frame all fire, in
 * the order written.
 */
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UI;
using UnityEngine.EventSystems;
using TMPro;

/// <summary>
/// Raccourcis clavier pour ouvrir les menus : T=Talents, B=Sac, O=Quotidien, F=Sorts, P=Paramètres.
/// C=Ouvrir/fermer la fenêtre Fiche Avatar.
///
/// Déclenche les onClick des boutons directement — compatible avec la logique d'ouverture normale.
/// Les touches sont ignorées dès qu'un champ texte (TMP_InputField) a le focus.
/// </summary>
public class RaccourcisMenuParametre : MonoBehaviour
{
    public Button boutonTalents;
    public Button boutonSac;
    public Button boutonContact;
    public Button boutonSorts;
    public Button boutonParametre;
    public Button boutonAvatarFiche;

    /// <summary>
    /// GameObject.Find with a slash path starts from a root object and finds active objects only,
    /// so an inactive avatar button at Awake stays unassigned.
    /// </summary>
    private const string AvatarButtonPath = "UI/SystemeBarreJoueur/FondMenueInfoPlayer/FondMenuePlayer/FondFondAvatarPlayerFond";

    void Awake()
    {
        // The ?. gives null when no child has that name, leaving the field empty and the key
        // inert.
        if (boutonTalents == null)
            boutonTalents = transform.Find("BoutonTalents")?.GetComponent<Button>();
        if (boutonSac == null)
            boutonSac = transform.Find("BoutonSac")?.GetComponent<Button>();
        if (boutonContact == null)
            boutonContact = transform.Find("BoutonContact")?.GetComponent<Button>();
        if (boutonSorts == null)
            boutonSorts = transform.Find("BoutonSorts")?.GetComponent<Button>();
        if (boutonParametre == null)
            boutonParametre = transform.Find("BoutonParametre")?.GetComponent<Button>();
        if (boutonAvatarFiche == null)
        {
            var avatarGO = GameObject.Find(AvatarButtonPath);
            if (avatarGO != null)
                boutonAvatarFiche = avatarGO.GetComponent<Button>();
        }
    }

    void Update()
    {
        var kb = Keyboard.current;
        // Keyboard.current is null when no keyboard device exists, so no shortcut runs then.
        if (kb == null || IsTypingInInputField()) return;

        if (kb.tKey.wasPressedThisFrame) Click(boutonTalents);
        if (kb.bKey.wasPressedThisFrame) Click(boutonSac);
        if (kb.oKey.wasPressedThisFrame) Click(boutonContact);
        if (kb.fKey.wasPressedThisFrame) Click(boutonSorts);
        if (kb.pKey.wasPressedThisFrame) Click(boutonParametre);
        if (kb.cKey.wasPressedThisFrame) Click(boutonAvatarFiche);
    }

    private static bool IsTypingInInputField()
    {
        var es = EventSystem.current;
        if (es == null || es.currentSelectedGameObject == null) return false;
        var inputField = es.currentSelectedGameObject.GetComponent<TMP_InputField>();
        // Checking isFocused means a field that is only selected, not in edit mode, does not block
        // the shortcuts.
        return inputField != null && inputField.isFocused;
    }

    private static void Click(Button b)
    {
        // A missing, hidden or non-interactable button swallows the key press silently.
        if (b != null && b.gameObject.activeInHierarchy && b.interactable)
            b.onClick.Invoke();
    }
}
