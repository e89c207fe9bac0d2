/*
 * Keeps an Image's sprite in step with the Toggle on the same object, showing checkedSprite when
 * on and uncheckedSprite when off.
 */
using UnityEngine;
using UnityEngine.UI;

namespace Antigravity.UI
{
    [RequireComponent(typeof(Toggle))]
    public class ToggleIconSwap : MonoBehaviour
    {
        public Image iconImage;
        public Sprite checkedSprite;
        public Sprite uncheckedSprite;

        private Toggle _toggle;

        private void Awake()
        {
            _toggle = GetComponent<Toggle>();
            // Registered in Awake and removed only in OnDestroy, so the icon keeps updating while
            // this component is disabled.
            _toggle.onValueChanged.AddListener(Refresh);
            // Sets the icon for the starting state, since onValueChanged fires only on later
            // changes.
            Refresh(_toggle.isOn);
        }

        private void OnDestroy()
        {
            if (_toggle != null)
            {
                _toggle.onValueChanged.RemoveListener(Refresh);
            }
        }

        private void Refresh(bool isOn)
        {
            if (iconImage == null)
            {
                return;
            }
            iconImage.sprite = isOn ? checkedSprite : uncheckedSprite;
        }
    }
}
