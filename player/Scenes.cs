using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using static Player.Kit;

namespace Player
{
    /// <summary>The three scenes, built in code as the scene files would hold them.</summary>
    public static class Scenes
    {
        public const string DefaultServerUrl = "http://127.0.0.1:5080/api";

        static string _serverUrl = DefaultServerUrl;

        /// <summary>Registers the scene builders; serverUrl fills WebRequestManager's _baseUrl.</summary>
        public static void Register(string serverUrl)
        {
            _serverUrl = serverUrl;
            SceneManager.Register("Boot", Boot);
            SceneManager.Register("Main Menu", MainMenu);
            SceneManager.Register("Game Scene", GameScene);
        }

        static void Boot()
        {
            var kept = Go("PersistentManager");
            kept.AddComponent<PersistentManager>();
            kept.AddComponent<SimpleSQL.SimpleSQLManager>();
            kept.AddComponent<DatabaseManager>();
            kept.AddComponent<PackageManager>();
            kept.AddComponent<LetterInputManager>();
        }

        static GameObject Canvas()
        {
            var canvas = Go("Canvas");
            Rect(canvas, 1920, 1080);
            canvas.AddComponent<Canvas>();
            return canvas;
        }

        static void MainMenu()
        {
            Go("EventSystem").AddComponent<EventSystem>();
            var canvas = Canvas();
            var web = Add<WebRequestManager>("WebRequestManager", canvas).With("_baseUrl", _serverUrl);
            var menu = Add<MainMenuManager>("MainMenuManager", canvas);
            Localized("Title", canvas, "title");
            Text("VersionAnnouncer", canvas).gameObject.AddComponent<VersionAnnouncer>();

            var locale = Dropdown("LocaleDropdown", canvas);
            locale.gameObject.AddComponent<LocaleDropdown>().With("dropdown", locale).With("_englishFlag", Blank(24, 16))
                .With("_spanishFlag", Blank(24, 17)).With("_emptySprite", Blank(1, 1));

            var packageDropdown = Dropdown("_packageDropdown", canvas);
            var getPackages = Button("GetPackagesButton", canvas, menu, nameof(MainMenuManager.GetAvailablePackages));
            Localize(Text("Text", getPackages.gameObject), "get_packages");
            var enter = Button("_enterButton", canvas, menu, nameof(MainMenuManager.LoadDBAndEnterGame));
            Localize(Text("Text", enter.gameObject), "enter");

            var window = Go("_availablePackagesWindow", canvas, false);
            Localized("Title", window, "available_packages");
            var container = Scroll("AvailablePackages", window, out _, "_availablePackagesContainer");
            Localize(Text("Text", Button("CloseButton", window, window, nameof(GameObject.SetActive), false).gameObject), "close");

            var loading = Go("_loadingWindow", canvas, false);
            Localized("Title", loading, "downloading");
            var progressBar = Image("_progressBar", loading);
            var progressText = Text("_progressText", loading);

            var messagePanel = Go("_messagePanel", canvas, false);
            var message = Localize(Text("MessageText", messagePanel), null);

            var newDB = Add<SimpleSQL.SimpleSQLManager>("_newDB", canvas);
            var localDB = Add<SimpleSQL.SimpleSQLManager>("_localDB", canvas);

            var loadingPrefab = Prefabs.Create("LoadingAvailablePackages");
            Localized("Text", loadingPrefab, "loading");

            var row = Prefabs.Create("AvailablePackage");
            var download = Button("_downloadButton", row, null, null);
            var downloadText = Text("Text", download.gameObject);
            row.AddComponent<AvailablePackageUI>()
                .With("_countryText", Text("_countryText", row)).With("_versionText", Text("_versionText", row))
                .With("_downloadButton", download).With("_downloadButtonImage", download.GetComponent<Image>())
                .With("_downloadButtonLocalizeStringEvent", Localize(downloadText, null)).With("_downloadButtonText", downloadText)
                .With("_downloadMsg", Menu("download")).With("_updateMsg", Menu("update")).With("_packageAlreadyDownloadedMsg", Menu("already_downloaded"))
                .With("_downloadColor", new Color(0.2f, 0.6f, 0.9f)).With("_updateColor", new Color(0.95f, 0.6f, 0.1f));

            menu.With("_webRequestManager", web).With("_loadingAvailablePackagesPrefab", loadingPrefab).With("_availablePackageUIPrefab", row.GetComponent<AvailablePackageUI>())
                .With("_availablePackagesContainer", container).With("_availablePackagesWindow", window)
                .With("_loadingWindow", loading).With("_progressText", progressText).With("_progressBar", progressBar)
                .With("_packageDropdown", packageDropdown).With("_enterButton", enter).With("_clickOnGetPackages", Menu("click_get_packages"))
                .With("_newDB", newDB).With("_localDB", localDB)
                .With("_messagePanel", messagePanel).With("_downloadError", Menu("download_error")).With("_messageLocalizeStringEvent", message);
        }

