using System.Collections.Generic;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public enum CompleteTheWordMode
{
	InitialLetter,
	RandomLetter,
	AllLetters,
	LetterByLetter
}

public class CompleteTheWord : MonoBehaviour
{
	[SerializeField] private WordsPageManager _wordsPage;
	private List<string> _wrongFeedbackMessages = new List<string>();
	private List<string> _correctFeedbackMessages = new List<string>();
	[Space]
	[SerializeField] private TextMeshProUGUI _wordText;
	[Space]
	[SerializeField] private Image _feedbackImage;
	[SerializeField] private Sprite _correctFeedbackSprite;
	[SerializeField] private Sprite _wrongFeedbackSprite;
	[Space]
	[SerializeField] private TextMeshProUGUI _feedbackText;
	// Extra feedback message when user gets it wrong a few times and the app reveals the correct answer
	private string _revealWordMessage;

	// Expected letter for current mode (0-indexed)
	private int _missingIndex = -1;

	// Dictionary for words
	private Dictionary<string, DictionaryItem> _dictionaryItems;

	// Mistake counter (will cap at _maxMistakes on CheckLetter/CheckAllLetters functions)
	private int _mistakeCount = 0;
	// Max mistakes allowed until reveal word
	private const int _maxMistakes = 3;

	// Track what letter is being tested for current mode
	private int _currentLetterIndex = 0;

	// Full word chosen for the minigame (internal reference, not shown entirely initially)
	private string _fullWord;

	// Per-letter visual array (emulates strikethrough/underline/hide effects)
	private char[] _displayedChars;

	// Highlight color for expected letter placeholders (hex with '#')
	private const string _highlightColorHex = "#E65965";

	private CompleteTheWordMode _currentMode;

	void Awake()
	{
		if (DatabaseManager.Instance == null)
		{
			return;
		}
		if (DatabaseManager.Instance.IsDatabaseLoaded)
		{
			GetFeedbackMessages();
			GetDictionaryItems();
		}
		else
		{
			DatabaseManager.Instance.OnDatabaseReady += GetFeedbackMessages;
			DatabaseManager.Instance.OnDatabaseReady += GetDictionaryItems;
		}
	}

	void Start()
	{
		// Subscribed in Start rather than OnEnable, so this handler is added once and removed in
		// OnDestroy.
		_wordsPage.OnWordChanged += UpdateWordText;
	}

	void OnDestroy()
	{
		_wordsPage.OnWordChanged -= UpdateWordText;
		if (DatabaseManager.Instance != null)
		{
			DatabaseManager.Instance.OnDatabaseReady -= GetFeedbackMessages;
			DatabaseManager.Instance.OnDatabaseReady -= GetDictionaryItems;
		}
	}
	

	void GetFeedbackMessages()
	{
		// Get wrong feedback messages
		_wrongFeedbackMessages.Add(DatabaseManager.Instance.GetLocalizedText("again"));
		_wrongFeedbackMessages.Add(DatabaseManager.Instance.GetLocalizedText("try_again"));
		_wrongFeedbackMessages.Add(DatabaseManager.Instance.GetLocalizedText("keep_trying"));

		// Get correct feedback messages
		_correctFeedbackMessages.Add(DatabaseManager.Instance.GetLocalizedText("bravo"));
		_correctFeedbackMessages.Add(DatabaseManager.Instance.GetLocalizedText("excellent"));
		_correctFeedbackMessages.Add(DatabaseManager.Instance.GetLocalizedText("very_good"));

		// Get extra feedback message for when user gets it wrong a few times and the app reveals the correct answer
		_revealWordMessage = DatabaseManager.Instance.GetLocalizedText("this_is_the_correct_answer");
		// Each handler removes itself after running, so a later OnDatabaseReady does not add the
		// messages a second time.
		DatabaseManager.Instance.OnDatabaseReady -= GetFeedbackMessages;
	}

	void GetDictionaryItems()
	{
		DatabaseManager.Instance.OnDatabaseReady -= GetDictionaryItems;
		_dictionaryItems = DatabaseManager.Instance.GetAllDictionaryItems();
	}

