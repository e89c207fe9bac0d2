/*
 * Covers the story browser, the story upload form and the end-of-game panel, run against the
 * AiServerTest servers. Stories are seeded or read back through Servers.Stories, the AI side is
 * driven through StartAi and Ollama commands, and files are written to DataDir. The browser case
 * follows one full path: list, filter, show a story, then choose its title. That choice writes two
 * instruction files, creates a model named after the story and loads the PageIndex scene.
 */
using System.IO;
using System.Linq;
using Player;
using Servers;
using TMPro;
using UnityEngine;
using UnityEngine.SceneManagement;
using Xunit;

namespace Antigravity.Tests
{
    public class StoryTests : AiServerTest
    {
        [Fact]
        public void import_txt_dans_Unity_FiltersTheList_ShowsAStory_AndItsTitleGeneratesTheGameMasterThenLoadsPageIndex()
        {
            // Two stories with different style values let the filter below drop exactly one of
            // them.
            Servers.Stories.Add("Le Donjon Oublie", "Un donjon plein de pieges.", "donjon.txt", "Le Donjon Oublie\nTu te reveilles au fond d'un donjon.",
                "Fantasy", "Beaucoup", "Peu", "Courte", "Oui");
            Servers.Stories.Add("La Station Orbitale", "Une station en panne.", "station.txt", "La Station Orbitale\nL'alarme retentit.",
                "Science-fiction", "Peu", "Beaucoup", "Longue", "Non");
            StartAi();
            Ollama("pull", "llama3.2:3b");
            Start<import_txt_dans_Unity>();
            const string list = "import_txt_dans_Unity/fileListContainer";
            // Reads the label of the i-th cloned FilePanel; the bracketed index picks among the
            // siblings that share this name.
            string Title(int i) => Text($"{list}/FilePanel(Clone)[{i}]/BoutonTitreChoixHistoire/Text (TMP)");
            // The wait is needed because the list is filled from the server asynchronously, not on
            // Start.
            WaitFor(() => Find(list).transform.childCount == 2);
            Assert.Equal(("Le Donjon Oublie", "La Station Orbitale"), (Title(0), Title(1)));

            // The style options are added at runtime, with "Tous" first.
            Run("call import_txt_dans_Unity/styleDropdown.AddOptions Tous|Fantasy|Science-fiction");
            Run("select import_txt_dans_Unity/styleDropdown Science-fiction");
            // Choosing Science-fiction must leave only the station story.
            WaitFor(() => Find(list).transform.childCount == 1);
            Assert.Equal("La Station Orbitale", Title(0));
            // With a single panel left, the path needs no index.
            Assert.Equal("Une station en panne.", Text($"{list}/FilePanel(Clone)/TextSummary"));

            // The panel is hidden first so that the wait below shows it was the Bouton+ click that
            // opened it.
            Find("import_txt_dans_Unity/histoirePanel").SetActive(false);   // hidden until a story is shown
            Run($"click {list}/FilePanel(Clone)/Bouton+");
            WaitFor(() => Find("import_txt_dans_Unity/histoirePanel").activeSelf);
            Assert.Equal("La Station Orbitale", Text("import_txt_dans_Unity/histoireTitreTMP"));
            Assert.Equal("La Station Orbitale\nL'alarme retentit.", Text("import_txt_dans_Unity/fullTextTMP"));

            StartModelTab();
            string loaded = null;
            // Records the name of the next scene to load. The handler is removed right after the
            // wait so it cannot fire in later cases.
            System.Action<Scene, LoadSceneMode> onLoaded = (scene, mode) => loaded = scene.name;
            SceneManager.sceneLoaded += onLoaded;
            Run($"click {list}/FilePanel(Clone)/BoutonTitreChoixHistoire");
            WaitFor(() => loaded != null);
            SceneManager.sceneLoaded -= onLoaded;
            Assert.Equal("PageIndex", loaded);
            // The chosen story's full text is written to Instructions.txt.
            Assert.Equal("La Station Orbitale\nL'alarme retentit.", File.ReadAllText(Path.Combine(DataDir, "Instructions.txt")));
            // The game-master instruction file gets StorySite.ShadowText, not the story text.
            Assert.Equal(StorySite.ShadowText, File.ReadAllText(Path.Combine(DataDir, "Instruction-mj.txt")));
            // The model is named after the title with spaces turned into underscores, with the
            // ":latest" tag.
            Assert.Contains("La_Station_Orbitale:latest", ModelNames());
        }