        static void GameScene()
        {
            Go("EventSystem").AddComponent<EventSystem>();
            var camera = Go("Main Camera");
            camera.tag = "MainCamera";
            camera.AddComponent<Camera>();
            Go("GameManager").AddComponent<GameManager>();
            var window = Go("Window");
            window.AddComponent<WindowClamp_OnResizeRelease>();
            window.AddComponent<MacWindowSizeConstraints>();

            var canvas = Canvas();
            canvas.AddComponent<GetMainCamera>();

            var wordItem = Row<WordItemUI>("WordItem", "wordText");
            var categoryItem = Row<CategoryItemUI>("CategoryItem", "categoryText");

            var words = WordsPage(canvas);
            var dictionary = DictionaryPage(canvas, wordItem);
            var stories = StoriesPage(canvas);
            var editPhrases = EditPhrasesPage(canvas, wordItem);
            var editCategories = EditCategoriesPage(canvas, wordItem, categoryItem);

            var tabs = Go("Tabs", canvas);
            var group = tabs.AddComponent<ToggleGroup>();
            GameObject tab(string name, GameObject page, string key)
            {
                var toggle = Toggle(name, tabs, page, nameof(GameObject.SetActive), null, page.activeSelf, group);
                Label("Label", toggle.gameObject, key);
                return toggle.gameObject;
            }
            tab("WordsTab", words, "words");
            tab("DictionaryTab", dictionary, "dictionary");
            var storiesTab = tab("StoriesTab", stories, "stories");
            tab("EditPhrasesTab", editPhrases, "edit_phrases");
            tab("EditCategoriesTab", editCategories, "edit_categories");
            tabs.AddComponent<PageTabsController>().With("_storyTab", storiesTab);

            var editWord = Add<EditWordPageManager>("EditWordPageManager", canvas).With("_addWordControllerPrefab", AddWordPanel());
            Label("Label", Button("AddWordButton", tabs, editWord, nameof(EditWordPageManager.OpenAddWordController)).gameObject, "add_word");
        }

