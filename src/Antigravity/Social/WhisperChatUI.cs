/*
 * Shows a one-to-one chat with the friend selected in FriendsPanelUI and sends messages to that
 * friend. Received lines and the player's own sent lines are kept per friend id in
 * _historyByFriend as formatted strings for as long as this component lives. RedrawHistory
 * rebuilds the visible list from that store when the selection changes or a line arrives for the
 * shown friend. Subscriptions are added in OnEnable and removed in OnDisable. The
 * SocialSyncManager subscription is retried every frame until its instance exists.
 */
using System;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Antigravity.Social
{
    /// <summary>
    /// Chat 1-à-1 whisper : historique des messages avec l'ami sélectionné (via
    /// FriendsPanelUI.SelectedFriendId) + champ d'envoi. Abonné à
    /// SocialSyncManager.OnMessageReceived pour afficher les messages en temps réel.
    /// L'historique est conservé par ami (cache local pendant la session).
    /// </summary>
    public class WhisperChatUI : MonoBehaviour
    {
        public TMP_InputField inputField;
        public Button sendButton;
        public Transform messagesContent;
        public TMP_Text titleText;

        /// <summary>
        /// Set once OnMessageReceived is attached. It guards against a second subscription, which
        /// would store every incoming message twice.
        /// </summary>
        private bool _subscribed;

        private void OnEnable()
        {
            if (sendButton != null) sendButton.onClick.AddListener(OnSendClicked);
            // Abonnement explicite au changement d'ami.
            FriendsPanelUI.OnSelectedFriendChanged += OnFriendChanged;
            TrySubscribe();
            // Called directly so the title, the send button state and the history match the
            // current selection as soon as the panel is enabled.
            OnFriendChanged();
        }

        private void Update()
        {
            // SocialSyncManager peut n'exister qu'après OnEnable.
            if (!_subscribed) TrySubscribe();
        }

        private void TrySubscribe()
        {
            if (_subscribed || SocialSyncManager.Instance == null) return;
            SocialSyncManager.Instance.OnMessageReceived += OnMessageReceived;
            _subscribed = true;
        }

        private void OnDisable()
        {
            if (sendButton != null) sendButton.onClick.RemoveListener(OnSendClicked);
            FriendsPanelUI.OnSelectedFriendChanged -= OnFriendChanged;
            // The handler is removed only if it was attached. The flag is reset either way, so the
            // next OnEnable subscribes again.
            if (_subscribed && SocialSyncManager.Instance != null)
                SocialSyncManager.Instance.OnMessageReceived -= OnMessageReceived;
            _subscribed = false;
        }

        private void OnFriendChanged()
        {
            // An id of zero or below means no friend is selected. The send button is then disabled
            // and the history is left empty.
            bool hasFriend = FriendsPanelUI.SelectedFriendId > 0;
            if (titleText != null)
                titleText.text = hasFriend ? ("Discussion avec " + FriendsPanelUI.SelectedFriendName)
                                             : "Selectionne un ami dans le panneau Amis";
            if (sendButton != null) sendButton.interactable = hasFriend;
            RedrawHistory();
        }

        private void OnMessageReceived(ChatMessageInfo msg)
        {
            System.Collections.Generic.List<string> list;
            // History is keyed by sender id. A message from friend 7 is stored under 7 even while
            // another friend is shown, and it is redrawn only when 7 is the selected friend.
            if (!_historyByFriend.TryGetValue(msg.from_user_id, out list))
            {
                list = new System.Collections.Generic.List<string>();
                _historyByFriend[msg.from_user_id] = list;
            }
            list.Add(GetSenderLabel(msg.from_user_id) + " : " + msg.body);
            if (msg.from_user_id == FriendsPanelUI.SelectedFriendId) RedrawHistory();
        }

        private string GetSenderLabel(int userId)
        {
            if (SocialSyncManager.Instance != null)
                foreach (var f in SocialSyncManager.Instance.Friends)
                    if (f.id == userId) return f.username;
            // Used when the sender is missing from the friends list or no manager exists. For
            // example, user 42 is shown as "Joueur 42".
            return "Joueur " + userId;
        }

        private readonly System.Collections.Generic.Dictionary<int, System.Collections.Generic.List<string>> _historyByFriend
            = new System.Collections.Generic.Dictionary<int, System.Collections.Generic.List<string>>();

        private void OnSendClicked()
        {
            if (FriendsPanelUI.SelectedFriendId <= 0) return;
            if (inputField == null || string.IsNullOrWhiteSpace(inputField.text)) return;
            // The target id is captured here, so if the selection changes before the send callback
            // runs, the line is still filed under the friend it was sent to.
            string body = inputField.text.Trim();
            int targetId = FriendsPanelUI.SelectedFriendId;
            StartCoroutine(ChatClient.SendMessage(targetId, body,
                (_) =>
                {
                    System.Collections.Generic.List<string> list;
                    if (!_historyByFriend.TryGetValue(targetId, out list))
                    {
                        list = new System.Collections.Generic.List<string>();
                        _historyByFriend[targetId] = list;
                    }
                    list.Add("Moi : " + body);
                    // The field is cleared only on success. A failed send keeps the typed text and
                    // only logs a warning.
                    inputField.text = "";
                    if (targetId == FriendsPanelUI.SelectedFriendId) RedrawHistory();
                },
                (err) => Debug.LogWarning("[WhisperChatUI] Envoi echoue : " + err)));
        }

        private void RedrawHistory()
        {
            if (messagesContent == null) return;
            // Children are walked from last to first so that indices stay valid while each child
            // is removed.
            for (int i = messagesContent.childCount - 1; i >= 0; i--)
                Destroy(messagesContent.GetChild(i).gameObject);
            if (FriendsPanelUI.SelectedFriendId <= 0) return;
            System.Collections.Generic.List<string> list;
            if (!_historyByFriend.TryGetValue(FriendsPanelUI.SelectedFriendId, out list)) return;
            foreach (var line in list)
            {
                // Every stored line gets its own new text object, so each redraw costs more as a
                // friend's history grows.
                var go = new GameObject("Msg", typeof(RectTransform));
                go.transform.SetParent(messagesContent, false);
                var txt = go.AddComponent<TextMeshProUGUI>();
                txt.text = line;
                txt.fontSize = 16f;
                txt.textWrappingMode = TextWrappingModes.Normal;
            }
        }
    }
}
