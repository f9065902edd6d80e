// Stand-in for Lucene.Net 3.0.3 (not served by any registry) over Lucene.Net 4.8: the 3.0 token
// stream model, and the adapter that hands a 3.0 analyzer on to 4.8's IndexWriter and QueryParser.
extern alias L48;
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Threading;
using Lucene.Net.Util;
using Version = Lucene.Net.Util.Version;
using L48Analysis = L48::Lucene.Net.Analysis;
using L48Attributes = L48::Lucene.Net.Analysis.TokenAttributes;

namespace Lucene.Net.Analysis.Tokenattributes {
	public interface ITermAttribute {
		char[] TermBuffer();
		int TermLength();
		void SetTermLength(int length);
		string Term { get; }
		void SetTermBuffer(string buffer);
	}

	public interface IPositionIncrementAttribute {
		int PositionIncrement { get; set; }
	}

	internal sealed class TokenAttributes : ITermAttribute, IPositionIncrementAttribute {

		private char[] buffer = new char[16];
		private int length;

		public char[] TermBuffer() {
			return buffer;
		}

		public int TermLength() {
			return length;
		}

		/// <summary>
		/// No length check here, unlike Lucene.Net 3.0, whose SetTermLength throws when the length
		/// is larger than the term buffer.
		/// </summary>
		public void SetTermLength(int length) {
			this.length = length;
		}

		public string Term {
			get { return new string(buffer, 0, length); }
		}

		public void SetTermBuffer(string buffer) {
			if (this.buffer.Length < buffer.Length) {
				this.buffer = new char[buffer.Length];
			}
			buffer.CopyTo(0, this.buffer, 0, buffer.Length);
			length = buffer.Length;
		}

		/// <summary>
		/// Any value is taken here, unlike Lucene.Net 3.0, which throws on a negative position
		/// increment.
		/// </summary>
		public int PositionIncrement { get; set; } = 1;
	}
}

namespace Lucene.Net.Analysis {
	public abstract class TokenStream : AttributeSource {

		protected TokenStream() { }

		protected TokenStream(AttributeSource input) : base(input) { }

		public abstract bool IncrementToken();
	}

	public abstract class TokenFilter : TokenStream {

		protected readonly TokenStream input;

		protected TokenFilter(TokenStream input) : base(input) {
			this.input = input;
		}
	}

	public abstract class Tokenizer : TokenStream {

		protected TextReader input;

		protected Tokenizer(TextReader input) {
			this.input = input;
		}

		public virtual void Reset(TextReader input) {
			this.input = input;
		}
	}

	public sealed class WhitespaceTokenizer : Tokenizer {

		public WhitespaceTokenizer(TextReader input) : base(input) { }

		/// <summary>
		/// A token of any length comes out whole, unlike Lucene.Net 3.0's CharTokenizer, which cuts
		/// a token at 255 characters; no offsets are set either.
		/// </summary>
		public override bool IncrementToken() {
			ClearAttributes();
			var term = new StringBuilder();
			int c;
			while ((c = input.Read()) != -1) {
				if (!char.IsWhiteSpace((char)c)) {
					term.Append((char)c);
				} else if (term.Length > 0) {
					break;
				}
			}
			if (term.Length == 0) return false;
			atts.SetTermBuffer(term.ToString());
			return true;
		}
	}

	public sealed class LowerCaseFilter : TokenFilter {

		public LowerCaseFilter(TokenStream input) : base(input) { }

		public override bool IncrementToken() {
			if (!input.IncrementToken()) return false;
			char[] buffer = atts.TermBuffer();
			for (int i = 0; i < atts.TermLength(); i++) {
				buffer[i] = char.ToLowerInvariant(buffer[i]);
			}
			return true;
		}
	}

	/// <summary>
	/// Drops the stop words; with enablePositionIncrements the positions of the dropped words are
	/// added to the next token's increment.
	/// </summary>
	public sealed class StopFilter : TokenFilter {

		private readonly bool enablePositionIncrements;
		private readonly ISet<string> stopWords;

