/*
 * Manages Lucene full-text indexes kept in folders under a base path, plus read-only language
 * dictionaries used to look up word forms. An update runs as BeginFTIndexUpdate, then any number
 * of FTIndexUpdateEntry or FTIndexDeleteEntry calls, then EndFTIndexUpdate. All of these go
 * through the single curWriter field, so an instance handles one update sequence at a time.
 * Writers begun with keepWriter stay cached in activeWriters and are committed instead of closed.
 * Cached readers are reference-counted, invalidated after each update and evicted after ten idle
 * seconds. Terminate closes writers, readers and dictionaries.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Lucene.Net.Index;
using System.IO;
using Lucene.Net.Store;
using Lucene.Net.Analysis;
using Lucene.Net.Documents;
using Lucene.Net.Analysis.Standard;
using Lucene.Net.Util;
using Lucene.Net.Search;
using Lucene.Net.QueryParsers;
using Lucene.Net.Analysis.Tokenattributes;
using Directory = Lucene.Net.Store.Directory;
using Version = Lucene.Net.Util.Version;

namespace rentadex.ft_index
{
    public class FTIndex_2
    {
        internal static String LogName = "spxml_ft_index";
        internal const string LogSubject = "SPXML FT Index";

        /// <summary>
        /// Root for every storage path; an empty storage path resolves to this folder itself.
        /// </summary>
        string baseDirPath = "";

        LangDicts langDicts = new LangDicts();

        StorageWriters activeWriters = new StorageWriters();
        /// <summary>
        /// Set by BeginFTIndexUpdate and cleared by EndFTIndexUpdate; the entry and delete methods
        /// need it non-null.
        /// </summary>
        StorageWriter curWriter = null;
        bool keepCurWriter = false;

        StorageReaders activeReaders = new StorageReaders();

        public void Init(string AppDir, string baseDirPath)
        {
            // Storage folders are resolved against this path only, so Init must run before any
            // index or query call.
            this.baseDirPath = baseDirPath;
        }
        public void Terminate()
        {
            foreach (var w in activeWriters.Values)
            {
                // Each writer is closed before its directory, because closing the writer commits
                // pending changes and releases its lock through that directory.
                if (w.indexWriter != null)
                {
                    w.indexWriter.Dispose();
                    w.indexWriter = null;
                }
                if (w.indexDirectory != null)
                {
                    w.indexDirectory.Dispose();
                    w.indexDirectory = null;
                }
            }
            // The keys are copied first because RemoveReader deletes from the dictionary being
            // walked; readers still in use are only marked invalid and are disposed by their last
            // ReleaseReader.
            lock (activeReaders)
                foreach (var key in activeReaders.Keys.ToList())
                    RemoveReader(key, activeReaders[key]);
            foreach (var d in langDicts.Values)
            {
                d.indexReader.Dispose();
                d.indexDirectory.Dispose();
            }
            langDicts.Clear();
        }
        public void AddDictionary(string lang, string dictDirPath)
        {
            LangDict dlang = new LangDict();
            dlang.indexDirectory = FSDirectory.Open(dictDirPath);
            // The dictionary is opened read-only (second argument true) and stays open until
            // Terminate; both word-form lookups search these readers in dictionary enumeration
            // order.
            dlang.indexReader = IndexReader.Open(dlang.indexDirectory, true);
            
            langDicts[lang] = dlang;
        }


        public void BeginFTIndexUpdate(string storagePath, bool keepWriter)
        {
            StorageWriter w;

            // A cached writer is reused as is; otherwise a new one is opened, with create set only
            // when the folder holds no index yet, so existing documents are kept and appended to.
            if (!activeWriters.TryGetValue(storagePath, out w))
            {
                
                w = new StorageWriter();
                w.storagePath = storagePath;
                w.indexDirectory = ObtainStorageIndexDirectory(storagePath);

                w.indexWriter = new IndexWriter(w.indexDirectory, new SPXMLAnalyzer(), !IndexReader.IndexExists(w.indexDirectory), IndexWriter.MaxFieldLength.UNLIMITED);
                if (keepWriter)
                {
                    activeWriters.Add(storagePath, w);
                }
            }
            else if (!keepWriter)
            {
                // Dropping a cached writer from the cache here means EndFTIndexUpdate will close
                // it rather than just commit it.
                activeWriters.Remove(storagePath);
            }
            curWriter = w;
            keepCurWriter = keepWriter;
        }
        public void FTIndexUpdateEntry(long objectID, string strObjectID, long partID, string[] fieldNames, string[] fieldValues)
        {
            // Example: objectID 42, strObjectID null, partID 0 gives id "42" and objectID "42";
            // with partID 7 the id is "7" but objectID stays "42", so several part documents can
            // point to one object.
            if (strObjectID == null)
                strObjectID = objectID.ToString();
            string strDocID = BuildPartDocumentID(objectID, strObjectID, partID);
            Document doc = new Document();
            // id and objectID are stored unanalyzed so exact term lookups and reading back from a
            // hit both work.
            doc.Add(new Field("id", strDocID, Field.Store.YES, Field.Index.NOT_ANALYZED, Field.TermVector.NO));
            doc.Add(new Field("objectID", strObjectID, Field.Store.YES, Field.Index.NOT_ANALYZED, Field.TermVector.NO));
            // fieldValues must be at least as long as fieldNames; names equal to "" are skipped
            // with their values.
            for (int i = 0; i < fieldNames.Length; i++)
                if (fieldNames[i] != "")
                {
                    doc.Add(new Field(fieldNames[i], fieldValues[i], Field.Store.NO, Field.Index.ANALYZED, Field.TermVector.NO));
                }
            // UpdateDocument deletes any document with the same id term and then adds this one, so
            // rewriting an entry replaces it instead of duplicating it.
            curWriter.indexWriter.UpdateDocument(new Term("id", doc.Get("id")), doc);
        }
        public void FTIndexDeleteEntry(long objectID, string strObjectID, long partID)
        {
            string strDocID = BuildPartDocumentID(objectID, strObjectID, partID);
            // A null strObjectID is handled inside BuildPartDocumentID, which then falls back to
            // the numeric objectID.
            curWriter.indexWriter.DeleteDocuments(new Term("id", strDocID));
        }
        public void EndFTIndexUpdate()
        {
            if (keepCurWriter)
            {
                // A kept writer stays open; Commit makes the changes visible to newly opened
                // readers.
                curWriter.indexWriter.Commit();
            }
            else
            {
                curWriter.indexWriter.Dispose();
                curWriter.indexWriter = null;
                curWriter.indexDirectory.Dispose();
                curWriter.indexDirectory = null;
            }
            // The cached reader for this storage still shows the old index, so it is dropped and
            // the next ObtainReader opens a fresh one.
            InvalidateReader(curWriter.storagePath);
            curWriter = null;
        }
        public string[] FTIndexQuery(string storagePath, string search, int MaxDocs, string lang, bool word_variants)
        {
            string[] resArr = null;
            StorageReader r = new StorageReader();
            r.indexDirectory = GetStorageIndexDirectory(storagePath);
            if (r.indexDirectory == null)
            {
                // A storage folder that does not exist yet gives null, and the folder is not
                // created.
                return null;
            }
            try
            {
                using (IndexSearcher searcher = new IndexSearcher(r.indexDirectory))
                {
                    var fields = searcher.IndexReader.GetFieldNames(IndexReader.FieldOption.ALL).ToArray();
                    // The query runs over every field name in the index, including id and
                    // objectID, with the search-side analyzer.
                    MultiFieldQueryParser queryParser = new MultiFieldQueryParser(Version.LUCENE_30, fields, new SPXMLSearchAnalyzer());

                    Query query = queryParser.Parse(search);
                    // Twice MaxDocs hits are fetched because several part documents can share one
                    // objectID; Distinct then keeps the first MaxDocs distinct ids, so with
                    // MaxDocs 10 up to 20 hits may still yield fewer than 10 ids.
                    ScoreDoc[] hits = searcher.Search(query, null, MaxDocs * 2).ScoreDocs;

                    if (hits.Length > 0)
                    {
                        resArr = hits.Select(sdoc => { return searcher.Doc(sdoc.Doc).Get("objectID"); }).Distinct().Take(MaxDocs).ToArray();
                    }
                }
            }
            catch (Exception ex)
            {
                throw ex;
            }
            finally
            {
                // The directory is opened per query and closed here after the searcher is done,
                // whether or not the search threw.
                r.indexDirectory.Dispose();
            }

            return resArr;
        }

        string BuildPartDocumentID(long objectID, string strObjectID, long partID)
        {
            // A nonzero partID wins over both object ids, so part documents are keyed by part
            // alone.
            if (partID != 0)
                return partID.ToString();
            else if (strObjectID != null)
                return strObjectID;
            else
                return objectID.ToString();
        }

        public string[] GetWordBaseForms(string word)
        {
            foreach (var d in langDicts.Values)
            {
                using (IndexSearcher indexSearcher = new IndexSearcher(d.indexReader))
                {
                    // The word is escaped so query syntax characters in it are matched literally
                    // against the forms field "m".
                    Query queryPhrase = new QueryParser(Version.LUCENE_30, "m", new WhitespaceAnalyzer())
                        .Parse(QueryParser.Escape(word));
                    // Only the top hit is read; the first dictionary that has one decides the
                    // result, which is its stored base word "w" as a one-element array, or null
                    // when no dictionary matches.
                    ScoreDoc[] hits = indexSearcher.Search(queryPhrase, null, 1).ScoreDocs;
                    if (hits.Length == 0)
                        continue;

                    Document[] docs = hits.Select(sdoc => indexSearcher.Doc(sdoc.Doc)).ToArray();

                    List<string> lst = new List<string>();
                    foreach (Document doc in docs)
                    {
                        string modsString = doc.Get("w");
                        if (modsString != null)
                        {
                            lst.Add(modsString);
                        }
                    }
                    if (lst.Count > 0)
                        return (lst.ToArray());
                }
            }
            return null;
        }

        /// <summary>
        /// Reverse lookup: from a base word to the list of all its forms, base word first. The
        /// forms come from the stored field "m" of the dictionary build.
        /// </summary>
        public string[] GetWordAllModForms(string word)
        {
            foreach (var d in langDicts.Values)
            {
                using (IndexSearcher indexSearcher = new IndexSearcher(d.indexReader))
                {
                    Query queryPhrase = new QueryParser(Version.LUCENE_30, "w", new SPXMLAnalyzer())
                        .Parse(QueryParser.Escape(word));
                    // Only the best hit is used, and the first dictionary whose hit has a stored
                    // "m" decides the result.
                    ScoreDoc[] hits = indexSearcher.Search(queryPhrase, null, 1).ScoreDocs;
                    if (hits.Length == 0)
                        continue;

                    Document[] docs = hits.Select(sdoc => indexSearcher.Doc(sdoc.Doc)).ToArray();
                    foreach (Document doc in docs)
                    {
                        string modsString = doc.Get("m");
                        if (modsString != null)
                        {
                            return (modsString.Split(' '));
                        }
                    }

                }
            }
            return null;
        }

        internal Directory ObtainStorageIndexDirectory(string storagePath)
        {
            // An empty storagePath stands for the base path itself.
            string indexDirPath = storagePath != "" ? Path.Combine(baseDirPath, storagePath) : baseDirPath;
            DirectoryInfo indexDirInfo = new DirectoryInfo(indexDirPath);
            // The folder is created on demand so a writer can be opened on a storage that was
            // never written before.
            if (!indexDirInfo.Exists)
                indexDirInfo.Create();
            try
            {
                return FSDirectory.Open(indexDirPath);
            }
            catch (Exception ex)
            {
                // The new exception carries the path and the original stack trace as text, not the
                // original exception object.
                throw new Exception("An error occurred while trying to create FSDirectory '" + indexDirPath + "'\r\n" + ex.StackTrace);
            }
        }
        internal Directory GetStorageIndexDirectory(string storagePath)
        {
            string indexDirPath = storagePath != "" ? Path.Combine(baseDirPath, storagePath) : baseDirPath;
            DirectoryInfo indexDirInfo = new DirectoryInfo(indexDirPath);
            if (!indexDirInfo.Exists)
                return null;
            return FSDirectory.Open(indexDirPath);
        }

        #region ReadersAutoUpdate
        /// <summary>
        /// Must be paired with ReleaseReader; idle readers for other storages are evicted first,
        /// while the requested one is spared so it is not disposed while being handed out.
        /// </summary>
        internal StorageReader ObtainReader(string storagePath)
        {
            StorageReader r;
            lock (activeReaders)
            {
                CleanUpReaders(storagePath);
                if (!activeReaders.TryGetValue(storagePath, out r))
                {
                    r = new StorageReader();
                    r.indexDirectory = GetStorageIndexDirectory(storagePath);
                    // The reader is read-only and is shared by all callers of the same storage
                    // path until it is invalidated.
                    r.indexReader = IndexReader.Open(r.indexDirectory, true);
                    activeReaders.Add(storagePath, r);
                }
                r.lastReadTicks = DateTime.Now.Ticks;
                r.usageCount++;
            }
            return r;
        }
        internal void ReleaseReader(string storagePath, StorageReader reader)
        {
            lock (activeReaders)
            {
                // A release without a matching ObtainReader throws instead of wrapping the
                // unsigned count around.
                if (reader.usageCount == 0)
                    throw new Exception("reader.usageCount == 0");
                reader.usageCount--;
                // A reader removed from the cache while in use is disposed here by its last
                // release.
                if (reader.isInvalid && reader.usageCount == 0)
                    reader.Dispose();
            }
        }
        internal void InvalidateReader(string storagePath)
        {
            lock (activeReaders)
            {
                StorageReader r;
                if (activeReaders.TryGetValue(storagePath, out r))
                    RemoveReader(storagePath, r);
            }
        }
        /// <summary>
        /// Caller must hold the activeReaders lock; ObtainReader and Terminate do.
        /// </summary>
        internal void CleanUpReaders(string excptStoragePath)
        {
            // Ten seconds in ticks is 100,000,000; a reader last used 12 s ago is evicted, one
            // used 5 s ago is kept.
            long outdatedTime = DateTime.Now.Ticks - 10 * TimeSpan.TicksPerSecond;
            foreach (var key in activeReaders.Keys.ToList())
            {
                if (key.Equals(excptStoragePath))
                    continue;
                var r = activeReaders[key];
                if (r.lastReadTicks < outdatedTime)
                    RemoveReader(key, r);
            }
        }
        /// <summary>
        /// Caller must hold the lock; the reader leaves the cache at once, but is disposed now only
        /// if no one is using it.
        /// </summary>
        internal void RemoveReader(string storagePath, StorageReader reader)
        {
            activeReaders.Remove(storagePath);
            reader.isInvalid = true;
            if (reader.usageCount == 0)
                reader.Dispose();
        }

        #endregion
        }
}
