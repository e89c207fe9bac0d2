/*
 * Tests the spell header's icon picker against a real Windows Forms file dialog, which needs an X
 * display. DisplayFact skips the test when there is no display and no Xvfb. XDisplay.Ensure starts
 * Xvfb when DISPLAY is unset. Pick clicks the icon button, waits for the dialog by its title and
 * submits a path on the dialog's UI thread. The test then polls until the header image has loaded
 * the file at its pixel size, and checks that the path is kept on the header and saved with the
 * spell.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using UnityEngine;
using UnityEngine.UI;
using Xunit;
using Forms = System.Windows.Forms;

namespace Antigravity.Tests
{
    public class SpellHeaderTests : GameTest
    {
        // A 4x2 red PNG.
        const string IconePng = "iVBORw0KGgoAAAANSUhEUgAAAAQAAAACCAYAAAB/qH1jAAAAEklEQVR4nGP4z8DwHxkzoAsAAA8hD/EEN8afAAAAAElFTkSuQmCC";

        [DisplayFact]
        public void IconPickedInTheFileDialog_ShowsInTheHeader_AndTheSavedSpellKeepsItsPath()
        {
            XDisplay.Ensure();
            string png = Path.Combine(DataDir, "icone.png");
            // The image is written to the test's data directory so the dialog has a real file to
            // pick.
            File.WriteAllBytes(png, Convert.FromBase64String(IconePng));
            Start<SpellForgeUI>();
            var header = Find("SpellHeaderUI").GetComponent<SpellHeaderUI>();
            var image = Find("SpellHeaderUI/imageIcone").GetComponent<Image>();

            Pick(png);
            // Loading is not immediate: up to 50 waits of 0.1 s, stopping once the texture has the
            // PNG's height of 2.
            for (int i = 0; i < 50 && image.sprite?.texture.height != 2; i++) Run("wait 0.1");

            Assert.Equal(png, header.CheminIcone);
            Assert.True(image.enabled);
            Assert.Same(header.Icone, image.sprite);
            Assert.Equal((4, 2), (image.sprite.texture.width, image.sprite.texture.height));
            // The first pixel reads back as red, so the file's content was decoded, not only its
            // size.
            Assert.Equal(Color.red, image.sprite.texture.GetPixels()[0]);

            Run("type SpellHeaderUI/inputTitre Boule de feu");
            Run("click SpellForgeUI/boutonSauvegarder");
            // Saving keeps the same sprite on the header.
            Assert.Same(image.sprite, header.Icone);
            Assert.Equal(png, SpellLibrary.Instance.Sorts.Single().cheminIcone);

            // A JPEG, which the dialog offers too, shows at its size.
            string jpg = Path.Combine(DataDir, "icone.jpg");
            // System.Drawing writes a 6x3 JPEG; only its size is checked.
            using (var bitmap = new System.Drawing.Bitmap(6, 3)) bitmap.Save(jpg, System.Drawing.Imaging.ImageFormat.Jpeg);
            Pick(jpg);
            for (int i = 0; i < 50 && image.sprite?.texture.height != 3; i++) Run("wait 0.1");
            Assert.Equal((6, 3), (image.sprite.texture.width, image.sprite.texture.height));
            Assert.Equal(jpg, header.CheminIcone);
        }

        // Mono's dialog: the player types the path into the focused file-name box and presses Enter.
        static void Pick(string file)
        {
            Run("click SpellHeaderUI/boutonIcone");
            var dialog = OpenForm("Choisir une icône de sort");
            // Control.Invoke runs the edit on the form's own UI thread, where Windows Forms
            // controls must be touched.
            dialog.Invoke((Action)(() =>
            {
                // ActiveControl is the focused file-name box; PerformClick on the AcceptButton
                // stands for pressing Enter.
                dialog.ActiveControl.Text = file;
                ((Forms.IButtonControl)dialog.AcceptButton).PerformClick();
            }));
        }

        static Forms.Form OpenForm(string title)
        {
            // Polls up to 100 times, 100 ms apart (about 10 s), for a visible form with the given
            // title; the sleep runs as the loop's increment step.
            for (int i = 0; i < 100; i++, Thread.Sleep(100))
                for (int f = 0; f < Forms.Application.OpenForms.Count; f++)
                {
                    var form = Forms.Application.OpenForms[f];
                    if (form.Text == title && form.Visible) return form;
                }
            throw new TimeoutException("no window \"" + title + "\"");
        }
    }

    /// <summary>A test that needs an X display; skipped only when there is none and no Xvfb to start.</summary>
    public sealed class DisplayFactAttribute : FactAttribute
    {
        public DisplayFactAttribute()
        {
            // Setting Skip in the constructor makes xUnit report the test as skipped without
            // running it.
            if (!XDisplay.Available) Skip = "needs an X display: install xvfb";
        }
    }

    static class XDisplay
    {
        static bool HasDisplay => !string.IsNullOrEmpty(Environment.GetEnvironmentVariable("DISPLAY"));

        /// <summary>
        /// Looks for an Xvfb file in each PATH entry; null when there is none.
        /// </summary>
        static string Xvfb => (Environment.GetEnvironmentVariable("PATH") ?? "").Split(':')
            .Select(dir => Path.Combine(dir, "Xvfb")).FirstOrDefault(File.Exists);

        internal static bool Available => HasDisplay || Xvfb != null;

        /// <summary>Without DISPLAY, starts a private Xvfb and points DISPLAY at it; a shell stops it once
        /// this process has ended.</summary>
        internal static void Ensure()
        {
            if (HasDisplay) return;
            // Display numbers start at 90; a /tmp/.X<n>-lock file marks a number in use, so the
            // first one without a lock file is taken.
            int n = 90;
            while (File.Exists("/tmp/.X" + n + "-lock")) n++;
            int self = Process.GetCurrentProcess().Id;
            // The shell starts Xvfb in the background, checks every second whether this process is
            // still alive and kills Xvfb ($!) once it is gone.
            Process.Start(new ProcessStartInfo("/bin/sh", "-c '" + Xvfb + " :" + n + " -nolisten tcp 2>/dev/null & " +
                "while kill -0 " + self + " 2>/dev/null; do sleep 1; done; kill $!'") { UseShellExecute = false });
            // Waits up to about 10 s for Xvfb's socket in /tmp/.X11-unix before pointing DISPLAY
            // at it.
            for (int i = 0; i < 100 && !File.Exists("/tmp/.X11-unix/X" + n); i++) Thread.Sleep(100);
            Environment.SetEnvironmentVariable("DISPLAY", ":" + n);
        }
    }
}
