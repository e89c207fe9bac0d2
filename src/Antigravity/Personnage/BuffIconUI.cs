using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using TMPro;

namespace Antigravity.Personnage
{
    public class BuffIconUI : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler
    {
        private static readonly Color ColorBuff = new Color(0.2f, 0.8f, 0.2f);
        private static readonly Color ColorDebuff = new Color(0.8f, 0.2f, 0.2f);

        [SerializeField] private Image icon;
        [SerializeField] private TMP_Text durationText;
        // Rect de l'enfant dédié à l'image du buff.
        [SerializeField] private RectTransform iconRect;

        private Buff _buff;

        /// <summary>
        /// Must be called before the pointer handlers matter. Until then, hovering shows no
        /// tooltip.
        /// </summary>
        public void Setup(Buff buff)
        {
            _buff = buff;
            if (icon != null)
            {
                // Charge le sprite depuis Resources via IconPath. Fallback sur une
                // teinte selon debuff/buff si IconPath est vide ou si le chargement échoue.
                Sprite loaded = string.IsNullOrEmpty(buff.IconPath)
                    ? null
                    : Resources.Load<Sprite>(buff.IconPath);
                if (loaded != null)
                {
                    icon.sprite = loaded;
                }
                else
                {
                    // Only the tint changes here. The Image keeps whatever sprite it already had.
                    icon.color = buff.IsDebuff ? ColorDebuff : ColorBuff;
                }
            }
            if (durationText != null)
                durationText.text = buff.Duration > 0f ? $"{buff.Duration}t" : string.Empty;
        }

        /// <summary>
        /// Dimensionne l'image de l'icône (iconSize × iconSize, centrée) et positionne
        /// le texte de durée par rapport à elle. Pas de scale — calcul purement positionnel.
        /// </summary>
        public void SetIconSize(float iconSize, float slotHeight)
        {
            if (iconRect != null)
            {
                iconRect.sizeDelta = new Vector2(iconSize, iconSize);
                iconRect.anchoredPosition = Vector2.zero;

                var textRect = durationText != null ? durationText.rectTransform : null;
                if (textRect != null)
                {
                    // Example with iconSize 64 and a text height of 20: y = -32 + 8 + 10 = -14.
                    // The text's centre sits 14 units below the icon centre, just above its lower
                    // edge.
                    float bottomInset = iconSize / 8f;
                    float halfTextHeight = textRect.sizeDelta.y / 2f;
                    float belowCenterY = -iconSize * 0.5f + bottomInset + halfTextHeight;
                    textRect.anchoredPosition = new Vector2(0f, belowCenterY);
                }
            }
        }

        public void OnPointerEnter(PointerEventData eventData)
        {
            if (_buff != null)
                TooltipUI.Instance?.Show(_buff.Name, _buff.Description);
        }

        public void OnPointerExit(PointerEventData eventData)
        {
            // Hides unconditionally, even when Setup was never called.
            TooltipUI.Instance?.Hide();
        }
    }
}
