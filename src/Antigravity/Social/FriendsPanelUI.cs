/*
 * Builds and keeps current the social panel: a friends list, incoming friend requests and incoming
 * game invitations, each rebuilt from scratch as generated UI rows. When a session token and
 * SocialSyncManager are both present, rows come from that manager's state and are rebuilt on each
 * OnStateUpdated; otherwise a fixed demo friend list is shown with empty request and invite lists.
 * Button callbacks start coroutines on FriendsClient or InviteClient and either ask
 * SocialSyncManager to sync again or write the error into statusText. Inviting first makes this
 * client host through RelayConnectionManager so a join code can be sent, and accepting an invite
 * joins with the code returned. Selection is published through static properties and a static
 * event so other panels can react.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using TMPro;
using Antigravity.Networking;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace Antigravity.Social
{
    public class FriendsPanelUI : MonoBehaviour
    {
        [Header("Refs (assignees a la construction du panneau)")]
        public Button addFriendButton;
        public TMP_Text statusText;
        public Transform contentAmis;
        public Transform contentDemandes;
        public Transform contentInvitations;

        [Header("25/09/2026 : sous-onglets Demandes/Invitations (UI/FondMenueAmis/Sections/...) -")]
        [Tooltip("BoutonDemandesAmi/BoutonInvitations n'avaient aucun onClick cable (bouton purement decoratif depuis leur creation) - retour utilisateur explicite : rien ne se passait au clic. Section_Amis est affichee par defaut ; cliquer Demandes/Invitations bascule vers cette section seule, recliquer revient sur Amis (meme bouton = toggle).")]
        public GameObject sectionAmis;

        public GameObject sectionDemandes;
        public GameObject sectionInvitations;
        public Button demandesTabButton;
        public Button invitationsTabButton;
        /// <summary>
        /// Friend ids invited in this panel's lifetime; an id here gets the active "+" icon until
        /// ClearInvited or MarkGroupedElsewhere removes it.
        /// </summary>
        private readonly HashSet<int> _invitedFriendIds = new HashSet<int>();
        /// <summary>
        /// Friend ids reported as grouped with someone else; these rows get the gray "+" icon and a
        /// disabled invite button.
        /// </summary>
        private readonly HashSet<int> _groupedElsewhereIds = new HashSet<int>();
        /// <summary>
        /// Trimmed search text; empty means no filtering. It persists across Refresh, so state
        /// updates keep the current filter applied.
        /// </summary>
        private string _searchFilter = "";

        [Header("11/09/2026 : entete liste de contacts")]
        [Tooltip("Champ de recherche filtrant la liste Amis par pseudo (sous-chaine, insensible a la casse).")]
        public TMP_InputField searchInput;

        [Tooltip("Avatar generique utilise tant qu'aucun vrai systeme d'avatar par joueur n'existe.")]
        public Sprite defaultAvatarSprite;

        [Tooltip("Label 'Amis' du Section_Amis - texte mis a jour dynamiquement avec le nombre de contacts affiches (ex: '3 Amis').")]
        public TMP_Text amisSectionLabel;

        /// <summary>
        /// Shared by every panel instance; -1 until a row or its whisper button is clicked, and
        /// never reset here.
        /// </summary>
        public static int SelectedFriendId { get; private set; } = -1;
        public static string SelectedFriendName { get; private set; } = null;
        /// <summary>
        /// Raised after both SelectedFriendId and SelectedFriendName have been updated, so
        /// listeners can read both together.
        /// </summary>
        public static Action OnSelectedFriendChanged;

        [Header("15/09/2026 : icones theme des boutons Inviter (+) / Chuchoter (...)")]
        [Tooltip("Masque rond utilise par les icones bouton du theme - Assets/UI_AntigraviteTheme/Textures/RoundedMask.png (voir Icon_32 dans GalerieUI.unity).")]
        public Sprite iconMaskSprite;

        [Tooltip("Icone '+' du bouton Inviter - Assets/Scenes/MainMenue/Images/Icon/IconUI/iconPlus.jpg.")]
        public Sprite inviteIconSprite;

        [Tooltip("Icone '...' du bouton Chuchoter - Assets/Scenes/MainMenue/Images/Icon/IconUI/iconMessage.jpg.")]
        public Sprite whisperIconSprite;

        [Tooltip("Icone '+' quand une invitation a deja ete envoyee a cet ami CETTE session, en attente de reponse - Assets/Scenes/MainMenue/Images/Icon/IconUI/iconPlusHover.jpg.")]
        public Sprite inviteIconActiveSprite;

        [Tooltip("16/09/2026 : icone '+' quand cet ami est DEJA dans mon groupe (impossible a re-inviter) - Assets/Scenes/MainMenue/Images/Icon/IconUI/iconPlusGris.jpg.")]
        public Sprite inviteIconGraySprite;
        /// <summary>
        /// Status dot tints and the translucent veil laid over offline rows; the dot sprite itself
        /// is white so these colors come through unchanged.
        /// </summary>
        private static readonly Color ColorStatusOnline = new Color(0.30f, 0.90f, 0.40f);
        private static readonly Color ColorStatusOffline = new Color(0.45f, 0.45f, 0.50f);
        private static readonly Color ColorOfflineOverlay = new Color(0.03f, 0.03f, 0.05f, 0.55f);
        private static readonly Color ColorInviteActiveContour = new Color(0.992f, 0.729f, 0.455f, 1f);
        private static readonly Color ColorInviteGrayContour = new Color(0.40f, 0.40f, 0.42f, 1f);
        /// <summary>
        /// Set in Awake, so when several panels exist the one that woke last is the one referenced
        /// here.
        /// </summary>
        public static FriendsPanelUI Instance { get; private set; }
        /// <summary>
        /// True only while Refresh is attached to SocialSyncManager.OnStateUpdated; guards against
        /// attaching twice.
        /// </summary>
        private bool _subscribed;
        /// <summary>
        /// Lazily generated circle sprite, shared by all rows and all instances once created.
        /// </summary>
        private static Sprite _statusDotSprite;

        /// <summary>
        /// Shown whenever IsLoggedIn is false; the ids are negative and these entries go through
        /// the same sorting, filtering and invite path as real friends.
        /// </summary>
        private static readonly FriendInfo[] DemoFriends =
        {
            new FriendInfo { id = -11, username = "Lyanna_Sorcia",  online = true,  is_favorite = true  },
            new FriendInfo { id = -12, username = "Kaelthorn",      online = true,  is_favorite = false },
            new FriendInfo { id = -13, username = "Brumewyn",       online = false, is_favorite = false },
            new FriendInfo { id = -14, username = "Ovrek_le_Sage",  online = true,  is_favorite = false },
            new FriendInfo { id = -15, username = "SelenaNoctis",   online = false, is_favorite = true  },
            new FriendInfo { id = -16, username = "Thallor",        online = true,  is_favorite = false },
            new FriendInfo { id = -17, username = "Mira_Ashveil",   online = false, is_favorite = false },
            new FriendInfo { id = -18, username = "Drakkenar",      online = true,  is_favorite = false },
            new FriendInfo { id = -19, username = "Isolde_Fenwick", online = false, is_favorite = false },
            new FriendInfo { id = -20, username = "GrimJaxx",       online = true,  is_favorite = false },
        };

        /// <summary>
        /// Forgets both the pending-invite and grouped-elsewhere marks for one friend and redraws
        /// only if either mark existed.
        /// </summary>
        public void ClearInvited(int friendId)
        {
            // The non-short-circuit | makes both Remove calls run; with || a friend found in the
            // first set would keep a stale entry in the second.
            if (_invitedFriendIds.Remove(friendId) | _groupedElsewhereIds.Remove(friendId))
            {
                Refresh();
            }
        }

        /// <summary>
        /// Moves a friend from pending-invite to grouped-elsewhere, so BuildContactRow will show
        /// the gray icon and disable inviting.
        /// </summary>
        public void MarkGroupedElsewhere(int friendId)
        {
            _invitedFriendIds.Remove(friendId);
            _groupedElsewhereIds.Add(friendId);
            Refresh();
        }

        /// <summary>
        /// Instance is the handle other UI (such as the context menu) uses to call the public
        /// methods below.
        /// </summary>
        private void Awake()
        {
            Instance = this;
        }

        /// <summary>
        /// Listeners are added here and removed in OnDisable, so each enable/disable cycle leaves
        /// exactly one registration per button.
        /// </summary>
        private void OnEnable()
        {
            if (addFriendButton != null)
            {
                addFriendButton.onClick.AddListener(OnAddFriendClicked);
            }
            if (searchInput != null)
            {
                searchInput.onValueChanged.AddListener(OnSearchChanged);
            }

            if (demandesTabButton != null) demandesTabButton.onClick.AddListener(OnDemandesTabClicked);
            if (invitationsTabButton != null) invitationsTabButton.onClick.AddListener(OnInvitationsTabClicked);

            // TrySubscribe may already call Refresh; the second Refresh ensures the demo list is
            // drawn even when no SocialSyncManager exists yet.
            TrySubscribe();
            Refresh();
        }

        /// <summary>
        /// The requests tab opens a popup instead of switching sections; the sectionDemandes branch
        /// of ShowSection is not reached from this handler.
        /// </summary>
        private void OnDemandesTabClicked()
        {
            FriendRequestsPopupUI.Show(transform);
        }

        /// <summary>
        /// Clicking the invitations tab when its section is already visible returns to the friends
        /// section (see ShowSection).
        /// </summary>
        private void OnInvitationsTabClicked()
        {
            ShowSection(sectionInvitations);
        }

        /// <summary>
        /// Toggles between the friends section and one other section; at most one of the three is
        /// left active.
        /// </summary>
        private void ShowSection(GameObject target)
        {
            // Example: invitations hidden, click → switching true, friends hidden, invitations
            // shown; click again → target active so switching false, friends shown and both others
            // hidden. A null target also falls back to friends.
            bool switching = target != null && !target.activeSelf;
            if (sectionAmis != null) sectionAmis.SetActive(!switching);
            if (sectionDemandes != null) sectionDemandes.SetActive(switching && target == sectionDemandes);
            if (sectionInvitations != null) sectionInvitations.SetActive(switching && target == sectionInvitations);
        }

        /// <summary>
        /// Rebuilds only the friends list; request and invite rows do not depend on the filter.
        /// </summary>
        private void OnSearchChanged(string value)
        {
            _searchFilter = (value ?? string.Empty).Trim();
            BuildFriendRows(IsLoggedIn ? SocialSyncManager.Instance.Friends : DemoFriends);
        }

        /// <summary>
        /// Polls every frame until SocialSyncManager exists, since it may be created after this
        /// panel is enabled.
        /// </summary>
        private void Update()
        {
            if (!_subscribed)
            {
                TrySubscribe();
            }
        }

        /// <summary>
        /// Attaches Refresh to state updates once and draws immediately so the first real data
        /// replaces the demo list.
        /// </summary>
        private void TrySubscribe()
        {
            if (_subscribed || SocialSyncManager.Instance == null)
            {
                return;
            }
            SocialSyncManager.Instance.OnStateUpdated += Refresh;
            _subscribed = true;
            Refresh();
        }

        /// <summary>
        /// Detaches from all events so a disabled panel does not rebuild rows; resetting
        /// _subscribed lets the next OnEnable or Update subscribe again.
        /// </summary>
        private void OnDisable()
        {
            if (addFriendButton != null)
            {
                addFriendButton.onClick.RemoveListener(OnAddFriendClicked);
            }
            if (searchInput != null)
            {
                searchInput.onValueChanged.RemoveListener(OnSearchChanged);
            }
            if (demandesTabButton != null) demandesTabButton.onClick.RemoveListener(OnDemandesTabClicked);
            if (invitationsTabButton != null) invitationsTabButton.onClick.RemoveListener(OnInvitationsTabClicked);
            if (_subscribed && SocialSyncManager.Instance != null)
            {
                SocialSyncManager.Instance.OnStateUpdated -= Refresh;
            }
            // Cleared even when the manager is gone, since the subscription died with it.
            _subscribed = false;
        }

        private void OnAddFriendClicked()
        {
            AddFriendPopupUI.Show(transform, SubmitAddFriend);
        }

        /// <summary>
        /// Blank or whitespace-only names are dropped without any message.
        /// </summary>
        private void SubmitAddFriend(string pseudo)
        {
            if (string.IsNullOrWhiteSpace(pseudo))
            {
                return;
            }
            // The success callback ignores the returned integer and only reports the request in
            // statusText; the friends list changes on a later sync.
            StartCoroutine(FriendsClient.SendRequest(
                pseudo,
                (int _) => { if (statusText != null) statusText.text = $"Demande envoyee a {pseudo}."; },
                (string err) => { if (statusText != null) statusText.text = err; }
            ));
        }

        /// <summary>
        /// Both are needed: a token without a SocialSyncManager would leave no data source, so the
        /// demo list is used then too.
        /// </summary>
        private static bool IsLoggedIn =>
            !string.IsNullOrEmpty(ConnectionCompte.SessionToken) && SocialSyncManager.Instance != null;

        /// <summary>
        /// Rebuilds all three lists; the demo branch passes empty arrays so request badges and
        /// invite rows are cleared.
        /// </summary>
        private void Refresh()
        {
            if (IsLoggedIn)
            {
                BuildFriendRows(SocialSyncManager.Instance.Friends);
                BuildRequestRows(SocialSyncManager.Instance.IncomingRequests);
                BuildInviteRows(SocialSyncManager.Instance.IncomingInvites);
            }
            else
            {
                BuildFriendRows(DemoFriends);
                BuildRequestRows(Array.Empty<FriendRequestInfo>());
                BuildInviteRows(Array.Empty<GameInviteInfo>());
            }
        }

        /// <summary>
        /// Destroy is deferred to the end of the frame, so the old children still count under the
        /// parent until then; the next-frame coroutine in BuildFriendRows relies on that delay.
        /// </summary>
        private void ClearChildren(Transform parent)
        {
            if (parent == null)
            {
                return;
            }
            // Walking backwards keeps indices valid while children are removed.
            for (int i = parent.childCount - 1; i >= 0; i--)
            {
                Destroy(parent.GetChild(i).gameObject);
            }
        }

        /// <summary>
        /// Order of steps: clear, filter, sort, create one row per friend, update the count label,
        /// then schedule frame fixes for the next frame.
        /// </summary>
        private void BuildFriendRows(FriendInfo[] friends)
        {
            if (contentAmis == null)
            {
                return;
            }
            ClearChildren(contentAmis);

            IEnumerable<FriendInfo> filtered = friends;
            // Case-insensitive substring match, e.g. filter "ka" keeps a name containing "Ka"
            // anywhere.
            if (!string.IsNullOrEmpty(_searchFilter))
            {
                filtered = friends.Where(f => f.username.IndexOf(_searchFilter, StringComparison.OrdinalIgnoreCase) >= 0);
            }
            // Online before offline, then favorites first, then name ignoring case. Example: an
            // online non-favorite appears above an offline favorite, and among two online
            // favorites "alex" precedes "Bob".
            var ordered = filtered
                .OrderByDescending(f => f.online)
                .ThenByDescending(f => f.is_favorite)
                .ThenBy(f => f.username, StringComparer.OrdinalIgnoreCase)
                .ToList();

            foreach (var friend in ordered)
            {
                BuildContactRow(contentAmis, friend);
            }

            // Counts the filtered list, so with a search active it shows matches, not total
            // friends.
            if (amisSectionLabel != null)
            {
                amisSectionLabel.text = $"{ordered.Count} Amis";
            }

            // Deferred by one frame so the layout groups have sized the new rows and the destroyed
            // rows are gone before the frames are built.
            StartCoroutine(RebuildContactRowFramesNextFrame());
        }

        /// <summary>
        /// Rebuilds row and child frame graphics after layout, then stretches the list to at least
        /// the viewport height.
        /// </summary>
        private IEnumerator RebuildContactRowFramesNextFrame()
        {
            // Waits one frame; by then the rows from ClearChildren are destroyed and the new rows
            // exist.
            yield return null;
            if (contentAmis == null) yield break;
            LayoutRebuilder.ForceRebuildLayoutImmediate(contentAmis.GetComponent<RectTransform>());
            // Children are looked up by the names BuildContactRow and AddIconButton give them; the
            // ?. chains skip rows where a child is absent.
            foreach (Transform row in contentAmis)
            {
                var grad = row.GetComponent<Antigravity.UI.GradientRoundedFrame>();
                var neon = row.GetComponent<NeonFrameBuilder>();
                if (grad != null) { grad.Build(); grad.Build(); }
                if (neon != null) { neon.BuildFrame(); neon.BuildFrame(); }

                var avatarNeon = row.Find("Avatar")?.GetComponent<NeonFrameBuilder>();
                if (avatarNeon != null) { avatarNeon.BuildFrame(); avatarNeon.BuildFrame(); }
                var plusNeon = row.Find("Icon_+")?.GetComponent<NeonFrameBuilder>();
                if (plusNeon != null) { plusNeon.BuildFrame(); plusNeon.BuildFrame(); }
                var chatNeon = row.Find("Icon_...")?.GetComponent<NeonFrameBuilder>();
                if (chatNeon != null) { chatNeon.BuildFrame(); chatNeon.BuildFrame(); }

                var fond = row.Find("Fond")?.GetComponent<Image>();
                if (fond != null) fond.raycastTarget = true;
                // Yields after each row, so a list of n rows takes n further frames to finish; a
                // rebuild started meanwhile runs alongside this one.
                yield return null;
            }

            // The list's parent is taken as the viewport; if it has no RectTransform the height
            // fix is skipped.
            var list = contentAmis.GetComponent<RectTransform>();
            var viewport = contentAmis.parent as RectTransform;
            if (list != null && viewport != null)
            {
                float viewH = viewport.rect.height;
                var le = list.GetComponent<LayoutElement>();
                // Example: viewport 400 high, list 272 high → preferredHeight 400 so the list
                // fills the view; once the list reaches 400 or more the override is removed.
                if (list.rect.height < viewH)
                {
                    if (le == null) le = list.gameObject.AddComponent<LayoutElement>();
                    le.preferredHeight = viewH;
                }
                else if (le != null)
                {
                    // -1 tells LayoutElement the preferred height is unset, so the content size
                    // from the rows applies again.
                    le.preferredHeight = -1f;
                }
                LayoutRebuilder.ForceRebuildLayoutImmediate(list);
            }
        }

        /// <summary>
        /// Creates one friend row: rounded neon frame with gradient fill, avatar with status dot,
        /// name and subtitle column, whisper and invite icon buttons, and an offline veil when
        /// needed.
        /// </summary>
        private void BuildContactRow(Transform parent, FriendInfo f)
        {
            // Copied into locals so the click lambdas below capture these values rather than the
            // FriendInfo.
            int friendId = f.id;
            string friendName = f.username;
            bool isFavorite = f.is_favorite;
            bool online = f.online;

            // Height 68 matches the LayoutElement minHeight set below so the row stays that tall
            // inside the parent layout.
            var rowGO = new GameObject("ContactRow", typeof(RectTransform), typeof(HorizontalLayoutGroup), typeof(LayoutElement));
            rowGO.transform.SetParent(parent, false);
            rowGO.GetComponent<RectTransform>().sizeDelta = new Vector2(0, 68);

            // These NeonFrameBuilder settings are private fields set by name through reflection; a
            // misspelled or renamed field only logs a warning.
            var neon = rowGO.AddComponent<NeonFrameBuilder>();
            SetPrivateField(neon, "cornerRadius", 10f);
            SetPrivateField(neon, "useExistingBase", true);
            SetPrivateField(neon, "disableOuterShadow", true);
            SetPrivateField(neon, "contourOpacity", 0.9f);
            SetPrivateField(neon, "contourOuterGrad", 0.7f);
            SetPrivateField(neon, "contourBright", 1.3f);
            SetPrivateField(neon, "contourInnerGrad", 0.6f);
            SetPrivateField(neon, "innerShadowSize", 10f);
            neon.SetContourColor(new Color(0.188f, 0.145f, 0.318f, 1f));
            neon.SetInnerShadowColor(new Color(0f, 0f, 0f, 0.4f));

            // Hover effect works on the same NeonFrameBuilder instance as the row outline.
            rowGO.AddComponent<Antigravity.UI.RowHoverContour>().target = neon;

            // Left-to-right gradient fill behind the contour; showStroke off leaves the outline to
            // NeonFrameBuilder.
            var fillRow = rowGO.AddComponent<Antigravity.UI.GradientRoundedFrame>();
            fillRow.cornerRadius = 10f;
            fillRow.fillLeft = new Color(0.161f, 0.098f, 0.286f, 1f);
            fillRow.fillRight = new Color(0.075f, 0.078f, 0.118f, 1f);
            fillRow.showStroke = false;

            var hlg = rowGO.GetComponent<HorizontalLayoutGroup>();
            hlg.childAlignment = TextAnchor.MiddleLeft;
            hlg.spacing = 8f;
            hlg.childForceExpandWidth = false;
            hlg.childForceExpandHeight = false;
            hlg.childControlHeight = true;
            hlg.padding = new RectOffset(10, 10, 6, 6);
            // Avatar at 56 plus 6+6 vertical padding fits the 68 row height.
            rowGO.GetComponent<LayoutElement>().minHeight = 68f;

            var avatarGO = new GameObject("Avatar", typeof(RectTransform), typeof(Image));
            avatarGO.transform.SetParent(rowGO.transform, false);
            var avatarImg = avatarGO.GetComponent<Image>();
            avatarImg.sprite = defaultAvatarSprite;
            avatarImg.preserveAspect = true;
            avatarImg.raycastTarget = false;
            var avatarLE = avatarGO.AddComponent<LayoutElement>();
            avatarLE.minWidth = avatarLE.preferredWidth = 56f;
            avatarLE.minHeight = avatarLE.preferredHeight = 56f;

            var avatarNeon = avatarGO.AddComponent<NeonFrameBuilder>();
            SetPrivateField(avatarNeon, "cornerRadius", 8f);
            SetPrivateField(avatarNeon, "useExistingBase", true);
            SetPrivateField(avatarNeon, "disableOuterShadow", true);
            SetPrivateField(avatarNeon, "contourOpacity", 1f);
            SetPrivateField(avatarNeon, "contourOuterGrad", 0.7f);
            SetPrivateField(avatarNeon, "contourBright", 1.3f);
            SetPrivateField(avatarNeon, "contourInnerGrad", 0.6f);
            avatarNeon.SetContourColor(new Color(0.188f, 0.145f, 0.318f, 1f));
            avatarNeon.SetInnerShadowColor(new Color(0f, 0f, 0f, 0f));

            // Dot is parented to the avatar, anchored at its bottom-right corner and nudged 1 left
            // and 4 up so it overlaps the edge.
            var dotGO = new GameObject("StatusDot", typeof(RectTransform), typeof(Image));
            dotGO.transform.SetParent(avatarGO.transform, false);
            var dotRT = dotGO.GetComponent<RectTransform>();
            // Assigning the same vector to both anchors pins the dot to a point instead of
            // stretching it.
            dotRT.anchorMax = dotRT.anchorMin = new Vector2(1f, 0f);
            dotRT.pivot = new Vector2(0.5f, 0.5f);
            dotRT.anchoredPosition = new Vector2(-1f, 4f);
            dotRT.sizeDelta = new Vector2(12f, 12f);
            var dotImg = dotGO.GetComponent<Image>();
            dotImg.sprite = GetStatusDotSprite();
            dotImg.type = Image.Type.Simple;
            // White sprite tinted here, so the same texture serves both states.
            dotImg.color = online ? ColorStatusOnline : ColorStatusOffline;
            dotImg.raycastTarget = false;

            var textColGO = new GameObject("TextCol", typeof(RectTransform), typeof(VerticalLayoutGroup), typeof(LayoutElement));
            textColGO.transform.SetParent(rowGO.transform, false);
            var vlg = textColGO.GetComponent<VerticalLayoutGroup>();
            vlg.childAlignment = TextAnchor.MiddleLeft;
            vlg.childForceExpandWidth = true;
            vlg.childForceExpandHeight = false;
            vlg.childControlWidth = true;
            vlg.childControlHeight = true;
            vlg.spacing = 2f;
            var textColLE = textColGO.GetComponent<LayoutElement>();
            textColLE.flexibleWidth = 1f;
            textColLE.minWidth = 80f;

            var pseudoGO = new GameObject("Pseudo", typeof(RectTransform));
            pseudoGO.transform.SetParent(textColGO.transform, false);
            var pseudoTxt = pseudoGO.AddComponent<TextMeshProUGUI>();
            // Favorites get a colored star before the name via TextMeshPro rich text.
            pseudoTxt.text = (isFavorite ? "<color=#FFD54A>*</color> " : "") + friendName;
            pseudoTxt.fontSize = 16f;
            pseudoTxt.fontStyle = FontStyles.Bold;
            pseudoTxt.color = Color.white;
            pseudoTxt.enableWordWrapping = false;
            pseudoTxt.overflowMode = TextOverflowModes.Ellipsis;
            pseudoTxt.raycastTarget = false;
            pseudoGO.AddComponent<LayoutElement>().minHeight = 20f;

            var stateGO = new GameObject("SousTexte", typeof(RectTransform));
            stateGO.transform.SetParent(textColGO.transform, false);
            var stateTxt = stateGO.AddComponent<TextMeshProUGUI>();
            stateTxt.text = "En attente de jouer";
            stateTxt.fontSize = 12f;
            stateTxt.color = new Color(0.62f, 0.65f, 0.72f);
            stateTxt.enableWordWrapping = false;
            stateTxt.overflowMode = TextOverflowModes.Ellipsis;
            stateTxt.raycastTarget = false;
            stateGO.AddComponent<LayoutElement>().minHeight = 16f;

            // Whole-row button with no visual transition; clicking anywhere selects the friend.
            var rowBtn = rowGO.AddComponent<Button>();
            rowBtn.transition = Selectable.Transition.None;
            rowBtn.onClick.AddListener(() => SelectFriend(friendId, friendName));

            // RightClickHandler reports the pointer position so the context menu opens at the
            // cursor with this friend's id, name and favorite flag.
            var rightClick = rowGO.AddComponent<RightClickHandler>();
            rightClick.OnRightClick = (eventData) =>
            {
                FriendContextMenuUI.Show(rowGO.transform, eventData.position, friendId, friendName, isFavorite);
            };

            // The whisper button only selects the friend, the same action as clicking the row.
            var chatBtn = AddIconButton(rowGO.transform, "...", whisperIconSprite);
            chatBtn.onClick.AddListener(() => SelectFriend(friendId, friendName));

            // Group membership overrides the pending-invite mark; GroupPanelUI missing counts as
            // not grouped.
            bool alreadyInMyGroup = GroupPanelUI.Instance != null && GroupPanelUI.Instance.IsCurrentlyGrouped(friendId);
            bool invited = !alreadyInMyGroup && _invitedFriendIds.Contains(friendId);
            bool active = alreadyInMyGroup || invited;
            bool groupedElsewhere = !active && _groupedElsewhereIds.Contains(friendId);
            // Icon priority: grouped elsewhere → gray, in my group or invited → active, otherwise
            // the normal "+".
            Sprite inviteIcon = groupedElsewhere ? inviteIconGraySprite : (active ? inviteIconActiveSprite : inviteIconSprite);
            var plusBtn = AddIconButton(rowGO.transform, "+", inviteIcon, active, grayedOut: groupedElsewhere);
            // A pending invite stays clickable so it can be sent again; offline, already-grouped
            // and grouped-elsewhere friends cannot be invited.
            plusBtn.interactable = online && !alreadyInMyGroup && !groupedElsewhere;
            plusBtn.onClick.AddListener(() => OnInviteClicked(friendId, friendName));

            // Offline rows get a stretched translucent veil drawn last, so the whole row looks
            // dimmed.
            if (!online)
            {
                var overlayGO = new GameObject("OverlayHorsLigne", typeof(RectTransform), typeof(Image));
                overlayGO.transform.SetParent(rowGO.transform, false);
                overlayGO.transform.SetAsLastSibling();
                var overlayRT = overlayGO.GetComponent<RectTransform>();
                overlayRT.anchorMin = Vector2.zero;
                overlayRT.anchorMax = Vector2.one;
                overlayRT.offsetMin = Vector2.zero;
                overlayRT.offsetMax = Vector2.zero;
                var overlayImg = overlayGO.GetComponent<Image>();
                overlayImg.color = ColorOfflineOverlay;
                overlayImg.raycastTarget = false;
                // ignoreLayout keeps the row's HorizontalLayoutGroup from placing the veil, so its
                // stretch anchors apply; raycastTarget false lets clicks reach the row and buttons
                // underneath.
                overlayGO.AddComponent<LayoutElement>().ignoreLayout = true;
            }
        }

        /// <summary>
        /// Generates a 32x32 white disc with a soft edge once and caches it for all status dots.
        /// </summary>
        private static Sprite GetStatusDotSprite()
        {
            if (_statusDotSprite != null)
            {
                return _statusDotSprite;
            }
            // Alpha falls off over the last pixel: pixel centres at distance 15 or less get 1,
            // those between 15 and 16 get a fraction, beyond 16 get 0.
            const int size = 32;
            var tex = new Texture2D(size, size, TextureFormat.ARGB32, false);
            tex.filterMode = FilterMode.Bilinear;
            float radius = 16f;
            var center = new Vector2(16f, 16f);
            var pixels = new Color32[size * size];
            for (int y = 0; y < size; y++)
            {
                for (int x = 0; x < size; x++)
                {
                    float dist = Vector2.Distance(new Vector2(x + 0.5f, y + 0.5f), center);
                    // Example: pixel (0,16) has centre (0.5,16.5), distance about 15.51, so alpha
                    // about 0.49.
                    float a = Mathf.Clamp01(radius - dist);
                    pixels[y * size + x] = new Color(1f, 1f, 1f, a);
                }
            }
            tex.SetPixels32(pixels);
            tex.Apply();
            // 100 pixels per unit and a centred pivot; the dot's size comes from its
            // RectTransform, not from the texture.
            _statusDotSprite = Sprite.Create(tex, new Rect(0, 0, size, size), new Vector2(0.5f, 0.5f), 100f);
            return _statusDotSprite;
        }

        /// <summary>
        /// Updates the shared selection and notifies listeners; no check is made for reselecting
        /// the same friend.
        /// </summary>
        private void SelectFriend(int friendId, string friendName)
        {
            SelectedFriendId = friendId;
            SelectedFriendName = friendName;
            OnSelectedFriendChanged?.Invoke();
        }

        /// <summary>
        /// Context-menu entry points reuse the same code paths as the row buttons.
        /// </summary>
        public void InviteFromContextMenu(int friendId, string friendName)
        {
            OnInviteClicked(friendId, friendName);
        }

        public void RemoveFromContextMenu(int friendId)
        {
            OnRemoveClicked(friendId);
        }

        /// <summary>
        /// On success, SyncNow triggers a state update which rebuilds the list with the new
        /// favorite ordering.
        /// </summary>
        public void ToggleFavoriteFromContextMenu(int friendId, bool favorite)
        {
            StartCoroutine(FriendsClient.SetFavorite(
                friendId, favorite,
                () => { if (SocialSyncManager.Instance != null) SocialSyncManager.Instance.SyncNow(); },
                (string err) => { if (statusText != null) statusText.text = err; }
            ));
        }

        /// <summary>
        /// Lazily created counter badge on the requests tab button.
        /// </summary>
        private GameObject _demandesBadge;
        private TMP_Text _demandesBadgeText;

        /// <summary>
        /// Shows "+N" when N requests are pending and hides the badge at zero; nothing happens when
        /// the tab button is not assigned.
        /// </summary>
        private void UpdateDemandesBadge(int count)
        {
            if (demandesTabButton == null) return;
            if (_demandesBadge == null) BuildDemandesBadge();
            _demandesBadge.SetActive(count > 0);
            if (count > 0) _demandesBadgeText.text = "+" + count;
        }

        /// <summary>
        /// Badge is anchored to the tab button's top-right corner; its visibility is then set by
        /// UpdateDemandesBadge.
        /// </summary>
        private void BuildDemandesBadge()
        {
            _demandesBadge = new GameObject("RequestBadge", typeof(RectTransform));
            _demandesBadge.transform.SetParent(demandesTabButton.transform, false);
            // Built while inactive and activated only at the end; the caller immediately sets the
            // real visibility from the count.
            _demandesBadge.SetActive(false);
            var rt = _demandesBadge.GetComponent<RectTransform>();
            rt.anchorMin = new Vector2(1f, 1f);
            rt.anchorMax = new Vector2(1f, 1f);
            rt.pivot = new Vector2(0.5f, 0.5f);
            rt.sizeDelta = new Vector2(28f, 20f);
            rt.anchoredPosition = new Vector2(-6f, -2f);

            var neon = _demandesBadge.AddComponent<NeonFrameBuilder>();
            neon.CornerRadius = 10f;
            neon.InnerShadowSize = 0f;
            neon.OmbreExterneTaille = 4f;
            neon.SetContourWidth(0f, 0f, 0f);
            neon.SetBaseColor(new Color(0.988f, 0.412f, 0.373f, 1f));

            var textGO = new GameObject("Text", typeof(RectTransform));
            textGO.transform.SetParent(_demandesBadge.transform, false);
            _demandesBadgeText = textGO.AddComponent<TextMeshProUGUI>();
            _demandesBadgeText.fontSize = 11f;
            _demandesBadgeText.fontStyle = FontStyles.Bold;
            _demandesBadgeText.color = Color.white;
            _demandesBadgeText.alignment = TextAlignmentOptions.Center;
            var trt = textGO.GetComponent<RectTransform>();
            trt.anchorMin = Vector2.zero;
            trt.anchorMax = Vector2.one;
            trt.offsetMin = Vector2.zero;
            trt.offsetMax = Vector2.zero;

            // Active on exit; UpdateDemandesBadge hides it again right after when the count is
            // zero.
            _demandesBadge.SetActive(true);
        }

        /// <summary>
        /// One row per incoming request with accept and refuse buttons, each sending the captured
        /// request id.
        /// </summary>
        private void BuildRequestRows(FriendRequestInfo[] requests)
        {
            // Badge is updated before the null check, so it reflects the count even when no
            // request list container is assigned.
            UpdateDemandesBadge(requests.Length);
            if (contentDemandes == null)
            {
                return;
            }
            ClearChildren(contentDemandes);
            foreach (var r in requests)
            {
                var row = BuildRow(contentDemandes, $"{r.from_username} veut etre ami");
                int requestId = r.request_id;
                AddButton(row, "Accepter").onClick.AddListener(() => RespondToRequest(requestId, true));
                AddButton(row, "Refuser").onClick.AddListener(() => RespondToRequest(requestId, false));
            }
        }

        /// <summary>
        /// One row per incoming invite with join and refuse buttons; also raises a popup the first
        /// time each invite id is seen.
        /// </summary>
        private void BuildInviteRows(GameInviteInfo[] invites)
        {
            if (contentInvitations == null)
            {
                return;
            }
            ClearChildren(contentInvitations);
            foreach (var inv in invites)
            {
                var row = BuildRow(contentInvitations, $"{inv.from_username} t'invite a jouer");
                int inviteId = inv.invite_id;
                AddButton(row, "Rejoindre").onClick.AddListener(() => RespondToInvite(inviteId, true));
                AddButton(row, "Refuser").onClick.AddListener(() => RespondToInvite(inviteId, false));
                // HashSet.Add returns false for an id already recorded, so each invite triggers at
                // most one popup per panel even though Refresh rebuilds these rows on every state
                // update.
                if (_notifiedInviteIds.Add(inviteId))
                {
                    // Already in a party (PartyMembers non-empty) → only an informational popup;
                    // the invite row still offers join and refuse.
                    if (SocialSyncManager.Instance != null && SocialSyncManager.Instance.PartyMembers.Length > 0)
                    {
                        ConfirmationPopupUI.ShowInfo(transform, inv.from_username + " a tente de vous grouper mais vous etes deja en groupe.", "Fermer");
                    }
                    else
                    {
                        ConfirmationPopupUI.Show(transform, $"{inv.from_username} t'invite a rejoindre sa partie.", "Rejoindre", "Refuser",
                        () => RespondToInvite(inviteId, true),
                        () => RespondToInvite(inviteId, false));
                    }
                }
            }
        }

        /// <summary>
        /// Invite ids already announced by popup; never cleared, so it grows with every distinct
        /// invite received.
        /// </summary>
        private readonly HashSet<int> _notifiedInviteIds = new HashSet<int>();

        /// <summary>
        /// Routes an invite either straight to PerformInvite or through the group leader when this
        /// player cannot manage the group.
        /// </summary>
        private void OnInviteClicked(int friendId, string friendName)
        {
            var group = GroupPanelUI.Instance;
            // Non-leaders only send a request; PerformInvite runs later if the leader approves
            // through GroupPanelUI's callback. Without a GroupPanelUI the invite goes out
            // directly.
            if (group != null && !group.CanManageGroup())
            {
                if (statusText != null) statusText.text = $"Demande d'invitation de {friendName} envoyee au chef de groupe.";
                group.RequestInvite($"Un membre du groupe souhaite inviter {friendName} au groupe. Autoriser ?",
                    () => PerformInvite(friendId, friendName), null);
                return;
            }
            PerformInvite(friendId, friendName);
        }

        /// <summary>
        /// async void: control returns to the caller at the await, and the rest runs when hosting
        /// finishes.
        /// </summary>
        private async void PerformInvite(int friendId, string friendName)
        {
            // Demo mode simulates a successful invite locally: marks the friend, makes this player
            // leader and adds a simulated group member.
            if (!IsLoggedIn)
            {
                if (statusText != null) statusText.text = $"(Demo) Invitation envoyee a {friendName}.";
                _invitedFriendIds.Add(friendId);
                GroupPanelUI.Instance?.BecomeLeaderOnInvite();
                GroupPanelUI.Instance?.AddSimulatedMember(friendId, friendName);
                Refresh();
                return;
            }

            string joinCode;
            try
            {
                // Ensures this client hosts a relay session and yields the join code sent to the
                // friend; any failure aborts the invite with a message and a logged error.
                joinCode = await RelayConnectionManager.Instance.EnsureHostingAsync();
            }
            catch (Exception ex)
            {
                if (statusText != null) statusText.text = $"Impossible d'heberger la partie : {ex.Message}";
                Debug.LogError($"[FriendsPanelUI] EnsureHostingAsync a echoue : {ex}");
                return;
            }

            // The friend is marked invited and this player made leader only in the success
            // callback, so a rejected send leaves the row unchanged.
            StartCoroutine(InviteClient.SendInvite(friendId, joinCode,
                (int _) => { if (statusText != null) statusText.text = $"Invitation envoyee a {friendName}."; _invitedFriendIds.Add(friendId); GroupPanelUI.Instance?.BecomeLeaderOnInvite(); Refresh(); },
                (string err) => { if (statusText != null) statusText.text = err; }
            ));
        }

        /// <summary>
        /// Either answer triggers a resync so the request disappears and, on accept, the new friend
        /// appears.
        /// </summary>
        private void RespondToRequest(int requestId, bool accept)
        {
            StartCoroutine(FriendsClient.Respond(
                requestId, accept,
                () => { if (SocialSyncManager.Instance != null) SocialSyncManager.Instance.SyncNow(); },
                (string err) => { if (statusText != null) statusText.text = err; }
            ));
        }

        /// <summary>
        /// Three outcomes: accepted with a join code, declined, or an error message.
        /// </summary>
        private void RespondToInvite(int inviteId, bool accept)
        {
            StartCoroutine(InviteClient.Respond(
                inviteId, accept,
                (string joinCode) =>
                {
                    if (statusText != null) statusText.text = "Invitation acceptee. Connexion...";
                    // Joining happens without a resync here; the status text is updated again when
                    // the join completes or fails.
                    JoinHostedSession(joinCode);
                },
                () =>
                {
                    if (statusText != null) statusText.text = "Invitation refusee.";
                    if (SocialSyncManager.Instance != null) SocialSyncManager.Instance.SyncNow();
                },
                (string err) => { if (statusText != null) statusText.text = err; }
            ));
        }

        /// <summary>
        /// async void: the caller continues immediately; the status text changes when the join
        /// completes or fails.
        /// </summary>
        private async void JoinHostedSession(string joinCode)
        {
            try
            {
                await RelayConnectionManager.Instance.EnsureJoinedAsync(joinCode);
                if (statusText != null) statusText.text = "Connecte a la partie !";
            }
            catch (Exception ex)
            {
                if (statusText != null) statusText.text = $"Connexion echouee : {ex.Message}";
                Debug.LogError($"[FriendsPanelUI] EnsureJoinedAsync a echoue : {ex}");
            }
        }

        /// <summary>
        /// Resync on success rebuilds the list without the removed friend.
        /// </summary>
        private void OnRemoveClicked(int friendId)
        {
            StartCoroutine(FriendsClient.Remove(
                friendId,
                () => { if (SocialSyncManager.Instance != null) SocialSyncManager.Instance.SyncNow(); },
                (string err) => { if (statusText != null) statusText.text = err; }
            ));
        }

        /// <summary>
        /// Plain labelled row used by the request and invite lists; the caller appends its buttons
        /// after the label.
        /// </summary>
        private Transform BuildRow(Transform parent, string label)
        {
            var row = new GameObject("Row", typeof(RectTransform), typeof(Image), typeof(HorizontalLayoutGroup), typeof(LayoutElement));
            row.transform.SetParent(parent, false);
            row.GetComponent<Image>().color = new Color(1f, 1f, 1f, 0.02f);
            var hlg = row.GetComponent<HorizontalLayoutGroup>();
            hlg.childAlignment = TextAnchor.MiddleLeft;
            hlg.spacing = 6f;
            hlg.childForceExpandWidth = false;
            hlg.childForceExpandHeight = false;
            hlg.padding = new RectOffset(4, 4, 2, 2);
            row.GetComponent<LayoutElement>().minHeight = 32f;

            var labelGO = new GameObject("Label", typeof(RectTransform));
            labelGO.transform.SetParent(row.transform, false);
            var txt = labelGO.AddComponent<TextMeshProUGUI>();
            txt.text = label;
            txt.fontSize = 18f;
            txt.enableWordWrapping = false;
            txt.raycastTarget = false;
            labelGO.AddComponent<LayoutElement>().minWidth = 200f;
            return row.transform;
        }

        /// <summary>
        /// Simple text button sized by its LayoutElement; the label stretches over the whole
        /// button.
        /// </summary>
        private Button AddButton(Transform row, string label)
        {
            var go = new GameObject(label + "Button", typeof(RectTransform), typeof(Image), typeof(Button), typeof(LayoutElement));
            go.transform.SetParent(row, false);
            go.GetComponent<Image>().color = new Color(0.15f, 0.18f, 0.24f, 1f);
            go.GetComponent<LayoutElement>().minWidth = 80f;
            go.GetComponent<LayoutElement>().minHeight = 26f;
            var textGO = new GameObject("Text", typeof(RectTransform));
            textGO.transform.SetParent(go.transform, false);
            var txt = textGO.AddComponent<TextMeshProUGUI>();
            txt.text = label;
            txt.fontSize = 14f;
            txt.alignment = TextAlignmentOptions.Center;
            txt.raycastTarget = false;
            var trt = textGO.GetComponent<RectTransform>();
            trt.anchorMin = Vector2.zero;
            trt.anchorMax = Vector2.one;
            trt.offsetMin = Vector2.zero;
            trt.offsetMax = Vector2.zero;
            return go.GetComponent<Button>();
        }

        /// <summary>
        /// Writes a non-public instance field by name; the value's runtime type must be assignable
        /// to the field type, otherwise reflection throws.
        /// </summary>
        private static void SetPrivateField(object target, string fieldName, object value)
        {
            var field = target.GetType().GetField(fieldName, BindingFlags.NonPublic | BindingFlags.Instance);
            // A missing field is only logged, leaving the component's own default in place.
            if (field == null)
            {
                Debug.LogWarning($"[FriendsPanelUI] Champ '{fieldName}' introuvable sur {target.GetType().Name}.");
                return;
            }
            field.SetValue(target, value);
        }

        /// <summary>
        /// Returns either a themed icon button or a plain text button; both are named "Icon_" plus
        /// the symbol, which is how the frame-rebuild coroutine finds them.
        /// </summary>
        private Button AddIconButton(Transform row, string symbol, Sprite iconSprite = null, bool activeState = false, bool grayedOut = false)
        {
            // The themed version needs both the icon and the shared mask sprite; if either is
            // unassigned the plain fallback is used.
            if (iconSprite != null && iconMaskSprite != null)
            {
                return AddThemedIconButton(row, symbol, iconSprite, activeState, grayedOut);
            }

            // Fallback: a dark square showing the symbol as text; activeState and grayedOut have
            // no effect on this path.
            var go = new GameObject("Icon_" + symbol, typeof(RectTransform), typeof(Image), typeof(Button), typeof(LayoutElement));
            go.transform.SetParent(row, false);
            go.GetComponent<Image>().color = new Color(0.15f, 0.18f, 0.24f, 1f);
            var le = go.GetComponent<LayoutElement>();
            le.minWidth = 34f; le.minHeight = 34f; le.preferredWidth = 34f; le.preferredHeight = 34f;
            var textGO = new GameObject("Text", typeof(RectTransform));
            textGO.transform.SetParent(go.transform, false);
            var txt = textGO.AddComponent<TextMeshProUGUI>();
            txt.text = symbol;
            txt.fontSize = 19f;
            txt.alignment = TextAlignmentOptions.Center;
            txt.raycastTarget = false;
            var trt = textGO.GetComponent<RectTransform>();
            trt.anchorMin = Vector2.zero;
            trt.anchorMax = Vector2.one;
            trt.offsetMin = Vector2.zero;
            trt.offsetMax = Vector2.zero;
            return go.GetComponent<Button>();
        }

        /// <summary>
        /// Icon button drawn by NeonFrameBuilder, with the sprite clipped by a rounded mask and
        /// hover/press effects from IconInteractionFX.
        /// </summary>
        private Button AddThemedIconButton(Transform row, string symbol, Sprite iconSprite, bool activeState = false, bool grayedOut = false)
        {
            var go = new GameObject("Icon_" + symbol, typeof(RectTransform), typeof(CanvasRenderer), typeof(LayoutElement));
            go.transform.SetParent(row, false);
            var le = go.GetComponent<LayoutElement>();
            le.minWidth = 34f; le.minHeight = 34f; le.preferredWidth = 34f; le.preferredHeight = 34f;

            // Contour picks: gray when grouped elsewhere, highlight when active, dark default
            // otherwise; gray and active keep the same color on hover, only the default changes.
            Color contourColor = grayedOut ? ColorInviteGrayContour : (activeState ? ColorInviteActiveContour : new Color(0.149f, 0.153f, 0.176f, 1f));
            Color hoverContour = grayedOut ? ColorInviteGrayContour : (activeState ? ColorInviteActiveContour : new Color(0.596f, 0.4196f, 0.9529f, 1f));

            var neon = go.AddComponent<NeonFrameBuilder>();
            neon.CornerRadius = 3.84f;
            SetPrivateField(neon, "disableOuterShadow", true);
            neon.SetBaseColor(new Color(0.051f, 0.055f, 0.082f, 1f));
            neon.SetContourColor(contourColor);
            SetPrivateField(neon, "contourOpacity", 1f);
            SetPrivateField(neon, "contourOuterGrad", 0.5f);
            SetPrivateField(neon, "contourBright", 1.0f);
            SetPrivateField(neon, "contourInnerGrad", 0.5f);
            SetPrivateField(neon, "contourShimmerIntensity", 0.0f);
            neon.SetInnerShadowColor(new Color(0f, 0f, 0f, 0.6f));
            SetPrivateField(neon, "innerShadowSize", 9.6f);
            SetPrivateField(neon, "innerShadowFadeIn", 3.84f);

            // The fx component receives the same resting color as the frame so that it starts
            // unchanged before any hover.
            var fx = go.AddComponent<Antigravity.UI.IconInteractionFX>();
            fx.restContourColor = contourColor;
            fx.hoverContourColor = hoverContour;
            fx.contourTransitionDuration = 0.25f;
            fx.pressInnerShadowColor = new Color(1f, 1f, 1f, 0.02f);

            // The mask image clips the icon sprite to the rounded mask shape and is itself hidden
            // via showMaskGraphic.
            var maskGO = new GameObject("IconMask", typeof(RectTransform), typeof(Image), typeof(Mask));
            maskGO.transform.SetParent(go.transform, false);
            var maskRT = maskGO.GetComponent<RectTransform>();
            maskRT.anchorMin = Vector2.zero;
            maskRT.anchorMax = Vector2.one;
            // Inset by 0.75 on each side so the icon stays just inside the contour.
            maskRT.offsetMin = new Vector2(0.75f, 0.75f);
            maskRT.offsetMax = new Vector2(-0.75f, -0.75f);
            var maskImg = maskGO.GetComponent<Image>();
            maskImg.sprite = iconMaskSprite;
            maskImg.type = Image.Type.Sliced;
            maskImg.raycastTarget = false;
            maskGO.GetComponent<Mask>().showMaskGraphic = false;

            var spriteGO = new GameObject("IconSprite", typeof(RectTransform), typeof(Image));
            spriteGO.transform.SetParent(maskGO.transform, false);
            var spriteRT = spriteGO.GetComponent<RectTransform>();
            spriteRT.anchorMin = Vector2.zero;
            spriteRT.anchorMax = Vector2.one;
            spriteRT.offsetMin = Vector2.zero;
            spriteRT.offsetMax = Vector2.zero;
            var spriteImg = spriteGO.GetComponent<Image>();
            spriteImg.sprite = iconSprite;
            spriteImg.raycastTarget = false;

            // Added after the mask so it sits above the icon; it starts fully transparent.
            var overlayGO = new GameObject("PressOverlay", typeof(RectTransform), typeof(Image));
            overlayGO.transform.SetParent(go.transform, false);
            var overlayRT = overlayGO.GetComponent<RectTransform>();
            overlayRT.anchorMin = Vector2.zero;
            overlayRT.anchorMax = Vector2.one;
            overlayRT.offsetMin = Vector2.zero;
            overlayRT.offsetMax = Vector2.zero;
            var overlayImg = overlayGO.GetComponent<Image>();
            overlayImg.color = new Color(1f, 1f, 1f, 0f);
            // The only raycast target in this button (mask and icon images have it off and the
            // root has no Image), so it is what receives the clicks for the Button.
            overlayImg.raycastTarget = true;

            var btn = go.AddComponent<Button>();
            // No built-in transition; visual feedback comes from IconInteractionFX.
            btn.transition = Selectable.Transition.None;
            return btn;
        }
    }
}
