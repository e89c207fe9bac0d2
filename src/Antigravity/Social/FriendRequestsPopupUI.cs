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
        private bool _subscribed;

        public static FriendRequestsPopupUI Show(Transform parent)
        {
            var go = new GameObject("FriendRequestsPopupUI", typeof(RectTransform), typeof(Image));
            go.transform.SetParent(parent, false);
            go.transform.SetAsLastSibling();
            var rt = (RectTransform)go.transform;
            rt.anchorMin = Vector2.zero;
            rt.anchorMax = Vector2.one;
            rt.offsetMin = Vector2.zero;
            rt.offsetMax = Vector2.zero;
            var fond = go.GetComponent<Image>();
            fond.color = new Color(0f, 0f, 0f, 0.6f);
            fond.raycastTarget = true;

            var layout = go.AddComponent<VerticalLayoutGroup>();
            layout.childAlignment = TextAnchor.MiddleCenter;
            layout.spacing = 10f;
            layout.childForceExpandWidth = false;
            layout.childForceExpandHeight = false;

            var popup = go.AddComponent<FriendRequestsPopupUI>();
            AddText(go.transform, "Titre", "Demandes d'ami", 20f);
            var content = new GameObject("Demandes", typeof(RectTransform), typeof(VerticalLayoutGroup));
            content.transform.SetParent(go.transform, false);
            content.GetComponent<VerticalLayoutGroup>().spacing = 6f;
            popup._content = content.transform;
            popup._status = AddText(go.transform, "Status", "", 14f);
            AddButton(go.transform, "Fermer").onClick.AddListener(() => Destroy(go));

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
            for (int i = _content.childCount - 1; i >= 0; i--)
                Destroy(_content.GetChild(i).gameObject);

            var requests = SocialSyncManager.Instance != null ? SocialSyncManager.Instance.IncomingRequests
                                                              : Array.Empty<FriendRequestInfo>();
            if (requests.Length == 0)
            {
                AddText(_content, "Vide", "Aucune demande en attente.", 16f);
                return;
            }
            foreach (var r in requests)
            {
                var row = new GameObject("Row", typeof(RectTransform), typeof(HorizontalLayoutGroup));
                row.transform.SetParent(_content, false);
                row.GetComponent<HorizontalLayoutGroup>().spacing = 6f;
                AddText(row.transform, "Label", $"{r.from_username} veut etre ami", 18f);
                int requestId = r.request_id;
                AddButton(row.transform, "Accepter").onClick.AddListener(() => Respond(requestId, true));
                AddButton(row.transform, "Refuser").onClick.AddListener(() => Respond(requestId, false));
            }
        }

        private void Respond(int requestId, bool accept)
        {
            StartCoroutine(FriendsClient.Respond(requestId, accept,
                () =>
                {
                    _status.text = accept ? "Demande acceptee." : "Demande refusee.";
                    if (SocialSyncManager.Instance != null) SocialSyncManager.Instance.SyncNow();
                },
                err => _status.text = err));
        }

        private static TextMeshProUGUI AddText(Transform parent, string name, string label, float size)
        {
            var go = new GameObject(name, typeof(RectTransform));
            go.transform.SetParent(parent, false);
            var txt = go.AddComponent<TextMeshProUGUI>();
            txt.text = label;
            txt.fontSize = size;
            txt.raycastTarget = false;
            return txt;
        }

        private static Button AddButton(Transform parent, string label)
        {
            // Meme style que les boutons Accepter/Refuser de FriendsPanelUI ; le texte nomme l'objet.
            var go = new GameObject(label + "Button", typeof(RectTransform), typeof(Image), typeof(Button), typeof(LayoutElement));
            go.transform.SetParent(parent, false);
            go.GetComponent<Image>().color = new Color(0.15f, 0.18f, 0.24f, 1f);
            go.GetComponent<LayoutElement>().minWidth = 80f;
            go.GetComponent<LayoutElement>().minHeight = 26f;
            var txt = AddText(go.transform, "Text", label, 14f);
            txt.alignment = TextAlignmentOptions.Center;
            return go.GetComponent<Button>();
        }
    }
}
