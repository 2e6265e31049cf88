// Stand-in (host part) for the host's logging service: each line goes to standard error.
using System;

namespace Evritra.Modern.Utilities.Services.Logging
{
    public static class Logger
    {
        public enum LogSeverity
        {
            Debug,
            Error
        }

        public static void Log(LogSeverity severity, string message)
        {
            Console.Error.WriteLine("[{0}] {1}", severity, message);
        }
    }
}
