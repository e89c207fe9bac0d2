using System;
using System.Collections.Generic;
using System.Linq;
using TMPro;
using UnityEngine;

namespace Antigravity.Social
{
    /// <summary>
    /// Panneau du groupe (party) : liste les membres, le chef marque "(chef)". Connecte, le groupe est
    /// celui de la sync (SocialSyncManager.PartyMembers / PartyLeaderId) ; sans session (mode demo de
    /// FriendsPanelUI), ce sont les membres simules ajoutes a l'invitation. Porte les regles
    /// d'invitation : seul le chef (ou un joueur sans groupe) invite directement, un membre passe
    /// par une demande au chef.
    /// </summary>
    public class GroupPanelUI : MonoBehaviour
    {
        public Transform membersContent;
        public TMP_Text titleText;

        public static GroupPanelUI Instance { get; private set; }

        /// <summary>Id serveur du joueur local (celui de la session ConnectionCompte), -1 sans session.</summary>
        public static int LocalPlayerId => ConnectionCompte.LoggedInUserId;

        // Mode demo : le joueur local devient chef en invitant, les invites s'ajoutent sans serveur.
        private bool _localLeader;
        private readonly List<PartyMemberInfo> _simulatedMembers = new List<PartyMemberInfo>();
        private bool _subscribed;

        private static bool IsLoggedIn =>
            !string.IsNullOrEmpty(ConnectionCompte.SessionToken) && SocialSyncManager.Instance != null;

        private PartyMemberInfo[] Members =>
            IsLoggedIn ? SocialSyncManager.Instance.PartyMembers : _simulatedMembers.ToArray();

        private void Awake()
        {
            Instance = this;
        }

        private void OnEnable() { TrySubscribe(); Refresh(); }

        private void Update()
        {
            if (!_subscribed) TrySubscribe();
        }

        private void TrySubscribe()
        {
            if (_subscribed || SocialSyncManager.Instance == null) return;
            SocialSyncManager.Instance.OnStateUpdated += Refresh;
            _subscribed = true;
            Refresh();
        }

        private void OnDisable()
        {
            if (_subscribed && SocialSyncManager.Instance != null)
                SocialSyncManager.Instance.OnStateUpdated -= Refresh;
            _subscribed = false;
        }

        private void OnDestroy()
        {
            if (Instance == this) Instance = null;
        }

        public bool IsCurrentlyGrouped(int playerId) => Members.Any(m => m.id == playerId);

        /// <summary>Sans groupe, ou chef du groupe : le joueur peut inviter directement.</summary>
        public bool CanManageGroup() => Members.Length == 0 || IsLocalLeaderInGroup();

        public bool IsLocalLeaderInGroup()
        {
            if (IsLoggedIn)
                return SocialSyncManager.Instance.PartyMembers.Length > 0 && SocialSyncManager.Instance.PartyLeaderId == LocalPlayerId;
            return _localLeader && _simulatedMembers.Count > 0;
        }

        /// <summary>
        /// Demande au chef d'autoriser une invitation (fenetre Autoriser / Refuser) : en session, elle
        /// part a l'hote de la session (le chef) ; sinon le chef est sur cet ecran.
        /// </summary>
        public void RequestInvite(string message, Action onApproved, Action onRefused)
        {
            if (GroupInviteRelay.Instance != null && GroupInviteRelay.Instance.TrySend(message, onApproved, onRefused)) return;
            ConfirmationPopupUI.Show(transform, message, "Autoriser", "Refuser", onApproved, onRefused);
        }

        /// <summary>Celui qui invite sans etre en groupe devient chef du groupe a venir.</summary>
        public void BecomeLeaderOnInvite()
        {
            if (Members.Length == 0) _localLeader = true;
            Refresh();
        }

        public void AddSimulatedMember(int playerId, string username)
        {
            if (_simulatedMembers.Any(m => m.id == playerId)) return;
            _simulatedMembers.Add(new PartyMemberInfo { id = playerId, username = username, avatar = "" });
            Refresh();
        }

        /// <summary>
        /// Le chef dissout le groupe : connecte, il quitte la party (SocialSyncManager.LeaveParty) ;
        /// en demo, les membres simules partent. Les invites redeviennent invitables dans FriendsPanelUI.
        /// </summary>
        public void DissolveGroup()
        {
            var friendsPanel = FriendsPanelUI.Instance;
            if (friendsPanel != null)
                foreach (var member in Members)
                    friendsPanel.ClearInvited(member.id);
            if (IsLoggedIn) SocialSyncManager.Instance.LeaveParty();
            _simulatedMembers.Clear();
            _localLeader = false;
            Refresh();
        }

        private void Refresh()
        {
            var members = Members;
            int leaderId = IsLoggedIn ? SocialSyncManager.Instance.PartyLeaderId : (_localLeader ? LocalPlayerId : -1);
            if (titleText != null)
                titleText.text = members.Length > 0 ? $"Groupe ({members.Length})" : "Pas de groupe";
            if (membersContent == null) return;
            for (int i = membersContent.childCount - 1; i >= 0; i--)
                Destroy(membersContent.GetChild(i).gameObject);
            foreach (var m in members)
            {
                var go = new GameObject("Membre", typeof(RectTransform));
                go.transform.SetParent(membersContent, false);
                var txt = go.AddComponent<TextMeshProUGUI>();
                txt.text = m.username + (m.id == leaderId ? " (chef)" : "");
                txt.fontSize = 16f;
                txt.raycastTarget = false;
            }
        }
    }
}
