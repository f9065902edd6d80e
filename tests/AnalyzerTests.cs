/*
 * Reads the token text and position increment that the indexing and search analyzers make from one
 * text, through the 3.0 attribute interfaces.
 */
using System.Collections.Generic;
using System.IO;
using Lucene.Net.Analysis;
using Lucene.Net.Analysis.Tokenattributes;
using Xunit;

namespace rentadex.ft_index.Tests {
	public class AnalyzerTests {

		private static List<string> Tokens(Analyzer analyzer, string text) {
			var stream = analyzer.TokenStream("Doc", new StringReader(text));
			var term = stream.AddAttribute<ITermAttribute>();
			var position = stream.AddAttribute<IPositionIncrementAttribute>();
			var tokens = new List<string>();
			while (stream.IncrementToken()) tokens.Add(term.Term + "/" + position.PositionIncrement);
			return tokens;
		}

		[Fact]
		public void SplitsTrimsLowersDropsStopWordsAndAddsRussianStem() {
			string text = "The (Quick) «Brown», fox?! ... книгами";
			// The stop word "The" is dropped and its position goes to the next token, so quick
			// gets 1 + 1 = 2. Only the indexing analyzer stacks the stem книг on книгами, at
			// increment 0.
			Assert.Equal(new[] { "quick/2", "brown/1", "fox/1", "книгами/1", "книг/0" }, Tokens(new SPXMLAnalyzer(), text));
			Assert.Equal(new[] { "quick/2", "brown/1", "fox/1", "книгами/1" }, Tokens(new SPXMLSearchAnalyzer(), text));
		}
	}
}
