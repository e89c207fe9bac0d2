/*
 * Shows one page at a time and restyles the tab buttons to match. ShowPage activates only the page
 * at the given index, sets the title when that index has one, and gives the matching tab the H4
 * colours and every other tab the H1 colours. After every tab is styled, a second pass makes each
 * NeonFrameBuilder ensure its outer shadow. Each styling component on a tab is optional.
 */
using UnityEngine;
using TMPro;
using UnityEngine.UI;
using Antigravity.UI;

/// <summary>
/// Gère l'affichage exclusif d'une page via un tableau de boutons onglets.
/// Le bouton sélectionné prend le style H4, les autres reprennent H1.
/// Appelé par Button.onClick depuis chaque onglet.
/// </summary>
public class TabPageSwitcher : MonoBehaviour
{
    public GameObject[] pages;

    public GameObject[] tabButtons;

    public string[] pageTitles;
    public TextMeshProUGUI titleText;

    [Header("Style H1 (bouton non selectionne)")]
    public Color h1BaseColor      = new Color(0.486f, 0.228f, 0.929f, 1f);
    public Color h1FillRight      = new Color(0.314f, 0.275f, 0.898f, 1f);
    public Color h1ContourColor   = new Color(0.596f, 0.420f, 0.953f, 1f);
    public Color h1OmbreExterne   = new Color(0.298f, 0.114f, 0.584f, 0.55f);
    public Color h1LabelColor     = Color.white;

    [Header("Style H4 (bouton selectionne)")]
    public Color h4BaseColor      = new Color(0.807f, 0.614f, 0.116f, 1f);
    public Color h4FillRight      = new Color(0.694f, 0.244f, 0.070f, 1f);
    public Color h4ContourColor   = new Color(0.992f, 0.729f, 0.455f, 1f);
    public Color h4OmbreExterne   = new Color(0.486f, 0.176f, 0.071f, 0.55f);
    public Color h4LabelColor     = new Color(0.169f, 0.071f, 0.024f, 1f);

    public int defaultPageIndex = 0;

    private int _current = -1;

    void Start()
    {
        // Pages left active in the scene are hidden here, except the one at defaultPageIndex.
        ShowPage(defaultPageIndex);
    }

    public void ShowPage(int index)
    {
        // There is no range check: an index such as -1 hides every page, gives every tab the H1
        // style and leaves the title unchanged.
        _current = index;

        for (int i = 0; i < pages.Length; i++)
        {
            if (pages[i] != null)
                pages[i].SetActive(i == index);
        }

        // pageTitles may be shorter than pages; a page without an entry keeps the previous title.
        if (titleText != null && pageTitles != null && index >= 0 && index < pageTitles.Length)
            titleText.text = pageTitles[index];

        if (tabButtons != null)
        {
            for (int i = 0; i < tabButtons.Length; i++)
            {
                if (tabButtons[i] != null)
                    ApplyButtonStyle(tabButtons[i], i == index);
            }

            // Post-pass : s'assurer de l'ombre externe via NeonFrameBuilder
            for (int i = 0; i < tabButtons.Length; i++)
            {
                if (tabButtons[i] == null) continue;
                // This runs only after all tabs are rebuilt, so no later tab rebuild follows it.
                var nfb = tabButtons[i].GetComponent<NeonFrameBuilder>();
                if (nfb != null)
                    nfb.EnsureOuterShadow();
            }
        }
    }

    private void ApplyButtonStyle(GameObject btn, bool selected)
    {
        // The Label child and the frame components are each looked up on the tab itself; any that
        // are missing are skipped.
        var grf      = btn.GetComponent<GradientRoundedFrame>();
        var builder  = btn.GetComponent<NeonFrameBuilder>();
        var labelGO  = btn.transform.Find("Label");

        // Each of the five colours is taken from the H4 set when selected, otherwise from H1.
        Color baseCol = selected ? h4BaseColor    : h1BaseColor;
        Color fillCol = selected ? h4FillRight    : h1FillRight;
        Color ctnCol  = selected ? h4ContourColor : h1ContourColor;
        Color shadow  = selected ? h4OmbreExterne : h1OmbreExterne;
        Color label   = selected ? h4LabelColor   : h1LabelColor;

        if (grf != null)
        {
            // The left gradient end takes the base colour and the right end the fill colour; Build
            // regenerates the frame with them.
            grf.fillLeft = baseCol;
            grf.fillRight = fillCol;
            grf.Build();
        }

        if (builder != null)
        {
            // All three colours are set before BuildFrame so the frame is rebuilt once with the
            // full new style.
            builder.SetBaseColor(baseCol);
            builder.SetContourColor(ctnCol);
            builder.SetOmbreExterneCouleur(shadow);
            builder.BuildFrame();
        }

        if (labelGO != null)
        {
            var tmp = labelGO.GetComponent<TextMeshProUGUI>();
            if (tmp != null) tmp.color = label;
        }

        // Re-synchroniser les couleurs de base du hover animator
        var animator = btn.GetComponent<ButtonHoverClickAnimator>();
        // This runs last, after every colour on the tab has changed, so the animator reads the
        // final style.
        if (animator != null)
            animator.RefreshBaseColors();
    }
}
