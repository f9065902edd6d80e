/*
 * Maintains per-table Lucene full-text indexes on disk under a configured root, plus optional
 * per-language dictionaries of word variants, and answers searches with the matching object ids.
 * Init must run first, because it creates the logger and sets the root folder and the writer
 * buffer size. Writes go through BeginFTIndexUpdate, any number of entry updates, then
 * EndFTIndexUpdate, all on one thread, because the open writer, its directory and the table names
 * live in thread-static fields. FTIndexQuery reads through one reader cached per instance and
 * shared across threads under a lock, and EndFTIndexUpdate refreshes that reader after a write.
 * AddDictionary loads tab-separated dictionary files that FTIndexQuery can use to widen its query
 * terms.
 */
using System;
using System.IO;
using System.Text;
using System.Reflection;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using logging;
using Lucene.Net.Index;
using Lucene.Net.Store;
using Lucene.Net.Util;
using Lucene.Net.Search;
using Lucene.Net.Documents;
using Lucene.Net.Analysis;
using Lucene.Net.Analysis.Standard;
using Lucene.Net.QueryParsers;
using Lucene.Net.Analysis.Tokenattributes;
using System.Linq;
using Directory = Lucene.Net.Store.Directory;
using Version = Lucene.Net.Util.Version;

namespace rentadex.ft_index {
	public class FTIndex {

		internal static string LogName = "spxml_ft_index";
		private clog logx;
		internal const string LogSubject = "SPXML FT Index";

		private string ft_index_dir;

		/// <summary>
		/// Each thread keeps its own copy of these five fields, so a writer opened by
		/// BeginFTIndexUpdate is visible only to calls made later on that same thread.
		/// </summary>
		[ThreadStatic]
		private static string prefix = null;
		[ThreadStatic]
		private static string ft_container = null;
		[ThreadStatic]
		private static string ft_table = null;
		[ThreadStatic]
		private static Directory directory = null;
		[ThreadStatic]
		private static IndexWriter indexWriter = null;

		/// <summary>
		/// Maps a language key to its open dictionary Directory; the entries stay open until
		/// Terminate disposes them.
		/// </summary>
		private Dictionary<string, Directory> dicts = new Dictionary<string, Directory>();

		/// <summary>
		/// Writer RAM buffer in megabytes; 10 is both the default and the lowest value Init
		/// accepts.
		/// </summary>
		private int FTIndexRAMBufferSize = 10;

		public FTIndex() {
		
		}

		public bool Init(string AppDir, string ft_index_dir, int FTIndexRAMBufferSize) {

			bool ret = false;

			try {
				string logdir = Path.Combine(AppDir, "Logs");
				// The calling assembly's version and file write time are handed to the logger
				// along with the Logs folder under AppDir.
				Assembly callingAssembly = Assembly.GetCallingAssembly();
				FileInfo fi = new FileInfo(callingAssembly.Location);
				DateTime lastModified = fi.LastWriteTime;

				string email = "";
				string subject = "";

				logx = new logging.clog(
					logging.OutputModes.File,
					logdir,	email, subject,
					logging.WorkModes.Normal,
					callingAssembly.GetName().Version, lastModified
				);

				logx.log(logging.ErrModes.Inform, string.Format("Initializing FTIndex Module..."));

				this.ft_index_dir = ft_index_dir;
				// Values below 10 keep the current setting: passing 4 leaves 10, while passing 32
				// sets 32.
				this.FTIndexRAMBufferSize = (FTIndexRAMBufferSize < 10) ? this.FTIndexRAMBufferSize : FTIndexRAMBufferSize;

				logx.log(logging.ErrModes.Inform, string.Format("FTIndex module initialized.."));

				ret = true;
				
			} catch (Exception ex) {
				if (logx != null) {
					logx.log(logging.ErrModes.System, string.Format("Unable to init FTIndex object. Exception:{0}", ex.Message));
					logx.logsys(ex);
					logx.logstack(ex);
				}
				ret = false;
			}

			return ret;

		}

