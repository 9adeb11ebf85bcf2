/*
 * Checks the game scene end to end after a package is entered. The first entry copies the package
 * database into the local tree, and local edits survive both a restart and a package update merge.
 * The dictionary and stories pages are checked as they step through their lists, the stories tab
 * as it appears only for packages that have stories, and the interface texts as they come from the
 * package. Layout helpers are checked against size changes, and a failing user32 window call is
 * shown not to stop play. Package updates are simulated by changing the fixture server's version,
 * and rows.sql for one case, inside try/finally so the next test sees 1.0.0 again.
 */
using System.IO;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.Video;
using Xunit;

namespace Tests
{
    [Collection("game")]
    public class GameSceneTests
    {
        const string Dictionary = "Canvas/DictionaryPage";
        const string FilterZone = Dictionary + "/_fileterZoneScrollView/Viewport/_fileterZoneContentParent";
        const string WordList = Dictionary + "/_wordScrollView/Viewport/_wordScrollViewContent";
        const string Stories = "Canvas/StoriesPage";
        const string Story = Stories + "/ChapterController/_storyContainer";

        readonly ServerFixture _server;
        public GameSceneTests(ServerFixture server) { _server = server; }

        // J5
        [Fact]
        public void EnterCopiesThePackageDatabaseOnceAndLoadsTheGameScene()
        {
            // Play enters the Chile package, whose database is copied to local/SL_Chile_CL/data
            // and loaded, giving the 3 seeded categories.
            using var game = new Game(_server).Play();
            Assert.Equal("Game Scene", game.Scene);
            Assert.Equal("SL_Chile_CL", PackageManager.Instance.CurrentPackage);
            var copy = Path.Combine(game.Data, "local", "SL_Chile_CL", "data", "SL_Chile_CL_bytes.bytes");
            Assert.True(File.Exists(copy));
            Assert.True(DatabaseManager.Instance.IsDatabaseLoaded);
            Assert.Equal(3, DatabaseManager.Instance.GetAllCategoryItems().Count);

            // A removal made before the restart is still there after re-entering (12 words become
            // 11), so the second entry uses the local copy instead of copying the package database
            // again.
            DatabaseManager.Instance.RemoveWord(DatabaseManager.Instance.SearchWords("perro").Single());
            game.Restart();
            game.Enter();
            Assert.Empty(DatabaseManager.Instance.SearchWords("perro"));
            Assert.Equal(11, DatabaseManager.Instance.GetAllWords().Count);
        }

