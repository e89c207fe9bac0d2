/*
 * Builds a damage-meter window entirely from uGUI components in code: a header with source and
 * metric buttons and three square controls, a scrolling list of bar rows, two popup menus and a
 * corner resize grip. Initialize must run first; it sets up the root rect, builds every child and
 * fills the labels through Refresh. Refresh asks the manager for the meter and elapsed time of the
 * current source index, then writes into a reusable pool of row views and hides the spare ones.
 * HeaderDrag and ResizeGrip move or resize the root rect by canvas-scaled pointer deltas and
 * report back through OnDragged and OnResized, so the manager can snap the window and the window
 * can remember the size to restore after minimizing.
 */
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace Antigravity.Combat
{
    /// <summary>
    /// One buildable damage-meter window - damage done, damage taken, healing or spells cast. Built entirely
    /// from code (Image + TMP + Button) so no prefabs or scene editing are required.
    /// Layout: a header strip (source / metric / close / minimize / spawn) over a scrollable bar list; a
    /// small resize grip sits in the bottom-right corner. A "+" on the header spawns another independent
    /// window.
    /// </summary>
    public class MeterWindow : MonoBehaviour
    {
        /// <summary>
        /// Holds the parts of one pooled row so Refresh can rewrite its texts, bar width and color
        /// without searching the hierarchy.
        /// </summary>
        private class RowView
        {
            public GameObject Root;
            public RectTransform Bar;
            public Image BarImage;
            public TMP_Text Name;
            public TMP_Text Value;
            public TMP_Text Dps;
        }

        /// <summary>
        /// Sizes in canvas units: the window starts 300 wide and 26 + 240 = 266 high, and SrcW also
        /// places the metric button and metric menu at SrcW + 10 = 76.
        /// </summary>
        private const float Width = 300f;
        private const float HeaderH = 26f;
        private const float BodyH = 240f;
        private const float RowH = 20f;
        private const float GripSize = 16f;
        private const float SrcW = 66f;

        // SourceIndex picks the segment this window shows (negative values are the two fixed entries at the
        // top of the source menu, >= 0 is a committed segment) - resolved through _manager at the last moment
        // we need numbers, so a window keeps working across fight switches instead of being stuck on one
        // segment.
        private MeterWindowManager _manager;
        private MeterMetric _metric;
        /// <summary>
        /// Starts on CombatSegments.SOURCE_CURRENT, the first entry RebuildSourceMenu lists.
        /// </summary>
        private int _sourceIndex = CombatSegments.SOURCE_CURRENT;
        private RectTransform _root;
        private TMP_Text _titleText;
        private TMP_Text _sourceText;
        private GameObject _body;
        private RectTransform _rowsContent;
        private GameObject _metricMenu;
        private GameObject _sourceMenu;
        private GameObject _grip;
        /// <summary>
        /// While true, Refresh updates only the header texts and leaves the rows untouched.
        /// </summary>
        private bool _minimized;
        /// <summary>
        /// Size to restore when un-minimizing; kept current by OnResized only while the window is
        /// expanded.
        /// </summary>
        private Vector2 _expandedSize;

        /// <summary>
        /// Row views are created on demand and never destroyed; rows beyond the current data are
        /// deactivated instead.
        /// </summary>
        private readonly List<RowView> _rows = new();

        private static readonly Color BgColor = new Color(0.06f, 0.06f, 0.08f, 0.92f);
        private static readonly Color HeaderColor = new Color(0.13f, 0.13f, 0.18f, 1f);
        private static readonly Color MenuColor = new Color(0.1f, 0.1f, 0.14f, 0.98f);

        /// <summary>
        /// Must be called once right after the component is added, since every other method relies
        /// on the fields filled here and checks several of them for null.
        /// </summary>
        public void Initialize(MeterWindowManager manager, MeterMetric metric, Vector2 anchoredPos)
        {
            _manager = manager;
            _metric = metric;

            _root = gameObject.GetComponent<RectTransform>();
            if (_root == null) _root = gameObject.AddComponent<RectTransform>();
            // Top-left anchors and pivot make anchoredPosition the offset of the window's top-left
            // corner and sizeDelta its exact size, which ResizeGrip and ToggleMinimize rely on.
            _root.anchorMin = _root.anchorMax = new Vector2(0f, 1f);
            _root.pivot = new Vector2(0f, 1f);
            _root.sizeDelta = new Vector2(Width, HeaderH + BodyH);
            _root.anchoredPosition = anchoredPos;
            _expandedSize = _root.sizeDelta;

            // A raycast-target background lets the window itself receive pointer hits over its
            // empty areas.
            AddImage(gameObject, BgColor, true);

            // Menus are built last so, as later siblings, they draw over the header and the row
            // list.
            BuildHeader();
            BuildBody();
            BuildGrip();
            BuildMetricMenu();
            BuildSourceMenu();

            Refresh();
        }

        private void BuildHeader()
        {
            // SetTop pins the header as a full-width strip, HeaderH tall, at the top edge.
            var header = NewChild("Header", _root);
            SetTop(header, HeaderH);
            AddImage(header.gameObject, HeaderColor, true);

            // The header image is a raycast target, so dragging anywhere on the strip outside its
            // buttons moves the whole root.
            var drag = header.gameObject.AddComponent<HeaderDrag>();
            drag.Window = this;
            drag.Target = _root;

            // Two separate buttons so picking a source doesn't also trigger the metric picker.
            // Source button, left - opens its own popup menu directly under the header listing the fixed
            // entries plus every segment the manager currently holds.
            var sourceRect = NewChild("SourceButton", header);
            // Anchored to the left edge at full header height, 66 wide and inset 6 from the left.
            sourceRect.anchorMin = new Vector2(0f, 0f);
            sourceRect.anchorMax = new Vector2(0f, 1f);
            sourceRect.pivot = new Vector2(0f, 0.5f);
            sourceRect.sizeDelta = new Vector2(SrcW, 0f);
            sourceRect.anchoredPosition = new Vector2(6f, 0f);
            var sourceButton = sourceRect.gameObject.AddComponent<Button>();
            AddImage(sourceRect.gameObject, new Color(1f, 1f, 1f, 0.08f), true);
            sourceButton.onClick.AddListener(ToggleSourceMenu);
            _sourceText = AddText(sourceRect.gameObject, "", 12f, TextAlignmentOptions.Center, FontStyles.Normal);

            // Metric button, middle - stretch-filled between the source button (left) and the three
            // square control buttons (right).
            var metricRect = NewChild("MetricButton", header);
            // Left inset 76 clears the source button; right inset 82 clears the three 26-wide
            // buttons at offsets 0, 26 and 52, which end 78 from the right edge, leaving a 4-unit
            // gap.
            Stretch(metricRect, new Vector2(SrcW + 10f, 0f), new Vector2(-82f, 0f));
            var metricButton = metricRect.gameObject.AddComponent<Button>();
            // The fully transparent image still serves as a raycast target, making the whole
            // stretched area clickable.
            AddImage(metricRect.gameObject, new Color(0, 0, 0, 0), true);
            metricButton.onClick.AddListener(ToggleMetricMenu);
            _titleText = AddText(metricRect.gameObject, "", 15f, TextAlignmentOptions.Left, FontStyles.Bold);

            // Right-side controls - square, header-height buttons placed side by side from the header's
            // right edge (nothing auto-layouts the header, so each button carries its own right offset).
            MakeHeaderButton(header, "×", 20f, 0f, () =>
            {
                // Closing is left to the manager; with no manager the button does nothing.
                if (_manager != null) _manager.CloseWindow(this);
            });
            // An offset of HeaderH (26) puts this button directly left of the close button, and 52
            // puts "+" left of this one.
            MakeHeaderButton(header, "_", 18f, HeaderH, ToggleMinimize);
            MakeHeaderButton(header, "+", 18f, 52f, () =>
            {
                if (_manager != null) _manager.SpawnWindow();
            });
        }

        private void MakeHeaderButton(RectTransform header, string label, float size, float offsetFromRight, UnityEngine.Events.UnityAction onClick)
        {
            var rect = NewChild("Btn_" + label, header);
            // Each button is a HeaderH square, 26 by 26, centered vertically on the header.
            SetRightSquare(rect, HeaderH, offsetFromRight);
            var button = rect.gameObject.AddComponent<Button>();
            AddImage(rect.gameObject, new Color(1f, 1f, 1f, 0.1f), true);
            AddText(rect.gameObject, label, size, TextAlignmentOptions.Center, FontStyles.Bold);
            button.onClick.AddListener(onClick);
        }

        private void BuildBody()
        {
            // The body stretches over the root minus the header, so it follows the root's size
            // when the grip resizes the window.
            _body = NewChild("Body", _root).gameObject;
            var bodyRt = _body.GetComponent<RectTransform>();
            bodyRt.anchorMin = new Vector2(0f, 0f);
            bodyRt.anchorMax = new Vector2(1f, 1f);
            bodyRt.offsetMin = new Vector2(0f, 0f);
            bodyRt.offsetMax = new Vector2(0f, -HeaderH);

            var scroll = _body.AddComponent<ScrollRect>();
            scroll.horizontal = false;
            scroll.vertical = true;
            // Vertical-only, clamped scrolling keeps the list from overshooting past its first or
            // last row.
            scroll.movementType = ScrollRect.MovementType.Clamped;
            scroll.scrollSensitivity = 18f;

            var viewport = NewChild("Viewport", bodyRt);
            Stretch(viewport, Vector2.zero, Vector2.zero);
            // A near-invisible image gives the viewport a raycast target, so wheel and drag events
            // over the list reach the ScrollRect.
            AddImage(viewport.gameObject, new Color(0, 0, 0, 0.001f), true);
            // Clips rows that extend past the viewport.
            viewport.gameObject.AddComponent<RectMask2D>();

            var content = NewChild("Content", viewport);
            // Top-anchored, full width, top pivot: the content grows downward as rows are added.
            content.anchorMin = new Vector2(0f, 1f);
            content.anchorMax = new Vector2(1f, 1f);
            content.pivot = new Vector2(0.5f, 1f);
            content.offsetMin = content.offsetMax = Vector2.zero;
            _rowsContent = content;

            var layout = content.gameObject.AddComponent<VerticalLayoutGroup>();
            layout.childControlWidth = true;
            layout.childControlHeight = true;
            layout.childForceExpandHeight = false;
            layout.childForceExpandWidth = true;
            layout.spacing = 2f;
            layout.padding = new RectOffset(4, 4, 4, 4);

            // Sets the content height to the stacked rows' preferred height, for example 12 rows
            // give 12 * 20 + 11 * 2 + 8 = 270, more than the 240-high initial viewport, so the
            // list becomes scrollable.
            var fitter = content.gameObject.AddComponent<ContentSizeFitter>();
            fitter.verticalFit = ContentSizeFitter.FitMode.PreferredSize;

            scroll.viewport = viewport;
            scroll.content = content;
        }

        private void BuildGrip()
        {
            var grip = NewChild("ResizeGrip", _root);
            // Pins a 16 by 16 grip to the window's bottom-right corner.
            grip.anchorMin = new Vector2(1f, 0f);
            grip.anchorMax = new Vector2(1f, 0f);
            grip.pivot = new Vector2(1f, 0f);
            grip.sizeDelta = new Vector2(GripSize, GripSize);
            grip.anchoredPosition = new Vector2(0f, 0f);
            AddImage(grip.gameObject, new Color(1f, 1f, 1f, 0.18f), true);
            AddText(grip.gameObject, "◢", 12f, TextAlignmentOptions.BottomRight, FontStyles.Bold);

            var rg = grip.gameObject.AddComponent<ResizeGrip>();
            rg.Target = _root;
            rg.Window = this;
            // Kept so ToggleMinimize can hide the grip along with the body.
            _grip = grip.gameObject;
        }

        // Popup menus open below the header. Each is a plain vertical list of its own buttons - no
        // scrolling.
        private GameObject BuildMenuContainer(string name, float x, float width)
        {
            var container = NewChild(name, _root).gameObject;
            var rt = container.GetComponent<RectTransform>();
            rt.anchorMin = new Vector2(0f, 1f);
            rt.anchorMax = new Vector2(0f, 1f);
            rt.pivot = new Vector2(0f, 1f);
            rt.sizeDelta = new Vector2(width, 24f); // replaced once entries are actually there, see below
            // Top-left corner sits x units from the window's left edge, just under the header.
            rt.anchoredPosition = new Vector2(x, -HeaderH);
            AddImage(container, MenuColor, true);

            // Items are stacked by this group; with 21-unit items and 1-unit spacing each entry
            // takes about 22 units, which the menus' height formulas use.
            var layout = container.AddComponent<VerticalLayoutGroup>();
            layout.childControlWidth = true;
            layout.childControlHeight = true;
            layout.childForceExpandHeight = false;
            layout.childForceExpandWidth = true;
            layout.spacing = 1f;
            layout.padding = new RectOffset(2, 2, 2, 2);

            // Menus start hidden and only the toggle methods show them.
            container.SetActive(false);
            return container;
        }

        private void BuildMetricMenu()
        {
            // x = SrcW + 10 aligns the menu with the metric button's left edge.
            _metricMenu = BuildMenuContainer("MetricMenu", SrcW + 10f, 220f);
            // Height allots 22 units per metric plus 4 for padding.
            _metricMenu.GetComponent<RectTransform>().sizeDelta = new Vector2(220f, CombatMeter.AllMetrics.Length * 22f + 4f);

            // Each foreach iteration has its own m, so every item's lambda sets its own metric.
            foreach (var m in CombatMeter.AllMetrics)
            {
                AddMenuItem(_metricMenu, CombatMeter.Title(m), () =>
                {
                    SetMetric(m);
                    CloseMenus();
                });
            }
        }

        private void BuildSourceMenu()
        {
            // Created empty; RebuildSourceMenu fills it each time the menu opens.
            _sourceMenu = BuildMenuContainer("SourceMenu", 6f, 130f);
        }

        private void RebuildSourceMenu()
        {
            // Needs to reflect the manager's current segment count on every open (a new segment may have
            // been added since this menu was last shown), so regenerated fresh each time rather than once at
            // init.
            for (int i = _sourceMenu.transform.childCount - 1; i >= 0; i--) Destroy(_sourceMenu.transform.GetChild(i).gameObject);

            // The two fixed entries come first, then segment indices 0 to count - 1; with no
            // manager only the two fixed entries appear.
            var entries = new List<int> { CombatSegments.SOURCE_CURRENT, CombatSegments.SOURCE_OVERALL };
            int count = _manager != null ? _manager.SegmentCount : 0;
            for (int i = 0; i < count; i++) entries.Add(i);

            // For example 3 segments give 5 entries and a height of 5 * 22 + 4 = 114.
            _sourceMenu.GetComponent<RectTransform>().sizeDelta = new Vector2(130f, entries.Count * 22f + 4f);
            foreach (var idx in entries)
            {
                AddMenuItem(_sourceMenu, CombatSegments.SourceLabel(idx), () =>
                {
                    SetSource(idx);
                    CloseMenus();
                });
            }
        }

        private void AddMenuItem(GameObject menu, string label, UnityEngine.Events.UnityAction onClick)
        {
            // The menu's VerticalLayoutGroup positions the item and sizes it from the
            // LayoutElement's preferred height.
            var item = NewChild("Item", menu.transform as RectTransform);
            var le = item.gameObject.AddComponent<LayoutElement>();
            le.preferredHeight = 21f;

            var btn = item.gameObject.AddComponent<Button>();
            AddImage(item.gameObject, new Color(1f, 1f, 1f, 0.05f), true);
            AddText(item.gameObject, label, 13f, TextAlignmentOptions.Left, FontStyles.Normal);
            btn.onClick.AddListener(onClick);
        }

        public void SetMetric(MeterMetric m)
        {
            _metric = m;
            Refresh();
        }

        /// <summary>
        /// Any index is accepted; one the manager has no meter for makes Refresh hide the rows.
        /// </summary>
        public void SetSource(int source)
        {
            _sourceIndex = source;
            Refresh();
        }

        private void ToggleMetricMenu()
        {
            if (_metricMenu == null) return;
            // The state is read before CloseMenus so clicking an open menu's button closes it,
            // while opening one menu closes the other.
            bool show = !_metricMenu.activeSelf;
            CloseMenus();
            _metricMenu.SetActive(show);
        }

        private void ToggleSourceMenu()
        {
            if (_sourceMenu == null) return;
            bool show = !_sourceMenu.activeSelf;
            CloseMenus();
            // Rebuilt only when opening, so the list reflects the manager's segment count at that
            // moment.
            if (show) RebuildSourceMenu();
            _sourceMenu.SetActive(show);
        }

        private void CloseMenus()
        {
            if (_metricMenu != null) _metricMenu.SetActive(false);
            if (_sourceMenu != null) _sourceMenu.SetActive(false);
        }

        /// <summary>
        /// Minimizing hides body and grip, closes menus and shrinks the root to header height after
        /// saving its size; restoring puts that saved size back.
        /// </summary>
        private void ToggleMinimize()
        {
            _minimized = !_minimized;
            if (_body != null) _body.SetActive(!_minimized);
            if (_grip != null) _grip.SetActive(!_minimized);

            if (_minimized)
            {
                _expandedSize = _root.sizeDelta;
                _root.sizeDelta = new Vector2(_root.sizeDelta.x, HeaderH);
                CloseMenus();
            }
            else
            {
                _root.sizeDelta = _expandedSize;
            }
        }

        public void OnResized(Vector2 newSize)
        {
            // While minimized the grip is hidden, and the collapsed header-height size is not
            // recorded as the size to restore.
            if (!_minimized) _expandedSize = newSize;
        }

        public void OnDragged()
        {
            // Called on every drag step, so the manager can snap the window while it moves.
            if (_manager != null) _manager.SnapWindow(_root);
        }

        /// <summary>
        /// Runs from Initialize, SetMetric and SetSource here; header texts update even when
        /// minimized, and with no manager the title shows 0.0s.
        /// </summary>
        public void Refresh()
        {
            if (_sourceText != null) _sourceText.text = CombatSegments.SourceLabel(_sourceIndex);

            var meter = _manager != null ? _manager.MeterFor(_sourceIndex) : null;
            float elapsed = _manager != null ? _manager.ElapsedFor(_sourceIndex) : 0f;

            if (_titleText != null) _titleText.text = $"{CombatMeter.Title(_metric)}   {elapsed:0.0}s";

            // While minimized, rows keep whatever the last expanded Refresh wrote.
            if (_rowsContent == null || _minimized) return;

            if (meter == null)
            {
                // No segment matching this window's source - hide the list rather than leaving stale rows
                // from whichever segment it was last showing.
                for (int i = 0; i < _rows.Count; i++) _rows[i].Root.SetActive(false);
                return;
            }

            var rows = meter.GetRows(_metric);
            long max = meter.Max(_metric);
            var barColor = BarColorFor(_metric);
            // Grows the pool to at least rows.Count; surplus views are hidden in the loop below.
            EnsurePool(rows.Count);

            for (int i = 0; i < _rows.Count; i++)
            {
                if (i >= rows.Count)
                {
                    _rows[i].Root.SetActive(false);
                    continue;
                }
                var r = rows[i];
                var view = _rows[i];
                view.Root.SetActive(true);
                // Bar fraction against the metric's maximum, for example 500 of 2000 gives 0.25; a
                // maximum of 0 gives 0.
                float frac = max > 0 ? Mathf.Clamp01((float)r.Value / max) : 0f;
                // Per-second value, for example 500 over 20 s gives 25; elapsed at or under 0.05 s
                // gives 0.
                float dps = elapsed > 0.05f ? r.Value / elapsed : 0f;
                // Bar width is set through anchorMax.x, kept at least 0.001 as in BuildRowView.
                view.Bar.anchorMax = new Vector2(Mathf.Max(0.001f, frac), 1f);
                view.BarImage.color = barColor;
                view.Name.text = r.Name;
                // N0 adds group separators with no decimals, and "0.#" shows at most one decimal,
                // so 25.0 prints as 25.
                view.Value.text = r.Value.ToString("N0");
                view.Dps.text = dps.ToString("0.#");
            }
        }

        private void EnsurePool(int count)
        {
            while (_rows.Count < count) _rows.Add(BuildRowView());
        }

        private RowView BuildRowView()
        {
            var root = NewChild("Row", _rowsContent);
            // Both preferred and minimum height are RowH, so the layout group gives every row 20
            // units.
            var le = root.gameObject.AddComponent<LayoutElement>();
            le.preferredHeight = RowH;
            le.minHeight = RowH;
            // Row and bar images are not raycast targets, so pointer hits over rows land on the
            // viewport image and scroll the list.
            AddImage(root.gameObject, new Color(1f, 1f, 1f, 0.04f), false);

            // Inset bar (a fraction of the row, scaled against the current metric's max) - each bar is
            // relative to its peers rather than filling its whole row regardless of magnitude.
            var bar = NewChild("Bar", root);
            // Anchored to the left edge at full height with zero offsets, so the bar's width is
            // exactly anchorMax.x of the row width.
            bar.anchorMin = new Vector2(0f, 0f);
            bar.anchorMax = new Vector2(0.001f, 1f);
            bar.offsetMin = Vector2.zero;
            bar.offsetMax = Vector2.zero;
            var barImg = AddImage(bar.gameObject, Color.white, false);

            var name = NewChild("Name", root);
            // Name spans from 6 in on the left to 104 in from the right, where the Value column
            // begins.
            Stretch(name, new Vector2(6f, 0f), new Vector2(-104f, 0f));
            var nameText = AddText(name.gameObject, "", 13f, TextAlignmentOptions.Left, FontStyles.Normal);

            var value = NewChild("Value", root);
            value.anchorMin = new Vector2(1f, 0f);
            value.anchorMax = new Vector2(1f, 1f);
            value.pivot = new Vector2(1f, 0.5f);
            value.sizeDelta = new Vector2(52f, 0f);
            // Value covers 52 to 104 units from the row's right edge, and Dps below covers 4 to
            // 52, so the three columns meet without overlap.
            value.anchoredPosition = new Vector2(-52f, 0f);
            var valueText = AddText(value.gameObject, "", 13f, TextAlignmentOptions.Right, FontStyles.Bold);

            var dps = NewChild("Dps", root);
            dps.anchorMin = new Vector2(1f, 0f);
            dps.anchorMax = new Vector2(1f, 1f);
            dps.pivot = new Vector2(1f, 0.5f);
            dps.sizeDelta = new Vector2(48f, 0f);
            dps.anchoredPosition = new Vector2(-4f, 0f);
            var dpsText = AddText(dps.gameObject, "", 12f, TextAlignmentOptions.Right, FontStyles.Normal);
            dpsText.color = new Color(0.8f, 0.85f, 0.9f, 1f);

            return new RowView { Root = root.gameObject, Bar = bar, BarImage = barImg, Name = nameText, Value = valueText, Dps = dpsText };
        }

        private static Color BarColorFor(MeterMetric m)
        {
            switch (m)
            {
                case MeterMetric.DamageDone:  return new Color(0.75f, 0.20f, 0.20f, 0.85f);
                case MeterMetric.DamageTaken: return new Color(0.55f, 0.15f, 0.35f, 0.85f);
                case MeterMetric.Healing:     return new Color(0.20f, 0.65f, 0.30f, 0.85f);
                case MeterMetric.SpellsCast:  return new Color(0.25f, 0.45f, 0.75f, 0.85f);
                // Any metric not listed gets a neutral gray bar.
                default:                      return new Color(0.45f, 0.45f, 0.50f, 0.85f);
            }
        }

        // ---- small UI construction helpers ------------------------------------------------------

        private static RectTransform NewChild(string name, RectTransform parent)
        {
            // Creating the object with a RectTransform makes it a UI element, and SetParent with
            // worldPositionStays false keeps local values instead of preserving world position.
            var go = new GameObject(name, typeof(RectTransform));
            var rt = go.GetComponent<RectTransform>();
            rt.SetParent(parent, false);
            return rt;
        }

        /// <summary>
        /// Fills the parent, with offsetMin insetting the left and bottom edges and offsetMax the
        /// right and top.
        /// </summary>
        private static void Stretch(RectTransform rt, Vector2 offsetMin, Vector2 offsetMax)
        {
            rt.anchorMin = Vector2.zero;
            rt.anchorMax = Vector2.one;
            rt.offsetMin = offsetMin;
            rt.offsetMax = offsetMax;
        }

        private static void SetTop(RectTransform rt, float height)
        {
            rt.anchorMin = new Vector2(0f, 1f);
            rt.anchorMax = new Vector2(1f, 1f);
            rt.pivot = new Vector2(0.5f, 1f);
            rt.offsetMin = new Vector2(0f, -height);
            rt.offsetMax = Vector2.zero;
        }

        /// <summary>
        /// Vertically centered square whose right edge sits offsetFromRight units in from the
        /// parent's right edge.
        /// </summary>
        private static void SetRightSquare(RectTransform rt, float size, float offsetFromRight)
        {
            rt.anchorMin = new Vector2(1f, 0.5f);
            rt.anchorMax = new Vector2(1f, 0.5f);
            rt.pivot = new Vector2(1f, 0.5f);
            rt.sizeDelta = new Vector2(size, size);
            rt.anchoredPosition = new Vector2(-offsetFromRight, 0f);
        }

        private static Image AddImage(GameObject go, Color color, bool raycast)
        {
            // Reuses an existing Image, so a second call on the same object only recolors it and
            // changes its raycast flag.
            var img = go.GetComponent<Image>();
            if (img == null) img = go.AddComponent<Image>();
            img.color = color;
            img.raycastTarget = raycast;
            return img;
        }

        private static TMP_Text AddText(GameObject parent, string text, float size, TextAlignmentOptions align, FontStyles style)
        {
            // Text goes on its own child because a GameObject can hold only one Graphic and the
            // parent may already have an Image.
            var go = new GameObject("Text", typeof(RectTransform));
            var rt = go.GetComponent<RectTransform>();
            rt.SetParent(parent.transform, false);
            rt.anchorMin = Vector2.zero;
            rt.anchorMax = Vector2.one;
            rt.offsetMin = new Vector2(2f, 0f);
            rt.offsetMax = new Vector2(-2f, 0f);

            var tmp = go.AddComponent<TextMeshProUGUI>();
            tmp.text = text;
            tmp.fontSize = size;
            tmp.alignment = align;
            tmp.fontStyle = style;
            tmp.color = Color.white;
            // Text ignores raycasts so clicks reach the button or image beneath it.
            tmp.raycastTarget = false;
            tmp.enableWordWrapping = false;
            // No wrapping plus ellipsis cuts long labels on one line.
            tmp.overflowMode = TextOverflowModes.Ellipsis;
            return tmp;
        }
    }

    /// <summary>
    /// Drag handler for a MeterWindow's own header. Moves the window by the pointer delta, corrected for the
    /// canvas scale, and lets the window snap after each move.
    /// </summary>
    public class HeaderDrag : MonoBehaviour, IBeginDragHandler, IDragHandler
    {
        /// <summary>
        /// Both fields are set by BuildHeader.
        /// </summary>
        public RectTransform Target;
        public MeterWindow Window;

        private float _scale = 1f;

        public void OnBeginDrag(PointerEventData eventData)
        {
            var canvas = GetComponentInParent<Canvas>();
            // The canvas scale is read once per drag; a non-positive value falls back to 1 so the
            // later division stays valid.
            _scale = canvas != null ? canvas.scaleFactor : 1f;
            if (_scale <= 0f) _scale = 1f;
        }

        public void OnDrag(PointerEventData eventData)
        {
            if (Target == null) return;
            // Pointer deltas are in screen pixels; dividing by the scale gives canvas units, for
            // example 10 px at scale 2 moves the window 5 units.
            Target.anchoredPosition += eventData.delta / _scale;
            if (Window != null) Window.OnDragged();
        }
    }

    /// <summary>
    /// Drag handler for the bottom-right resize grip. Adjusts only the window's own width/height, down to a
    /// fixed minimum size.
    /// </summary>
    public class ResizeGrip : MonoBehaviour, IDragHandler
    {
        public RectTransform Target;
        public MeterWindow Window;

        private static readonly Vector2 MinSize = new Vector2(200f, 96f);

        private float _scale = 1f;

        public void OnDrag(PointerEventData eventData)
        {
            if (Target == null) return;
            // With no begin-drag handler here, the scale is read again on each drag event.
            var canvas = GetComponentInParent<Canvas>();
            _scale = canvas != null ? canvas.scaleFactor : 1f;
            if (_scale <= 0f) _scale = 1f;

            // Right edge grows with a rightward drag; bottom edge grows with a downward drag (pivot is
            // top-left in this codebase's windows, so the un-dragged edge stays anchored).
            var delta = eventData.delta / _scale;
            var size = Target.sizeDelta;
            size.x = Mathf.Max(MinSize.x, size.x + delta.x);
            // Screen y grows upward, so dragging down 10 units gives delta.y = -10 and grows a
            // 266-high window to 276; neither dimension goes below 200 by 96.
            size.y = Mathf.Max(MinSize.y, size.y - delta.y);
            Target.sizeDelta = size;

            // Reports the new size so the window can restore it after minimizing.
            if (Window != null) Window.OnResized(size);
        }
    }
}
