using System;
using System.IO;

namespace rentadex.ft_index.Tests {
	/// <summary>A fresh folder for each test, removed after it.</summary>
	public abstract class TempFolder : IDisposable {

		protected readonly string dir = Path.Combine(Path.GetTempPath(), "ft_index_tests", Guid.NewGuid().ToString());

		public void Dispose() {
			Directory.Delete(dir, true);
		}
	}
}
