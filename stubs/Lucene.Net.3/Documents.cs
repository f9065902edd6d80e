// Stand-in for Lucene.Net 3.0.3 (not served by any registry) over Lucene.Net 4.8: the called
// members of Lucene.Net.Documents.
extern alias L48;
using System.Collections.Generic;
using L48Documents = L48::Lucene.Net.Documents;

namespace Lucene.Net.Documents {
	public sealed class Field {

		public enum Store { YES, NO }
		public enum Index { ANALYZED, NOT_ANALYZED }
		public enum TermVector { NO }

		internal readonly string value;
		private readonly Store store;
		private readonly Index index;

		public Field(string name, string value, Store store, Index index) {
			Name = name;
			this.value = value;
			this.store = store;
			this.index = index;
		}

		public Field(string name, string value, Store store, Index index, TermVector termVector) : this(name, value, store, index) { }

		public string Name { get; }

		internal L48Documents.Field ToL48() {
			var stored = store == Store.YES ? L48Documents.Field.Store.YES : L48Documents.Field.Store.NO;
			if (index == Index.ANALYZED) return new L48Documents.TextField(Name, value, stored);
			return new L48Documents.StringField(Name, value, stored);
		}
	}

	/// <summary>
	/// Get on a document being built returns a field's value whether it is stored or not; a
	/// document read back from a searcher holds only its stored fields.
	/// </summary>
	public sealed class Document {

		private readonly List<Field> fields = new List<Field>();

		public void Add(Field field) {
			fields.Add(field);
		}

		public string Get(string name) {
			return fields.Find(field => field.Name == name)?.value;
		}

		public IList<Field> GetFields() {
			return fields;
		}

		internal L48Documents.Document ToL48() {
			var doc = new L48Documents.Document();
			foreach (var field in fields) doc.Add(field.ToL48());
			return doc;
		}

		internal static Document FromL48(L48Documents.Document stored) {
			var doc = new Document();
			foreach (var field in stored.Fields) {
				doc.Add(new Field(field.Name, field.GetStringValue(), Field.Store.YES, Field.Index.NOT_ANALYZED));
			}
			return doc;
		}
	}
}