        static GameObject WordsPage(GameObject canvas)
        {
            var page = Go("WordsPage", canvas);
            var manager = page.AddComponent<WordsPageManager>();

            Label("SearchLabel", page, "search_word");
            var search = Input("_searchInputField", page);
            var suggestions = Go("_suggestionsPanel", page);
            var suggestionsContent = Go("_suggestionsContent", suggestions);
            var suggestionItem = Prefabs.Create("SuggestionItem");
            suggestionItem.AddComponent<Image>();
            suggestionItem.AddComponent<Button>();
            Text("Text", suggestionItem);

            var presenting = Go("_presentingWordsPanel", page);
            var wordImage = Image("_wordImage", presenting);
            var wordText = Text("_wordText", presenting);
            var notes = Text("_additionalInfoText", presenting);
            var phrasesButton = Button("_openPhrasesPanelButton", presenting, manager, nameof(WordsPageManager.OpenPhrasesPanel), null, null, false);
            Label("PhrasesLabel", phrasesButton.gameObject, "phrases");
            var random = Button("RandomWordButton", presenting, manager, nameof(WordsPageManager.SetRandomWord));
            PopUp(random.gameObject, "random_word_tooltip");
            var filterButton = Button("FilterButton", presenting, manager, nameof(WordsPageManager.OpenFilterPanel));
            PopUp(filterButton.gameObject, "filter_tooltip");
            Button("GameModeButton", presenting, manager, nameof(WordsPageManager.SetPresentationMode), false);
            Toggle("KeyboardLockToggle", presenting, manager, nameof(WordsPageManager.SetKeyboardLockedActive));
            var hideNotes = Toggle("HideNotesToggle", presenting);
            hideNotes.gameObject.AddComponent<HideText>().With("_textToHide", notes.gameObject);
            hideNotes.onValueChanged.AddDynamicPersistentListener(hideNotes.GetComponent<HideText>(), nameof(HideText.Hide));

            var media = Go("MultiMedia", page);
            var mediaManager = media.AddComponent<MultiMediaManager>();
            var video = Video("_videoDisplay", media);
            var imageDisplay = Image("_imageDisplay", media, false);
            var toggles = Go("MediaToggles", media);
            var group = toggles.AddComponent<ToggleGroup>();
            var hands = Toggle("_handsVideoToggle", toggles, mediaManager, nameof(MultiMediaManager.SetMediaType), (int)MediaType.Video_hands, true, group);
            Toggle("_mouthVideoToggle", toggles, mediaManager, nameof(MultiMediaManager.SetMediaType), (int)MediaType.Video_mouth, false, group);
            var spelling = Toggle("_spellingToggle", toggles, mediaManager, nameof(MultiMediaManager.SetMediaType), (int)MediaType.Spelling, false, group);
            PopUp(spelling.gameObject, "spelling_tooltip");
            var imageToggle = Toggle("_imageToggle", toggles, mediaManager, nameof(MultiMediaManager.SetMediaType), (int)MediaType.Image, false, group, false);
            mediaManager.With("_wordsPage", manager).With("_videoDisplay", video).With("_imageDisplay", imageDisplay)
                .With("_emptySprite", Blank(1, 1)).With("_handsVideoToggle", hands).With("_imageToggle", imageToggle.gameObject).With("_letterDisplayTime", 1f);

            var warning = Go("_warningMessageObject", page, false);
            var warningText = Text("_warningMessageText", warning);

            var game = Go("_completeTheWordPanel", page, false);
            var feedbackImage = Image("_feedbackImage", game, false);
            game.AddComponent<CompleteTheWord>().With("_wordsPage", manager).With("_wordText", Text("_wordText", game))
                .With("_feedbackImage", feedbackImage).With("_correctFeedbackSprite", Blank(64, 64)).With("_wrongFeedbackSprite", Blank(64, 65))
                .With("_feedbackText", Text("_feedbackText", feedbackImage.gameObject));
            var complete = game.GetComponent<CompleteTheWord>();
            string[] modes = { "InitialLetterButton", "RandomLetterButton", "AllLettersButton", "LetterByLetterButton" };
            for (int i = 0; i < modes.Length; i++) Button(modes[i], game, complete, nameof(CompleteTheWord.ChangeMode), i);
            Button("PresentationModeButton", game, manager, nameof(WordsPageManager.SetPresentationMode), true);

            var filter = FilterPanel(page);
            var phrases = PhrasesPanel(page);

            manager.With("_searchInputField", search).With("_suggestionsPanel", suggestions).With("_suggestionsContent", suggestionsContent.transform)
                .With("_suggestionItemPrefab", suggestionItem).With("_presentingWordsPanel", presenting).With("_wordImage", wordImage)
                .With("_wordText", wordText).With("_additionalInfoText", notes).With("_warningMessageObject", warning)
                .With("_warningMessageText", warningText).With("_completeTheWordPanel", game).With("_openPhrasesPanelButton", phrasesButton)
                .With("_phrasesController", phrases).With("_filterControllerPanel", filter).With("_multiMediaManager", mediaManager);
            return page;
        }

        static void PopUp(GameObject target, string key)
        {
            var prefab = Prefabs.Create("PopUpText");
            Text("Text", prefab);
            target.AddComponent<PopUpText>().With("_textKey", key).With("_popUpTextPrefab", prefab);
        }