        [Fact]
        public void FileUploader_SendsTheEditedStoryWithItsFilters_ElseSaysNoFileIsChosen()
        {
            var uploader = Start<FileUploader>();
            Run("click FileUploader/uploadButton");
            // An upload with no file chosen only logs this error.
            Assert.Contains("Aucun fichier sélectionné !", Errors);

            // The scene's filter choices, and the file chosen in the editor's file panel.
            foreach (var (dropdown, options) in new[] { ("style", "Fantasy|Science-fiction"), ("combat", "Peu|Beaucoup"),
                ("reflection", "Peu|Beaucoup"), ("duration", "Courte|Longue"), ("magic", "Oui|Non") })
                Run($"call FileUploader/{dropdown}Dropdown.AddOptions {options}");
            string file = Path.Combine(DataDir, "donjon.txt");
            File.WriteAllText(file, "Le Donjon Oublie\nTu te reveilles au fond d'un donjon.");
            // The "file" command supplies the path that the editor's file panel would return.
            Run("file " + file);
            Run("click FileUploader/selectFileButton");
            // Only the file name is shown, not the full path.
            Assert.Equal("donjon.txt", uploader.filePathText.text);

            Run("click FileUploader/modifierFichierButton");
            Assert.True(Find("FileUploader/editPanel").activeSelf);
            // The edit panel takes the file's first line as the title and the remaining lines as
            // the body.
            Assert.Equal("Modifier : Le Donjon Oublie", Find("FileUploader/editPanelTitleText").GetComponent<TMP_Text>().text);
            Assert.Equal("Tu te reveilles au fond d'un donjon.", Find("FileUploader/editPanelTextField").GetComponent<TMP_InputField>().text);
            // The select command is used here to replace the body text of the input field.
            Run("select FileUploader/editPanelTextField Tu te reveilles dans une crypte.");

            Run("type FileUploader/titleInput Le Donjon Oublie");
            Run("type FileUploader/summaryInput Un donjon plein de pieges.");
            Run("select FileUploader/combatDropdown Beaucoup");
            Run("select FileUploader/durationDropdown Longue");
            Run("click FileUploader/uploadButton");
            // The preview empties once the upload is done, so the wait marks completion.
            WaitFor(() => uploader.filePreview.text == "");

            var story = Servers.Stories.Stories.Single();
            Assert.Equal(("Le Donjon Oublie", "Un donjon plein de pieges.", "donjon.txt"), (story.Title, story.Summary, story.FileName));
            // The sent text is the original first line followed by the edited body.
            Assert.Equal("Le Donjon Oublie\nTu te reveilles dans une crypte.", story.Text);
            // Dropdowns left untouched send their first option, so style stays Fantasy, reflection
            // Peu and magic Oui.
            Assert.Equal(new[] { "Fantasy", "Beaucoup", "Peu", "Longue", "Oui" },
                new[] { "style", "combat", "reflection", "duration", "magic" }.Select(f => story.Values[f]));
            // After the upload the path label returns to its no-file text.
            Assert.Equal("Aucun fichier sélectionné", uploader.filePathText.text);
        }

        [Fact]
        public void StopGamePanelHandler_NoGoesOnWithAChatMessage_YesEndsOllamaAndReloadsTheScene()
        {
            // The using block disposes of the ollama serve process even if an assertion fails.
            using (var ollama = StartOllamaServe())
            {
                Start<StopGamePanelHandler>();
                Run("click StopGamePanelHandler/buttonNo");
                // "No" hides the panel and posts a continue message into the chat.
                Assert.False(Find("StopGamePanelHandler").activeSelf);
                Assert.Equal("Le joueur a choisi de continuer la partie.",
                    Find("ChatUI/contentParent/MessageTemplate(Clone)/Body").GetComponent<TextMeshProUGUI>().text);

                // The panel is reopened before the Yes case is tried.
                Run("call StopGamePanelHandler.OpenPanel");
                Run("click StopGamePanelHandler/buttonYes");
                // "Yes" must end the ollama process within two seconds.
                Assert.True(ollama.WaitForExit(2000));
                // After the scene reload, the panel no longer exists at its path.
                Assert.Null(Commands.FindPath("StopGamePanelHandler"));
            }
        }
    }
}
