using UnityEngine;

/// <summary>
/// Each call flips the panel, so one button both opens and closes it.
/// </summary>
public class ShowMenuOnClickFlexible : MonoBehaviour
{
    // R…fÕrence au panel sur lequel on souhaite agir
    public GameObject targetPanel;

    // MÕthode pour basculer l'õtat du panel
    public void ShowMenu()
    {
        if (targetPanel != null)
        {
            // Bascule l'état du panel
            bool isActive = targetPanel.activeSelf;
            targetPanel.SetActive(!isActive);
        }
        else
        {
            Debug.LogError("[ShowMenuOnClickFlexible] targetPanel non assigné !");
        }
    }
}