        static FilterController FilterPanel(GameObject page)
        {
            var panel = Go("_filterControllerPanel", page, false);
            var filter = panel.AddComponent<FilterController>();
            Image("Transparency", panel).gameObject.AddComponent<ResizeTransparency>();
            Label("CategoriesLabel", panel, "categories");
            Toggle("FilterByCategoriesToggle", panel, filter, nameof(FilterController.SetFilterByCategories));
            var categories = Scroll("Categories", panel, out _, "_categoryScrollViewContent");
            Label("LettersLabel", panel, "letters");
            Toggle("FilterByLettersToggle", panel, filter, nameof(FilterController.SetFilterByLetters));
            var letters = Scroll("Letters", panel, out _, "_letterScrollViewContent");
            Button check(string name, string method, bool on)
            {
                var b = Button(name, panel, filter, method, on);
                b.interactable = false;
                return b;
            }
            var warning = Go("_warningMessageObject", panel, false);
            var categoryToggle = Prefabs.Create("CategoryToggle");
            categoryToggle.AddComponent<Toggle>().With("m_IsOn", true);
            Text("Text", categoryToggle);
            var letterToggle = Prefabs.Create("LetterToggle");
            letterToggle.AddComponent<Toggle>().With("m_IsOn", true);
            Text("Text", letterToggle);
            filter.With("_categoryTogglePrefab", categoryToggle.GetComponent<Toggle>()).With("_letterTogglePrefab", letterToggle.GetComponent<Toggle>())
                .With("_categoryScrollViewContent", categories).With("_letterScrollViewContent", letters)
                .With("_checkAllCategoriesButton", check("_checkAllCategoriesButton", nameof(FilterController.CheckUncheckAllCategories), true))
                .With("_uncheckAllCategoriesButton", check("_uncheckAllCategoriesButton", nameof(FilterController.CheckUncheckAllCategories), false))
                .With("_checkAllLettersButton", check("_checkAllLettersButton", nameof(FilterController.CheckUncheckAllLetters), true))
                .With("_uncheckAllLettersButton", check("_uncheckAllLettersButton", nameof(FilterController.CheckUncheckAllLetters), false))
                .With("_warningMessageObject", warning).With("_warningMessageText", Text("_warningMessageText", warning));
            Button("CloseFilterButton", panel, filter, nameof(FilterController.CloseFilterPanel));
            return filter;
        }

        static PhrasesController PhrasesPanel(GameObject page)
        {
            var phrases = Add<PhrasesController>("PhrasesController", page);
            var panel = Go("_phrasesPanel", phrases.gameObject, false);
            phrases.With("_phrasesPanel", panel).With("_phrasesVideoDisplay", Video("_phrasesVideoDisplay", panel))
                .With("_phraseText", Text("_phraseText", panel))
                .With("_nextPhraseButton", Button("_nextPhraseButton", panel, phrases, nameof(PhrasesController.LoadNextPhrase)))
                .With("_previousPhraseButton", Button("_previousPhraseButton", panel, phrases, nameof(PhrasesController.LoadPreviousPhrase)));
            Button("ClosePhrasesButton", panel, panel, nameof(GameObject.SetActive), false);
            return phrases;
        }

        static GameObject DictionaryPage(GameObject canvas, GameObject wordItem)
        {
            var page = Go("DictionaryPage", canvas, false);
            var manager = page.AddComponent<DictionaryPageManager>();
            Button("AlphabetModeButton", page, manager, nameof(DictionaryPageManager.SetFilterMode), (int)FilterMode.Alphabet);
            Button("CategoryModeButton", page, manager, nameof(DictionaryPageManager.SetFilterMode), (int)FilterMode.Category);
            var filterZone = Scroll("_fileterZoneScrollView", page, out var filterScroll, "_fileterZoneContentParent");
            var wordList = Scroll("_wordScrollView", page, out var wordScroll, "_wordScrollViewContent");

            var toggle = Prefabs.Create("FilterToggle");
            var textContainer = Go("textContainer", toggle);
            var iconContainer = Go("iconContainer", toggle);
            var popUp = Go("_categoryPopUp", toggle, false);
            toggle.AddComponent<Toggle>();
            toggle.AddComponent<FilterToggle>().With("textLabel", Text("textLabel", textContainer)).With("iconImage", Image("iconImage", iconContainer))
                .With("textContainer", textContainer).With("iconContainer", iconContainer).With("_categoryPopUp", popUp.transform)
                .With("_categoryPopUpText", Text("_categoryPopUpText", popUp))
                .With("_unselectedTextColor", Color.black).With("_selectedTextColor", new Color(0.9f, 0.35f, 0.4f));

            manager.With("_fileterZoneScrollView", filterScroll).With("_fileterZoneContentParent", filterZone)
                .With("_filterZoneToggleGroup", filterZone.gameObject.AddComponent<ToggleGroup>()).With("_togglePrefab", toggle.GetComponent<FilterToggle>())
                .With("_wordScrollView", wordScroll).With("_wordScrollViewContent", wordList)
                .With("_wordToggleGroup", wordList.gameObject.AddComponent<ToggleGroup>()).With("_wordPrefab", wordItem.GetComponent<WordItemUI>())
                .With("_dynamicVideoDisplay", Video("_dynamicVideoDisplay", page));
            return page;
        }

