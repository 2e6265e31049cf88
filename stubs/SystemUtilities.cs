// Stand-in (working replacement) for the host's system utilities: date parsing and method-entry logging.
using System;
using System.IO;

namespace BelreNia.DMCore.Utilities
{
    public static class SystemUtilities
    {
        // The host's data root; each module's folder and the shared app-info file lie in it.
        internal static readonly string DataRoot = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "BelreNia");

        /// <summary>
        /// The parsed date, or DateTime.MinValue when the text does not parse.
        /// </summary>
        public static DateTime ParseDate(string text)
        {
            DateTime date;
            return DateTime.TryParse(text, out date) ? date : DateTime.MinValue;
        }

        // The host's flag gets no behaviour here.
        public static void LogMethodEntry(DebugLoggingAgent agent, string methodName, bool hostFlag)
        {
            agent.Log("entering " + methodName);
        }
    }
}