		/// <summary>
		/// Releases the dictionaries, then the writer and directory of the calling thread only
		/// (they are thread-static), then the cached reader, and the logger last so that the
		/// earlier steps can still log their failures.
		/// </summary>
		public void Terminate() {
			try {
				if (dicts != null) {
					foreach (var dict in dicts) {
						if (dict.Value != null) {
							try {
								dict.Value.Dispose();
							} catch (Exception ex) {
								logx.log(logging.ErrModes.System, string.Format("Terminate Exception:{0}", ex.Message));
							}
						}
					}
				}
				try {
					if (indexWriter != null) {
						indexWriter.Dispose();
						indexWriter = null;
					}
				} catch (Exception ex) {
					logx.log(logging.ErrModes.System, string.Format("Terminate Exception:{0}", ex.Message));
				}
				try {
					if (directory != null) {
						directory.Dispose();
						directory = null;
					}
				} catch (Exception ex) {
					logx.log(logging.ErrModes.System, string.Format("Terminate Exception:{0}", ex.Message));
				}
				try {
					if (gIndexReader != null) {
						gIndexReader.Dispose();
						gIndexReader = null;
					}
				} catch (Exception ex) {
					logx.log(logging.ErrModes.System, string.Format("Terminate Exception:{0}", ex.Message));
				}
				try {
					if (logx != null) {
						logx.Dispose();
						logx = null;
					}
				} catch { }
			} catch (Exception ex) {
				if (logx != null) {
					logx.log(logging.ErrModes.System, string.Format("Terminate Exception:{0}", ex.Message));
					logx.logsys(ex);
					logx.logstack(ex);
				}
			}
		}

		public bool AddDictionary(string lang, string dict_file = null) {

			bool ret = false;

			try {

				logx.log(logging.ErrModes.Inform, string.Format("Adding FTIndex Dictionary: {0}.", lang));

				if (string.IsNullOrEmpty(lang)) {
					logx.log(logging.ErrModes.Inform, string.Format("FTIndex Dictionary: {0} not found.", lang));
					ret = false;
					return ret;
				}

				Directory dict_directory = null;
				bool dict_data_changed = false;
				DirectoryInfo dict_catalog = null;

				if (! string.IsNullOrEmpty(dict_file) && File.Exists(dict_file)) {

					// The file's UTC last-write time, packed into a long, serves as a change tag
					// for the source file.
					long dict_file_tag = File.GetLastWriteTimeUtc(dict_file).ToBinary();

					dict_directory = GetSharedFTDirectory("dicts", lang, out dict_catalog);

					// The 8-byte tag of the last build is kept in the catalog folder, and the
					// index is rebuilt when that tag is missing or differs from the source file's
					// tag.
					string dict_update_time_file = Path.Combine(dict_catalog.FullName, "_d.dic");
					if (
						! File.Exists(dict_update_time_file) || BitConverter.ToInt64(File.ReadAllBytes(dict_update_time_file), 0) != dict_file_tag
					) {
						dict_data_changed = true;
					}

					if (dict_data_changed) {
						string dict_data = File.ReadAllText(dict_file);

						ret = ParseDictData(dict_data, dict_directory, dict_catalog);

						// The tag is written after ParseDictData because the rebuild wipes the
						// catalog folder, and that would delete a tag file written earlier.
						File.WriteAllBytes(dict_update_time_file, BitConverter.GetBytes(dict_file_tag));

					} else {
						ret = true;
					} // if (dict_data_changed)

				} else {

					// Without a readable source file, an index built earlier is reused, provided
					// its catalog folder holds at least one file.
					dict_directory = GetSharedFTDirectory("dicts", lang, out dict_catalog);

					if (	! dict_catalog.Exists  ||  dict_catalog.EnumerateFiles().FirstOrDefault() == null	) {
						logx.log(logging.ErrModes.Inform, string.Format("FTIndex Dictionary: {0} not found.", lang));
						dict_directory.Dispose();
						ret = false;
						return ret;
					}

					ret = true;
				}

				if (ret) {
					dicts[lang] = dict_directory;
				} else {
					dict_directory.Dispose();
				}

				logx.log(logging.ErrModes.Inform, string.Format("FTIndex Dictionary Added: {0}.", lang));

				ret = true;

			} catch (Exception ex) {
				if (logx != null) {
					logx.log(logging.ErrModes.System, string.Format("Unable to AddDictionary. Exception:{0}", ex.Message));
					logx.logsys(ex);
					logx.logstack(ex);
				}
				ret = false;
			}

			return ret;

		}

