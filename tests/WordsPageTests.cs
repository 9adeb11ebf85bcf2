/*
 * Checks the words page by downloading the Chile sample package, entering the game scene, and then
 * typing, pressing keys and clicking through the page. The tests cover accent- and case-folding
 * search with suggestions, letter keys that jump to a word, and the random word button. They also
 * cover the letter and category filter panel, the media toggles, the phrases panel and the
 * complete-the-word game. Most steps go through the harness's text commands, and a few call
 * DatabaseManager.Instance or FilterController directly to set filters or edit categories. The
 * expected words, phrases, file names and picture widths come from the sample package, and each
 * test starts on a fresh data folder.
 */
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.Video;
using Xunit;

namespace Tests
{
    [Collection("game")]
    public class WordsPageTests
    {
        /// <summary>
        /// These paths hang under Game.Words and are resolved from the scene root, as Game.Find
        /// expects.
        /// </summary>
        const string Search = Game.Words + "/_searchInputField";
        const string Suggestions = Game.Words + "/_suggestionsPanel/_suggestionsContent";
        const string Filter = Game.Words + "/_filterControllerPanel";
        const string Letters = Filter + "/Letters/Viewport/_letterScrollViewContent";
        const string Media = Game.Words + "/MultiMedia";
        const string CompletePanel = Game.Words + "/_completeTheWordPanel";
        const string Feedback = CompletePanel + "/_feedbackImage/_feedbackText";

        readonly ServerFixture _server;
        public WordsPageTests(ServerFixture server) { _server = server; }

        /// <summary>
        /// Returns the presented word's label, which is an empty string while no word is shown.
        /// </summary>
        static string Shown(Game game) => game.Text(Game.Presenting + "/_wordText");

        /// <summary>
        /// Callers pass one letter per call. Whether it presents a word depends on focus, the
        /// keyboard lock, the filter panel and the active tab, as the ignore test below shows.
        /// </summary>
        static void Letter(Game game, string letters)
        {
            game.Do("key " + letters);
        }

        /// <summary>Ticks only the given letters in the filter panel, with the letter filter on.</summary>
        static void FilterLetters(Game game, params string[] letters)
        {
            game.Do($"click {Game.Presenting}/FilterButton");
            // The letter filter toggle is flipped, not set, so this relies on it starting off, as
            // it does on a fresh data folder. Labels are upper-case, such as "C", and the panel is
            // left open for the caller to close.
            game.Do($"toggle {Filter}/FilterByLettersToggle");
            game.Do($"click {Filter}/_uncheckAllLettersButton");
            foreach (var path in game.Children(Letters).Where(p => letters.Contains(game.Text(p + "/Text")))) game.Do("toggle " + path);
        }

        // J7
        [Fact]
        public void TypingSuggestsAccentInsensitivelyAndPickingShowsTheWord()
        {
            using var game = new Game(_server).Play();
            // Typing "ar" yields only árbol, so an unaccented a matches á; that single suggestion
            // is then clicked.
            game.Do($"type {Search} ar");
            var suggestion = game.Children(Suggestions).Single();
            Assert.Equal("árbol", game.Text(suggestion + "/Text"));
            game.Do("click " + suggestion);
            Assert.Equal("árbol", Shown(game));
            Assert.Equal("Planta de tronco leñoso", game.Text(Game.Presenting + "/_additionalInfoText"));
            Assert.Equal(201, game.Get<Image>(Game.Presenting + "/_wordImage").sprite.texture.width);
            // The phrases button is hidden for árbol but shown for gato further down.
            Assert.False(game.Active(Game.Presenting + "/_openPhrasesPanelButton"));
            // The hands video is checked after 0.2 seconds of frames, not right after the click.
            game.Run(0.2f);
            Assert.True(game.Get<VideoPlayer>(Media + "/_videoDisplay").isPlaying);
            Assert.EndsWith("arbol_hands.mp4", game.Get<VideoPlayer>(Media + "/_videoDisplay").url);

            // Submitting upper-case "GAT" from the field still shows gato, and árbol's extra line
            // is cleared.
            game.Do($"type {Search} GAT");
            game.Do($"submit {Search}");
            Assert.Equal("gato", Shown(game));
            Assert.Equal(string.Empty, game.Text(Game.Presenting + "/_additionalInfoText"));
            Assert.True(game.Active(Game.Presenting + "/_openPhrasesPanelButton"));
        }

