// Stand-in for the maker's logging library (not served by any registry): appends each entry, with
// its time and mode, as a line to a file in the log folder.
using System;
using System.IO;

namespace logging {
	public enum OutputModes { File }

	public enum WorkModes { Normal }

	public enum ErrModes { Inform, Minor, System }

	public class clog : IDisposable {

		private readonly string logFile;

		public clog(OutputModes outputMode, string logdir, string email, string subject, WorkModes workMode, Version version, DateTime lastModified) {
			Directory.CreateDirectory(logdir);
			logFile = Path.Combine(logdir, "log.txt");
		}

		public void log(ErrModes mode, string message) {
			lock (this) {
				File.AppendAllText(logFile, string.Format("{0:yyyy-MM-dd HH:mm:ss.fff}\t{1}\t{2}{3}", DateTime.Now, mode, message, Environment.NewLine));
			}
		}

		public void logsys(Exception ex) {
			log(ErrModes.System, ex.GetType().FullName + ": " + ex.Message);
		}

		public void logstack(Exception ex) {
			log(ErrModes.System, ex.StackTrace);
		}

		public void Dispose() { }
	}
}
