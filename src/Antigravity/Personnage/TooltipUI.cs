/*
 * Shows one floating tooltip panel, made of a title and a rich-text body, and moves it beside the
 * mouse every frame while it is visible. Each Show overload, and ShowRaw, writes the title and
 * body texts and then calls RefreshSize. RefreshSize activates the panel at a fixed width and sets
 * its height to fit the text. Update reads that size to place the panel right of the cursor and
 * keep it above the canvas bottom. Hide deactivates the panel and collapses it to zero size, and a
 * static Instance gives shared access to the live component.
 */
using System.Collections.Generic;
using System.Text;
using TMPro;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UI;

namespace Antigravity.Personnage
{
    /// <summary>
    /// Affiche un tooltip riche : titre + corps libre (rich text TMP).
    /// </summary>
    public class TooltipUI : MonoBehaviour
    {
        private static TooltipUI _instance;
        public static TooltipUI Instance
        {
            get
            {
                // If nothing has registered yet, for example when this is read before Awake runs,
                // it searches the scene and returns null if there is no TooltipUI.
                if (_instance == null) _instance = FindObjectOfType<TooltipUI>();
                return _instance;
            }
            private set => _instance = value;
        }

        [SerializeField] private TMP_Text titleText;   // Titre
        [SerializeField] private TMP_Text bodyText;    // Corps
        [SerializeField] private RectTransform panel;  // Fond du tooltip
        [SerializeField] private Canvas rootCanvas;    // Canvas racine

        const float FixedW = 400f;
        const float MinH = 60f;
        const float PadH = 20f;   // padding haut+bas
        const float PadBottom = 8f;
        const float TitleSize = 24f;
        const float BodySize = 18f;   // corps un peu plus petit

        private void Awake()
        {
            Instance = this;
            // The true argument includes inactive children, so every Graphic under the panel stops
            // taking pointer raycasts.
            foreach (var g in panel.GetComponentsInChildren<Graphic>(true))
                g.raycastTarget = false;
            panel.gameObject.SetActive(false);
        }

        private void OnDestroy()
        {
            // Clears the static only when it points to this component, so destroying a duplicate
            // leaves a live instance registered.
            if (Instance == this) Instance = null;
        }

        private void Update()
        {
            if (!panel.gameObject.activeSelf) return;

            // Converts the mouse screen position into the root canvas's local space, passing the
            // canvas camera for camera-based canvases.
            RectTransformUtility.ScreenPointToLocalPointInRectangle(
                rootCanvas.transform as RectTransform,
                Mouse.current.position.ReadValue(),
                rootCanvas.worldCamera, out var localPos);

            float w = panel.rect.width;
            float h = panel.rect.height;

            // Treats anchoredPosition as the panel centre, which puts the left edge 25 units right
            // of the cursor and the top edge at cursor height. For example, a cursor at (100, 50)
            // with a 400x120 panel gives x = 325 and y = -10.
            float x = localPos.x + 25f + w * 0.5f;
            float y = localPos.y - h * 0.5f; // tooltip à droite du curseur

            // Clamp bas
            var canvasRect = (rootCanvas.transform as RectTransform).rect;
            // Only the bottom edge is kept inside the canvas. With yMin -540, h 120 and y -500,
            // the bottom would sit at -560, so y becomes -480.
            if (y - h * 0.5f < canvasRect.yMin) y = canvasRect.yMin + h * 0.5f;

            panel.anchoredPosition = new Vector2(x, y);
        }


        /* ---------- API publique ---------- */

        /// <summary>
        /// Tooltip avec une description, une liste complète de stats (format +/-) et une couleur de titre.
        /// </summary>
        public void Show(string title, List<Stat> stats, string description, Color titleColor)
        {
            // No other overload sets the title colour, so the colour set here stays for later Show
            // calls.
            Show(title, stats, description);
            titleText.color = titleColor;
        }

