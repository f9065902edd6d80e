// Stand-in for Lucene.Net 3.0.3 (not served by any registry) over Lucene.Net 4.8: the called
// members of Lucene.Net.Util.
extern alias L48;
using System;
using Lucene.Net.Analysis.Tokenattributes;

namespace Lucene.Net.Util {
	/// <summary>The 3.0 match versions; each stands for the 4.8 LuceneVersion of the same name.</summary>
	public enum Version { LUCENE_30 }

	internal static class Versions {
		internal static L48::Lucene.Net.Util.LuceneVersion ToL48(this Version version) {
			return Enum.Parse<L48::Lucene.Net.Util.LuceneVersion>(version.ToString());
		}
	}

	/// <summary>
	/// The attributes of a token: its term and position increment. A filter shares the one
	/// instance of its input, as in 3.0.
	/// </summary>
	public class AttributeSource {

		internal readonly TokenAttributes atts;

		public AttributeSource() {
			atts = new TokenAttributes();
		}

		public AttributeSource(AttributeSource input) {
			atts = input.atts;
		}

		public T AddAttribute<T>() {
			return (T)(object)atts;
		}

		internal void ClearAttributes() {
			atts.SetTermLength(0);
			atts.PositionIncrement = 1;
		}

		public State CaptureState() {
			return new State { term = atts.Term, positionIncrement = atts.PositionIncrement };
		}

		public void RestoreState(State state) {
			atts.SetTermBuffer(state.term);
			atts.PositionIncrement = state.positionIncrement;
		}

		public sealed class State {
			internal string term;
			internal int positionIncrement;
		}
	}
}