        [Fact]
        public void SearchFoldsAccentsAndCaseAndCapsSuggestionsAtFive()
        {
            using var game = new Game(_server).Play();
            var db = DatabaseManager.Instance;
            // SearchWords folds case and accents, so "MAMA" finds mamá. It matches from the start
            // of a word: "ca" gives café and casa, "buenos di" reaches across the space into
            // buenos días, and "a" gives only agua and árbol even though casa and mamá contain an
            // a.
            Assert.Equal(new[] { "mamá" }, db.SearchWords("MAMA").Select(w => w.name));
            Assert.Equal(new[] { "café", "casa" }, db.SearchWords("ca").Select(w => w.name));
            Assert.Equal(new[] { "buenos días" }, db.SearchWords("buenos di").Select(w => w.name));
            // With an empty query the unfiltered search returns 12 words, while the filtered one
            // returns none.
            Assert.Equal(12, db.SearchUnfilteredWords(string.Empty).Count);
            Assert.Empty(db.SearchFilteredWords(string.Empty));
            game.Do($"type {Search} a");
            Assert.Equal(new[] { "agua", "árbol" }, game.Children(Suggestions).Select(p => game.Text(p + "/Text")));
            // An empty query still gives SearchWords more than five words.
            Assert.True(db.SearchWords("").Count > 5);
            // A query made of one space hides the suggestions panel.
            game.Do($"type {Search} {new string(' ', 1)}");
            Assert.False(game.Active(Game.Words + "/_suggestionsPanel"));
        }

        // J8
        [Fact]
        public void ALetterKeyShowsAnotherWordWithThatLetterOrWarns()
        {
            using var game = new Game(_server).Play();
            // With agua and árbol the only words starting with a, a second press that must differ
            // from the first shows the other one.
            Letter(game, "a");
            var first = Shown(game);
            Assert.Contains(first, new[] { "agua", "árbol" });
            Letter(game, "a");
            Assert.NotEqual(first, Shown(game));
            Letter(game, "x");
            // The warning for a letter with no words adds two spaces and the upper-cased letter in
            // brackets, and it is hidden again within 3.1 seconds.
            Assert.Equal("No se encontraron palabras  (X)", game.Text(Game.Words + "/_warningMessageObject/_warningMessageText"));
            game.Run(3.1f);
            Assert.False(game.Active(Game.Words + "/_warningMessageObject"));
        }

        [Fact]
        public void LetterKeysAreIgnoredWhileTypingLockedFilteringOrOffThePage()
        {
            using var game = new Game(_server).Play();
            // While the search field holds focus, pressing g presents nothing; deselect then drops
            // that focus.
            game.Do($"type {Search} zzz");
            Letter(game, "g");
            Assert.Equal(string.Empty, Shown(game));
            game.Do("deselect");
            // The keyboard lock is switched on and then off again, so only the press in between is
            // blocked.
            game.Do($"toggle {Game.Presenting}/KeyboardLockToggle");
            Letter(game, "g");
            Assert.Equal(string.Empty, Shown(game));
            game.Do($"toggle {Game.Presenting}/KeyboardLockToggle");
            // An open filter panel also blocks keys, and it is closed again before switching tabs.
            game.Do($"click {Game.Presenting}/FilterButton");
            Letter(game, "g");
            Assert.Equal(string.Empty, Shown(game));
            game.Do($"click {Filter}/CloseFilterButton");
            // A press made on the Dictionary tab is not carried over: the words tab still shows
            // nothing until g is pressed there.
            game.Do("click Canvas/Tabs/DictionaryTab");
            Letter(game, "g");
            game.Do("click Canvas/Tabs/WordsTab");
            Assert.Equal(string.Empty, Shown(game));
            Letter(game, "g");
            Assert.Equal("gato", Shown(game));
        }

