extern alias L48;

namespace rentadex.ft_index {
	/// <summary>
	/// The Russian stem of a lower-case word, by the Snowball Russian stemmer of Lucene.Net 4.8.
	/// </summary>
	public class RussianStemmer {

		private readonly L48::Lucene.Net.Tartarus.Snowball.Ext.RussianStemmer stemmer = new L48::Lucene.Net.Tartarus.Snowball.Ext.RussianStemmer();

		public string Stem(string word) {
			stemmer.SetCurrent(word);
			stemmer.Stem();
			return stemmer.Current;
		}
	}
}
