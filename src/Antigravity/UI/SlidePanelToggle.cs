using System.Collections;
using UnityEngine;

namespace Antigravity.UI
{
    /// <summary>
    /// Slide-in / slide-out the options panel sideways from its rest position.
    /// The rest position comes from the scene (captured on first use); this only offsets X.
    /// Opening activates the panel off-screen and slides it to rest; closing slides it off-screen
    /// and then deactivates it. Call via a Button's OnClick.
    /// </summary>
    public class SlidePanelToggle : MonoBehaviour
    {
        [Tooltip("RectTransform du panneau a animer (doit avoir une position de repos fixe).")]
        public RectTransform targetPanel;
        [Tooltip("Duree de l'animation, en secondes.")]
        public float duration = 0.2f;
        [Tooltip("Distance de glissement en pixels (doit depasser la largeur du panneau pour qu'il parte bien hors-champ).")]
        public float slideDistance = 460f;

        Coroutine _anim;
        Vector2 _restPos;
        bool _initialized;
        bool _closing;

        void EnsureInit()
        {
            if (_initialized || targetPanel == null) return;
            // Rest position is read once, on the first Toggle; later changes to anchoredPosition
            // in the scene are not picked up.
            _restPos = targetPanel.anchoredPosition;
            _initialized = true;
        }

        public void Toggle()
        {
            if (targetPanel == null)
            {
                Debug.LogError("[SlidePanelToggle] targetPanel non assigne !");
                return;
            }
            EnsureInit();
            // Open state is read from activeSelf, so a panel left active in the scene counts as
            // open and the first Toggle slides it out; a panel still sliding out counts as closed.
            bool open = !targetPanel.gameObject.activeSelf || _closing;

            // A reversed toggle starts from wherever the running slide left off. A stopped close
            // never runs its deactivate callback.
            if (_anim != null) StopCoroutine(_anim);

            _closing = !open;
            if (open)
            {
                targetPanel.gameObject.SetActive(true);
                // Opening always restarts from fully off-screen, even if a close was only halfway.
                targetPanel.anchoredPosition = _restPos + new Vector2(slideDistance, 0f);
                _anim = StartCoroutine(SlideTo(_restPos, null));
                return;
            }

            var offscreen = _restPos + new Vector2(slideDistance, 0f);
            _anim = StartCoroutine(SlideTo(offscreen, () => { _closing = false; targetPanel.gameObject.SetActive(false); }));
        }

        IEnumerator SlideTo(Vector2 target, System.Action onDone)
        {
            Vector2 start = targetPanel.anchoredPosition;
            float t = 0f;
            while (t < duration)
            {
                // Unscaled time keeps the slide moving while Time.timeScale is 0, for example in a
                // paused menu.
                t += Time.unscaledDeltaTime;
                float k = Mathf.Clamp01(t / duration);
                // Cubic ease-out: at half the duration k = 1 - 0.5^3 = 0.875.
                k = 1f - Mathf.Pow(1f - k, 3f);
                targetPanel.anchoredPosition = Vector2.Lerp(start, target, k);
                yield return null;
            }
            // With duration at zero or below the loop never runs, and this places the panel
            // directly.
            targetPanel.anchoredPosition = target;
            onDone?.Invoke();
        }
    }
}
