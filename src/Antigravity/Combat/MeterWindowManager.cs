using System.Collections.Generic;
using UnityEngine;

namespace Antigravity.Combat
{
    /// <summary>
    /// HUD de meters : tient les segments de combat (alimentés par <see cref="CombatEvents"/> — un
    /// segment par combat, de CombatStart à CombatEnd), crée les fenêtres <see cref="MeterWindow"/>
    /// sur son propre Canvas et les rafraîchit. Instancié automatiquement après le chargement de la
    /// première scène et conservé entre les scènes, comme CombatLogRecorder.
    /// </summary>
    [DisallowMultipleComponent]
    public class MeterWindowManager : MonoBehaviour
    {
        private const float RefreshInterval = 0.25f;
        private const float SnapDistance = 12f;

        private readonly CombatSegments _segments = new CombatSegments();
        private readonly List<MeterWindow> _windows = new List<MeterWindow>();
        private float _nextRefresh;

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        private static void Bootstrap()
        {
            var go = new GameObject("MeterWindowManager", typeof(RectTransform));
            go.AddComponent<MeterWindowManager>();
            DontDestroyOnLoad(go);
        }

        public int SegmentCount => _segments.Count;

        public CombatMeter MeterFor(int source) => _segments.MeterFor(source);

        public float ElapsedFor(int source) => _segments.ElapsedFor(source, Time.time);

        private void Awake()
        {
            var canvas = GetComponent<Canvas>();
            if (canvas == null) canvas = gameObject.AddComponent<Canvas>();
            canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            canvas.sortingOrder = 50;
            SpawnWindow();
        }

        private void OnEnable() => CombatEvents.OnEvent += OnCombatEvent;

        private void OnDisable() => CombatEvents.OnEvent -= OnCombatEvent;

        private void OnCombatEvent(CombatEvent e)
        {
            switch (e.Kind)
            {
                case CombatEventKind.CombatStart:
                    _segments.BeginSegment(Time.time);
                    break;
                case CombatEventKind.CombatEnd:
                    _segments.EndSegment(Time.time);
                    break;
                default:
                    _segments.Apply(e);
                    break;
            }
            // The windows show the event on the next frame rather than at the next interval.
            _nextRefresh = 0f;
        }

        private void Update()
        {
            if (Time.time < _nextRefresh) return;
            _nextRefresh = Time.time + RefreshInterval;
            foreach (MeterWindow w in _windows) w.Refresh();
        }

        /// <summary>Nouvelle fenêtre (dégâts infligés), décalée sous la précédente.</summary>
        public MeterWindow SpawnWindow()
        {
            var go = new GameObject("MeterWindow", typeof(RectTransform));
            go.transform.SetParent(transform, false);
            var window = go.AddComponent<MeterWindow>();
            float offset = 24f * _windows.Count;
            _windows.Add(window);
            window.Initialize(this, MeterMetric.DamageDone, new Vector2(20f + offset, -200f - offset));
            return window;
        }

        public void CloseWindow(MeterWindow window)
        {
            if (window == null) return;
            _windows.Remove(window);
            Destroy(window.gameObject);
        }

        /// <summary>
        /// Colle la fenêtre déplacée aux bords des autres fenêtres (côte à côte, bords alignés) et du
        /// haut-gauche de l'écran quand elle en passe à moins de SnapDistance pixels.
        /// </summary>
        public void SnapWindow(RectTransform rt)
        {
            if (rt == null) return;
            // Windows are anchored and pivoted top-left: x grows to the right, y (the top) is 0 at
            // the top of the screen and negative below it.
            Vector2 pos = rt.anchoredPosition, size = rt.sizeDelta;
            var xs = new List<float> { 0f };
            var ys = new List<float> { 0f };
            foreach (MeterWindow w in _windows)
            {
                var other = w.transform as RectTransform;
                if (other == null || other == rt) continue;
                Vector2 p = other.anchoredPosition, s = other.sizeDelta;
                xs.AddRange(new[] { p.x, p.x + s.x, p.x - size.x, p.x + s.x - size.x });
                ys.AddRange(new[] { p.y, p.y - s.y, p.y + size.y, p.y - s.y + size.y });
            }
            rt.anchoredPosition = new Vector2(Nearest(pos.x, xs), Nearest(pos.y, ys));
        }

        private static float Nearest(float value, List<float> candidates)
        {
            float best = value, bestDist = SnapDistance;
            foreach (float c in candidates)
            {
                float d = Mathf.Abs(c - value);
                if (d < bestDist) { best = c; bestDist = d; }
            }
            return best;
        }
    }
}
