using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.UI;
using UnityEngine.SceneManagement;
using Antigravity.Social;
using System.Collections;
using Antigravity.Networking;

namespace Antigravity.Networking
{
    /// <summary>
    /// Checks once per scene start for a different published version and, if one exists, offers a
    /// download prompt on the first Canvas found.
    /// </summary>
    public class UpdateChecker : MonoBehaviour
    {
        private void Start()
        {
            StartCoroutine(CheckForUpdate());
        }

        private IEnumerator CheckForUpdate()
        {
            // The using block disposes the request on every exit path, including the early yield
            // breaks below.
            using (UnityWebRequest req = UnityWebRequest.Get("https://updates.example/downloads/version.json"))
            {
                yield return req.SendWebRequest();

                // Network or HTTP failure is silent: the game carries on without any prompt.
                if (req.result != UnityWebRequest.Result.Success)
                {
                    yield break;
                }

                VersionInfo info;
                try
                {
                    info = JsonUtility.FromJson<VersionInfo>(req.downloadHandler.text);
                }
                catch (System.Exception e)
                {
                    Debug.LogWarning($"[UpdateChecker] version.json illisible : {e.Message}");
                    yield break;
                }

                // Any version string different from Application.version triggers the prompt, so an
                // older server value also shows it; there is no ordering comparison.
                if (info == null || string.IsNullOrEmpty(info.version)) yield break;
                if (info.version == Application.version) yield break; // à jour

                // Trouve un Canvas dans la scène active
                Canvas canvas = null;
                // Searches root objects in hierarchy order for an active Canvas, so the popup is
                // never attached under a hidden one.
                foreach (GameObject root in SceneManager.GetActiveScene().GetRootGameObjects())
                {
                    canvas = root.GetComponentInChildren<Canvas>();
                    if (canvas != null) break;
                }
                if (canvas == null) yield break;

                string msg = $"Nouvelle version disponible : {info.version} (tu as la {Application.version}).";
                // Quits even when download_url is empty, so "Telecharger" always closes the game.
                System.Action onUpdate = () =>
                {
                    if (!string.IsNullOrEmpty(info.download_url))
                        Application.OpenURL(info.download_url);
                    Application.Quit();
                };

                ConfirmationPopupUI.Show(canvas.transform, msg, "Telecharger", "Plus tard", onUpdate, null);
            }
        }
    }
}