		/// <summary>
		/// Rebuilds a dictionary index from scratch, turning each line of dict_data into one
		/// document; returns false and logs the error if anything throws.
		/// </summary>
		private bool ParseDictData(string dict_data, Directory dict_directory, DirectoryInfo dict_catalog) {

			bool ret = false;

			try {

				logx.log(logging.ErrModes.Inform, string.Format("Rebuilding FTIndex Dictionary. Table:{0}", dict_catalog.Name));

				try {
					// Clears any earlier build so that old entries do not mix with the new ones; a
					// cleanup failure is only logged, and indexing goes ahead.
					if (dict_catalog.Exists) {
						dict_catalog.Delete(true);
						dict_catalog.Create();
					}
				} catch (Exception ex) {
					logx.log(logging.ErrModes.Minor, string.Format("Catalog dictionary directory cleaning failed: {0}, Error: {1}", dict_catalog.Name, ex.Message));
				}

				// The create flag is true when the directory holds no index yet, so the first
				// build starts a new index and a later one appends to it.
				using (var w = new IndexWriter(dict_directory, new StandardAnalyzer(Version.LUCENE_30), !IndexReader.IndexExists(dict_directory), IndexWriter.MaxFieldLength.UNLIMITED)) {

					w.SetRAMBufferSizeMB(FTIndexRAMBufferSize);

					long DictDocCounter = 0;
					using (StringReader sr = new StringReader(dict_data)) {
						String s = sr.ReadLine();
						while (s != null) {

							// Columns are tab-separated: column 1 becomes the unstored exact-match
							// field t, and every other column becomes a stored, analyzed field
							// named f plus its index; the line "a\tb\tc" yields f0=a, t=b, f2=c.
							var cells = s.Split(new char[] { '\t' });

							Document dictDoc = new Document();
							for (int i = 0; i < cells.Length; i++) {
								if (i == 1) {
									dictDoc.Add(new Field("t", cells[i], Field.Store.NO, Field.Index.NOT_ANALYZED));
								} else {
									dictDoc.Add(new Field("f" + i.ToString(), cells[i], Field.Store.YES, Field.Index.ANALYZED));
								}
							}
							// The running line counter is used as the id term, so the line number
							// keys each entry.
							w.UpdateDocument(new Term("id", DictDocCounter.ToString()), dictDoc);
							DictDocCounter++;

							s = sr.ReadLine();
						}
					}

				}

				logx.log(logging.ErrModes.Inform, string.Format("FTIndex Dictionary Rebuilt. Table:{0}", dict_catalog.Name));

				ret = true;

			} catch (Exception ex) {

				if (logx != null) {
					logx.log(logging.ErrModes.System, string.Format("Unable to ParseDictData. Exception:{0}", ex.Message));
					logx.logsys(ex);
					logx.logstack(ex);
				}
				ret = false;
			}

			return ret;
		}
			

		public bool BeginFTIndexUpdate(string schema, string table, bool recreate) {

			bool ret = false;

			// These thread-static names fix the on-disk path; schema "s" and table "t" give
			// root/s-ft-idx/s-t-ft-idx.
			prefix = schema;
			ft_container = prefix + "-ft-idx";
			ft_table = schema + "-" + table + "-ft-idx";

			try {

				logx.log(logging.ErrModes.Inform, string.Format("Starting FTIndex Update: Table:{0}, Recreate:{1}", ft_table, recreate));

				DirectoryInfo dinfo;
				directory = GetSharedFTDirectory(ft_container, ft_table, out dinfo);

				// recreate empties the table folder, so the writer below finds no index and starts
				// a new one.
				if (recreate) {
					try {
						if (dinfo.Exists) {
							dinfo.Delete(true);
							dinfo.Create();
						}
					} catch (Exception ex) {
						logx.log(logging.ErrModes.Minor, string.Format("Catalog directory cleaning failed: {0}, Error: {1}", ft_table, ex.Message));
					}
				}

				// Documents are analyzed with SPXMLAnalyzer, which also indexes a stemmed form
				// next to each lowercase Cyrillic word.
				indexWriter = new IndexWriter(directory, new SPXMLAnalyzer(), !IndexReader.IndexExists(directory), IndexWriter.MaxFieldLength.UNLIMITED);

				indexWriter.SetRAMBufferSizeMB(FTIndexRAMBufferSize);

				ret = true;
			} catch (Exception ex) {
				if (logx != null) {
					logx.log(logging.ErrModes.System, string.Format("Unable to BeginFTIndexUpdate. Exception:{0}", ex.Message));
					logx.logsys(ex);
					logx.logstack(ex);
				}
				// On failure the directory is closed and cleared, so a later entry update on this
				// thread fails instead of writing to a half-opened index.
				if (directory != null) {
					directory.Dispose();
					directory = null;
				}
				ret = false;
			}

			return ret;
		}

