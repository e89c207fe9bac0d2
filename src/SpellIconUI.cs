/*
 * A library tile for one saved spell. Init stores the data, resets the selection look, loads the
 * icon from a local file path in a coroutine, and sets up the outer shadow one frame later.
 * Hovering shows the shared tooltip singleton, a left click raises OnClique, and a right click
 * opens the group context menu at the pointer. Dragging hands the spell and its sprite to the
 * drag-drop singleton, and the tile cancels that drag when its own drag ends. BuildCorps is a
 * static formatter that turns a spell's fields into TextMeshPro rich text.
 */
using System.Collections;
using System.Text;
using Antigravity.Personnage;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.Networking;
using UnityEngine.EventSystems;
using TMPro;
using Unity.Netcode;

// Un sort dans la bibliothèque — pas sur la barre
public class SpellIconUI : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler,
    IPointerClickHandler, IBeginDragHandler, IDragHandler, IEndDragHandler, ISpellDragSource
{
    [SerializeField] Image imageIcone;
    [SerializeField] Color couleurContourSelection = new Color(1f, 0.85f, 0.2f, 1f);
    [SerializeField] Image overlaySelection;

    public SpellSaveData Data => _data;
    public Sprite Icone => imageIcone != null ? imageIcone.sprite : null;
    public event System.Action<SpellIconUI>    OnClique;

    SpellSaveData    _data;
    NeonFrameBuilder _nfb;
    /// <summary>
    /// Frame colours captured in Awake so that SetSelected(false) can restore them; without a
    /// NeonFrameBuilder they keep the default Color but are never read.
    /// </summary>
    Color            _ombreDefaut;
    Color            _contourDefaut;

    void Awake()
    {
        _nfb = GetComponent<NeonFrameBuilder>();
        if (_nfb != null)
        {
            _ombreDefaut   = _nfb.OmbreExterneCouleur;
            _contourDefaut = _nfb.ContourColor;
        }
    }


    public void Init(SpellSaveData data)
    {
        _data = data;
        // Resets the overlay and frame to their unselected look, so a tile given new data does not
        // keep an earlier highlight.
        SetSelected(false);
        // With an empty path, the Image keeps whatever sprite it already had.
        if (!string.IsNullOrEmpty(data.cheminIcone))
            StartCoroutine(ChargerIcone(data.cheminIcone));
        StartCoroutine(InitOuterShadow()); // déféré — les offsetMax CanvasRenderer sont encore (0,0) ici
    }

    IEnumerator InitOuterShadow()
    {
        yield return null; // attendre que Unity finalise les offsetMax=(50,50) du CanvasRenderer
        _nfb?.EnsureOuterShadow();
    }

    public void SetSelected(bool selected)
    {
        if (overlaySelection != null) overlaySelection.enabled = selected;
        if (_nfb != null)
        {
            _nfb.SetContourColor(selected ? couleurContourSelection : _contourDefaut);
            _nfb.SetOmbreExterneCouleur(selected ? Color.white : _ombreDefaut);
            // The selected look needs three changes together: the highlight contour, a white outer
            // shadow, and a lifted shadow. Deselecting reverses each one with the captured
            // defaults.
            if (selected) _nfb.LiftOuterShadow(); else _nfb.RestoreOuterShadow();
        }
    }

    // ── Tooltip ────────────────────────────────────────────────────────────────
    public void OnPointerEnter(PointerEventData _)
    {
        if (_data == null) return;
        SpellTooltipUI.Instance?.Show(_data);
    }

    /// <summary>
    /// Builds the tooltip body in rich text. The quoted lore line appears only when lore is not
    /// blank, and the CD line appears only when cooldown is above 0. TrimEnd removes the newline
    /// that the last AppendLine adds.
    /// </summary>
    public static string BuildCorps(SpellSaveData d)
    {
        var sb = new StringBuilder();
        if (!string.IsNullOrWhiteSpace(d.lore))
            sb.AppendLine($"<size=18><color=#ffb100>\"{d.lore}\"</color></size>\n");

        sb.AppendLine($"<size=22><color=#aaa>Effet</color>   <color=#fff>{EffetStr(d)}</color></size>");
        sb.AppendLine($"<size=22><color=#aaa>Cast</color>    <color=#fff>{CastStr(d)}</color></size>");
        sb.AppendLine($"<size=22><color=#aaa>Portée</color>  <color=#fff>{d.portee:F0} m</color></size>");
        sb.AppendLine($"<size=22><color=#aaa>Ciblage</color> <color=#fff>{CiblageStr(d)}</color></size>");
        if (d.cooldown > 0)
            sb.AppendLine($"<size=22><color=#aaa>CD</color>      <color=#fff>{d.cooldown:F0} s</color></size>");

        sb.AppendLine($"\n<size=24><color=#4af>Coût : {d.manaCost} mana</color></size>");
        return sb.ToString().TrimEnd();
    }

    /// <summary>
    /// Returns one line per effect, joined by '\n'. For example, [Degats 25, DegatsParSeconde tick
    /// 5, duration 4] gives "Dégâts 25\nDégâts 5/s (4s)". Values are rounded with F0. Types not
    /// listed fall back to the enum name, and a missing or empty list gives "".
    /// </summary>
    static string EffetStr(SpellSaveData d)
    {
        if (d.effets != null && d.effets.Count > 0)
        {
            var sb = new StringBuilder();
            foreach (var e in d.effets)
            {
                if (sb.Length > 0) sb.Append('\n');
                switch ((EffectType)e.effectType)
                {
                    case EffectType.Degats:              sb.Append($"Dégâts {e.effectValue:F0}"); break;
                    case EffectType.DegatsParSeconde:    sb.Append($"Dégâts {e.tickValue:F0}/s ({e.duration:F0}s)"); break;
                    case EffectType.Soins:               sb.Append($"Soins {e.effectValue:F0}"); break;
                    case EffectType.SoinsParSeconde:     sb.Append($"Soins {e.tickValue:F0}/s ({e.duration:F0}s)"); break;
                    case EffectType.BouclierSoins:       sb.Append($"Bouclier {e.effectValue:F0}"); break;
                    case EffectType.AbsorptionSoins:     sb.Append($"Absorption soins {e.effectValue:F0}"); break;
                    case EffectType.Amelioration:        sb.Append($"Buff {e.effectValue:F0}% ({e.duration:F0}s)"); break;
                    case EffectType.Affaiblissement:     sb.Append($"Debuff {e.effectValue:F0}% ({e.duration:F0}s)"); break;
                    case EffectType.Deplacement:         sb.Append("Déplacement"); break;
                    default: sb.Append(((EffectType)e.effectType).ToString()); break;
                }
            }
            return sb.ToString();
        }
        return "";
    }

    static string CastStr(SpellSaveData d)
    {
        // Cast time is shown with one decimal, e.g. 1.25 becomes "1.3s". Any value outside the
        // three cases is shown through the enum's ToString.
        return (CastType)d.castType switch
        {
            CastType.Instant      => "Instantané",
            CastType.Incantation  => $"Incantation {d.castTime:F1}s",
            CastType.Canalisation => $"Canalisation {d.castTime:F1}s",
            _                     => ((CastType)d.castType).ToString(),
        };
    }

    /// <summary>
    /// A factionIndex of 0 returns "Soi" no matter the mode. Otherwise mode 1 shows an area radius,
    /// and any other mode shows a target count where 1 or less reads "1 cible". For example,
    /// faction 2, mode 1, value 6 gives "AoE 6m (Ennemi)". An index outside 0..3 leaves the
    /// parentheses empty.
    /// </summary>
    static string CiblageStr(SpellSaveData d)
    {
        string[] factions = { "Soi", "Allié", "Ennemi", "Tout" };
        string faction = d.factionIndex >= 0 && d.factionIndex < factions.Length ? factions[d.factionIndex] : "";
        string cible = d.modeIndex == 1
            ? $"AoE {d.cibleValeur:F0}m"
            : d.cibleValeur <= 1 ? "1 cible" : $"{d.cibleValeur:F0} cibles";
        return d.factionIndex == 0 ? "Soi" : $"{cible} ({faction})";
    }

    public void OnPointerExit(PointerEventData _)
    {
        SpellTooltipUI.Instance?.Hide();
    }

    public void OnPointerClick(PointerEventData e)
    {
        // A left click raises OnClique even before Init, but the context menu needs spell data.
        if (e.button == PointerEventData.InputButton.Left)
            OnClique?.Invoke(this);
        else if (e.button == PointerEventData.InputButton.Right && _data != null)
            ContextMenuGroupeUI.Instance?.Show(_data, e.position);
    }

    // ── Drag (bibliothèque → barre) ────────────────────────────────────────────
    public void OnBeginDrag(PointerEventData _)
    {
        if (_data == null) return;
        SpellDragDropHandler.Instance?.BeginDrag(_data, Icone, this);
    }

    public void OnDrag(PointerEventData e)
        => SpellDragDropHandler.Instance?.UpdatePosition(e.position);

    public void OnEndDrag(PointerEventData _)
        => SpellDragDropHandler.Instance?.CancelDrag();

    public SpellSaveData GetDraggedSpell() => _data;
    /// <summary>
    /// The tile keeps no drag state, so both drag outcome callbacks do nothing.
    /// </summary>
    public void OnDragSuccessful() { }
    public void OnDragCancelled() { }

    // ── Utilitaires ───────────────────────────────────────────────────────────
    IEnumerator ChargerIcone(string chemin)
    {
        // The path is turned into a file URL. The using declaration disposes the request when the
        // coroutine finishes.
        using var req = UnityWebRequestTexture.GetTexture("file:///" + chemin);
        yield return req.SendWebRequest();
        // On failure, the current sprite is left unchanged and nothing is reported.
        if (req.result == UnityWebRequest.Result.Success)
        {
            var tex    = ((DownloadHandlerTexture)req.downloadHandler).texture;
            // The sprite covers the whole texture with a centred pivot.
            var sprite = Sprite.Create(tex, new Rect(0, 0, tex.width, tex.height), new Vector2(0.5f, 0.5f));
            imageIcone.sprite = sprite;
            imageIcone.type   = Image.Type.Simple;

            // Adapter l'échelle du cadre shader à cette image
            var rt = imageIcone.rectTransform;
            var cadre = imageIcone.GetComponent<CadreShaderController>();
            if (cadre != null)
            {
                // Uses the larger of the two rect-to-texture ratios. For example, a 100x100 rect
                // with a 200x400 texture gives max(0.5, 0.25) = 0.5.
                cadre.imageSize = Mathf.Max(rt.rect.width / tex.width, rt.rect.height / tex.height);
                cadre.Refresh(false);
            }
        }
    }
}
