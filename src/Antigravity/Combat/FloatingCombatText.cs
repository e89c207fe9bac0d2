using TMPro;
using UnityEngine;

namespace Antigravity.Combat
{
    /// <summary>
    /// Floating combat text: damage (red) and healing (green) numbers that rise up and fade out over their
    /// target. Self-bootstraps once before the first scene load, survives scene changes, and self-renders
    /// via TextMeshPro world text - no prefabs, no scene editing, no new assets.
    /// </summary>
    [DisallowMultipleComponent]
    public class FloatingCombatText : MonoBehaviour
    {
        /// <summary>
        /// Runs once per play session before the first scene loads, so combat text is available
        /// from the first scene without being placed in it; a second copy would double every
        /// number.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
        private static void Bootstrap()
        {
            var go = new GameObject("FloatingCombatText");
            go.AddComponent<FloatingCombatText>();
            // Keeps the listener alive across scene changes; without it the subscription ends with
            // the first scene.
            DontDestroyOnLoad(go);
        }

        private void OnEnable()
        {
            // Subscribing in OnEnable and unsubscribing in OnDisable keeps the handler registered
            // only while the component is active and avoids a stale delegate on the static event
            // after destruction.
            CombatEvents.OnEvent += OnCombatEvent;
        }

        private void OnDisable()
        {
            CombatEvents.OnEvent -= OnCombatEvent;
        }

        private void OnCombatEvent(CombatEvent e)
        {
            if (e.Kind != CombatEventKind.Damage && e.Kind != CombatEventKind.Heal) return;
            // Events without a target transform have no position to float over, so they are
            // dropped rather than spawned at the origin.
            if (e.TargetTransform == null) return;

            bool heal = e.Kind == CombatEventKind.Heal;
            string text = heal ? $"+{e.Amount}" : $"-{e.Amount}";
            Color color = heal ? new Color(0.35f, 1f, 0.4f) : new Color(1f, 0.3f, 0.3f);

            // The 1.5 unit lift starts the number above the target's pivot instead of inside its
            // body.
            Spawn(text, color, e.TargetTransform.position + Vector3.up * 1.5f);
        }

        private void Spawn(string text, Color color, Vector3 worldPos)
        {
            var go = new GameObject("FloatingText");
            go.transform.position = worldPos;
            var tmp = go.AddComponent<TextMeshPro>();
            tmp.text = text;
            tmp.color = color;
            tmp.fontSize = 6f;
            tmp.alignment = TextAlignmentOptions.Center;
            tmp.fontStyle = FontStyles.Bold;
            // The mover reads the TextMeshPro color in Awake, which runs during AddComponent, so
            // the color has to be set before this line or it fades from white.
            go.AddComponent<FloatingTextMover>();
        }
    }

    /// <summary>
    /// Animates a floating, billboarded number: rises, then fades and self-destructs. It just lifts +Y
    /// each frame and faces away from the main camera, so it stays correct under any camera orientation.
    /// </summary>
    public class FloatingTextMover : MonoBehaviour
    {
        private const float Life = 0.9f;
        /// <summary>
        /// With Life 0.9 and Rise 1.4 a number climbs about 1.26 units in total before it is
        /// destroyed.
        /// </summary>
        private const float Rise = 1.4f;

        private TextMeshPro _tmp;
        private float _age;
        private Color _start;
        private Camera _cam;

        private void Awake()
        {
            _tmp = GetComponent<TextMeshPro>();
            _start = _tmp != null ? _tmp.color : Color.white;
            // The camera is cached once per number; if Camera.main is null at spawn, that number
            // never rotates.
            _cam = Camera.main;
        }

        private void Update()
        {
            _age += Time.deltaTime;
            float t = _age / Life;

            transform.position += Vector3.up * (Rise * Time.deltaTime);

            // Looking from the camera toward the text, rather than at the camera, keeps
            // TextMeshPro glyphs readable instead of mirrored.
            if (_cam != null) transform.rotation = Quaternion.LookRotation(transform.position - _cam.transform.position);

            if (_tmp != null)
            {
                Color c = _start;
                // Alpha falls linearly from 1 to 0 over Life, for example t = 0.5 gives half
                // opacity.
                c.a = Mathf.Clamp01(1f - t);
                _tmp.color = c;
            }

            if (_age >= Life) Destroy(gameObject);
        }
    }
}
