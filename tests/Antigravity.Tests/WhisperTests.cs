/*
 * Follows one whisper from sender to receiver. Both players are made friends, the sender picks the
 * friend in the friends panel and sends, and the receiver gets the message through
 * SocialSyncManager syncs. The sync cursor must keep the message from being delivered twice.
 */
using Antigravity.Social;
using Xunit;

namespace Antigravity.Tests
{
    public class WhisperTests : SocialTest
    {
        [Fact]
        public void AWhisperToTheSelectedFriend_ReachesTheFriendsWhisperChatThroughTheSync()
        {
            // The friendship is set up before either player starts, so each side's friends panel
            // lists the other.
            DevenirAmis("lea", "noe");

            JoueComme("lea");
            Start<FriendsPanelUI>();
            Start<WhisperChatUI>();
            Synchro();
            Assert.Equal("Selectionne un ami dans le panneau Amis", Texte("WhisperChatUI/titleText"));
            // Clicking the contact row's icon selects that friend for the whisper chat.
            Run("click FriendsPanelUI/contentAmis/ContactRow/Icon_...");
            Assert.Equal("Discussion avec noe", Texte("WhisperChatUI/titleText"));
            Run("type WhisperChatUI/inputField Salut noe, on joue ?");
            Run("click WhisperChatUI/sendButton");
            // An emptied input field marks that the send has gone through.
            WaitFor(() => Find("WhisperChatUI/inputField").GetComponent<TMPro.TMP_InputField>().text == "");
            Assert.Equal("Moi : Salut noe, on joue ?", Texte("WhisperChatUI/messagesContent/Msg"));

            JoueComme("noe");
            Start<FriendsPanelUI>();
            Start<WhisperChatUI>();
            // Two SyncNow calls in a row mimic a click's sync starting while another one is still
            // running.
            Run("call SocialSyncManager.SyncNow");                 // a click's sync while another is on its way
            Run("call SocialSyncManager.SyncNow");
            Synchro();
            Run("click FriendsPanelUI/contentAmis/ContactRow");
            Assert.Equal("Discussion avec lea", Texte("WhisperChatUI/titleText"));
            Assert.Equal("lea : Salut noe, on joue ?", Texte("WhisperChatUI/messagesContent/Msg"));
            Synchro();                                              // the cursor: not received twice, nor by the second sync
            // Only one message row may exist after the extra sync.
            Assert.Single(Find("WhisperChatUI/messagesContent").transform);
        }
    }
}