        static GameObject StoriesPage(GameObject canvas)
        {
            var page = Go("StoriesPage", canvas, false);
            var manager = page.AddComponent<StoriesPageManager>();
            var list = Scroll("Stories", page, out _, "_scrollViewContent");
            var storyButton = Prefabs.Create("StoryButton");
            storyButton.AddComponent<Image>();
            storyButton.AddComponent<Button>();
            Text("Text", storyButton);

            var chapters = Add<ChapterController>("ChapterController", page);
            var story = Go("_storyContainer", chapters.gameObject, false);
            var full = Go("_fullAssetsContainer", story, false);
            var imageContainer = Go("_chapterImageContainer", full);
            chapters.With("_storyContainer", story).With("_onlyImageChapter", Image("_onlyImageChapter", story, false))
                .With("_fullAssetsContainer", full).With("_chapterImageContainer", imageContainer).With("_chapterImage", Image("_chapterImage", imageContainer))
                .With("_chapterVideoDisplayer", Video("_chapterVideoDisplayer", full)).With("_chapterText", Text("_chapterText", full));
            var selection = Go("_chapterSelectionContainer", story);
            var chapterToggle = Prefabs.Create("ChapterToggle");
            chapterToggle.AddComponent<Toggle>();
            Button("PreviousChapterButton", story, manager, nameof(StoriesPageManager.PreviousChapter));
            Button("NextChapterButton", story, manager, nameof(StoriesPageManager.NextChapter));
            Button("CloseStoryButton", story, manager, nameof(StoriesPageManager.CloseStory));

            manager.With("_titleText", Text("_titleText", page)).With("_scrollViewContent", list).With("_storyButtonPrefab", storyButton.GetComponent<Button>())
                .With("_chapterController", chapters).With("_chapterSelectionContainer", selection.transform)
                .With("_chapterToggleGroup", selection.AddComponent<ToggleGroup>()).With("_chapterTogglePrefab", chapterToggle.GetComponent<Toggle>());
            return page;
        }

        /// <summary>The letters dropdown and the two word lists that the edit pages and add panels share.</summary>
        static T WordLists<T>(T manager, GameObject parent, GameObject wordItem) where T : Component
        {
            var associated = Scroll("AssociatedWords", parent, out var associatedScroll, "_associatedWordsScrollViewContent");
            var toAssociate = Scroll("WordsToAssociate", parent, out var toAssociateScroll, "_wordsToAssociateScrollViewContent");
            return manager.With("_wordUIPrefab", wordItem.GetComponent<WordItemUI>())
                .With("_associatedWordsScrollView", associatedScroll).With("_associatedWordsScrollViewContent", associated)
                .With("_associatedWordsToggleGroup", associated.gameObject.AddComponent<ToggleGroup>())
                .With("_lettersDropdown", Dropdown("_lettersDropdown", parent))
                .With("_wordsToAssociateScrollView", toAssociateScroll).With("_wordsToAssociateScrollViewContent", toAssociate)
                .With("_wordsToAssociatedToggleGroup", toAssociate.gameObject.AddComponent<ToggleGroup>());
        }