		/// <summary>
		/// Indexes or removes one record keyed by its id text. Tags are stripped from the body
		/// first. The id is also stored as the objectID that FTIndexQuery reads back from each
		/// hit.
		/// </summary>
		public bool FTIndexUpdateEntry(long id, string doc_body, bool delete) {

			bool ret = false;

			try {

				var doc = new Document();
				// id is the replace and delete key, while objectID is the stored value that
				// queries read back; here the two carry the same number.
				doc.Add(new Field("id", id.ToString(), Field.Store.NO, Field.Index.NOT_ANALYZED));
				doc.Add(new Field("objectID", id.ToString(), Field.Store.YES, Field.Index.NOT_ANALYZED));
				if (!delete) {
					doc.Add(new Field("Doc", FTPrepareDoc(doc_body), Field.Store.NO, Field.Index.ANALYZED));
					// Creation time in ticks is indexed but not stored.
					doc.Add(new Field("Created", DateTime.Now.Ticks.ToString(), Field.Store.NO, Field.Index.ANALYZED));

					// UpdateDocument removes any document whose id term matches and then adds this
					// one, so indexing the same id twice leaves one entry.
					indexWriter.UpdateDocument(new Term("id", doc.Get("id")), doc);
				} else {
					indexWriter.DeleteDocuments(new Term("id", doc.Get("id")));
				}

				ret = true;

			} catch (Exception ex) {
				if (logx != null) {
					logx.log(logging.ErrModes.System, string.Format("Unable to FTIndexUpdateEntry. Exception:{0}", ex.Message));
					logx.logsys(ex);
					logx.logstack(ex);
				}
				ret = false;
			}

			return ret;

		}

		/// <summary>
		/// Indexes one part of an object without stripping tags and without catching errors; a
		/// nonzero partID becomes the key, so an object can have several entries that share one
		/// objectID.
		/// </summary>
		public void FTIndexUpdateEntry_2(long objectID, long partID, string body) {

			// objectID 7 with partID 0 is keyed as "7"; with partID 12 it is keyed as "12" and
			// still stores objectID 7.
			long docID = (partID != 0) ? (partID) : (objectID);

			var doc = new Document();
			doc.Add(new Field("id", docID.ToString(), Field.Store.NO, Field.Index.NOT_ANALYZED));
			doc.Add(new Field("objectID", objectID.ToString(), Field.Store.YES, Field.Index.NOT_ANALYZED));
			doc.Add(new Field("Doc", body, Field.Store.NO, Field.Index.ANALYZED));
			doc.Add(new Field("Created", DateTime.Now.Ticks.ToString(), Field.Store.NO, Field.Index.ANALYZED));

			indexWriter.UpdateDocument(new Term("id", doc.Get("id")), doc);

		}

