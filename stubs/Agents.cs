// Stand-in (host part) for the host's debug logging and error reporting agents: both write through Logger.
using Evritra.Modern.Utilities.Services.Logging;

namespace BelreNia.DMCore
{
    public sealed class DebugLoggingAgent
    {
        private readonly string moduleName;

        internal DebugLoggingAgent(string moduleName)
        {
            this.moduleName = moduleName;
        }

        internal void Log(string message)
        {
            Logger.Log(Logger.LogSeverity.Debug, this.moduleName + ": " + message);
        }
    }

    public sealed class ErrorReportingAgent
    {
        private readonly string moduleName;

        internal ErrorReportingAgent(string moduleName)
        {
            this.moduleName = moduleName;
        }

        public void LogError(int code)
        {
            Logger.Log(Logger.LogSeverity.Error, this.moduleName + ": error code " + code);
        }
    }
}