        static GameObject EditPhrasesPage(GameObject canvas, GameObject wordItem)
        {
            var page = Go("EditPhrasesPage", canvas, false);
            var manager = page.AddComponent<EditPhrasePageManager>();
            var deletePanel = Go("_deletePhrasePanel", page, false);
            Button("ConfirmDeleteButton", deletePanel, manager, nameof(EditPhrasePageManager.DeleteCurrenPhraseConfirm));
            Button("CancelDeleteButton", deletePanel, manager, nameof(EditPhrasePageManager.OpenCloseDeletePhraseConfirmationPanel), false);
            var feedback = Go("_feedbackImage", page, false);
            manager.With("_phrasesDropdown", Dropdown("_phrasesDropdown", page)).With("_phraseNameInputField", Input("_phraseNameInputField", page, false))
                .With("_addPhraseControllerPrefab", AddPhrasePanel(wordItem))
                .With("_editPhraseNameButton", Button("_editPhraseNameButton", page, manager, nameof(EditPhrasePageManager.EditPhraseButtonPress)))
                .With("_editPhraseNameConfirmButton", Button("_editPhraseNameConfirmButton", page, manager, nameof(EditPhrasePageManager.ConfirmEditPhraseName), null, null, false))
                .With("_editPhraseNameCancelButton", Button("_editPhraseNameCancelButton", page, manager, nameof(EditPhrasePageManager.CancelEditPhraseName), null, null, false))
                .With("_deletePhrasePanel", deletePanel)
                .With("_deletePhraseButton", Button("_deletePhraseButton", page, manager, nameof(EditPhrasePageManager.OpenCloseDeletePhraseConfirmationPanel), true))
                .With("_phraseVideoDisplay", Video("_phraseVideoDisplay", page))
                .With("_addWordButton", Button("_addWordButton", page, manager, nameof(EditPhrasePageManager.AddWordToPhrase)))
                .With("_removeWordButton", Button("_removeWordButton", page, manager, nameof(EditPhrasePageManager.RemoveWordFromPhrase)))
                .With("_feedbackImage", feedback).With("_feedbackText", Text("_feedbackText", feedback));
            WordLists(manager, page, wordItem);
            Button("UploadVideoButton", page, manager, nameof(EditPhrasePageManager.UploadSignsVideo));
            Button("AddPhraseButton", page, manager, nameof(EditPhrasePageManager.OpenAddPhraseController));
            return page;
        }

        static GameObject EditCategoriesPage(GameObject canvas, GameObject wordItem, GameObject categoryItem)
        {
            var page = Go("EditCategoriesPage", canvas, false);
            var manager = page.AddComponent<EditCategoryPageManager>();
            var categories = Scroll("Categories", page, out var categoriesScroll, "_categoryScrollViewContent");
            var deletePanel = Go("_deleteCategoryPanel", page, false);
            Button("ConfirmDeleteButton", deletePanel, manager, nameof(EditCategoryPageManager.DeleteCurrenCategoryConfirm));
            Button("CancelDeleteButton", deletePanel, manager, nameof(EditCategoryPageManager.OpenCloseDeleteCategoryConfirmationPanel), false);
            var feedback = Go("_feedbackImage", page, false);
            manager.With("_addCategoryControllerPrefab", AddCategoryPanel(wordItem)).With("_categoryUIPrefab", categoryItem.GetComponent<CategoryItemUI>())
                .With("_categoryScrollView", categoriesScroll).With("_categoryScrollViewContent", categories)
                .With("_categoryToggleGroup", categories.gameObject.AddComponent<ToggleGroup>()).With("_categoryImage", Image("_categoryImage", page))
                .With("_categoryNameInputField", Input("_categoryNameInputField", page, false))
                .With("_editCategoryNameButton", Button("_editCategoryNameButton", page, manager, nameof(EditCategoryPageManager.EditCategoryNameButtonPress)))
                .With("_editCategoryNameConfirmButton", Button("_editCategoryNameConfirmButton", page, manager, nameof(EditCategoryPageManager.ConfirmEditCategoryName), null, null, false))
                .With("_editCategoryNameCancelButton", Button("_editCategoryNameCancelButton", page, manager, nameof(EditCategoryPageManager.CancelEditCategoryName), null, null, false))
                .With("_addWordButton", Button("_addWordButton", page, manager, nameof(EditCategoryPageManager.AddWordToCategory)))
                .With("_removeWordButton", Button("_removeWordButton", page, manager, nameof(EditCategoryPageManager.RemoveWordFromCategory)))
                .With("_feedbackImage", feedback).With("_feedbackText", Text("_feedbackText", feedback))
                .With("_deleteCategoryPanel", deletePanel)
                .With("_deleteCategoryButton", Button("_deleteCategoryButton", page, manager, nameof(EditCategoryPageManager.OpenCloseDeleteCategoryConfirmationPanel), true));
            WordLists(manager, page, wordItem);
            Button("UploadImageButton", page, manager, nameof(EditCategoryPageManager.UploadImage));
            Button("AddCategoryButton", page, manager, nameof(EditCategoryPageManager.OpenAddCategoryController));
            return page;
        }