        // J9
        [Fact]
        public void TheRandomWordFollowsTheFiltersAndWarnsWhenNothingQualifies()
        {
            using var game = new Game(_server).Play();
            game.Do($"click {Game.Presenting}/RandomWordButton");
            Assert.NotEqual(string.Empty, Shown(game));
            // With only C ticked, each of five random picks must be casa or café.
            FilterLetters(game, "C");
            game.Do($"click {Filter}/CloseFilterButton");
            for (int i = 0; i < 5; i++)
            {
                game.Do($"click {Game.Presenting}/RandomWordButton");
                Assert.Contains(Shown(game), new[] { "casa", "café" });
            }
            game.Do($"click {Game.Presenting}/FilterButton");
            // Switching the category filter on as well leaves no word passing both filters in this
            // data, so the random button warns without a letter suffix.
            game.Do($"toggle {Filter}/FilterByCategoriesToggle");
            game.Do($"click {Filter}/CloseFilterButton");
            game.Do($"click {Game.Presenting}/RandomWordButton");
            Assert.Equal("No se encontraron palabras", game.Text(Game.Words + "/_warningMessageObject/_warningMessageText"));
        }

        // J10
        [Fact]
        public void TheFilterPanelNarrowsSearchAndKeysAndRefusesAnEmptyFilter()
        {
            using var game = new Game(_server).Play();
            game.Do($"click {Game.Presenting}/FilterButton");
            // The panel lists 27 letter toggles and the categories Animales, Familia and
            // Naturaleza.
            Assert.Equal(27, game.Children(Letters).Count());
            Assert.Equal(new[] { "Animales", "Familia", "Naturaleza" },
                game.Children(Filter + "/Categories/Viewport/_categoryScrollViewContent").Select(p => game.Text(p + "/Text")));
            // Letter toggles cannot be clicked until the letter filter is switched on.
            Assert.False(game.Get<Toggle>(game.Children(Letters).First()).interactable);
            game.Do($"toggle {Filter}/FilterByLettersToggle");
            game.Do($"click {Filter}/_uncheckAllLettersButton");
            game.Do($"click {Filter}/CloseFilterButton");
            // With every letter unchecked, closing is refused: the panel stays open and shows the
            // warning.
            Assert.True(game.Active(Filter));
            Assert.Equal("Elige al menos una letra", game.Text(Filter + "/_warningMessageObject/_warningMessageText"));

            foreach (var path in game.Children(Letters).Where(p => game.Text(p + "/Text") == "G")) game.Do("toggle " + path);
            game.Do($"click {Filter}/CloseFilterButton");
            Assert.False(game.Active(Filter));
            // With only G allowed, the letter filter also narrows SearchWords. So "a" finds
            // nothing and the a key presents nothing, while g still gives gato.
            Assert.Empty(DatabaseManager.Instance.SearchWords("a"));
            Letter(game, "a");
            Assert.Equal(string.Empty, Shown(game));
            Letter(game, "g");
            Assert.Equal("gato", Shown(game));
        }

        [Fact]
        public void ClosingChecksCategoriesFirstAndCheckAllOnlyWorksWhileTheFilterIsOn()
        {
            using var game = new Game(_server).Play();
            game.Do($"click {Game.Presenting}/FilterButton");
            var categories = Filter + "/Categories/Viewport/_categoryScrollViewContent";
            // After CheckUncheckAllCategories(false), every category toggle is expected to be on.
            game.Get<FilterController>(Filter).CheckUncheckAllCategories(false);
            Assert.All(game.Children(categories), p => Assert.True(game.Get<Toggle>(p).isOn));
            game.Do($"toggle {Filter}/FilterByCategoriesToggle");
            game.Do($"toggle {Filter}/FilterByLettersToggle");
            // Both filters are on and both lists are cleared. Closing reports the missing category
            // first, and only once the categories are checked again does it report the missing
            // letter.
            game.Do($"click {Filter}/_uncheckAllCategoriesButton");
            game.Do($"click {Filter}/_uncheckAllLettersButton");
            game.Do($"click {Filter}/CloseFilterButton");
            Assert.Equal("Elige al menos una categoría", game.Text(Filter + "/_warningMessageObject/_warningMessageText"));
            game.Do($"click {Filter}/_checkAllCategoriesButton");
            game.Do($"click {Filter}/CloseFilterButton");
            Assert.Equal("Elige al menos una letra", game.Text(Filter + "/_warningMessageObject/_warningMessageText"));
            // The filter panel's warning is hidden again within 2.1 seconds.
            game.Run(2.1f);
            Assert.False(game.Active(Filter + "/_warningMessageObject"));
        }

