/*
 * Wires the Yes and No buttons of a stop-game panel. Yes kills every process named "ollama" and
 * reloads the active scene. No hides the panel and posts a system message to the chat. Listeners
 * are cleared before they are added, so calling Init after Start does not attach them twice.
 */
using UnityEngine;
using UnityEngine.UI;
using System.Diagnostics;
using UnityEngine.SceneManagement;

/// <summary>
/// Handler pour g�rer les boutons Oui/Non du panneau d'arr�t de partie
/// </summary>
public class StopGamePanelHandler : MonoBehaviour
{
    public Button buttonYes;
    public Button buttonNo;
    
    public ChatUI chatUI; // Pour signaler le choix dans le chat
    
    /// <summary>
    /// Ouvre le panel
    /// </summary>
    public void OpenPanel()
    {
        gameObject.SetActive(true);
    }
    
    void Start()
    {
        SetupButtons();
    }
    
    public void Init(ChatUI chatUIReference)
    {
        // Sets the chat reference at runtime, then rewires both buttons.
        chatUI = chatUIReference;
        SetupButtons();
    }
    
    private void SetupButtons()
    {
        if (buttonYes != null)
        {
            buttonYes.onClick.RemoveAllListeners();
            buttonYes.onClick.AddListener(OnYesClicked);
        }
        
        if (buttonNo != null)
        {
            buttonNo.onClick.RemoveAllListeners();
            buttonNo.onClick.AddListener(OnNoClicked);
        }
    }
    
    private void OnYesClicked()
    {
        UnityEngine.Debug.Log("Bouton Oui cliqué : Fermeture de Ollama et rechargement de la scène");
        
        // Fermer Ollama
        try
        {
            // Processes are matched by name without the .exe extension, and each one is killed
            // without waiting for it to exit.
            Process[] ollamaProcesses = Process.GetProcessesByName("ollama");
            foreach (Process process in ollamaProcesses)
            {
                process.Kill();
                UnityEngine.Debug.Log("Processus Ollama arrêté.");
            }
        }
        catch (System.Exception e)
        {
            UnityEngine.Debug.LogWarning($"Erreur lors de l'arrêt d'Ollama : {e.Message}");
        }
        
        // Recharger la scène courante
        SceneManager.LoadScene(SceneManager.GetActiveScene().buildIndex);
    }
    
    private void OnNoClicked()
    {
        UnityEngine.Debug.Log("Bouton Non clique : on continue la partie");
        gameObject.SetActive(false);
        if (chatUI != null)
        {
            // Skipped when no chat is set, so only the panel closes.
            chatUI.AddMessage("system", "System", "Le joueur a choisi de continuer la partie.", true);
        }
    }
}
