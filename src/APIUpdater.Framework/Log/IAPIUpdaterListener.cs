/*
 * Provides log levels, a listener that takes a level and a composite format string with its
 * arguments, and an extension that logs, as a warning, a method-retargeting expression that was
 * left unchanged.
 */
namespace APIUpdater.Framework.Log
{
    public enum LogLevel
    {
        Error,
        Warning,
        Info
    }

    public interface IAPIUpdaterListener
    {
        void Log(LogLevel level, string format, params object[] args);
    }

    public static class APIUpdaterListenerExtensions
    {
        public static void LogInvalidExpressionInMethodRetargeting(this IAPIUpdaterListener listener, string expression, string location, string configuration)
        {
            listener.Log(LogLevel.Warning, "Expression '{0}' at {1} has no target to exchange with its argument ({2}); it has not been updated. Please, update it manually.", expression, location, configuration);
        }
    }
}
