/*
 * Builds a modal listing incoming friend requests and keeps it current. Show creates the title, a
 * content container, a status label and a Close button, then fills the list once. Update
 * subscribes Rebuild to SocialSyncManager.OnStateUpdated as soon as the manager exists, and
 * OnDestroy removes it. Accept and Refuse post through FriendsClient.Respond, then ask the manager
 * to sync again.
 */
using System;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Antigravity.Social
{
    /// <summary>
    /// Fenetre des demandes d'ami recues, construite en code sous le parent donne : une ligne par
    /// demande de SocialSyncManager.IncomingRequests avec Accepter / Refuser (FriendsClient.Respond,
    /// puis re-synchronisation). La liste se reconstruit a chaque OnStateUpdated tant qu'elle est
    /// ouverte ; Fermer la detruit.
    /// </summary>
    public class FriendRequestsPopupUI : MonoBehaviour
    {
        private Transform _content;
        private TextMeshProUGUI _status;
        /// <summary>
        /// Makes sure Rebuild is added to OnStateUpdated only once, and lets OnDestroy remove it
        /// only if it was added.
        /// </summary>
        private bool _subscribed;

        public static FriendRequestsPopupUI Show(Transform parent)
        {
            var go = ConfirmationPopupUI.BuildModal(parent, "FriendRequestsPopupUI", 10f);
            var popup = go.AddComponent<FriendRequestsPopupUI>();
            ConfirmationPopupUI.AddLabel(go.transform, "Titre", "Demandes d'ami", 20f);
            var content = new GameObject("Demandes", typeof(RectTransform), typeof(VerticalLayoutGroup));
            content.transform.SetParent(go.transform, false);
            content.GetComponent<VerticalLayoutGroup>().spacing = 6f;
            popup._content = content.transform;
            popup._status = ConfirmationPopupUI.AddLabel(go.transform, "Status", "", 14f);
            // Destroying the modal root also destroys this component, which runs OnDestroy and
            // removes the handler.
            AddButton(go.transform, "Fermer").onClick.AddListener(() => Destroy(go));

            // Fills the list right away, so the empty message shows even if SocialSyncManager does
            // not exist yet.
            popup.Rebuild();
            return popup;
        }

        private void Update()
        {
            // SocialSyncManager peut apparaitre apres l'ouverture de la fenetre.
            if (!_subscribed && SocialSyncManager.Instance != null)
            {
                SocialSyncManager.Instance.OnStateUpdated += Rebuild;
                _subscribed = true;
                Rebuild();
            }
        }

        private void OnDestroy()
        {
            if (_subscribed && SocialSyncManager.Instance != null)
                SocialSyncManager.Instance.OnStateUpdated -= Rebuild;
        }

        private void Rebuild()
        {
            // Clears only the rows in _content, so the title, status label and Close button stay
            // in place across rebuilds.
            for (int i = _content.childCount - 1; i >= 0; i--)
                Destroy(_content.GetChild(i).gameObject);

            // With no manager, the empty array leads to the "Vide" label, the same as having no
            // pending requests.
            var requests = SocialSyncManager.Instance != null ? SocialSyncManager.Instance.IncomingRequests
                                                              : Array.Empty<FriendRequestInfo>();
            if (requests.Length == 0)
            {
                ConfirmationPopupUI.AddLabel(_content, "Vide", "Aucune demande en attente.", 16f);
                return;
            }
            foreach (var r in requests)
            {
                var row = new GameObject("Row", typeof(RectTransform), typeof(HorizontalLayoutGroup));
                row.transform.SetParent(_content, false);
                row.GetComponent<HorizontalLayoutGroup>().spacing = 6f;
                ConfirmationPopupUI.AddLabel(row.transform, "Label", $"{r.from_username} veut etre ami", 18f);
                // Each button's lambda captures this int, not the request object.
                int requestId = r.request_id;
                AddButton(row.transform, "Accepter").onClick.AddListener(() => Respond(requestId, true));
                AddButton(row.transform, "Refuser").onClick.AddListener(() => Respond(requestId, false));
            }
        }

        private void Respond(int requestId, bool accept)
        {
            // The coroutine belongs to this popup, so whether its callbacks run depends on the
            // popup still being alive.
            StartCoroutine(FriendsClient.Respond(requestId, accept,
                () =>
                {
                    _status.text = accept ? "Demande acceptee." : "Demande refusee.";
                    // _status sits outside _content, so this message survives the rebuild that
                    // follows a state update.
                    if (SocialSyncManager.Instance != null) SocialSyncManager.Instance.SyncNow();
                },
                err => _status.text = err));
        }

        private static Button AddButton(Transform parent, string label)
        {
            // Meme style que les boutons Accepter/Refuser de FriendsPanelUI ; le texte nomme l'objet.
            return ConfirmationPopupUI.AddButton(parent, label + "Button", label, 80f, 26f, 14f);
        }
    }
}