		public bool EndFTIndexUpdate() {

			bool ret = false;

			try {

				// Disposing the writer commits its pending changes and releases the index write
				// lock, which makes the update visible to readers opened after this point.
				if (indexWriter != null) {
					indexWriter.Dispose();
					indexWriter = null;
				}
				if (directory != null) {
					directory.Dispose();
					directory = null;
				}

				logx.log(logging.ErrModes.Inform, string.Format("FTIndex Update Finished: Table:{0}", ft_table));

				ret = true;

			} catch (Exception ex) {
				if (logx != null) {
					logx.log(logging.ErrModes.System, string.Format("Unable to EndFTIndexUpdate. Exception:{0}", ex.Message));
					logx.logsys(ex);
					logx.logstack(ex);
				}
				ret = false;
			}

			// Reopen returns the same instance when nothing has changed; otherwise the newer
			// reader replaces the cached one so the next query sees this update.
			lock (gLock) {
				if (gIndexReader != null) {
					var reopened = gIndexReader.Reopen();
					if (reopened != gIndexReader) {
						gIndexReader.Dispose();
						gIndexReader = reopened;
					}
				}
			}

			return ret;

		}

		/// <summary>
		/// The cached reader, the table it was opened for, and the lock that guards both against
		/// concurrent queries and refreshes.
		/// </summary>
		private IndexReader gIndexReader = null;
		private string gTable = "";
		private readonly object gLock = new object();

		/// <summary>
		/// Caches one reader for the most recent table. A table switch reopens from the given
		/// directory, and a stale reader is refreshed; the replaced reader is closed once its last
		/// user has released it. The caller holds a reference on the returned searcher's reader and
		/// releases it with DecRef.
		/// </summary>
		public IndexSearcher GetIndexSearcher(string table, Directory directory) {

			lock (gLock) {
				if (gTable != table || gIndexReader == null) {
					if (gIndexReader != null) {
						gIndexReader.Dispose();
					}
					gIndexReader = IndexReader.Open(directory, true);
					gTable = table;
				} else {
					if (!gIndexReader.IsCurrent()) {
						var stale = gIndexReader;
						gIndexReader = gIndexReader.Reopen();
						stale.Dispose();
					}
				}
				gIndexReader.IncRef();
				return new IndexSearcher(gIndexReader);
			}
		}

