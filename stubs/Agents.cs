// Stand-in (host part) for the host's debug logging and error reporting agents: both write through Logger.
using Evritra.Modern.Utilities.Services.Logging;

namespace BelreNia.DMCore
{
    public sealed class DebugLoggingAgent
    {
        internal void Log(string message)
        {
            Logger.Log(Logger.LogSeverity.Debug, message);
        }
    }

    public sealed class ErrorReportingAgent
    {
        public void LogError(int code)
        {
            Logger.Log(Logger.LogSeverity.Error, "error code " + code);
        }
    }
}
