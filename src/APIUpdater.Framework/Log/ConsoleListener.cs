using System;

namespace APIUpdater.Framework.Log
{
    /// <summary>
    /// Writes each message on its own line of standard error, its level first.
    /// </summary>
    public class ConsoleListener : IAPIUpdaterListener
    {
        public void Log(LogLevel level, string format, params object[] args)
        {
            Console.Error.WriteLine("{0}: {1}", level, args.Length == 0 ? format : string.Format(format, args));
        }
    }
}
