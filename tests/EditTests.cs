/*
 * Drives the editing screens through the game's scripted commands: renaming, relinking and
 * deleting phrases and categories, and adding phrases, categories and words through their pop-up
 * panels. Each test then checks the resulting database rows, copied local files and on-screen
 * feedback. Commands are strings passed to game.Do ("click", "type", "toggle", "select", "file",
 * "key") that name objects by hierarchy path. The helpers turn list containers into item paths or
 * display texts. Each test opens its own Game against the shared fixture, whose folder supplies
 * the source media chosen through the file dialog.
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
    public class EditTests
    {
        const string Phrases = "Canvas/EditPhrasesPage";
        const string Categories = "Canvas/EditCategoriesPage";
        /// <summary>
        /// Option index passed to the letters dropdown by the select command.
        /// </summary>
        const string G = "6";

        readonly ServerFixture _server;
        public EditTests(ServerFixture server) { _server = server; }

        /// <summary>
        /// Path of a source media file in the fixture server's CL package folder, given as the
        /// answer to the file dialog.
        /// </summary>
        string Asset(string file) => Path.Combine(_server.Folder, "CL", "assets", file);

        /// <summary>
        /// Display texts of a list's children in list order, read from each child's Text object.
        /// </summary>
        static string[] Names(Game game, string list) => game.Children(list).Select(p => game.Text(p + "/Text")).ToArray();

        /// <summary>
        /// Path of the first child whose Text equals name; First throws when nothing matches, which
        /// fails the test at that point.
        /// </summary>
        static string Item(Game game, string list, string name) => game.Children(list).First(p => game.Text(p + "/Text") == name);

        /// <summary>
        /// Builds a path inside the current package's local asset tree, where edited and uploaded
        /// media are written.
        /// </summary>
        static string Local(Game game, params string[] parts) => Path.Combine(new[] { game.Data, "local", "SL_Chile_CL", "assets" }.Concat(parts).ToArray());

        // J16
        [Fact]
        public void APhraseCanBeRenamedGivenAVideoLinkedAndDeleted()
        {
            using var game = new Game(_server).Play();
            game.Do("click Canvas/Tabs/EditPhrasesTab");
            var dropdown = game.Get<TMP_Dropdown>(Phrases + "/_phrasesDropdown");
            // The dropdown lists the three seeded phrases alphabetically. The associated words
            // shown belong to "Buenos días, mamá", so that phrase starts out selected.
            Assert.Equal(new[] { "Buenos días, mamá", "El gato y el perro", "Mi mamá toma café" }, dropdown.options.Select(o => o.text));
            var associated = Phrases + "/AssociatedWords/Viewport/_associatedWordsScrollViewContent";
            Assert.Equal(new[] { "buenos días", "mamá" }, Names(game, associated));

            // Confirming a rename copies the phrase's package video into the local phrases folder
            // under its existing file name.
            game.Do($"click {Phrases}/_editPhraseNameButton");
            game.Do($"type {Phrases}/_phraseNameInputField Hola, mamá");
            game.Do($"click {Phrases}/_editPhraseNameConfirmButton");
            Assert.Equal("Hola, mamá", dropdown.options[dropdown.value].text);
            Assert.True(File.Exists(Local(game, "phrases", "buenos_dias_mama.mp4")));
            game.Do($"click {Phrases}/_editPhraseNameButton");
            game.Do($"type {Phrases}/_phraseNameInputField Adiós, mamá");
            game.Do($"click {Phrases}/_editPhraseNameConfirmButton");
            Assert.Equal("Adiós, mamá", dropdown.options[dropdown.value].text);
            // A name that differs from the stored one only in letter case is not applied, and the
            // field shows the stored name again.
            game.Do($"click {Phrases}/_editPhraseNameButton");
            game.Do($"type {Phrases}/_phraseNameInputField ADIÓS, MAMÁ");
            game.Do($"click {Phrases}/_editPhraseNameConfirmButton");
            Assert.Equal("Adiós, mamá", game.Get<TMP_InputField>(Phrases + "/_phraseNameInputField").text);
            // Cancel throws away the typed text and makes the field non-interactable again.
            game.Do($"click {Phrases}/_editPhraseNameButton");
            game.Do($"type {Phrases}/_phraseNameInputField Otra");
            game.Do($"click {Phrases}/_editPhraseNameCancelButton");
            Assert.Equal("Adiós, mamá", game.Get<TMP_InputField>(Phrases + "/_phraseNameInputField").text);
            Assert.False(game.Get<TMP_InputField>(Phrases + "/_phraseNameInputField").interactable);

            // The video picker refuses a .png, the Execute reply starts with "refused", and the
            // dialog stays open so another file can be chosen.
            game.Do($"click {Phrases}/UploadVideoButton");
            Assert.StartsWith("refused", game.Session.Execute("file " + Asset("words/sol.png")));
            Assert.True(NativeFileDialog.FileDialog.IsOpen);
            // The accepted video is stored locally under a name that begins with the phrase name
            // and an underscore; the rest of the name isn't checked.
            game.Do("file " + Asset("words/sol_hands.mp4"));
            Assert.StartsWith(Local(game, "phrases", "Adiós, mamá_"), game.Get<VideoPlayer>(Phrases + "/_phraseVideoDisplay").url);
            Assert.Equal("Video de manos cargado", game.Text(Phrases + "/_feedbackImage/_feedbackText"));
            // A slash in the phrase name becomes an underscore in the stored file name, so "Sí/No"
            // gives "Sí_No_…", while the accented letters are kept.
            game.Do($"click {Phrases}/_editPhraseNameButton");
            game.Do($"type {Phrases}/_phraseNameInputField Sí/No");
            game.Do($"click {Phrases}/_editPhraseNameConfirmButton");
            game.Do($"click {Phrases}/UploadVideoButton");
            game.Do("file " + Asset("words/sol_hands.mp4"));
            Assert.StartsWith(Local(game, "phrases", "Sí_No_"), game.Get<VideoPlayer>(Phrases + "/_phraseVideoDisplay").url);

            // A letter key selects the matching entry of the letters dropdown, so pressing g shows
            // "G".
            game.Do("key g");
            Assert.Equal("G", game.Get<TMP_Dropdown>(Phrases + "/_lettersDropdown").options[game.Get<TMP_Dropdown>(Phrases + "/_lettersDropdown").value].text);
            // Adding gato inserts it into the associated list, which stays sorted by name.
            game.Do($"toggle {Item(game, Phrases + "/WordsToAssociate/Viewport/_wordsToAssociateScrollViewContent", "gato")}");
            game.Do($"click {Phrases}/_addWordButton");
            Assert.Equal(new[] { "buenos días", "gato", "mamá" }, Names(game, associated));
            // After the selected word is removed nothing is selected, and the remove button is
            // inactive.
            game.Do($"toggle {Item(game, associated, "buenos días")}");
            game.Do($"click {Phrases}/_removeWordButton");
            Assert.Equal(new[] { "gato", "mamá" }, Names(game, associated));
            Assert.False(game.Active(Phrases + "/_removeWordButton"));

            // Deleting needs a confirmation in its panel; afterwards the panel is hidden and the
            // phrase is gone from the dropdown.
            game.Do($"click {Phrases}/_deletePhraseButton");
            game.Do($"click {Phrases}/_deletePhrasePanel/ConfirmDeleteButton");
            Assert.Equal(new[] { "El gato y el perro", "Mi mamá toma café" }, dropdown.options.Select(o => o.text));
            Assert.False(game.Active(Phrases + "/_deletePhrasePanel"));

            // A phrase added straight through the database has no video. With the two phrases left
            // and this one in alphabetical order, option index 2 is "Sin video", and selecting it
            // stops playback.
            DatabaseManager.Instance.AddNewPhrase(new PhraseData { name = "Sin video", is_local = 1 });
            game.Restart();
            game.Enter();
            game.Do("click Canvas/Tabs/EditPhrasesTab");
            // Half a second of play time passes before playback is checked.
            game.Run(0.5f);
            Assert.True(game.Get<VideoPlayer>(Phrases + "/_phraseVideoDisplay").isPlaying);
            game.Do($"select {Phrases}/_phrasesDropdown 2");
            Assert.False(game.Get<VideoPlayer>(Phrases + "/_phraseVideoDisplay").isPlaying);
        }

        // J17
        [Fact]
        public void AddingAPhraseSavesItsLinksAndSelectsIt()
        {
            using var game = new Game(_server).Play();
            game.Do("click Canvas/Tabs/EditPhrasesTab");
            game.Do($"click {Phrases}/AddPhraseButton");
            var panel = "Canvas/AddPhrasePanel(Clone)";
            game.Do($"type {panel}/_nameInputField Adiós sol");
            // The add button stays disabled while no video is chosen, even though a name is typed.
            Assert.False(game.Get<Button>(panel + "/_addPhraseButton").interactable);
            game.Do($"click {panel}/UploadVideoButton");
            game.Do("file " + Asset("words/sol_hands.mp4"));
            game.Do($"select {panel}/_lettersDropdown 18");
            game.Do($"toggle {Item(game, panel + "/WordsToAssociate/Viewport/_wordsToAssociateScrollViewContent", "sol")}");
            game.Do($"click {panel}/_addWordButton");
            Assert.Equal(new[] { "sol" }, Names(game, panel + "/AssociatedWords/Viewport/_associatedWordsScrollViewContent"));
            // Submitting closes the panel and selects the new phrase. Exactly one video is
            // written, named from the phrase with spaces turned into underscores and ending in
            // "_video.mp4", and the link to sol is stored.
            game.Do($"click {panel}/_addPhraseButton");

            Assert.Null(game.Find(panel));
            var dropdown = game.Get<TMP_Dropdown>(Phrases + "/_phrasesDropdown");
            Assert.Equal("Adiós sol", dropdown.options[dropdown.value].text);
            Assert.Equal("Adiós sol", game.Get<TMP_InputField>(Phrases + "/_phraseNameInputField").text);
            Assert.Equal(new[] { "sol" }, Names(game, Phrases + "/AssociatedWords/Viewport/_associatedWordsScrollViewContent"));
            Assert.Equal("Frase agregada", game.Text(Phrases + "/_feedbackImage/_feedbackText"));
            Assert.Single(Directory.GetFiles(Local(game, "phrases"), "Adiós_sol_*_video.mp4"));
            Assert.Equal(new[] { "Adiós sol" }, DatabaseManager.Instance.GetPhrasesFromWord(DatabaseManager.Instance.SearchWords("sol").Single()).Select(p => p.name));
            // A letter key pressed after the panel has closed must leave no WordItem clone
            // anywhere in the scene.
            game.Do("key m");
            Assert.Null(game.Find("WordItem(Clone)"));
        }

        // J18
        [Fact]
        public void ACategoryCanBeRenamedGivenAPictureLinkedAndDeleted()
        {
            using var game = new Game(_server).Play();
            game.Do("click Canvas/Tabs/EditCategoriesTab");
            var list = Categories + "/Categories/Viewport/_categoryScrollViewContent";
            Assert.Equal(new[] { "Animales", "Familia", "Naturaleza" }, Names(game, list));
            game.Do($"toggle {Item(game, list, "Familia")}");
            // Images are told apart by texture width; the seeded Familia picture is 302 wide.
            Assert.Equal(302, game.Get<Image>(Categories + "/_categoryImage").sprite.texture.width);
            var associated = Categories + "/AssociatedWords/Viewport/_associatedWordsScrollViewContent";
            Assert.Equal(new[] { "mamá", "niño", "papá" }, Names(game, associated));

            game.Do($"click {Categories}/_editCategoryNameButton");
            game.Do($"type {Categories}/_categoryNameInputField Parientes");
            game.Do($"click {Categories}/_editCategoryNameConfirmButton");
            // The rename copies the category's package image into the local categories folder.
            Assert.Contains("Parientes", Names(game, list));
            Assert.True(File.Exists(Local(game, "categories", "familia.png")));

            // Uploading gato.png replaces the picture (width 205), and the local familia.png
            // copied by the rename is deleted.
            game.Do($"click {Categories}/UploadImageButton");
            game.Do("file " + Asset("words/gato.png"));
            Assert.Equal(205, game.Get<Image>(Categories + "/_categoryImage").sprite.texture.width);
            Assert.Equal("Imagen cargada", game.Text(Categories + "/_feedbackImage/_feedbackText"));
            Assert.False(File.Exists(Local(game, "categories", "familia.png")));

            // gato is added to the associated words, and the list stays alphabetical.
            game.Do($"select {Categories}/_lettersDropdown {G}");
            game.Do($"toggle {Item(game, Categories + "/WordsToAssociate/Viewport/_wordsToAssociateScrollViewContent", "gato")}");
            game.Do($"click {Categories}/_addWordButton");
            Assert.Equal(new[] { "gato", "mamá", "niño", "papá" }, Names(game, associated));
            game.Do($"toggle {Item(game, associated, "niño")}");
            game.Do($"click {Categories}/_removeWordButton");
            Assert.Equal(new[] { "gato", "mamá", "papá" }, Names(game, associated));

            // After the deletion is confirmed, the first remaining category, Animales, is
            // selected.
            game.Do($"click {Categories}/_deleteCategoryButton");
            game.Do($"click {Categories}/_deleteCategoryPanel/ConfirmDeleteButton");
            Assert.Equal(new[] { "Animales", "Naturaleza" }, Names(game, list));
            Assert.True(game.Get<Toggle>(Item(game, list, "Animales")).isOn);
        }

        // J19
        [Fact]
        public void AddingACategorySavesItAndSelectsIt()
        {
            using var game = new Game(_server).Play();
            game.Do("click Canvas/Tabs/EditCategoriesTab");
            game.Do($"click {Categories}/AddCategoryButton");
            var panel = "Canvas/AddCategoryPanel(Clone)";
            // The name is typed in lowercase; the list check below expects "Bebidas", so the name
            // is stored capitalised and sorted among the others.
            game.Do($"type {panel}/_nameInputField bebidas");
            game.Do($"click {panel}/UploadImageButton");
            game.Do("file " + Asset("words/cafe.png"));
            // The preview shows the chosen cafe.png, whose width is 204; the category page shows
            // the same image after saving.
            Assert.Equal(204, game.Get<Image>(panel + "/_imagePreview").sprite.texture.width);
            game.Do($"select {panel}/_lettersDropdown 2");
            game.Do($"toggle {Item(game, panel + "/WordsToAssociate/Viewport/_wordsToAssociateScrollViewContent", "café")}");
            game.Do($"click {panel}/_addWordButton");
            game.Do($"click {panel}/_addCategoryButton");

            Assert.Null(game.Find(panel));
            var list = Categories + "/Categories/Viewport/_categoryScrollViewContent";
            Assert.Equal(new[] { "Animales", "Bebidas", "Familia", "Naturaleza" }, Names(game, list));
            Assert.True(game.Get<Toggle>(Item(game, list, "Bebidas")).isOn);
            Assert.Equal(new[] { "café" }, Names(game, Categories + "/AssociatedWords/Viewport/_associatedWordsScrollViewContent"));
            Assert.Equal("Categoría agregada", game.Text(Categories + "/_feedbackImage/_feedbackText"));
            Assert.Equal(204, game.Get<Image>(Categories + "/_categoryImage").sprite.texture.width);
            // A letter key pressed after the panel has closed must leave no WordItem clone in the
            // scene.
            game.Do("key m");
            Assert.Null(game.Find("WordItem(Clone)"));
        }

        // J20
        [Fact]
        public void AddingAWordCopiesItsFilesAndSearchFindsIt()
        {
            using var game = new Game(_server).Play();
            game.Do("click Canvas/Tabs/AddWordButton");
            var panel = "Canvas/AddWordPanel(Clone)";
            game.Do($"type {panel}/_nameInputField Sapo");
            game.Do($"click {panel}/LoadImageButton");
            game.Do("file " + Asset("words/sol.png"));
            game.Do($"click {panel}/LoadHandsVideoButton");
            game.Do("file " + Asset("words/sol_hands.mp4"));
            game.Do($"click {panel}/LoadMouthVideoButton");
            // A file command with no path cancels the dialog, so the next click reopens it for the
            // real mouth video.
            game.Do("file");
            game.Do($"click {panel}/LoadMouthVideoButton");
            game.Do("file " + Asset("words/casa_mouth.mp4"));
            game.Do($"click {panel}/_addWordButton");
            Assert.Null(game.Find(panel));

            // The typed "Sapo" is stored as lowercase "sapo" and marked local, and both copied
            // videos exist in the local words folder.
            var sapo = DatabaseManager.Instance.SearchWords("sap").Single();
            Assert.Equal("sapo", sapo.name);
            Assert.Equal(1, sapo.is_local);
            Assert.True(File.Exists(Local(game, "words", sapo.video_hands)));
            // The stored mouth video name is the word, an underscore, 17 digits and "_mouth.mp4".
            Assert.Matches(@"^sapo_\d{17}_mouth\.mp4$", sapo.video_mouth);
            Assert.True(File.Exists(Local(game, "words", sapo.video_mouth)));
            // Submitting the search shows sapo in the presenting panel with the image copied from
            // sol.png (width 211).
            game.Do($"type {Game.Words}/_searchInputField sapo");
            game.Do($"submit {Game.Words}/_searchInputField");
            Assert.Equal("sapo", game.Text(Game.Presenting + "/_wordText"));
            Assert.Equal(211, game.Get<Image>(Game.Presenting + "/_wordImage").sprite.texture.width);
        }

        [Fact]
        public void AWordWithACharacterOutsideTheDictionaryIsRefused()
        {
            using var game = new Game(_server).Play();
            game.Do("click Canvas/Tabs/AddWordButton");
            var panel = "Canvas/AddWordPanel(Clone)";
            // "caf3" contains a character outside the dictionary. The add button stays disabled
            // until the required hands video is also chosen.
            game.Do($"type {panel}/_nameInputField caf3");
            game.Do($"click {panel}/LoadImageButton");
            game.Do("file " + Asset("words/sol.png"));
            Assert.False(game.Get<Button>(panel + "/_addWordButton").interactable);
            game.Do($"click {panel}/LoadHandsVideoButton");
            game.Do("file " + Asset("words/sol_hands.mp4"));
            // Only on submit is the name checked against the dictionary; the error is shown and
            // nothing is stored.
            game.Do($"click {panel}/_addWordButton");
            Assert.Equal("La palabra tiene letras que no están en el diccionario", game.Text(panel + "/_feedbackMessage/_feedbackText"));
            Assert.Empty(DatabaseManager.Instance.SearchWords("caf3"));
            // The feedback message is hidden once a little over 3 seconds have passed.
            game.Run(3.1f);
            Assert.False(game.Active(panel + "/_feedbackMessage"));
            // Searching for the unaccented "mama papa" finds exactly one word, so the accents in
            // the typed name don't block the match.
            game.Do($"type {panel}/_nameInputField  mamá papá");
            game.Do($"click {panel}/_addWordButton");
            Assert.Single(DatabaseManager.Instance.SearchWords("mama papa"));
        }
    }
}
