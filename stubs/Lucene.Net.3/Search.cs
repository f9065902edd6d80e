// Stand-in for Lucene.Net 3.0.3 (not served by any registry) over Lucene.Net 4.8: the called
// members of Lucene.Net.Search and Lucene.Net.QueryParsers.
extern alias L48;
using System;
using System.Collections.Generic;
using System.Linq;
using Lucene.Net.Analysis;
using Lucene.Net.Documents;
using Lucene.Net.Index;
using Lucene.Net.Search;
using Lucene.Net.Util;
using Directory = Lucene.Net.Store.Directory;
using Version = Lucene.Net.Util.Version;
using L48Search = L48::Lucene.Net.Search;
using L48Parser = L48::Lucene.Net.QueryParsers.Classic;

namespace Lucene.Net.Search {
	public class Query {

		internal readonly L48Search.Query L48;

		internal Query(L48Search.Query query) {
			L48 = query;
		}

		public void ExtractTerms(ISet<Term> terms) {
			var found = new HashSet<L48::Lucene.Net.Index.Term>();
			L48.ExtractTerms(found);
			foreach (var term in found) terms.Add(new Term(term.Field, term.Text));
		}

		/// <summary>The OR of the queries given (one alone as it is); this query is not part of it.</summary>
		public Query Combine(Query[] queries) {
			if (queries.Length == 1) return queries[0];
			var any = new L48Search.BooleanQuery(true);
			foreach (var query in queries) any.Add(query.L48, L48Search.Occur.SHOULD);
			return new Query(any);
		}
	}

	public abstract class Filter {
		internal Filter() { }
	}

	public sealed record ScoreDoc(int Doc);

	public sealed record TopDocs(ScoreDoc[] ScoreDocs);

	/// <summary>Made from a Directory it opens its own reader and closes it on Dispose; made from a reader it leaves that open.</summary>
	public sealed class IndexSearcher : IDisposable {

		private readonly L48Search.IndexSearcher searcher;
		private readonly bool ownsReader;

		public IndexSearcher(Directory directory) : this(IndexReader.Open(directory, true)) {
			ownsReader = true;
		}

		public IndexSearcher(IndexReader reader) {
			IndexReader = reader;
			searcher = new L48Search.IndexSearcher(reader.L48);
		}

		public IndexReader IndexReader { get; }

		public TopDocs Search(Query query, Filter filter, int n) {
			return new TopDocs(searcher.Search(query.L48, n).ScoreDocs.Select(hit => new ScoreDoc(hit.Doc)).ToArray());
		}

		public Document Doc(int doc) {
			return Document.FromL48(searcher.Doc(doc));
		}

		public void Dispose() {
			if (ownsReader) IndexReader.Dispose();
		}
	}
}

namespace Lucene.Net.QueryParsers {
	public class QueryParser {

		private readonly L48Parser.QueryParser parser;

		private protected QueryParser(L48Parser.QueryParser parser) {
			this.parser = parser;
		}

		public QueryParser(Version matchVersion, string field, Analyzer analyzer)
			: this(new L48Parser.QueryParser(matchVersion.ToL48(), field, analyzer.L48)) { }

		public Query Parse(string query) {
			return new Query(parser.Parse(query));
		}

		public static string Escape(string s) {
			return L48Parser.QueryParserBase.Escape(s);
		}
	}

	public class MultiFieldQueryParser : QueryParser {
		public MultiFieldQueryParser(Version matchVersion, string[] fields, Analyzer analyzer)
			: base(new L48Parser.MultiFieldQueryParser(matchVersion.ToL48(), fields, analyzer.L48)) { }
	}
}
