/*
 * Builds the token chains for indexing and searching: text is split on whitespace, stripped of
 * edge punctuation and brackets, lowercased, and cleared of English stop words. SPXMLAnalyzer also
 * emits a Russian stem after each lowercase Cyrillic word at the same position, while
 * SPXMLSearchAnalyzer stops after stop-word removal. Both analyzers cache their chain in
 * PreviousTokenStream and on reuse only reset its tokenizer onto the new reader.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using Lucene.Net.Analysis;
using Lucene.Net.Analysis.Tokenattributes;
using Lucene.Net.Analysis.Standard;
using Lucene.Net.Index;
using Lucene.Net.Util;

namespace rentadex.ft_index {
	public class FtMarksFilter : TokenFilter {

		private readonly ITermAttribute termAtt;

		public FtMarksFilter(TokenStream input) : base(input) {
			termAtt = AddAttribute<ITermAttribute>();
		}

		/// <summary>
		/// Removes a trailing run of ! , . : ; ? and then one enclosing character from each end,
		/// and skips tokens that end up empty; "(hello)." loses "." and then both brackets to give
		/// "hello", but "word.)" gives "word." because the bracket is removed after the dot check.
		/// </summary>
		public override sealed bool IncrementToken() {

			while (true) {
				if (!input.IncrementToken()) return false;

				char[] buffer = termAtt.TermBuffer();
				int length = termAtt.TermLength();
				int origLen = length;

				for (int i = length - 1; i >= 0; i--) {

					if (IsPunctuationMark(buffer[i])) {
						length--;
					} else {
						break;
					}
				}
				if (length != 0) {
					if (IsEnclosingChar(buffer[0])) {
						// The leading bracket is removed by shifting the remaining characters one
						// place left inside the term buffer.
						Array.Copy(buffer, 1, buffer, 0, length - 1); 
						length--;
					}
				}
				if (length != 0) {
					if (IsEnclosingChar(buffer[length-1])) {
						length--;
					}
				}
				if (length == 0) {
					continue;
				} else {
					if (length != origLen) {
						termAtt.SetTermLength(length);
					}
					return true;
				}
			}

		}

		private static bool IsPunctuationMark(Char c) {
			return (
				c == '!' || c == ',' || c == '.' || c == ':' || c == ';' || c == '?'
			);
		}

		private static bool IsEnclosingChar(Char c) {
			return (
				c == '"' || c == '\'' || c == '(' || c == ')' || c == '[' || c == ']' || c == '{' || c == '}' || c == '«' || c == '»'
			);
		}
	}

	public class FtWordFilter : TokenFilter {

		private FTIndex lib;
		/// <summary>
		/// Holds the variants still to be emitted for the last input token; they come out before
		/// the next token is pulled from input.
		/// </summary>
		Queue<string> altWordsQueue = new Queue<string>();

		private readonly ITermAttribute termAtt;
		private IPositionIncrementAttribute posAtt;

		private AttributeSource.State currentState;

		RussianStemmer russianStemmer;

		public FtWordFilter(FTIndex lib, TokenStream input) : base(input) {
			this.lib = lib;
			termAtt = AddAttribute<ITermAttribute>();
			posAtt = AddAttribute<IPositionIncrementAttribute>();
		}

		/// <summary>
		/// Passes each input token through unchanged and then returns its queued variants one per
		/// call, each one restoring the captured attributes of the original, replacing the text,
		/// and using position increment 0 so that a variant occupies the original's position.
		/// </summary>
		public override sealed bool IncrementToken() {

			if (altWordsQueue.Count > 0) {
				var altWord = altWordsQueue.Dequeue();
				RestoreState(currentState);
				termAtt.SetTermBuffer(altWord);
				posAtt.PositionIncrement = 0;
				return true;
			}

			if (!input.IncrementToken())
				return false;
			else {
				var altWords = GetWordAltTokens(termAtt.Term);
				foreach (var w in altWords) {
					altWordsQueue.Enqueue(w);
				}
				if (altWordsQueue.Count > 0) {
					// State is captured only when there are variants to emit, and each of them
					// restores that state.
					currentState = CaptureState();
				}
			}
			return true;
		}

		private static bool IsInflectableWord(string str) {

			for (var i = 0; i < str.Length; i++) {
				// Only lowercase Cyrillic а through я; ё and mixed-script words are not stemmed.
				// This filter runs after LowerCaseFilter.
				if (str[i]<'а' || str[i]>'я') {
					return false;
				}
			}

			return true;

		}

		/// <summary>
		/// Yields at most one alternative: the stem of a lowercase Cyrillic word, and only when
		/// Stem returns a string that differs from the word; the stemmer is created on first use
		/// and then reused.
		/// </summary>
		private string[] GetWordAltTokens(string str) {

			List<string> altStrings = new List<string>();

			if (IsInflectableWord(str)) {

				if (russianStemmer == null) {
					russianStemmer = new RussianStemmer();
				}
				var alt = russianStemmer.Stem(str);
				if (! alt.Equals(str)) {
					altStrings.Add(alt);
				}

			}

			return altStrings.ToArray();
		}

	}
		
	public class SPXMLSearchAnalyzer : Analyzer {

		public static readonly ISet<string> STOP_WORDS_SET = StopAnalyzer.ENGLISH_STOP_WORDS_SET;

		public override sealed TokenStream TokenStream(System.String fieldName, System.IO.TextReader reader) {
			Tokenizer tokenizer;
			return CreateTokenStream(reader, out tokenizer);
		}

		/// <summary>
		/// The first call on a thread builds the chain and stores it; later calls reuse that chain
		/// and only reset the tokenizer, so the filters keep their instances between texts.
		/// </summary>
		public override TokenStream ReusableTokenStream(string fieldName, TextReader reader) {

			var streams = (SavedStreams) PreviousTokenStream;
			if (streams == null) {
				streams = new SavedStreams();
				PreviousTokenStream = streams;
				streams.filteredTokenStream = CreateTokenStream(reader, out streams.tokenizer);
			}
			else {
				streams.tokenizer.Reset(reader);
			}

			return streams.filteredTokenStream;
		}
		
		/// <summary>
		/// Order matters: brackets and punctuation are stripped before lowercasing and stop-word
		/// removal, so "The," is recognised as the stop word "the".
		/// </summary>
		private TokenStream CreateTokenStream(TextReader reader, out Tokenizer tokenizer) {

			tokenizer = new Lucene.Net.Analysis.WhitespaceTokenizer(reader);

			TokenStream result = new FtMarksFilter(tokenizer);

			result = new Lucene.Net.Analysis.LowerCaseFilter(result);
			result = new Lucene.Net.Analysis.StopFilter(true, result, STOP_WORDS_SET);

			return result;
		}


		private sealed class SavedStreams {
			internal Tokenizer tokenizer;
			internal TokenStream filteredTokenStream;
		}

		
	}


	public class SPXMLAnalyzer : Analyzer {

		public static readonly ISet<string> STOP_WORDS_SET = StopAnalyzer.ENGLISH_STOP_WORDS_SET;

		FTIndex lib;

		public SPXMLAnalyzer() { }

		public SPXMLAnalyzer(FTIndex lib) {
			this.lib = lib;
		}

		public override sealed TokenStream TokenStream(System.String fieldName, System.IO.TextReader reader) {
			Tokenizer tokenizer;
			return CreateTokenStream(reader, out tokenizer);
		}

		public override TokenStream ReusableTokenStream(string fieldName, TextReader reader) {

			var streams = (SavedStreams)PreviousTokenStream;
			if (streams == null) {
				streams = new SavedStreams();
				PreviousTokenStream = streams;
				streams.filteredTokenStream = CreateTokenStream(reader, out streams.tokenizer);
			} else {
				streams.tokenizer.Reset(reader);
			}

			return streams.filteredTokenStream;
		}
		
		private TokenStream CreateTokenStream(TextReader reader, out Tokenizer tokenizer) {

			tokenizer = new Lucene.Net.Analysis.WhitespaceTokenizer(reader);

			TokenStream result = new FtMarksFilter(tokenizer);

			result = new Lucene.Net.Analysis.LowerCaseFilter(result);
			result = new Lucene.Net.Analysis.StopFilter(true, result, STOP_WORDS_SET);
			// The stem step runs last, so it sees lowercased words with stop words already
			// removed, which is what IsInflectableWord expects.
			result = new FtWordFilter(lib, result);

			return result;
		}

		private sealed class SavedStreams {
			internal Tokenizer tokenizer;
			internal TokenStream filteredTokenStream;
		}
	}
}
