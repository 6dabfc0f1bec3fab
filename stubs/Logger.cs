// Stand-in for the SDK's logger types: the log levels and the logger interface the application
// hands in.
using System;

namespace HP.Jarvis.Logger
{
    public enum LogLevel
    {
        Info = 3,
        Detail = 4,
        Data = 10
    }

    public interface ILogHelper
    {
        void LogEnter(string message = null);
        void LogEnter(Func<string> message);
        void LogExit(string message = null);
        void LogExit(Func<string> message);
        void LogError(string message, bool critical = false);
        void LogError(Func<string> message);
        void LogInfo(LogLevel level, string message);
        void LogInfo(LogLevel level, Func<string> message);
        void LogException(string message, Exception exception);
        void LogException(Func<string> message, Exception exception);
    }
}
