// Stand-in for the logging library Velneto.RISr2.Lib.LogWriter, which cannot be had here.
using System;
using System.Collections.Concurrent;

namespace Velneto.RISr2.Lib.LogWriter
{
    public static class LogManager
    {
        private static readonly ConcurrentDictionary<string, Logger> Loggers = new ConcurrentDictionary<string, Logger>();

        public static Logger GetCachedLogger(string category)
        {
            return Loggers.GetOrAdd(category, name => new Logger(name));
        }
    }

    public class Logger
    {
        private readonly string category;

        public Logger(string category)
        {
            this.category = category;
        }

        public void Info(string message)
        {
            Console.Error.WriteLine("INFO " + category + ": " + message);
        }

        public void Error(string message)
        {
            Console.Error.WriteLine("ERROR " + category + ": " + message);
        }
    }
}
