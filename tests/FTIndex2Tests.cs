/*
 * Builds an FTIndex_2 storage from entries that carry field names and values, then queries it. A
 * query returns the matching ids as strings, or null when nothing matches or the storage does not
 * exist.
 */
using System.IO;
using System.Linq;
using Xunit;

namespace rentadex.ft_index.Tests {
	public class FTIndex2Tests : TempFolder {

		private FTIndex_2 NewIndex() {
			var index = new FTIndex_2();
			index.Init(dir, Path.Combine(dir, "base"));
			return index;
		}

		[Fact]
		public void DocumentsOfAStorageAreFoundByAnyField() {
			var index = NewIndex();
			index.BeginFTIndexUpdate("shop", false);
			// With no string id the number is returned as text ("1"); the next entry's string id
			// "two" is returned instead of its number.
			index.FTIndexUpdateEntry(1, null, 0, new[] { "title", "body" }, new[] { "Red apples", "fresh fruit" });
			index.FTIndexUpdateEntry(2, "two", 0, new[] { "title", "body" }, new[] { "Green pears", "Fruit of autumn" });
			// Object 3 comes in two parts, 31 and 32, which both hold "fruit", yet the query below
			// lists 3 only once.
			index.FTIndexUpdateEntry(3, null, 31, new[] { "title" }, new[] { "fruit basket" });
			index.FTIndexUpdateEntry(3, null, 32, new[] { "title" }, new[] { "fruit bowl" });
			index.EndFTIndexUpdate();

			// Each storage gets its own index folder under the base folder passed to Init.
			Assert.True(File.Exists(Path.Combine(dir, "base", "shop", "segments.gen")));
			Assert.Equal(new[] { "1" }, index.FTIndexQuery("shop", "apples", 10, "", false));
			Assert.Equal(new[] { "two" }, index.FTIndexQuery("shop", "autumn", 10, "", false));
			Assert.Equal(new[] { "1", "3", "two" }, index.FTIndexQuery("shop", "fruit", 10, "", false).OrderBy(id => id));
			// The limit of 1 caps the three matching objects at one result.
			Assert.Single(index.FTIndexQuery("shop", "fruit", 1, "", false));
			Assert.Null(index.FTIndexQuery("shop", "bananas", 10, "", false));
			Assert.Null(index.FTIndexQuery("nowhere", "fruit", 10, "", false));
		}

		[Fact]
		public void KeptWriterCommitsAtEachEndAndDeletedDocumentNoLongerMatches() {
			var index = NewIndex();
			// The writer is kept across updates here, but each EndFTIndexUpdate must still commit,
			// or the query below would not see the two notes.
			index.BeginFTIndexUpdate("kept", true);
			index.FTIndexUpdateEntry(1, null, 0, new[] { "body" }, new[] { "first note" });
			index.FTIndexUpdateEntry(2, null, 0, new[] { "body" }, new[] { "second note" });
			index.EndFTIndexUpdate();
			Assert.Equal(new[] { "1", "2" }, index.FTIndexQuery("kept", "note", 10, "", false).OrderBy(id => id));

			index.BeginFTIndexUpdate("kept", true);
			// Deleting object 1 through sub-id 0 leaves only object 2 matching "note".
			index.FTIndexDeleteEntry(1, null, 0);
			index.EndFTIndexUpdate();
			Assert.Equal(new[] { "2" }, index.FTIndexQuery("kept", "note", 10, "", false));
			index.Terminate();
		}
	}
}
