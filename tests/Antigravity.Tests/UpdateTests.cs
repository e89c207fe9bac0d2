/*
 * Checks that UpdateChecker stays silent when the server reports the running version and offers a
 * download when a newer one is published. The first run waits on the server log because nothing
 * visible appears in that case. The second run, after Restart, waits for the confirmation popup
 * and then follows its download button.
 */
using System.IO;
using Antigravity.Networking;
using Antigravity.Social;
using UnityEngine;
using Xunit;

namespace Antigravity.Tests
{
    public class UpdateTests : WebServersTest
    {
        [Fact]
        public void UpdateChecker_AnotherVersionOffersTheDownload_TheSameVersionShowsNothing()
        {
            var answers = new StringWriter();
            Servers.Log = answers;
            Start<QuiiterJeu>();   // the menu, on its Canvas
            Start<UpdateChecker>();
            // The server log is the only sign that the check has run, since a matching version
            // shows nothing.
            WaitFor(() => answers.ToString().Contains("version.json -> 200"));
            Run("wait 0.2");
            Assert.Null(Object.FindObjectOfType<ConfirmationPopupUI>());

            // Restart clears the first run before a newer version is published.
            Restart();
            Servers.Updates.Publish("1.2.0");
            Start<QuiiterJeu>();
            Start<UpdateChecker>();
            WaitFor(() => Object.FindObjectOfType<ConfirmationPopupUI>() != null);
            Assert.Equal("Nouvelle version disponible : 1.2.0 (tu as la 1.0.0).",
                Find("QuiiterJeu/ConfirmationPopupUI").GetComponent<ConfirmationPopupUI>().Message);
            Run("click QuiiterJeu/ConfirmationPopupUI/TelechargerButton");
            // Downloading opens the archive address for the published version and asks the
            // application to quit.
            Assert.Equal(new[] { "https://updates.example/downloads/Antigravity-1.2.0.zip" }, Application.OpenedUrls);
            Assert.True(Application.QuitRequested);
        }
    }
}
