using System;

namespace Antigravity.Social
{
    // Types miroirs des reponses JSON de /unity/social/.
    // JsonUtility.FromJson<T> ne fonctionne pas sur un tableau racine (tableau JSON nu de premier niveau) :
    // toujours un wrapper avec au moins un champ nomme.

    [Serializable]
    public class FriendInfo
    {
        public int id;
        public string username;
        public bool online;
        public string last_seen_at;
        public bool is_favorite;
    }

    [Serializable]
    public class FriendRequestInfo
    {
        public int request_id;
        public int from_user_id;
        public string from_username;
    }

    [Serializable]
    public class GameInviteInfo
    {
        public int invite_id;
        public int from_user_id;
        public string from_username;
        public string join_code;
        public string expires_at;
    }

    [Serializable]
    public class ChatMessageInfo
    {
        public int id;
        public int from_user_id;
        public string body;
        public string created_at;
    }

    [Serializable]
    public class PartyMemberInfo
    {
        public int id;
        public string username;
        public string avatar;
    }

    [Serializable]
    public class SyncData
    {
        public FriendInfo[] friends;
        public FriendRequestInfo[] incoming_requests;
        public GameInviteInfo[] incoming_invites;
        public ChatMessageInfo[] messages_since;
        public PartyMemberInfo[] party_members;
        /// <summary>
        /// JsonUtility leaves an absent field at 0, not -1, so a missing leader or host comes
        /// through as 0.
        /// </summary>
        public int party_leader_id;
        public int party_host_id;
        public string party_join_code;
        /// <summary>
        /// Sent back as since_cursor on the next sync so only newer messages are returned.
        /// </summary>
        public int cursor;
    }

    [Serializable]
    public class SyncResponse
    {
        public bool ok;
        public SyncData data;
    }

    // --- Types de reponse des mutations (un par endpoint) ---

    [Serializable]
    public class FriendRequestSentData { public int sent_to_user_id; }

    [Serializable]
    public class FriendRequestSentResponse
    {
        public bool ok;
        public FriendRequestSentData data;
    }

    [Serializable]
    public class ChatSendData { public int message_id; }

    [Serializable]
    public class ChatSendResponse
    {
        public bool ok;
        public ChatSendData data;
    }

    [Serializable]
    public class InviteSendData { public int invite_id; }

    [Serializable]
    public class InviteSendResponse
    {
        public bool ok;
        public InviteSendData data;
    }

    [Serializable]
    public class InviteRespondData
    {
        public int invite_id;
        public string status;

        /// <summary>
        /// Code de reservation du jeu (etat "waiting" du backend). null pour un refus, ou un accept
        /// dont l'hote n'a pas encore rapporte de join_code. Utilise par InviteClient.Respond()
        /// pour rejoindre automatiquement via RelayConnectionManager.EnsureJoinedAsync().
        /// </summary>
        public string join_code;
    }

    [Serializable]
    public class InviteRespondResponse
    {
        public bool ok;
        public InviteRespondData data;
    }
}
