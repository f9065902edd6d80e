/*
 * Builds a Lucene dictionary index from a tab-separated word list, one document per line holding a
 * base word and its forms, which FTIndex_2 opens through LangDict for word-form lookups. The
 * remaining classes hold the open directory, reader or writer for a dictionary or storage, with
 * dictionary types keyed by language or storage path.
 */
using System;
using System.Collections.Generic;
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
    public class FTIndex_3
    {
        public void BuildDictionary(string lang, string dict_file, string destDirPath)
        {
            DirectoryInfo destDir = new DirectoryInfo(destDirPath);
            using (Directory dict_directory = FSDirectory.Open(destDir))
            {
                // The whole file is read into memory before parsing.
                string dict_data = File.ReadAllText(dict_file);
                ParseDictData(lang, dict_data, dict_directory, destDir);
            }
        }
        
        void ParseDictData(string lang,string dict_data, Directory dict_directory, DirectoryInfo dict_catalog)
        {
            // An existing target folder is wiped and recreated so the dictionary is rebuilt from
            // scratch; the index then does not exist and the writer is opened with create set.
            if (dict_catalog.Exists)
            {
                dict_catalog.Delete(true);
                dict_catalog.Create();
            }
            using (IndexWriter indexWriter = new IndexWriter(dict_directory, new StandardAnalyzer(Version.LUCENE_30), !IndexReader.IndexExists(dict_directory), IndexWriter.MaxFieldLength.UNLIMITED))
            {
                
                long docID = 0;
                using (StringReader strReader = new StringReader(dict_data))
                {
                    var s = strReader.ReadLine();
                    while (s != null)
                    {
                        // Line layout is base word, tab, code, tab, then forms; example
                        // "a\t1\tb\tc" gives w "a" and m "a b c".
                        string[] parts = s.Split('\t');
                        string mods = "";
                        // A line with no tab, a blank one too, has no code and only its base word.
                        string def_part = parts.Length > 1 ? parts[1] : "";
                        Document doc = new Document();
                        mods += parts[0];
                        for (int i = 2; i < parts.Length; i++)
                        {
                            // For Russian entries with code "2", forms ending in "й" are left out
                            // of "m".
                            if (lang == "ru" && def_part == "2" && parts[i].EndsWith("й"))
                                continue;
                            mods += " " + parts[i];
                        }
                        doc.Add(new Field("w", parts[0], Field.Store.YES, Field.Index.NOT_ANALYZED, Field.TermVector.NO));
                        // Forms are analyzed and stored, so both "w" and "m" can be read back from a hit.
                        doc.Add(new Field("m", mods, Field.Store.YES, Field.Index.ANALYZED, Field.TermVector.NO));
                        // The id term is never added to the document itself, so each call acts as
                        // a plain add; docID only counts lines.
                        indexWriter.UpdateDocument(new Term("id", docID.ToString()), doc);
                        docID++;
                        s = strReader.ReadLine();
                    }
                }
                // Segments are merged into one before the final commit.
                indexWriter.Optimize();
                indexWriter.Commit();
                
            }
        }
    }
    public class LangDict
    {
        public Directory indexDirectory;
        public IndexReader indexReader;
    }
    public class StorageWriter
    {
        public string storagePath;
        public Directory indexDirectory;
        public IndexWriter indexWriter;
        public long lastWriteTicks;
    }
    /// <summary>
    /// usageCount counts ObtainReader calls not yet released; isInvalid is set once the reader has
    /// left the cache.
    /// </summary>
    public class StorageReader
    {
        public Directory indexDirectory;
        public IndexReader indexReader;
        public long lastReadTicks;
        public bool isInvalid;
        public uint usageCount;

        public void Dispose()
        {
            // The reader is closed before the directory it reads from.
            indexReader.Dispose();
            indexReader = null;
            
            indexDirectory.Dispose();
            indexDirectory = null;
        }
    }
    public class LangDicts : Dictionary<string, LangDict>
    {
    }
    public class StorageWriters : Dictionary<string, StorageWriter>
    {
    }
    public class StorageReaders : Dictionary<string, StorageReader>
    {
    }
}
