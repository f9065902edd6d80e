// Stand-in for Lucene.Net 3.0.3 (not served by any registry) over Lucene.Net 4.8: the called
// members of Lucene.Net.Index.
extern alias L48;
using System;
using System.Collections.Generic;
using System.Linq;
using Lucene.Net.Analysis;
using Lucene.Net.Documents;
using Directory = Lucene.Net.Store.Directory;
using L48Index = L48::Lucene.Net.Index;

namespace Lucene.Net.Index {
	/// <summary>Terms are equal by field and text.</summary>
	public sealed record Term(string Field, string Text) {
		internal L48Index.Term ToL48() {
			return new L48Index.Term(Field, Text);
		}
	}

	/// <summary>
	/// With create a new index is started, else the writer appends; Dispose commits and closes. A new
	/// index gets its own "created" mark, as each new index had its own version in 3.0.
	/// </summary>
	public sealed class IndexWriter : IDisposable {

		public enum MaxFieldLength { UNLIMITED }

		private readonly L48Index.IndexWriter writer;

		public IndexWriter(Directory directory, Analyzer analyzer, bool create, MaxFieldLength maxFieldLength) {
			var config = new L48Index.IndexWriterConfig(L48::Lucene.Net.Util.LuceneVersion.LUCENE_48, analyzer.L48);
			config.OpenMode = create ? L48Index.OpenMode.CREATE : L48Index.OpenMode.APPEND;
			writer = new L48Index.IndexWriter(directory.L48, config);
			if (create) writer.SetCommitData(new Dictionary<string, string> { { "created", Guid.NewGuid().ToString() } });
		}

		public void SetRAMBufferSizeMB(double mb) {
			writer.Config.RAMBufferSizeMB = mb;
		}

		public void UpdateDocument(Term term, Document doc) {
			writer.UpdateDocument(term.ToL48(), doc.ToL48());
		}

		public void DeleteDocuments(Term term) {
			writer.DeleteDocuments(term.ToL48());
		}

		public void Commit() {
			writer.Commit();
		}

		public void Optimize() {
			writer.ForceMerge(1);
		}

		public void Dispose() {
			writer.Dispose();
		}
	}

	public sealed class IndexReader : IDisposable {

		public enum FieldOption { ALL }

		internal readonly L48Index.DirectoryReader L48;

		private IndexReader(L48Index.DirectoryReader reader) {
			L48 = reader;
		}

		public static IndexReader Open(Directory directory, bool readOnly) {
			return new IndexReader(L48Index.DirectoryReader.Open(directory.L48));
		}

		public static bool IndexExists(Directory directory) {
			return L48Index.DirectoryReader.IndexExists(directory.L48);
		}

		public ICollection<string> GetFieldNames(FieldOption fieldOption) {
			return L48Index.MultiFields.GetMergedFieldInfos(L48).Select(info => info.Name).ToList();
		}

		/// <summary>False when the index has changed or has been made anew since this reader opened.</summary>
		public bool IsCurrent() {
			var latest = new L48Index.SegmentInfos();
			latest.Read(L48.Directory);
			return L48.IsCurrent() && Created(latest.UserData) == Created(L48.IndexCommit.UserData);
		}

		private static string Created(IDictionary<string, string> commitData) {
			return commitData.TryGetValue("created", out var created) ? created : null;
		}

		/// <summary>
		/// This reader when nothing changed, else a new reader; this one stays open. The new reader
		/// shares no segment with this one, as an index made anew reuses the segment names.
		/// </summary>
		public IndexReader Reopen() {
			return IsCurrent() ? this : new IndexReader(L48Index.DirectoryReader.Open(L48.Directory));
		}

		public void IncRef() {
			L48.IncRef();
		}

		/// <summary>Drops one reference; the reader closes when Dispose and every IncRef have been matched.</summary>
		public void DecRef() {
			L48.DecRef();
		}

		public void Dispose() {
			L48.Dispose();
		}
	}
}
