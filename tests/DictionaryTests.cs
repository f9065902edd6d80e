/*
 * Builds a word-form dictionary from tab-separated lines and reads it back both ways: from a form
 * to its base word, and from a base word to all its forms.
 */
using System.IO;
using Xunit;

namespace rentadex.ft_index.Tests {
	public class DictionaryTests : TempFolder {

		private FTIndex_2 Build(string lang) {
			Directory.CreateDirectory(dir);
			string dictFile = Path.Combine(dir, "forms.txt");
			// Each line holds a base word, a code cell, then the forms; the empty line and the
			// line "лес" with nothing after it are in the file on purpose.
			File.WriteAllText(dictFile, "run\tverb\truns\tran\nсиний\t2\tсинего\tсиней\tсинему\nдом\t1\tдома\tдомой\n\nлес\n");
			string dictDir = Path.Combine(dir, "dict-" + lang);
			new FTIndex_3().BuildDictionary(lang, dictFile, dictDir);
			var index = new FTIndex_2();
			index.Init(dir, dir);
			index.AddDictionary(lang, dictDir);
			return index;
		}

		[Fact]
		public void RussianCodeTwoLinesLeaveOutFormsEndingInShortI() {
			var ru = Build("ru");
			Assert.Null(ru.GetWordBaseForms("синей"));
			Assert.Equal(new[] { "дом" }, ru.GetWordBaseForms("домой"));
			Assert.Equal(new[] { "лес" }, ru.GetWordBaseForms("лес"));
			Assert.Equal(new[] { "синий" }, Build("en").GetWordBaseForms("синей"));
		}

		[Fact]
		public void FormGivesItsBaseWord() {
			var ru = Build("ru");
			Assert.Equal(new[] { "run" }, ru.GetWordBaseForms("ran"));
			Assert.Equal(new[] { "синий" }, ru.GetWordBaseForms("синего"));
			Assert.Null(ru.GetWordBaseForms("walked"));
		}

		[Fact]
		public void BaseWordGivesAllItsForms() {
			var ru = Build("ru");
			// The base word comes first, then its forms in file order; the code cell ("verb") is
			// not among them.
			Assert.Equal(new[] { "run", "runs", "ran" }, ru.GetWordAllModForms("run"));
			Assert.Equal(new[] { "синий", "синего", "синему" }, ru.GetWordAllModForms("синий"));
			Assert.Null(ru.GetWordAllModForms("walk"));
		}
	}
}
