// Stand-in (working replacement) for the host's line-oriented file. Each instance serialises its own
// operations, since a monitor's thread may write while a report moves the file.
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace BelreNia.DMCore.Utilities
{
    public sealed class SyncLockFile
    {
        // The app-info records that another part of the host fills with "timestamp,appName,processName" lines.
        private static readonly SyncLockFile sharedInstance = new SyncLockFile(Path.Combine(SystemUtilities.DataRoot, "AppInfo.csv"));

        private readonly object sync = new object();
        private readonly string path;

        /// <summary>
        /// Throws ArgumentException for an empty or malformed path.
        /// </summary>
        public SyncLockFile(string path)
        {
            this.path = Path.GetFullPath(path);
        }

        public static SyncLockFile GetSharedInstance()
        {
            return sharedInstance;
        }

        public string GetStoreFile()
        {
            return this.path;
        }

        public void WriteLine(string line)
        {
            lock (this.sync)
            {
                File.AppendAllText(this.path, line + "\n");
            }
        }

        /// <summary>
        /// The file's lines, then deletes it; an empty list when there is no file.
        /// </summary>
        public List<string> ReadAllAndDelete()
        {
            lock (this.sync)
            {
                if (!File.Exists(this.path))
                {
                    return new List<string>();
                }
                List<string> lines = File.ReadAllLines(this.path).ToList();
                File.Delete(this.path);
                return lines;
            }
        }

        /// <summary>
        /// Moves the file to destPath; false when there is nothing to move or the move fails.
        /// </summary>
        public bool RenamelFile(string destPath)
        {
            lock (this.sync)
            {
                try
                {
                    File.Move(this.path, destPath);
                    return true;
                }
                catch (IOException)
                {
                    return false;
                }
            }
        }
    }
}