		public StopFilter(bool enablePositionIncrements, TokenStream input, ISet<string> stopWords) : base(input) {
			this.enablePositionIncrements = enablePositionIncrements;
			this.stopWords = stopWords;
		}

		public override bool IncrementToken() {
			int skipped = 0;
			while (input.IncrementToken()) {
				if (!stopWords.Contains(atts.Term)) {
					if (enablePositionIncrements) atts.PositionIncrement += skipped;
					return true;
				}
				skipped += atts.PositionIncrement;
			}
			return false;
		}
	}

	public static class StopAnalyzer {
		public static readonly ISet<string> ENGLISH_STOP_WORDS_SET = L48::Lucene.Net.Analysis.Core.StopAnalyzer.ENGLISH_STOP_WORDS_SET;
	}

	public abstract class Analyzer {

		private readonly ThreadLocal<object> previousTokenStream = new ThreadLocal<object>();
		private L48Analysis.Analyzer l48;

		public abstract TokenStream TokenStream(string fieldName, TextReader reader);

		public virtual TokenStream ReusableTokenStream(string fieldName, TextReader reader) {
			return TokenStream(fieldName, reader);
		}

		/// <summary>The stream that ReusableTokenStream saved on this thread.</summary>
		protected object PreviousTokenStream {
			get { return previousTokenStream.Value; }
			set { previousTokenStream.Value = value; }
		}

		/// <summary>
		/// The 4.8 analyzer that IndexWriter and QueryParser use: one tokenizer a field, pulling each
		/// term and position increment from this analyzer's ReusableTokenStream.
		/// </summary>
		internal virtual L48Analysis.Analyzer L48 {
			get {
				return l48 ??= L48Analysis.Analyzer.NewAnonymous(
					(fieldName, reader) => new L48Analysis.TokenStreamComponents(new Adapter(this, fieldName, reader)),
					L48Analysis.Analyzer.PER_FIELD_REUSE_STRATEGY);
			}
		}

		private sealed class Adapter : L48Analysis.Tokenizer {

			private readonly Analyzer analyzer;
			private readonly string fieldName;
			private readonly L48Attributes.ICharTermAttribute termAtt;
			private readonly L48Attributes.IPositionIncrementAttribute posAtt;
			private TokenStream source;

			internal Adapter(Analyzer analyzer, string fieldName, TextReader reader) : base(reader) {
				this.analyzer = analyzer;
				this.fieldName = fieldName;
				termAtt = AddAttribute<L48Attributes.ICharTermAttribute>();
				posAtt = AddAttribute<L48Attributes.IPositionIncrementAttribute>();
			}

			public override void Reset() {
				base.Reset();
				source = analyzer.ReusableTokenStream(fieldName, m_input);
			}

			public override bool IncrementToken() {
				ClearAttributes();
				if (!source.IncrementToken()) return false;
				termAtt.CopyBuffer(source.atts.TermBuffer(), 0, source.atts.TermLength());
				posAtt.PositionIncrement = source.atts.PositionIncrement;
				return true;
			}
		}
	}

	public sealed class WhitespaceAnalyzer : Analyzer {
		public override TokenStream TokenStream(string fieldName, TextReader reader) {
			return new WhitespaceTokenizer(reader);
		}
	}
}

namespace Lucene.Net.Analysis.Standard {
	/// <summary>4.8's StandardAnalyzer at the Version given; only IndexWriter and QueryParser use it.</summary>
	public sealed class StandardAnalyzer : Analyzer {

		private readonly L48Analysis.Analyzer standard;

		public StandardAnalyzer(Version matchVersion) {
			standard = new L48::Lucene.Net.Analysis.Standard.StandardAnalyzer(matchVersion.ToL48());
		}

		/// <summary>
		/// Unlike Lucene.Net 3.0, which returns a lowercased, stop-filtered standard token stream
		/// here, this stub always throws.
		/// </summary>
		public override TokenStream TokenStream(string fieldName, TextReader reader) {
			throw new NotSupportedException("StandardAnalyzer reaches 4.8 through IndexWriter and QueryParser only");
		}

		internal override L48Analysis.Analyzer L48 {
			get { return standard; }
		}
	}
}
