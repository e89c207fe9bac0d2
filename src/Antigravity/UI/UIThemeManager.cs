using System;
using UnityEngine;

namespace Antigravity.UI
{
    /// <summary>
    /// Palette de variation pour la technique Color Theory Split.
    /// Remplace la couleur primaire H2/H5 (jusqu'ici figees en Inspector) par
    /// une palette etendue + un skin actif persistant.
    /// Couleurs statiques (or, hp/mp/rage/ally, title) restent Inspector.
    /// </summary>
    [Serializable]
    public struct UISkin
    {
        public string name;
        public Color primaryColor;     // contour actif (ex: H2 violet / H5 orange)
        public Color primaryHover;     // contour survol (ex: accentColor)
        public Color primaryGlow;      // tracer glow + halo derriere
        public Color primarySurface;   // halo / fill tres faible

        public UISkin(string name, string hex, string hoverHex)
        {
            this.name = name;
            primaryColor = DesignTokens.Hex(hex, 1f);
            primaryHover = DesignTokens.Hex(hoverHex, 1f);
            // Glow and surface reuse the main hex at 40% and 12% alpha, so each skin needs only
            // two hex values.
            primaryGlow = DesignTokens.Hex(hex, 0.4f);
            primarySurface = DesignTokens.Hex(hex, 0.12f);
        }
    }

    /// <summary>
    /// Tokens de design centralises.
    /// Les couleurs de structure (fond, surface, texte) + les statuts HP (rouge)
    /// sont des constantes statiques (identiques quel que soit le skin).
    /// Les couleurs primaires + accent changent selon le skin actif via
    /// UIThemeManager.Instance.
    /// </summary>
    public static class DesignTokens
    {
        /// <summary>
        /// Alpha always overrides any alpha in the hex string.
        /// </summary>
        public static Color Hex(string hex, float alpha = 1f)
        {
            Color color;
            if (ColorUtility.TryParseHtmlString(hex, out color))
            {
                color.a = alpha;
                return color;
            }
            Debug.LogWarning("[DesignTokens] Couleur hex invalide : " + hex);
            // Invalid strings yield opaque magenta at the given alpha instead of throwing, so bad
            // colours stand out on screen.
            return new Color(1f, 0f, 1f, alpha);
        }

        // --- Base & Structure HUD (Constants - invariables, shared entre skins) ---
        public static readonly Color BgApp = Hex("#07080b", 1f);
        public static readonly Color BgSurfaceLowest = Hex("#0c0d12", 1f);
        public static readonly Color BgSurfacePanel = Hex("#13141b", 0.85f);
        public static readonly Color BgSurfaceCard = Hex("#1a1c26", 0.75f);
        public static readonly Color BgSurfaceInput = Hex("#0e0f15", 0.9f);

        /// <summary>
        /// Plain white at low alpha so borders lighten whatever surface lies beneath.
        /// </summary>
        public static readonly Color BorderSubtle = new Color(1f, 1f, 1f, 0.08f);
        public static readonly Color BorderHighlight = new Color(1f, 1f, 1f, 0.16f);

        public static readonly Color TextPrimary = Hex("#f3f4f6", 1f);
        public static readonly Color TextSecondary = Hex("#9ca3af", 1f);
        public static readonly Color TextMuted = Hex("#6b7280", 1f);

        public static readonly Color ColorHp = Hex("#ef4444", 1f);
        public static readonly Color ColorMp = Hex("#38bdf8", 1f);
        public static readonly Color ColorRage = Hex("#f59e0b", 1f);
        public static readonly Color ColorAlly = Hex("#10b981", 1f);
        public static readonly Color ColorGold = Hex("#fbbf24", 1f);

        // --- Border radius (sm/md/lg) ---
        public const float RadiusSm = 6f;
        public const float RadiusMd = 10f;
        public const float RadiusLg = 16f;
    }

    /// <summary>
    /// Manager singleton du skin couleur active. Persiste le choix via PlayerPrefs.
    /// Accesseur statique: UIThemeManager.Instance.CurrentSkin.
    /// </summary>
    public class UIThemeManager : MonoBehaviour
    {
        private const string PrefsKey = "UITheme_SkinIndex";

        public static UIThemeManager Instance { get; private set; }

        /// <summary>
        /// Order defines the index saved in PlayerPrefs; reordering or removing entries changes
        /// what players saved.
        /// </summary>
        private static readonly UISkin[] Skins = new UISkin[]
        {
            new UISkin("Violet Amethyste", "#9d4edd", "#b366f9"),
            new UISkin("Or Ancien", "#d4af37", "#e5c358"),
            new UISkin("Cyan Ethere", "#00e5ff", "#33ebff"),
            new UISkin("Rouge Braise", "#f43f5e", "#fb7185"),
            new UISkin("Vert Emeraude", "#10b981", "#34d399"),
        };

        private int _skinIndex;

        public event Action OnSkinChanged;

        /// <summary>Index du skin actif (public car le selecteur UI en a besoin).</summary>
        public int SkinIndex { get { return _skinIndex; } }

        /// <summary>Skin couleur actuellement actif.</summary>
        public UISkin CurrentSkin { get { return Skins[_skinIndex]; } }

        /// <summary>Nombre de skins disponibles.</summary>
        public static int SkinCount { get { return Skins.Length; } }

        /// <summary>Retourne le skin a l'index idx (borne aux limites de la palette).</summary>
        public static UISkin GetSkin(int index)
        {
            // Out-of-range input never throws: -3 gives skin 0, 99 gives the last skin.
            return Skins[Mathf.Clamp(index, 0, Skins.Length - 1)];
        }

        void Awake()
        {
            if (Instance != null && Instance != this)
            {
                // A second manager destroys its whole GameObject, not just this component, so keep
                // it on a dedicated object.
                Destroy(gameObject);
                return;
            }
            Instance = this;
            // Clamped because the stored value may come from a palette of another size; a missing
            // key gives skin 0.
            _skinIndex = Mathf.Clamp(PlayerPrefs.GetInt(PrefsKey, 0), 0, Skins.Length - 1);
        }

        /// <summary>
        /// Change le skin actif, persiste dans PlayerPrefs, et declenche OnSkinChanged.
        /// </summary>
        public void SetSkin(int index)
        {
            index = Mathf.Clamp(index, 0, Skins.Length - 1);
            // Checked after clamping, so a request past the end while on the last skin is a no-op
            // and raises no event.
            if (index == _skinIndex) return;
            _skinIndex = index;
            PlayerPrefs.SetInt(PrefsKey, index);
            // Saved immediately so the choice survives a crash or forced quit.
            PlayerPrefs.Save();
            // Raised after the index is stored, so handlers reading CurrentSkin see the new skin.
            if (OnSkinChanged != null) OnSkinChanged();
        }
    }
}