        [Fact]
        public void CategoryFilterPassesWordsWithAnEnabledCategoryOnly()
        {
            using var game = new Game(_server).Play();
            var db = DatabaseManager.Instance;
            var animals = db.GetAllCategoryItems().Single(c => c.name == "Animales");
            // With the category filter on and only Animales enabled, g and p still find gato and
            // perro, casa is filtered out, and the random word is one of those two.
            db.SetFilterByCategoryEnable(true);
            foreach (var c in db.GetAllCategoryItems()) db.SetCategoryFilter(c.id, c == animals);
            Assert.Equal(new[] { "gato" }, db.SearchWords("g").Select(w => w.name));
            Assert.Equal(new[] { "perro" }, db.SearchWords("p").Select(w => w.name));
            Assert.Empty(db.SearchWords("casa"));
            Assert.Contains(db.GetRandomWord().name, new[] { "gato", "perro" });
            // Disabling letter p and switching the letter filter on leaves gato as the only
            // candidate.
            db.SetLetterFilter("p", false);
            db.SetFilterByLettersEnabled(true);
            Assert.Equal("gato", db.GetRandomWord().name);
            // Once Animales is disabled no category is enabled, so GetRandomWord returns null.
            db.SetLetterFilter("a", true);
            db.SetCategoryFilter(animals.id, false);
            Assert.Null(db.GetRandomWord());
            // After LoadFilters, with the category filter off, "a" again gives agua and árbol.
            db.LoadFilters();
            db.SetFilterByCategoryEnable(false);
            Assert.Equal(new[] { "agua", "árbol" }, db.SearchWords("a").Select(w => w.name));

            // The removal of perro from Animales is checked after a restart, so it has to outlive
            // the session.
            db.RemoveWordFromCategory(db.SearchWords("perro").Single(), animals);
            game.Restart();
            // The menu still has Chile selected after the restart, so entering needs no download,
            // and DatabaseManager.Instance is read again rather than reused.
            game.Enter();
            db = DatabaseManager.Instance;
            db.SetFilterByCategoryEnable(true);
            // Categories are matched by id here because the items come from a fresh call after the
            // restart.
            foreach (var c in db.GetAllCategoryItems()) db.SetCategoryFilter(c.id, c.id == animals.id);
            Assert.Empty(db.SearchWords("p"));
        }

        [Fact]
        public void ThePanelShowsTheSavedLetterStatesAndUnlocksRebuiltCategories()
        {
            using var game = new Game(_server).Play();
            var categories = Filter + "/Categories/Viewport/_categoryScrollViewContent";
            // A letter disabled through the database shows up unchecked when the panel is opened
            // afterwards.
            DatabaseManager.Instance.SetLetterFilter("g", false);
            game.Do($"click {Game.Presenting}/FilterButton");
            Assert.False(game.Get<Toggle>(game.Children(Letters).Single(p => game.Text(p + "/Text") == "G")).isOn);
            game.Do($"toggle {Filter}/FilterByCategoriesToggle");
            game.Do($"click {Filter}/CloseFilterButton");
            // A category added while the panel is closed appears when it reopens, making four.
            // Every category toggle can be clicked because the category filter was switched on
            // before closing.
            DatabaseManager.Instance.AddNewCategory(new CategoryItem { name = "Bebidas", image = "b.png", is_local = 1 });
            game.Do($"click {Game.Presenting}/FilterButton");
            Assert.Equal(4, game.Children(categories).Count());
            Assert.All(game.Children(categories), p => Assert.True(game.Get<Toggle>(p).interactable));
        }