        // J4
        [Fact]
        public void UpdatingAPackageKeepsTheLocalEdits()
        {
            using var game = new Game(_server).Play();
            var db = DatabaseManager.Instance;
            // Builds local state before the update: two new words, each linked to a category and
            // to a new phrase, an edited package phrase and word, a removed package word, and a
            // removed category link.
            var sapo = new WordData { name = "sapo", image = "sapo.png", video_hands = "sapo_hands.mp4", is_local = 1, createdAt = System.DateTime.Now, updatedAt = System.DateTime.Now };
            db.AddNewWord(sapo);
            var animals = db.GetAllCategoryItems().Single(c => c.name == "Animales");
            db.AssociateWordToCategory(sapo, animals);
            var phrase = db.AddNewPhrase(new PhraseData { name = "El sapo salta", video = "sapo.mp4", is_local = 1 });
            db.AssociateWordToPhrase(sapo, phrase);
            var rana = new WordData { name = "rana", image = "rana.png", video_hands = "rana_hands.mp4", is_local = 1, createdAt = System.DateTime.Now, updatedAt = System.DateTime.Now };
            db.AddNewWord(rana);
            db.AssociateWordToCategory(rana, db.GetAllCategoryItems().Single(c => c.name == "Familia"));
            db.AssociateWordToPhrase(rana, db.AddNewPhrase(new PhraseData { name = "La rana nada", video = "rana.mp4", is_local = 1 }));
            var edited = db.GetAllPhrases().Single(p => p.name == "El gato y el perro");
            edited.name = "El gato y el ratón";
            db.UpdatePhrase(edited);
            var gato = db.SearchWords("gato").Single();
            gato.name = "gatito";
            db.UpdateWord(gato);
            db.RemoveWord(db.SearchWords("luna").Single());
            db.RemoveWordFromCategory(db.SearchWords("sol").Single(), db.GetAllCategoryItems().Single(c => c.name == "Naturaleza"));
            game.Restart();

            // The 1.1.0 package is simulated by appending new word, phrase and category rows to
            // the server's rows.sql. The finally block writes the earlier text back and resets the
            // version, even when the download throws.
            var rows = Path.Combine(_server.Folder, "CL", "rows.sql");
            var original = File.ReadAllText(rows);
            try
            {
                File.AppendAllText(rows, "INSERT INTO Words (id, name, image, video_hands, original_id) VALUES (13, 'zorro', 'zorro.png', 'zorro_hands.mp4', 13);\n"
                    + "INSERT INTO Phrases (id, name, video, original_id) VALUES (4, 'El zorro corre', 'el_zorro_corre.mp4', 4);\n"
                    + "INSERT INTO Categories (id, name, image, original_id) VALUES (4, 'Comida', 'comida.png', 4);\n");
                _server.SetVersion("CL", "1.1.0");
                game.ListPackages();
                // The download is started from the package list, and the test waits until the
                // loading window is inactive.
                game.Do($"click {game.Row("Chile")}/_downloadButton");
                game.Until(() => !game.Active("Canvas/_loadingWindow"));
            }
            finally
            {
                File.WriteAllText(rows, original);
                _server.SetVersion("CL", "1.0.0");
            }
            // The downloaded version is recorded in PlayerPrefs under "Downloaded_Packages".
            Assert.Contains("1.1.0", PlayerPrefs.GetString("Downloaded_Packages"));
            game.Run(0.1f);
            game.Enter();
            db = DatabaseManager.Instance;
            Assert.Equal(new[] { "zorro" }, db.SearchWords("zo").Select(w => w.name));
            // Package rows keep their ids, with zorro at 13, so the locally added sapo ends up
            // after them with id 14.
            var merged = db.SearchWords("sapo").Single();
            Assert.Equal(14, merged.id);
            // Links of local words follow their new ids. sapo stays in Animales and its phrase,
            // and rana stays only in Familia and its own phrase, so no link is moved to the wrong
            // word.
            var animalWords = db.GetWordsFromCategory(db.GetAllCategoryItems().Single(c => c.name == "Animales")).Select(w => w.name);
            Assert.Contains("sapo", animalWords);
            Assert.DoesNotContain("rana", animalWords);
            Assert.Equal(new[] { "rana" }, db.GetWordsFromCategory(db.GetAllCategoryItems().Single(c => c.name == "Familia")).Select(w => w.name).Where(n => n == "rana" || n == "sapo"));
            Assert.Equal(new[] { "sapo" }, db.GetWordsFromPhrase(db.GetAllPhrases().Single(p => p.name == "El sapo salta")).Select(w => w.name));
            Assert.Equal(new[] { "rana" }, db.GetWordsFromPhrase(db.GetAllPhrases().Single(p => p.name == "La rana nada")).Select(w => w.name));
            // Local edits win over the package: the renamed phrase stays local, gato stays gatito,
            // luna stays removed, and sol stays unlinked from Naturaleza.
            Assert.Equal(1, db.GetAllPhrases().Single(p => p.name == "El gato y el ratón").is_local);
            Assert.Equal(new[] { "gatito" }, db.SearchWords("gat").Select(w => w.name));
            Assert.Empty(db.SearchWords("luna"));
            Assert.DoesNotContain(db.GetWordsFromCategory(db.GetAllCategoryItems().Single(c => c.name == "Naturaleza")), w => w.name == "sol");
        }

        [Fact]
        public void TheMergeDropsRowsCreatedAndDeletedLocally()
        {
            using var game = new Game(_server).Play();
            var db = DatabaseManager.Instance;
            // A word and a category created and then removed locally must not come back after the
            // 1.2.0 update, which adds no rows; the word count returns to the seeded 12.
            var word = new WordData { name = "sapo", image = "sapo.png", video_hands = "sapo_hands.mp4", is_local = 1 };
            db.AddNewWord(word);
            db.RemoveWord(word);
            var category = db.AddNewCategory(new CategoryItem { name = "Casas", image = "casas.png", is_local = 1 });
            db.RemoveCategory(category);
            game.Restart();
            _server.SetVersion("CL", "1.2.0");
            try
            {
                game.Download("Chile");
            }
            finally
            {
                _server.SetVersion("CL", "1.0.0");
            }
            game.Enter();
            Assert.Empty(DatabaseManager.Instance.SearchWords("sapo"));
            Assert.Equal(12, DatabaseManager.Instance.GetAllWords().Count);
            Assert.DoesNotContain(DatabaseManager.Instance.GetAllCategoryItems(), c => c.name == "Casas");
        }

