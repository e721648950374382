// Stand-in for BepInEx's logging: each source writes its lines to standard output as the
// BepInEx console does ("[Info   :Source] message"); Debug lines are not shown.
namespace BepInEx.Logging
{
    public enum LogLevel
    {
        Fatal,
        Error,
        Warning,
        Message,
        Info,
        Debug
    }

    public class ManualLogSource(string sourceName)
    {
        public string SourceName { get; } = sourceName;

        public void Log(LogLevel level, object data)
        {
            if (level != LogLevel.Debug)
            {
                UnityEngine.Engine.Print($"[{level,-7}:{SourceName}] {data}");
            }
        }

        public void LogError(object data) => Log(LogLevel.Error, data);

        public void LogWarning(object data) => Log(LogLevel.Warning, data);

        public void LogMessage(object data) => Log(LogLevel.Message, data);

        public void LogInfo(object data) => Log(LogLevel.Info, data);

        public void LogDebug(object data) => Log(LogLevel.Debug, data);
    }

    public static class Logger
    {
        public static ManualLogSource CreateLogSource(string sourceName) => new(sourceName);
    }
}