		/// <summary>
		/// Returns the distinct objectIDs of up to MaxDocs hits in score order, or null when there
		/// is no hit or the search throws; objects with several matching parts can make the list
		/// shorter than MaxDocs.
		/// </summary>
		public long[] FTIndexQuery(string schema, string table, string search, int MaxDocs, string lang, bool word_variants) {

			prefix = schema;
			ft_container = prefix + "-ft-idx";
			ft_table = schema + "-" + table + "-ft-idx";

			IndexReader reader = null;

			try {

				DirectoryInfo dinfo;

				// The Directory stays open: the cached reader that GetIndexSearcher opens on it uses it.
				Directory _dir = GetSharedFTDirectory(ft_container, ft_table, out dinfo);
				using (var searcher = GetIndexSearcher(ft_table, _dir)) {

					// Kept so that finally can DecRef the reader, balancing the IncRef in
					// GetIndexSearcher even when the search throws.
					reader = searcher.IndexReader;

					var qp = new QueryParser(Version.LUCENE_30, "Doc", new SPXMLAnalyzer());
					Query q = qp.Parse(search);

					Dictionary<string, Directory> dicts_to_search = null;

					// A given lang restricts expansion to that one dictionary and turns expansion
					// off when it is not loaded; an empty lang searches every loaded dictionary.
					if (word_variants) {

						if (!string.IsNullOrEmpty(lang)) {
							if (dicts.ContainsKey(lang)) {
								dicts_to_search = new Dictionary<string, Directory>();
								dicts_to_search[lang] = dicts[lang];
							} else {
								word_variants = false;
							}
						} else {
							dicts_to_search = dicts;
						}

					}

					if (word_variants) {

						var qterms = new HashSet<Term>();
						q.ExtractTerms(qterms);

						foreach (var qterm in qterms) {

							foreach (var dict in dicts_to_search) {

								string[] allFields = {};
							
								// Each dictionary's field names are read on every pass, so the
								// variant lookup matches the term against all of its columns.
								using (IndexReader rdr = IndexReader.Open(dict.Value, true)) {
									allFields = rdr.GetFieldNames(IndexReader.FieldOption.ALL).ToArray();		
								}

								using (var dict_searcher = new IndexSearcher(dict.Value)) {

									// Escaping keeps query syntax characters in the term text from
									// being parsed as operators.
									Query dictQuery = new MultiFieldQueryParser(Version.LUCENE_30, allFields, new SPXMLAnalyzer()).Parse(QueryParser.Escape(qterm.Text));

									var dict_sdocs = dict_searcher.Search(dictQuery, null, MaxDocs).ScoreDocs;

									if (dict_sdocs.Length > 0) {
										var altQueryList = new List<Query>();
										// Only the stored f columns carry values; each one is
										// parsed as a query on Doc and added as an alternative to
										// the original query.
										foreach (var ddoc in dict_sdocs.Select((sdoc) => dict_searcher.Doc(sdoc.Doc)).ToArray()) {
											foreach (var fld in ddoc.GetFields()) {
												if (fld.Name.StartsWith("f")) {
													var variantText = ddoc.Get(fld.Name);
													Query variantQuery = qp.Parse(variantText);
													altQueryList.Add(variantQuery);
												}
											}	// foreach (var fld in ddoc.GetFields()) {
										}	// foreach (var ddoc in dict_sdocs.Select((sdoc) => dict_searcher.Doc(sdoc.Doc)).ToArray()) {
										if (altQueryList.Count > 0) {
											// The current query is placed first and merged with
											// its variants through Combine, and the merged query
											// becomes the base for the next term and dictionary.
											q = q.Combine(altQueryList.Prepend(q).ToArray());
										}
									}	// if (dict_sdocs.Length > 0) {

								} // using (var dict_searcher = new IndexSearcher(dict.Value)){

							} // foreach (var dict in dicts_to_search) {

						} // foreach (var qterm in qterms) {

					}

					var sdocs = searcher.Search(q, null, MaxDocs).ScoreDocs;

					if (sdocs.Length > 0) {
						// Every entry stores its objectID; the parts of one object give it once.
						return sdocs.Select((sdoc) => Int64.Parse(searcher.Doc(sdoc.Doc).Get("objectID"))).Distinct().ToArray();
					} 

				} // using (var searcher = GetIndexSearcher(ft_table, _dir))

			} catch (Exception ex) {
				if (logx != null) {
					logx.log(logging.ErrModes.System, string.Format("Unable to FTIndexQuery. Schema: {0}, Table: {1}, Search Pattern: {2}, Exception:{3}", schema, table, search, ex.Message));
					logx.logsys(ex);
					logx.logstack(ex);
				}
			} finally {
				if (reader != null) {
					reader.DecRef();
				}
			}

			return null;

		}

		/// <summary>
		/// Creates the container and table folders when they are missing and opens a Lucene
		/// FSDirectory on the table folder; the caller owns the Directory it returns.
		/// </summary>
		internal Directory GetSharedFTDirectory(string ft_container, string ft_table, out DirectoryInfo catalogDir) {

			string dir = Path.Combine(GetSharedFTDirectoryPath(ft_container), ft_table);

			catalogDir = new DirectoryInfo(dir);
			if (!catalogDir.Exists) {
				catalogDir.Create();
			}

			return Lucene.Net.Store.FSDirectory.Open(dir);
		}

		internal string GetSharedFTDirectoryPath(string ft_container) {

			DirectoryInfo dir = new DirectoryInfo(Path.Combine(ft_index_dir, ft_container));
			if (!dir.Exists) {
				dir.Create();
			}
			return dir.FullName;
		}

		/// <summary>
		/// Replaces each markup tag and four entities with a space before indexing;
		/// "&lt;b&gt;a&lt;/b&gt;&amp;amp;c" becomes " a   c". A null body comes back as null, since
		/// the ArgumentNullException that Regex.Replace throws is an ArgumentException.
		/// </summary>
		private string FTPrepareDoc(string docXml) {

			try {
				docXml = Regex.Replace(docXml, @"<.*?>", " ");
				docXml = docXml.Replace("&gt;", " ");
				docXml = docXml.Replace("&lt;", " ");
				docXml = docXml.Replace("&amp;", " ");
				docXml = docXml.Replace("&quot;", " ");
			} catch (ArgumentException) {

			}

			return docXml;
		}
	}
}