        // J14
        [Fact]
        public void TheDictionaryPageListsLettersOrCategoriesAndTheirWords()
        {
            using var game = new Game(_server).Play();
            game.Do("click Canvas/Tabs/DictionaryTab");
            var letters = game.Children(FilterZone).ToList();
            // In this letter list letters[2] is C and letters[5] is M.
            Assert.Equal(new[] { "A", "B", "C", "G", "L", "M", "N", "P", "S" }, letters.Select(p => game.Text(p + "/textContainer/textLabel")));
            // Choosing C lists café then casa. The first word is selected automatically, and its
            // hands video is loaded.
            game.Do($"toggle {letters[2]}");
            Assert.Equal(new[] { "café", "casa" }, game.Children(WordList).Select(p => game.Text(p + "/Text")));
            Assert.True(game.Get<Toggle>(game.Children(WordList).First()).isOn);
            Assert.EndsWith("cafe_hands.mp4", game.Get<VideoPlayer>(Dictionary + "/_dynamicVideoDisplay").url);
            // M has a single word, which is selected and loads its own hands video.
            game.Do($"toggle {letters[5]}");
            Assert.True(game.Get<Toggle>(game.Children(WordList).Single()).isOn);
            Assert.EndsWith("mama_hands.mp4", game.Get<VideoPlayer>(Dictionary + "/_dynamicVideoDisplay").url);

            // Category mode shows three icons without text labels; the first, Animales, has an
            // icon 301 wide.
            game.Do($"click {Dictionary}/CategoryModeButton");
            var categories = game.Children(FilterZone).ToList();
            Assert.Equal(3, categories.Count);
            Assert.Equal(301, game.Get<Image>(categories[0] + "/iconContainer/iconImage").sprite.texture.width);
            Assert.False(game.Active(categories[0] + "/textContainer"));
            // Hovering shows the category name in the shared popup, and unhovering hides the popup
            // again.
            game.Do($"hover {categories[0]}");
            Assert.Equal("Animales", game.Text(Dictionary + "/_fileterZoneScrollView/_categoryPopUp/_categoryPopUpText"));
            game.Do($"unhover {categories[0]}");
            Assert.False(game.Active(categories[0] + "/_categoryPopUp"));
            // categories[1] is Familia, whose words are listed alphabetically.
            game.Do($"toggle {categories[1]}");
            Assert.Equal(new[] { "mamá", "niño", "papá" }, game.Children(WordList).Select(p => game.Text(p + "/Text")));
        }

        // J15
        [Fact]
        public void AStoryOpensWithAToggleAChapterAndStepsThroughThem()
        {
            using var game = new Game(_server).Play();
            game.Do("click Canvas/Tabs/StoriesTab");
            var button = game.Children(Stories + "/Stories/Viewport/_scrollViewContent").Single();
            Assert.Equal("El sol y la luna", game.Text(button + "/Text"));
            game.Do("click " + button);
            Assert.Equal("El sol y la luna", game.Text(Stories + "/_titleText"));
            // The story has two chapters. The first shows only an image (width 501), and the full
            // assets container is hidden.
            Assert.Equal(2, game.Children(Story + "/_chapterSelectionContainer").Count());
            Assert.Equal(501, game.Get<Image>(Story + "/_onlyImageChapter").sprite.texture.width);
            Assert.False(game.Active(Story + "/_fullAssetsContainer"));

            // The second chapter shows image, video and text, and the chapter selector moves its
            // toggle to the last entry.
            game.Do($"click {Story}/NextChapterButton");
            Assert.False(game.Active(Story + "/_onlyImageChapter"));
            Assert.Equal(502, game.Get<Image>(Story + "/_fullAssetsContainer/_chapterImageContainer/_chapterImage").sprite.texture.width);
            Assert.EndsWith("cuento_2.mp4", game.Get<VideoPlayer>(Story + "/_fullAssetsContainer/_chapterVideoDisplayer").url);
            Assert.Equal("El sol sale de día y la luna sale de noche.", game.Text(Story + "/_fullAssetsContainer/_chapterText"));
            Assert.True(game.Get<Toggle>(game.Children(Story + "/_chapterSelectionContainer").Last()).isOn);

            // The first toggle goes back to chapter one, and Previous on the first chapter stays
            // there.
            game.Do($"toggle {game.Children(Story + "/_chapterSelectionContainer").First()}");
            Assert.True(game.Active(Story + "/_onlyImageChapter"));
            game.Do($"click {Story}/PreviousChapterButton");
            Assert.True(game.Active(Story + "/_onlyImageChapter"));
            // Next from the last chapter closes the story container and clears the title.
            game.Do($"click {Story}/NextChapterButton");
            game.Do($"click {Story}/NextChapterButton");
            Assert.False(game.Active(Story));
            Assert.Equal(string.Empty, game.Text(Stories + "/_titleText"));
        }

