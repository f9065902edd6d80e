using System;
using System.IO;
using rentadex.ft_index;

// Indexes a records file (objectID<TAB>text a line) into one FTIndex table and prints the objectIDs
// that the search finds; with a dictionary file the query takes its word variants too.
if (args.Length < 2) {
	Console.Error.WriteLine("usage: dotnet run --project example -- <records file> <search> [<dictionary file>]");
	return 1;
}

string here = Directory.GetCurrentDirectory();
var index = new FTIndex();
if (!index.Init(here, Path.Combine(here, "ft_index"), 10)) return 1;
bool word_variants = args.Length > 2;
if (word_variants) index.AddDictionary("en", args[2]);

index.BeginFTIndexUpdate("example", "records", true);
foreach (string line in File.ReadAllLines(args[0])) {
	string[] cells = line.Split('\t', 2);
	index.FTIndexUpdateEntry_2(long.Parse(cells[0]), 0, cells[1]);
}
index.EndFTIndexUpdate();

long[] ids = index.FTIndexQuery("example", "records", args[1], 100, "en", word_variants);
if (ids == null) {
	Console.WriteLine("nothing matched");
} else {
	foreach (long id in ids) Console.WriteLine(id);
}
index.Terminate();
return 0;