        static AddPhraseController AddPhrasePanel(GameObject wordItem)
        {
            var panel = Prefabs.Create("AddPhrasePanel");
            var add = panel.AddComponent<AddPhraseController>();
            Label("NameLabel", panel, "name", true);
            add.With("_nameInputField", Input("_nameInputField", panel)).With("_signsVideoDisplayPreview", Video("_signsVideoDisplayPreview", panel))
                .With("_addWordButton", Button("_addWordButton", panel, add, nameof(AddPhraseController.AddWordToAssociate)))
                .With("_removeWordButton", Button("_removeWordButton", panel, add, nameof(AddPhraseController.RemoveWordToAssociate)))
                .With("_addPhraseButton", Button("_addPhraseButton", panel, add, nameof(AddPhraseController.AddPhrase)));
            Label("VideoLabel", panel, "hands_video", true);
            Button("UploadVideoButton", panel, add, nameof(AddPhraseController.UploadSignsVideo));
            WordLists(add, panel, wordItem);
            Button("CloseButton", panel, add, nameof(AddPhraseController.CloseButtonPressed));
            return add;
        }

        static AddCategoryController AddCategoryPanel(GameObject wordItem)
        {
            var panel = Prefabs.Create("AddCategoryPanel");
            var add = panel.AddComponent<AddCategoryController>();
            Label("NameLabel", panel, "name", true);
            add.With("_nameInputField", Input("_nameInputField", panel)).With("_imagePreview", Image("_imagePreview", panel))
                .With("_addWordButton", Button("_addWordButton", panel, add, nameof(AddCategoryController.AddWordToAssociate)))
                .With("_removeWordButton", Button("_removeWordButton", panel, add, nameof(AddCategoryController.RemoveWordToAssociate)))
                .With("_addCategoryButton", Button("_addCategoryButton", panel, add, nameof(AddCategoryController.AddCategory)));
            Label("ImageLabel", panel, "image", true);
            Button("UploadImageButton", panel, add, nameof(AddCategoryController.UploadImage));
            WordLists(add, panel, wordItem);
            Button("CloseButton", panel, add, nameof(AddCategoryController.CloseButtonPressed));
            return add;
        }

        static AddWordController AddWordPanel()
        {
            var panel = Prefabs.Create("AddWordPanel");
            var add = panel.AddComponent<AddWordController>();
            Label("NameLabel", panel, "name", true);
            var feedback = Go("_feedbackMessage", panel, false);
            add.With("_nameInputField", Input("_nameInputField", panel)).With("_imagePreview", Image("_imagePreview", panel))
                .With("_handsVideoDisplayPreview", Video("_handsVideoDisplayPreview", panel)).With("_mouthVideoDisplayPreview", Video("_mouthVideoDisplayPreview", panel))
                .With("_feedbackMessage", feedback).With("_feedbackText", Text("_feedbackText", feedback))
                .With("_addWordButton", Button("_addWordButton", panel, add, nameof(AddWordController.AddWord)));
            Label("ImageLabel", panel, "image", true);
            Button("LoadImageButton", panel, add, nameof(AddWordController.LoadImage));
            Label("HandsVideoLabel", panel, "hands_video", true);
            Button("LoadHandsVideoButton", panel, add, nameof(AddWordController.LoadHandsVideo));
            Label("MouthVideoLabel", panel, "mouth_video");
            Button("LoadMouthVideoButton", panel, add, nameof(AddWordController.LoadMouthVideo));
            Button("CloseButton", panel, add, nameof(AddWordController.CloseButtonPressed));
            return add;
        }
    }
}