	/// <summary>
	/// Exposed method to change mode (inspector button or main menu)
	/// </summary>
	/// <param name="mode">
	/// 0 = InitialLetter
	/// 1 = RandomLetter
	/// 2 = AllLetters
	/// 3 = LetterByLetter
	/// </param>
	public void ChangeMode(int mode)
	{
		_currentMode = (CompleteTheWordMode)mode;
		// Reset/refresh word display for new Mode
		UpdateWordText();
	}

	private void OnEnable()
	{
		// Subscribe to global event so we don't have to be resubscribing all observers to OnLetterPressed event every time there is a change in screen like: keyboard UI toggle menus...
		if (LetterInputManager.Instance != null)
			LetterInputManager.Instance.OnLetterPressed += OnLetterPressed;
		UpdateWordText();
	}

	private void OnDisable()
	{
		if (LetterInputManager.Instance != null)
			LetterInputManager.Instance.OnLetterPressed -= OnLetterPressed;
	}

	private void OnLetterPressed(char letter)
	{
		// After the reveal or a finished word, input is ignored until UpdateWordText starts a new
		// round.
		if (_mistakeCount >= _maxMistakes || IsWordCompleted()) return;

		letter = char.ToUpperInvariant(letter);

		switch (_currentMode)
		{
			case CompleteTheWordMode.InitialLetter:
			case CompleteTheWordMode.RandomLetter:
				CheckLetter(letter);
				break;
			case CompleteTheWordMode.AllLetters:
				CheckAllLetters(letter);
				break;
			// This mode ignores typed letters; it advances only on Space, in Update.
			case CompleteTheWordMode.LetterByLetter:
				break;
		}
	}

	/// <summary>
	/// Check a given letter on InitialLetter and RandomLetter modes
	/// </summary>
	/// <param name="inputLetter"></param>
	private void CheckLetter(char inputLetter)
	{
		if (_missingIndex < 0 || _missingIndex >= _fullWord.Length)
			return;
		
		char expectedLetter = _fullWord[_missingIndex];

		// Check if the letter is correct or if a letter WITH a special caracter is right
		if (char.ToLower(inputLetter) == expectedLetter || IsExpectedLetterSpecialChar(char.ToLower( inputLetter), _missingIndex))
		{
			// Reveal correct letter
			_displayedChars[_missingIndex] = _fullWord[_missingIndex];
			RefreshWordDisplay();
			Debug.Log("Correct letter!");
			GiveFeedback(true);
		}
		else
		{
			_mistakeCount += 1;
			Debug.Log($"Incorrect! Mistake {_mistakeCount} / {_maxMistakes}");
			// The mistake count only resets when a new word is loaded, so the third wrong key here
			// always reveals the word.
			if (_mistakeCount >= _maxMistakes) // Special functionality here: word is completed after X mistakes
			{
				RevealFullWord();
			}
			else
				GiveFeedback(false);
		}
	}

	/// <summary>
	/// Check a given letter on AllLetters mode
	/// </summary>
	/// <param name="inputLetter"></param>
	private void CheckAllLetters(char inputLetter)
	{
		if (string.IsNullOrEmpty(_fullWord))
				return;

		if (_currentLetterIndex >= _fullWord.Length)
			return;

		char expectedLetter = _fullWord[_currentLetterIndex];

		// Check if the letter is correct or if a letter WITH a special caracter is right
		if (char.ToLower(inputLetter) == expectedLetter || IsExpectedLetterSpecialChar(char.ToLower(inputLetter), _currentLetterIndex))
		{
			// Reveal correct letter, correct the last mistakes and go to next letter
			_displayedChars[_currentLetterIndex] = _fullWord[_currentLetterIndex];
			// Skips spaces so the next expected index is always a letter or the end of the word.
			do
			{
				_currentLetterIndex++;
			} while (_currentLetterIndex < _fullWord.Length && _fullWord[_currentLetterIndex] == ' ');
			// In this mode the count resets on each correct letter, so three mistakes in a row are
			// needed to reveal.
			_mistakeCount = 0;
			RefreshWordDisplay();
			Debug.Log("Correct letter!");
			GiveFeedback(true);
		}
		else
		{
			_mistakeCount += 1;
			Debug.Log($"Incorrect! Mistake {_mistakeCount} / {_maxMistakes}");
			if (_mistakeCount >= _maxMistakes) // Special functionality here: word is completed after X mistakes
			{
				RevealFullWord();
			}
			else
				GiveFeedback(false);
		}
	}
	
