using UnityEngine;
using UnityEngine.SceneManagement;
using TMPro;

public class LoadSceneOnClick : MonoBehaviour
{
    public string targetSceneName; // Nom de la sc�ne � charger
    public TextMeshProUGUI buttonText; // Composant TMP du bouton
    public string buttonTextForCurrentScene; // Texte si on est sur la sc�ne cible
    public string buttonTextForTargetScene; // Texte si on est sur une autre sc�ne

    [Header("Fermer un panel (prioritaire sur le chargement de scène)")]
    public GameObject panelAFermer;  // si renseign�, on CACHE ce panel au lieu de charger une sc�ne

    private void Start()
    {
        // Modifier dynamiquement le texte du bouton si n�cessaire
        if (buttonText != null)
        {
            string currentSceneName = SceneManager.GetActiveScene().name;
            // On the target scene the button shows buttonTextForCurrentScene, elsewhere
            // buttonTextForTargetScene. The text is set only once, at Start.
            buttonText.text = (currentSceneName == targetSceneName) ? buttonTextForCurrentScene : buttonTextForTargetScene;
        }
    }

    public void LoadScene()
    {
        // An assigned panel takes precedence. The panel is hidden and no scene loads, even if
        // targetSceneName is set.
        if (panelAFermer != null)
        {
            panelAFermer.SetActive(false);
            return;
        }
        // With neither a panel nor a scene name, the click only logs a warning.
        if (!string.IsNullOrEmpty(targetSceneName))
        {
            SceneManager.LoadScene(targetSceneName);
        }
        else
        {
            Debug.LogWarning("Le nom de la sc�ne cible n'est pas d�fini !");
        }
    }
}
