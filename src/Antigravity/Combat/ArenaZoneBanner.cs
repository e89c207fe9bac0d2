/*
 * Shows a title and description on one on-screen banner that fades in, holds for displaySeconds,
 * then fades out. Callers use the static ShowZone, which forwards to the most recently awakened
 * instance and does nothing when none is alive. Each call overwrites the text and restarts the
 * fade sequence, so overlapping calls never stack.
 */
using System.Collections;
using TMPro;
using UnityEngine;

namespace Antigravity.Combat
{
    public class ArenaZoneBanner : MonoBehaviour
    {
        public TMP_Text titleText;
        public TMP_Text descriptionText;
        public CanvasGroup canvasGroup;
        public float displaySeconds = 4f;
        public float fadeSeconds = 0.4f;

        /// <summary>
        /// Set in Awake and cleared in OnDestroy only if this object is still the registered one,
        /// so destroying an older banner leaves a newer one registered.
        /// </summary>
        private static ArenaZoneBanner _instance;
        private Coroutine _routine;

        private void Awake()
        {
            _instance = this;
            if (canvasGroup != null)
            {
                canvasGroup.alpha = 0f;
            }
        }

        private void OnDestroy()
        {
            if (_instance == this)
            {
                _instance = null;
            }
        }

        public static void ShowZone(string title, string description)
        {
            if (_instance == null)
            {
                return;
            }

            _instance.ShowInternal(title, description);
        }

        private void ShowInternal(string title, string description)
        {
            if (titleText != null)
            {
                titleText.text = title;
            }

            if (descriptionText != null)
            {
                descriptionText.text = description;
            }

            // Stopping the running sequence keeps two coroutines from writing alpha at once.
            if (_routine != null)
            {
                StopCoroutine(_routine);
            }

            _routine = StartCoroutine(FadeRoutine());
        }

        private IEnumerator FadeRoutine()
        {
            // Starting from the current alpha avoids a jump when the banner is re-shown mid-fade;
            // at alpha 0.5 it ramps from 0.5 to 1.
            yield return Fade(canvasGroup != null ? canvasGroup.alpha : 0f, 1f);
            yield return new WaitForSeconds(displaySeconds);
            yield return Fade(1f, 0f);
        }

        private IEnumerator Fade(float from, float to)
        {
            var t = 0f;
            while (t < fadeSeconds)
            {
                t += Time.deltaTime;
                if (canvasGroup != null)
                {
                    canvasGroup.alpha = Mathf.Lerp(from, to, t / fadeSeconds);
                }

                yield return null;
            }

            // When fadeSeconds is zero or less the loop is skipped, and this line snaps alpha
            // straight to the target.
            if (canvasGroup != null)
            {
                canvasGroup.alpha = to;
            }
        }
    }
}