        // J11
        [Fact]
        public void TheMediaTogglesPlayVideosSpellAndShowThePicture()
        {
            using var game = new Game(_server).Play();
            game.Do($"type {Search} perro");
            game.Do($"submit {Search}");
            var video = game.Get<VideoPlayer>(Media + "/_videoDisplay");
            game.Run(0.2f);
            Assert.EndsWith("perro_hands.mp4", video.url);
            Assert.Equal(172f / 120f, game.Get<AspectRatioFitter>(Media + "/_videoDisplay").aspectRatio, 3);
            // The display is white while the hands video plays and turns clear once the mouth
            // toggle stops it.
            Assert.Equal(Color.white, game.Get<RawImage>(Media + "/_videoDisplay").color);

            game.Do($"toggle {Media}/MediaToggles/_mouthVideoToggle");
            Assert.False(video.isPlaying);
            Assert.Equal(Color.clear, game.Get<RawImage>(Media + "/_videoDisplay").color);

            game.Do($"toggle {Media}/MediaToggles/_spellingToggle");
            // This local Shown hides the static Shown(Game) inside this test and returns the width
            // of the picture on the image display.
            int Shown() => game.Get<Image>(Media + "/_imageDisplay").sprite.texture.width;
            var seen = new System.Collections.Generic.List<int>();
            // The loop samples every 0.1 seconds for at most 60 steps, about six seconds, while
            // the image display stays active. It records a width only when it differs from the
            // last one, so the two r's of perro are told apart only by the entry between them.
            for (int i = 0; i < 60 && game.Active(Media + "/_imageDisplay"); i++)
            {
                if (seen.Count == 0 || seen[^1] != Shown()) seen.Add(Shown());
                game.Run(0.1f);
            }
            // p e r (blank) r o: letter pictures are 100 + their place in the alphabet wide.
            Assert.Equal(new[] { 116, 104, 118, 1, 118, 115 }, seen);

            game.Do($"click {Game.Presenting}/GameModeButton");
            // Game mode turns the hands video toggle on. The image toggle then shows a picture 206
            // wide, and toggling hands hides the image display.
            Assert.True(game.Get<Toggle>(Media + "/MediaToggles/_handsVideoToggle").isOn);
            game.Do($"toggle {Media}/MediaToggles/_imageToggle");
            Assert.Equal(206, Shown());
            game.Do($"toggle {Media}/MediaToggles/_handsVideoToggle");
            Assert.False(game.Active(Media + "/_imageDisplay"));
        }

        // J12
        [Fact]
        public void ThePhrasesPanelStepsThroughTheWordsPhrases()
        {
            using var game = new Game(_server).Play();
            game.Do($"type {Search} mam");
            game.Do($"submit {Search}");
            // The phrases open at the first one, where previous is hidden. One click on next hides
            // next, so mamá has two phrases.
            game.Do($"click {Game.Presenting}/_openPhrasesPanelButton");
            var panel = Game.Words + "/PhrasesController/_phrasesPanel";
            Assert.Equal("Mi mamá toma café", game.Text(panel + "/_phraseText"));
            Assert.False(game.Active(panel + "/_previousPhraseButton"));
            Assert.EndsWith("mi_mama_toma_cafe.mp4", game.Get<VideoPlayer>(panel + "/_phrasesVideoDisplay").url);
            game.Do($"click {panel}/_nextPhraseButton");
            Assert.Equal("Buenos días, mamá", game.Text(panel + "/_phraseText"));
            Assert.False(game.Active(panel + "/_nextPhraseButton"));
            // Deselecting first keeps the search field from taking the key. Presenting sol leaves
            // the open panel on its current phrase.
            game.Do("deselect");
            Letter(game, "s");
            Assert.Equal("sol", Shown(game));
            Assert.Equal("Buenos días, mamá", game.Text(panel + "/_phraseText"));
            game.Do($"click {panel}/_previousPhraseButton");
            Assert.Equal("Mi mamá toma café", game.Text(panel + "/_phraseText"));
            game.Do($"click {panel}/ClosePhrasesButton");
            Assert.False(game.Active(panel));
        }

