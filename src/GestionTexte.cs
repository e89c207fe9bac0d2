using UnityEngine;
using TMPro;
using UnityEngine.UI;
using UnityEngine.InputSystem;

public class GestionTexte : MonoBehaviour
{
    [SerializeField]
    private TMP_InputField[] inputFields; // Tableau des champs de texte

    [SerializeField]
    private Button submitButton; // Le bouton pour valider l'inscription

    private int currentInputIndex = 0; // Champ actuellement actif

    private void OnEnable()
    {
        // V�rifie si les inputFields sont assign�s
        if (inputFields == null || inputFields.Length == 0)
        {
            Debug.LogError("Aucun champ de texte n'est assign� dans 'inputFields'.");
            return;
        }

        // Donne un peu de temps � l'UI pour s'initialiser
        Invoke(nameof(FocusFirstInputField), 0.1f); // D�lai de 100 ms
    }

    private void Update()
    {
        // Le champ clique a la souris devient le champ actif, pour Tab et Entree.
        int champClique = System.Array.FindIndex(inputFields, champ => champ != null && champ.isFocused);
        if (champClique >= 0) currentInputIndex = champClique;

        // V�rifier si la touche Tab est press�e
        if (Keyboard.current.tabKey.wasPressedThisFrame)
        {
            NavigateToNextInputField();
            return;
        }

        // V�rifier si la touche Entr�e est press�e
        if (Keyboard.current.enterKey.wasPressedThisFrame || Keyboard.current.numpadEnterKey.wasPressedThisFrame)
        {
            HandleEnterKey();
        }
    }

    private void FocusFirstInputField()
    {
        // Active le premier champ de texte
        currentInputIndex = 0;
        FocusInputField(0);
    }

    private void NavigateToNextInputField()
    {
        // Passe au champ suivant ou revient au premier champ si c'est le dernier
        if (currentInputIndex == inputFields.Length - 1)
        {
            currentInputIndex = 0; // Retour au premier champ
        }
        else
        {
            currentInputIndex++;
        }

        // currentInputIndex follows Tab and Enter, and fields clicked with the mouse (Update).
        FocusInputField(currentInputIndex);
    }

    private void HandleEnterKey()
    {
        // Si la touche Entr�e est press�e
        if (currentInputIndex == inputFields.Length - 1)
        {
            // Si le dernier champ est actif, valider l'inscription
            if (submitButton != null)
            {
                submitButton.onClick.Invoke();
            }
        }
        else
        {
            // Sinon, passer au champ suivant
            NavigateToNextInputField();
        }
    }

    private void FocusInputField(int index)
    {
        // V�rifie que l'index est valide et que le champ est assign�
        if (index >= 0 && index < inputFields.Length && inputFields[index] != null)
        {
            // Active le focus et met en surbrillance le champ
            inputFields[index].Select();
            inputFields[index].ActivateInputField();
        }
        else
        {
            Debug.LogWarning("Index invalide ou champ de texte non assign�.");
        }
    }
}
