/*
 * Runs FTIndex through update, query, delete, recreate and dictionary cycles on tables of schemas,
 * each test in a fresh folder. Updates go between BeginFTIndexUpdate and EndFTIndexUpdate, and a
 * query returns the matching object ids, or null when none match.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Xunit;

namespace rentadex.ft_index.Tests {
	public class FTIndexTests : TempFolder {

		private FTIndex NewIndex() {
			var index = new FTIndex();
			Assert.True(index.Init(dir, Path.Combine(dir, "index"), 4));
			return index;
		}

		private static long[] Sorted(long[] ids) {
			return ids?.OrderBy(id => id).ToArray();
		}

		/// <summary>
		/// One update of table "t" holding a single record with sub-id 0; recreate starts the table
		/// anew.
		/// </summary>
		private static void Index(FTIndex index, string schema, bool recreate, long objectID, string body) {
			Assert.True(index.BeginFTIndexUpdate(schema, "t", recreate));
			index.FTIndexUpdateEntry_2(objectID, 0, body);
			Assert.True(index.EndFTIndexUpdate());
		}

		[Fact]
		public void InitLogsAndTerminateClosesTheOpenWriter() {
			var index = NewIndex();
			Assert.True(index.BeginFTIndexUpdate("s", "t", false));
			index.Terminate();
			// Init writes its log to Logs/log.txt under the folder passed first. A second instance
			// must then be able to update and commit the same table after Terminate.
			Assert.Contains("FTIndex module initialized", File.ReadAllText(Path.Combine(dir, "Logs", "log.txt")));

			var other = NewIndex();
			Assert.True(other.BeginFTIndexUpdate("s", "t", false));
			Assert.True(other.EndFTIndexUpdate());
			other.Terminate();
		}

		[Fact]
		public void PartsOfRecordsAreFoundOnceAndByOtherRussianForms() {
			var index = NewIndex();
			Assert.True(index.BeginFTIndexUpdate("s", "t", true));
			index.FTIndexUpdateEntry_2(10, 101, "Red books");
			// Object 10 is stored as two parts, 101 and 102, next to object 20.
			index.FTIndexUpdateEntry_2(10, 102, "полка с книгами");
			index.FTIndexUpdateEntry_2(20, 0, "green books");
			Assert.True(index.EndFTIndexUpdate());

			// Both parts of 10 plus 20 hold "books", yet each object is listed once: 10 and 20.
			Assert.Equal(new long[] { 10, 20 }, Sorted(index.FTIndexQuery("s", "t", "books", 10, "", false)));
			// "red" is found in part 101 and книги in part 102 through the shared stem книг of
			// книгами; object 20 holds neither word.
			Assert.Equal(new long[] { 10 }, index.FTIndexQuery("s", "t", "red книги", 10, "", false));
			Assert.Null(index.FTIndexQuery("s", "t", "blue", 10, "", false));
			// An unknown table gives null, as a query with no match does.
			Assert.Null(index.FTIndexQuery("s", "never", "books", 10, "", false));
			index.Terminate();
		}

		[Fact]
		public void QueriesAfterQueriesUpdatesSchemasAndRecreateEachGiveTheirOwnAnswer() {
			var index = NewIndex();
			Index(index, "s1", true, 1, "apples");
			Assert.Equal(new long[] { 1 }, index.FTIndexQuery("s1", "t", "apples", 10, "", false));
			Assert.Equal(new long[] { 1 }, index.FTIndexQuery("s1", "t", "apples", 10, "", false));

			// Without recreate the new record joins record 1, so "apples" gives 1 and 2.
			Index(index, "s1", false, 2, "apples pie");
			Assert.Equal(new long[] { 1, 2 }, Sorted(index.FTIndexQuery("s1", "t", "apples", 10, "", false)));

			Index(index, "s2", true, 3, "apples");
			Assert.Equal(new long[] { 3 }, index.FTIndexQuery("s2", "t", "apples", 10, "", false));
			Assert.Equal(new long[] { 1, 2 }, Sorted(index.FTIndexQuery("s1", "t", "apples", 10, "", false)));
			// Parallel queries on two schemas must each keep their own answer: two records in s1
			// and one in s2.
			Parallel.For(0, 1000, i => Assert.Equal(i % 2 == 0 ? 2 : 1, index.FTIndexQuery(i % 2 == 0 ? "s1" : "s2", "t", "apples", 10, "", false).Length));

			// Recreating s1 drops both apple records.
			Index(index, "s1", true, 4, "plums");
			Assert.Null(index.FTIndexQuery("s1", "t", "apples", 10, "", false));
			Assert.Equal(new long[] { 4 }, index.FTIndexQuery("s1", "t", "plums", 10, "", false));
			// A second recreate in a row must answer 5, not the 4 from the index made just before.
			Index(index, "s1", true, 5, "plums");
			Assert.Equal(new long[] { 5 }, index.FTIndexQuery("s1", "t", "plums", 10, "", false));
			index.Terminate();
		}

		[Fact]
		public void XmlRecordIsFoundByItsTextReplacedAndRemoved() {
			var index = NewIndex();
			Assert.True(index.BeginFTIndexUpdate("s", "t", true));
			// The text inside the elements is indexed with the entity decoded, so "spoon" matches;
			// the element names are not indexed, so "name" gives null.
			Assert.True(index.FTIndexUpdateEntry(7, "<rec><name>Silver&amp;spoon</name></rec>", false));
			Assert.True(index.EndFTIndexUpdate());
			Assert.Equal(new long[] { 7 }, index.FTIndexQuery("s", "t", "spoon", 10, "", false));
			Assert.Null(index.FTIndexQuery("s", "t", "name", 10, "", false));

			Assert.True(index.BeginFTIndexUpdate("s", "t", false));
			// The same object id replaces the earlier text: spoon no longer matches and fork does.
			Assert.True(index.FTIndexUpdateEntry(7, "<rec>golden fork</rec>", false));
			Assert.True(index.EndFTIndexUpdate());
			Assert.Null(index.FTIndexQuery("s", "t", "spoon", 10, "", false));
			Assert.Equal(new long[] { 7 }, index.FTIndexQuery("s", "t", "fork", 10, "", false));

			Assert.True(index.BeginFTIndexUpdate("s", "t", false));
			// Null text with true removes the record.
			Assert.True(index.FTIndexUpdateEntry(7, null, true));
			Assert.True(index.EndFTIndexUpdate());
			Assert.Null(index.FTIndexQuery("s", "t", "fork", 10, "", false));
			index.Terminate();
		}

		[Fact]
		public void DictionaryLinesExpandTheQueryAndAreRebuiltOnlyWhenTheFileTimeChanges() {
			string dictFile = Path.Combine(dir, "en.txt");
			Directory.CreateDirectory(dir);
			File.WriteAllText(dictFile, "run\tverb\truns\tran\n");
			var stamp = File.GetLastWriteTimeUtc(dictFile);
			var index = NewIndex();
			// With no file, an empty language and "de" both fail here, as no dictionary for them
			// has been built yet.
			Assert.False(index.AddDictionary(""));
			Assert.False(index.AddDictionary("de"));
			Assert.True(index.AddDictionary("en", dictFile));
			Index(index, "s", true, 1, "he runs daily");
			Assert.True(index.BeginFTIndexUpdate("s", "t", false));
			index.FTIndexUpdateEntry_2(2, 0, "she walked");
			Assert.True(index.EndFTIndexUpdate());

			// Without word variants "ran" is only itself, which no record holds; "fr" has no
			// dictionary, so variants are no help.
			Assert.Null(index.FTIndexQuery("s", "t", "ran", 10, "en", false));
			Assert.Null(index.FTIndexQuery("s", "t", "ran", 10, "fr", true));
			Assert.Equal(new long[] { 1 }, index.FTIndexQuery("s", "t", "ran", 10, "en", true));
			// Even with an empty language, word variants find record 1.
			Assert.Equal(new long[] { 1 }, index.FTIndexQuery("s", "t", "ran", 10, "", true));
			// "ran" grows into run, runs and ran, so it finds record 1 ("runs"); "walked" finds
			// record 2 as written.
			Assert.Equal(new long[] { 1, 2 }, Sorted(index.FTIndexQuery("s", "t", "ran walked", 10, "en", true)));

			// The file is rewritten but keeps its old write time, so AddDictionary keeps the old
			// lines and "walks" stays unknown.
			File.WriteAllText(dictFile, "walk\tverb\twalks\twalked\n");
			File.SetLastWriteTimeUtc(dictFile, stamp);
			Assert.True(index.AddDictionary("en", dictFile));
			Assert.Null(index.FTIndexQuery("s", "t", "walks", 10, "en", true));
			// A later write time makes AddDictionary rebuild from the new lines, so "walks"
			// reaches "walked" in record 2.
			File.SetLastWriteTimeUtc(dictFile, stamp.AddMinutes(1));
			Assert.True(index.AddDictionary("en", dictFile));
			Assert.Equal(new long[] { 2 }, index.FTIndexQuery("s", "t", "walks", 10, "en", true));
			index.Terminate();

			// A new instance loads the dictionary built before by language alone, with no file.
			var reopened = NewIndex();
			Assert.True(reopened.AddDictionary("en"));
			Assert.Equal(new long[] { 2 }, reopened.FTIndexQuery("s", "t", "walks", 10, "en", true));
			reopened.Terminate();
		}
	}
}