        // J13
        [Fact]
        public void CompleteTheWordChecksLettersAndRevealsAfterThreeMistakes()
        {
            using var game = new Game(_server).Play();
            game.Do($"type {Search} arbol");
            game.Do($"submit {Search}");
            game.Do($"click {Game.Presenting}/GameModeButton");
            Assert.True(game.Active(CompletePanel));
            Assert.False(game.Active(Game.Presenting));
            // The default mode hides only the first letter. The blank being asked for is wrapped
            // in a #e65965 colour tag, and letters are joined by single spaces.
            Assert.Equal("<color=#e65965>_</color> r b o l", game.Text(CompletePanel + "/_wordText"));
            Letter(game, "a");
            // Pressing a fills in á, so the game folds accents too, and one of three praise lines
            // appears.
            Assert.Equal("á r b o l", game.Text(CompletePanel + "/_wordText"));
            Assert.Contains(game.Text(Feedback), new[] { "¡Bravo!", "¡Excelente!", "¡Muy bien!" });
            Assert.True(game.Active(Feedback));

            // AllLetters hides every letter and clears the feedback. Typing a and r fills the
            // first two, and the marker moves to the third.
            game.Do($"click {CompletePanel}/AllLettersButton");
            Assert.False(game.Active(Feedback));
            Letter(game, "a");
            Letter(game, "r");
            Assert.Equal("á r <color=#e65965>_</color> _ _", game.Text(CompletePanel + "/_wordText"));
            // Each wrong key shows one of three retry lines. The third mistake reveals the whole
            // word with the answer message, and later keys leave that message unchanged.
            Letter(game, "x");
            Assert.Contains(game.Text(Feedback), new[] { "¡Otra vez!", "Inténtalo de nuevo", "Sigue intentando" });
            Letter(game, "x");
            Letter(game, "x");
            Assert.Equal("á r b o l", game.Text(CompletePanel + "/_wordText"));
            Assert.Equal("Esta es la respuesta correcta", game.Text(Feedback));
            Letter(game, "b");
            Assert.Equal("Esta es la respuesta correcta", game.Text(Feedback));

            // Replacing the panel name gives CompletePanel + "/PresentationModeButton", which
            // brings back the presenting panel.
            game.Do($"click {Game.Presenting.Replace("_presentingWordsPanel", "_completeTheWordPanel")}/PresentationModeButton");
            Assert.True(game.Active(Game.Presenting));
        }

        [Fact]
        public void CompleteTheWordModesHideTheRightLetters()
        {
            using var game = new Game(_server).Play();
            game.Do($"type {Search} buenos");
            game.Do($"submit {Search}");
            game.Do($"click {Game.Presenting}/GameModeButton");
            // In letter-by-letter mode on buenos días every letter is hidden, the words are split
            // by three spaces and the marker sits on the first letter.
            game.Do($"click {CompletePanel}/LetterByLetterButton");
            Assert.Equal("<color=#e65965>_</color> _ _ _ _ _   _ _ _ _", game.Text(CompletePanel + "/_wordText"));
            Letter(game, "b");
            Assert.StartsWith("<color", game.Text(CompletePanel + "/_wordText"));
            // After six space presses buenos is filled in and the marker moves to the d of días.
            for (int i = 0; i < 6; i++) game.Do("space");
            Assert.Equal("b u e n o s   <color=#e65965>_</color> _ _ _", game.Text(CompletePanel + "/_wordText"));

            game.Do($"click {CompletePanel}/InitialLetterButton");
            // InitialLetter hides only the b. Two wrong keys keep it hidden, and the third reveals
            // the word.
            Letter(game, "x");
            Letter(game, "x");
            Assert.Equal("<color=#e65965>_</color> u e n o s   d í a s", game.Text(CompletePanel + "/_wordText"));
            Letter(game, "x");
            Assert.Equal("b u e n o s   d í a s", game.Text(CompletePanel + "/_wordText"));

            // Seeding Unity's random generator makes the pick repeatable. The result must hide
            // exactly one letter, and not the last letter of buenos, which would put the closing
            // tag right before the three-space gap.
            UnityEngine.Random.InitState(3);
            game.Do($"click {CompletePanel}/RandomLetterButton");
            var text = game.Text(CompletePanel + "/_wordText");
            Assert.Single(System.Text.RegularExpressions.Regex.Matches(text, "_"));
            Assert.DoesNotContain("_</color>   ", text);
        }
    }
}