        /// <summary>
        /// Tooltip avec une liste complète de stats (format +/-).
        /// </summary>
        public void Show(string title, List<Stat> stats)
        {
            titleText.fontSize = TitleSize;
            titleText.margin = new Vector4(5f, 5f, 0f, 0f);   // ← marge 5 px haut + gauche
            titleText.text = title;

            if (stats == null || stats.Count == 0)
            {
                bodyText.text = string.Empty;      // simplement vide
            }
            else
            {
                var sb = new StringBuilder();
                // Each stat becomes one line, and non-negative values get an explicit plus sign:
                // Value 3 gives "+3 Name", 0 gives "+0 Name" and -2 gives "-2 Name".
                foreach (var s in stats)
                    sb.AppendLine(
                        $"<margin-left=10><voffset=-5><size={BodySize}>{(s.Value >= 0 ? "+" : "")}{s.Value} {s.Name}</size></voffset>");
                // TrimEnd removes the trailing newline left by AppendLine, so it adds no blank
                // line to the measured height.
                bodyText.text = sb.ToString().TrimEnd();
            }

            RefreshSize();
        }

        /// <summary>
        /// Tooltip avec une description sans stat
        /// </summary>
        public void Show(string title, string description)
        {
            titleText.fontSize = TitleSize;
            titleText.margin = new Vector4(5f, 5f, 0f, 0f);   // ← marge 5 px haut + gauche
            titleText.text = title;

            // A null or empty description leaves the body empty, and RefreshSize then counts the
            // body as zero height.
            bodyText.text = string.IsNullOrEmpty(description)
                ? string.Empty
                : $"<margin-left=15><voffset=5><size={BodySize}><color=#ffb100>\"{description}\"</color></size></voffset>";

            RefreshSize();
        }

        /// <summary>
        /// Tooltip avec une description et une liste complète de stats (format +/-).
        /// </summary>
        public void Show(string title, List<Stat> stats, string description)
        {
            titleText.fontSize = TitleSize;
            titleText.margin = new Vector4(5f, 5f, 0f, 0f);   // ← marge 5 px haut + gauche
            titleText.text = title;

            // stats + description
            var sb = new StringBuilder();

            // The description line comes before the stat lines. A null stats list is accepted, and
            // if both are empty the body ends up empty.
            if (!string.IsNullOrEmpty(description))
                sb.AppendLine(
                    $"<margin-left=15><voffset=5><size={BodySize}><color=#ffb100>\"{description}\"</color></size></voffset>");

            if (stats != null)
                foreach (var s in stats)
                    sb.AppendLine(
                        $"<margin-left=10><voffset=-5><size={BodySize}>{(s.Value >= 0 ? "+" : "")}{s.Value} {s.Name}</size></voffset>");

            bodyText.text = sb.ToString().TrimEnd();
            RefreshSize();
        }

        /// <summary>Tooltip ultra libre : corps en rich text déjà préparé.</summary>
        public void ShowRaw(string title, string corpsRiche)
        {
            titleText.fontSize = TitleSize;
            titleText.margin = new Vector4(5f, 5f, 0f, 0f);   // ← marge 5 px haut + gauche
            titleText.text = title;
            // The body text is used as given, so it must already hold the TMP markup it needs.
            bodyText.text = corpsRiche;
            RefreshSize();
        }

        public void Hide()
        {
            panel.gameObject.SetActive(false);
            panel.SetSizeWithCurrentAnchors(RectTransform.Axis.Horizontal, 0f);
            panel.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, 0f);
        }

        /* ---------- interne ---------- */
        private void RefreshSize()
        {
            // As last sibling, this object draws above the other children of its parent.
            transform.SetAsLastSibling();
            panel.gameObject.SetActive(true);

            // The width is fixed before measuring so the text wraps at its final width. The forced
            // canvas and mesh updates make the text rects current within this same frame.
            panel.SetSizeWithCurrentAnchors(RectTransform.Axis.Horizontal, FixedW);
            Canvas.ForceUpdateCanvases();
            titleText.ForceMeshUpdate(true, false);
            bodyText.ForceMeshUpdate(true, false);

            // largeur interne (coordonnées locales du RectTransform)
            float innerW = ((RectTransform)titleText.transform).rect.width;
            float innerBodyW = ((RectTransform)bodyText.transform).rect.width;

            float hTitle = titleText.GetPreferredValues(innerW, 0f).y;
            float hBody = string.IsNullOrEmpty(bodyText.text)
                          ? 0f
                          : bodyText.GetPreferredValues(innerBodyW, 0f).y;

            // For example, a title of 30 and a body of 50 give 30+50+20+8 = 108, while a title of
            // 30 alone gives 58, which is raised to 60.
            float total = Mathf.Max(MinH, hTitle + hBody + PadH + PadBottom);
            panel.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, total);
            // Applies the new height to the layout now instead of at the end of the frame.
            Canvas.ForceUpdateCanvases();
        }

    }
}
