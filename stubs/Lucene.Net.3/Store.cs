// Stand-in for Lucene.Net 3.0.3 (not served by any registry) over Lucene.Net 4.8: the called
// members of Lucene.Net.Store.
extern alias L48;
using System;
using System.IO;
using L48Store = L48::Lucene.Net.Store;

namespace Lucene.Net.Store {
	/// <summary>Dispose closes the directory: later calls through it fail, as in 3.0.</summary>
	public abstract class Directory : IDisposable {

		internal readonly L48Store.Directory L48;

		private protected Directory(L48Store.Directory directory) {
			L48 = directory;
		}

		public void Dispose() {
			L48.Dispose();
		}
	}

	public sealed class FSDirectory : Directory {

		private FSDirectory(L48Store.Directory directory) : base(directory) { }

		public static FSDirectory Open(string path) {
			return new FSDirectory(L48Store.FSDirectory.Open(path));
		}

		public static FSDirectory Open(DirectoryInfo path) {
			return new FSDirectory(L48Store.FSDirectory.Open(path));
		}
	}
}