	/// <summary>
	/// Verifies if the pressed letter and the given letter have a special character that matches
	/// </summary>
	/// <param name="inputLetter">Pressed letter on UI</param>
	/// <param name="charIndex">Current character index on word</param>
	/// <returns>True if both letters have the same special caracter</returns>
	private bool IsExpectedLetterSpecialChar(char inputLetter, int charIndex)
	{
		// Returns early unless the pressed letter is itself a dictionary key; only then are
		// entries whose additional_information matches it compared by name against the letter in
		// the word.
		if (!_dictionaryItems.ContainsKey(inputLetter.ToString()))
			return false;

		foreach(var pair in _dictionaryItems)
		{
			if (pair.Value.additional_information == inputLetter.ToString())
			{
				if (pair.Value.name == _fullWord[charIndex].ToString())
					return true;
			}
		}
		return false;
	}
	
	void GiveFeedback(bool isCorrect)
	{
		_feedbackImage.sprite = isCorrect ? _correctFeedbackSprite : _wrongFeedbackSprite;
		_feedbackImage.gameObject.SetActive(true);

		int randomFeedbackIndex;
		// Draws again until the message differs from the one shown, so feedback does not repeat
		// twice in a row; with one message, or none, any index is accepted.
		do
		{
			randomFeedbackIndex = UnityEngine.Random.Range(0, isCorrect ? _correctFeedbackMessages.Count : _wrongFeedbackMessages.Count);
		}
		while ((isCorrect && _correctFeedbackMessages.Count > 1 && _correctFeedbackMessages[randomFeedbackIndex] == _feedbackText.text)
			|| (!isCorrect && _wrongFeedbackMessages.Count > 1 && _wrongFeedbackMessages[randomFeedbackIndex] == _feedbackText.text));
		_feedbackText.text = isCorrect ? _correctFeedbackMessages[randomFeedbackIndex] : _wrongFeedbackMessages[randomFeedbackIndex];
	}

	/// <summary>
	/// Called when the user reaches 3 mistakes. Reveals entire word with highlights.
	/// </summary>
	private void RevealFullWord()
	{
		// Put full word visually but keep highlights as-is
		_displayedChars = _fullWord.ToCharArray();
		RefreshWordDisplay();
		_feedbackImage.sprite = _wrongFeedbackSprite;
		_feedbackImage.gameObject.SetActive(true);
		_feedbackText.text = _revealWordMessage;
	}

	/// <summary>
	/// Call to refresh the sentence on the UI.
	/// This is already done by subscription on start and there should be no need to call it manually.
	/// </summary>
	public void UpdateWordText()
	{
		if (_wordsPage.CurrentWord == null)
		{
			Debug.LogWarning("No word selected.");
			return;
		}

		// First we need to see what the number of missing characters of the word is, this is needed to put all the underscores in place
		string word = _wordsPage.CurrentWord.name.ToLowerInvariant();
		string wordTrimmed = string.Empty;

		foreach (char c in word)
		{
			if (char.IsLetter(c))
			{
				// Only letters and whitespace are kept, each whitespace becoming ' ', so "o'clock"
				// becomes "oclock".
				wordTrimmed += c;
			}
			if (char.IsWhiteSpace(c))
			{
				wordTrimmed += " ";
			}
		}

		_fullWord = wordTrimmed;
		_displayedChars = _fullWord.ToCharArray();

		// Reset mistakes and mode progression
		_missingIndex = -1;
		_currentLetterIndex = 0;
		_mistakeCount = 0;
		// Hides the feedback of the previous word or mode.
		_feedbackImage.gameObject.SetActive(false);

		// Implement modes here
		switch (_currentMode)
		{
			case CompleteTheWordMode.InitialLetter:
				if (_displayedChars.Length > 0)
				{
					// Initial letter = first index of given full word (must not be a whitespace)
					// Add underline on first letter
					_displayedChars[0] = '_';
					_missingIndex = 0;
				}
				break;

			case CompleteTheWordMode.RandomLetter:
				if (_displayedChars.Length > 0)
				{
					// This is terrible at least for avoiding whitespaces
					int safeCheck = 50;
					// Gives up after 50 draws, so a word with only spaces can still end with a
					// space as the missing index.
					do
					{
						safeCheck--;
						_missingIndex = UnityEngine.Random.Range(0, _displayedChars.Length);
					}
					while (_fullWord[_missingIndex] == ' ' && safeCheck > 0);
					//Add underline on random letter
					_displayedChars[_missingIndex] = '_';
				}
				break;

			case CompleteTheWordMode.AllLetters:
			case CompleteTheWordMode.LetterByLetter:
				// All letters are hidden except for whitespaces
				for (int i = 0; i < _displayedChars.Length; i++)
				{
					if (_fullWord[i] == ' ')
						_displayedChars[i] = ' ';
					else
						_displayedChars[i] = '_';
				}
				_currentLetterIndex = 0;
				break;


			default:
				Debug.LogError($"Mode {_currentMode} selected but not implemented.");
				break;
		}

		RefreshWordDisplay();
	}

