using System;

namespace LoggerLibrary
{
    /// <summary>
    /// The appLogger that every library takes: one timestamped line a call, with its level.
    /// </summary>
    public class ConsoleLogger
    {
        public void LogInfo(string message)
        {
            log("INFO", message);
        }

        public void LogError(string message)
        {
            log("ERROR", message);
        }

        private static void log(string level, string message)
        {
            Console.WriteLine($"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} [{level}] {message}");
        }
    }
}
