using UnityEngine;
using UnityEngine.UI;
using TMPro;

namespace Antigravity.Social
{
    /// <summary>
    /// TabGroup logique (Cadre / Quête / Note). Chaque bouton a deux états de couleur :
    /// sélectionné (palette H4) ou non sélectionné (palette H1). Le swap des couleurs est
    /// fait CODE-SIDE car le visuel vient des composants GradientRoundedFrame /
    /// NeonFrameBuilder, dont les couleurs sont procédurales.
    /// </summary>
    public class TitreCarteTabGroup : MonoBehaviour
    {
        /// <summary>
        /// Listeners are added in OnEnable and removed in OnDisable, so each enable/disable cycle
        /// leaves exactly one listener per button.
        /// </summary>
        public Button boutonCadre;
        public Button boutonQuete;
        public Button boutonNote;

        /// <summary>Couleurs des boutons non sélectionnés.</summary>
        private static readonly Color H1Base = new Color(0.486f, 0.228f, 0.929f, 1f);
        private static readonly Color H1FillRight = new Color(0.314f, 0.275f, 0.898f, 1f);
        private static readonly Color H1Contour = new Color(0.596f, 0.42f, 0.953f, 1f);
        private static readonly Color H1Ombre = new Color(0.298f, 0.114f, 0.584f, 0.55f);
        private static readonly Color H1Label = Color.white;

        /// <summary>Couleurs du bouton sélectionné.</summary>
        private static readonly Color H4Base = new Color(0.807f, 0.614f, 0.116f, 1f);
        private static readonly Color H4FillRight = new Color(0.694f, 0.244f, 0.07f, 1f);
        private static readonly Color H4Contour = new Color(0.992f, 0.729f, 0.455f, 1f);
        private static readonly Color H4Ombre = new Color(0.486f, 0.176f, 0.071f, 0.55f);
        private static readonly Color H4Label = new Color(0.169f, 0.071f, 0.024f, 1f);

        private Button _selected;

        private void OnEnable()
        {
            if (boutonCadre != null) boutonCadre.onClick.AddListener(SelectCadre);
            if (boutonQuete != null) boutonQuete.onClick.AddListener(SelectQuete);
            if (boutonNote != null) boutonNote.onClick.AddListener(SelectNote);
            // On re-enable, the previous selection is restored. Cadre is selected only the first
            // time, or when nothing was ever selected.
            Select(_selected != null ? _selected : boutonCadre);
        }

        private void OnDisable()
        {
            if (boutonCadre != null) boutonCadre.onClick.RemoveListener(SelectCadre);
            if (boutonQuete != null) boutonQuete.onClick.RemoveListener(SelectQuete);
            if (boutonNote != null) boutonNote.onClick.RemoveListener(SelectNote);
        }

        /// <summary>
        /// Named methods rather than lambdas, so RemoveListener can find the same delegate.
        /// </summary>
        private void SelectCadre() => Select(boutonCadre);
        private void SelectQuete() => Select(boutonQuete);
        private void SelectNote() => Select(boutonNote);

        private void Select(Button chosen)
        {
            // A null choice leaves the current selection and styles untouched.
            if (chosen == null) return;
            _selected = chosen;

            // Réapplique toujours le style de chaque bouton (sélectionné ET non sélectionné).
            ApplyStyle(boutonCadre, selected: chosen == boutonCadre);
            // All three buttons are restyled on every call, so the previously selected one always
            // returns to H1.
            ApplyStyle(boutonQuete, selected: chosen == boutonQuete);
            ApplyStyle(boutonNote, selected: chosen == boutonNote);

            // Garantit l'ombre externe du NeonFrameBuilder de chaque bouton après
            // le changement de couleur d'ombre fait par ApplyStyle.
            RepairOuterShadow(boutonCadre);
            // This must run after ApplyStyle. Calling BuildFrame there again can affect the outer
            // shadow.
            RepairOuterShadow(boutonQuete);
            RepairOuterShadow(boutonNote);
        }

        private static void RepairOuterShadow(Button b)
        {
            if (b == null) return;
            var nfb = b.GetComponent<NeonFrameBuilder>();
            if (nfb != null) nfb.EnsureOuterShadow();
        }

        private static void ApplyStyle(Button btn, bool selected)
        {
            if (btn == null) return;
            var go = btn.gameObject;
            var frame = go.GetComponent<Antigravity.UI.GradientRoundedFrame>();
            var neon = go.GetComponent<NeonFrameBuilder>();
            var txtTransform = go.transform.Find("Texte");

            // Every colour is picked from the same flag, so a button never mixes H1 and H4 parts.
            Color baseC = selected ? H4Base : H1Base;
            Color rightC = selected ? H4FillRight : H1FillRight;
            Color contour = selected ? H4Contour : H1Contour;
            Color ombre = selected ? H4Ombre : H1Ombre;
            Color label = selected ? H4Label : H1Label;

            if (frame != null)
            {
                frame.fillLeft = baseC;
                frame.fillRight = rightC;
                frame.Build();

                // Le bouton entier doit rester cliquable : on réactive le raycast
                // de l'image "Fond".
                var fondT = go.transform.Find("Fond");
                var fondImg = fondT != null ? fondT.GetComponent<Image>() : null;
                if (fondImg != null) fondImg.raycastTarget = true;
            }
            if (neon != null)
            {
                neon.SetBaseColor(baseC);
                neon.SetContourColor(contour);
                neon.SetOmbreExterneCouleur(ombre);
                // Setters alone don't redraw; BuildFrame applies the three colours set above.
                neon.BuildFrame();
            }
            if (txtTransform != null)
            {
                var txt = txtTransform.GetComponent<TMP_Text>();
                if (txt != null) txt.color = label;
            }

            // Resynchronise les couleurs de base utilisées par ButtonHoverClickAnimator.
            var animator = go.GetComponent<Antigravity.UI.ButtonHoverClickAnimator>();
            // This must come after the colour changes. Otherwise the animator would restore the
            // old colours on hover exit.
            if (animator != null) animator.RefreshBaseColors();
        }
    }
}