	/// <summary>
	/// Refresh UI text where placeholders are displayed.
	/// Highlights expected letters in highlight color (UI color).
	/// </summary>
	private void RefreshWordDisplay()
	{
		// Manual joining of words elements from _displayedChars array
		string result = "";
		for (int i = 0; i < _displayedChars.Length; i++)
		{
			char c = _displayedChars[i];
			bool highlight = ShouldHighlightIndex(i);

			if (highlight && c == '_')
			{
				// The trailing space separates the letters on screen; TrimEnd removes the last
				// one.
				result += $"<color={_highlightColorHex}>_</color> ";
			}
			else
			{
				result += $"{c} ";
			}
		}

		// Lowered here too, so the highlight color tag in the markup also ends up lower-case.
		_wordText.text = result.TrimEnd().ToLower();
	}

	/// <summary>
	/// Highlights or not an expected letter based on the modes:
	/// If mode is Initial or Random only highlights _missingIndex.
	/// If mode is AllLetters highlights _currentLetterIndex, which is the next index that will be revealed/checked for a hidden character.
	/// If mode is LetterByLetter highlights _currentLetterIndex, which is the next index that will be revealed/checked for a hidden character. 
	/// </summary>
	/// <param name="index"></param>
	/// <returns></returns>
	private bool ShouldHighlightIndex(int index)
	{
		switch (_currentMode)
		{
			case CompleteTheWordMode.InitialLetter:
			case CompleteTheWordMode.RandomLetter:
				return index == _missingIndex;
			case CompleteTheWordMode.AllLetters:
			case CompleteTheWordMode.LetterByLetter:
				return index == _currentLetterIndex;
			default:
				return false;
		}
	}

	private void Update()
	{
		if (_currentMode != CompleteTheWordMode.LetterByLetter) return;
		// Once every placeholder is gone, Space is ignored.
		if (IsWordCompleted()) return;

		if (Input.GetKeyDown(KeyCode.Space))
		{
			RevealNextLetterBySpace();
		}
	}

	/// <summary>
	/// In modes: LetterByLetter -> reveals progressively from character by character.
	/// </summary>
	private void RevealNextLetterBySpace()
	{
		if (string.IsNullOrEmpty(_fullWord)) return;
		if (_currentLetterIndex >= _fullWord.Length) return;

		// Reveal letter/whitespace (letters don't remain highlighted) with a press of KeyCode.Space 
		_displayedChars[_currentLetterIndex] = _fullWord[_currentLetterIndex];
		do
		{
			_currentLetterIndex++;
		} while (_currentLetterIndex < _fullWord.Length &&
				 _fullWord[_currentLetterIndex] == ' ');

		RefreshWordDisplay();

		if (_currentLetterIndex >= _fullWord.Length)
		{
			Debug.Log("Word fully revealed by LetterByLetter mode.");
		}
	}

	private bool IsWordCompleted()
	{
		// Null before the first word is loaded, which counts as not completed.
		return _displayedChars != null && !_displayedChars.Contains('_');
	}



}