        [Fact]
        public void TheStoriesTabIsHiddenForAPackageWithoutStories()
        {
            // The Peru package has no stories, so its stories tab is hidden while the dictionary
            // tab stays visible.
            using var game = new Game(_server).Play("Peru");
            Assert.False(game.Active("Canvas/Tabs/StoriesTab"));
            Assert.True(game.Active("Canvas/Tabs/DictionaryTab"));
        }

        // J21
        [Fact]
        public void InterfaceTextsComeFromThePackage()
        {
            using var game = new Game(_server).Play();
            Assert.Equal("Buscar palabra", game.Text(Game.Words + "/SearchLabel"));
            Assert.Equal("Palabras", game.Text("Canvas/Tabs/WordsTab/Label"));
            game.Do($"hover {Game.Presenting}/RandomWordButton");
            Assert.Equal("Muestra una palabra al azar", game.Text(Game.Presenting + "/RandomWordButton/PopUpText(Clone)/Text"));
            game.Do($"unhover {Game.Presenting}/RandomWordButton");
            Assert.False(game.Active(Game.Presenting + "/RandomWordButton/PopUpText(Clone)"));
            game.Do("click Canvas/Tabs/AddWordButton");
            // The label text, including the rich-text color tag around the asterisk, comes from
            // the package unchanged.
            Assert.Equal("Nombre <color=#C50808>*</color>", game.Text("Canvas/AddWordPanel(Clone)/NameLabel"));
            Assert.Equal("Video de boca", game.Text("Canvas/AddWordPanel(Clone)/MouthVideoLabel"));

            game.Do($"type {Game.Words}/_searchInputField casa");
            game.Do($"submit {Game.Words}/_searchInputField");
            // Toggling once hides the notes, and toggling again shows the casa note.
            game.Do($"toggle {Game.Presenting}/HideNotesToggle");
            Assert.False(game.Active(Game.Presenting + "/_additionalInfoText"));
            game.Do($"toggle {Game.Presenting}/HideNotesToggle");
            Assert.Equal("Lugar donde se vive", game.Text(Game.Presenting + "/_additionalInfoText"));
        }

        // J22
        [Fact]
        public void LayoutHelpersScrollSizeAndWireTheCamera()
        {
            using var game = new Game(_server).Play();
            game.Do("click Canvas/Tabs/EditPhrasesTab");
            var letters = "Canvas/EditPhrasesPage/_lettersDropdown";
            // Option 20 is selected and the list opened; after a short wait the scrollbar is
            // expected at 1 − 17.5/21 ≈ 0.167, compared to 3 decimals. Selecting option 0 closes
            // the list.
            game.Do($"select {letters} 20");
            game.Do($"click {letters}");
            game.Run(0.1f);
            Assert.Equal(1f - 17.5f / 21f, game.Get<Scrollbar>(letters + "/Dropdown List/Scrollbar").value, 3);
            game.Do($"select {letters} 0");
            Assert.False(game.Active(letters + "/Dropdown List"));

            game.Do("click Canvas/Tabs/WordsTab");
            game.Do($"click {Game.Presenting}/FilterButton");
            // The Transparency overlay follows the canvas size: 1920×1080 at first, then 1280×720
            // once the canvas is resized and a little time has passed.
            var transparency = (RectTransform)game.Find(Game.Words + "/_filterControllerPanel/Transparency").transform;
            Assert.Equal(new Vector2(1920, 1080), transparency.sizeDelta);
            ((RectTransform)game.Find("Canvas").transform).sizeDelta = new Vector2(1280, 720);
            game.Run(0.1f);
            Assert.Equal(new Vector2(1280, 720), transparency.sizeDelta);

            // The letters list scrolls with sensitivity 5, and the canvas uses the main camera,
            // which must exist.
            Assert.Equal(5f, game.Get<ScrollRect>(Game.Words + "/_filterControllerPanel/Letters").scrollSensitivity);
            Assert.Same(Camera.main, game.Get<Canvas>("Canvas").worldCamera);
            Assert.NotNull(Camera.main);
        }

        // J23
        [Fact]
        public void TheWindowClampFailsQuietlyOnThisMachine()
        {
            using var game = new Game(_server).Play();
            // The user32 call fails exactly once, with a DllNotFoundException in the log. The game
            // keeps working: the constraints component stays on Window, key g still shows gato,
            // and quit ends the session.
            Assert.Single(game.Log, l => l.Contains("DllNotFoundException") && l.Contains("user32"));
            Assert.NotNull(game.Get<MacWindowSizeConstraints>("Window"));
            game.Do("key g");
            Assert.Equal("gato", game.Text(Game.Presenting + "/_wordText"));
            game.Do("quit");
        }
    }
}
