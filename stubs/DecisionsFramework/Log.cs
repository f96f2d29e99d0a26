// Stand-in for the host platform's SDK (DecisionsFramework): the log and logged exception that the
// module calls, one console line per entry.
using System;

namespace DecisionsFramework
{
    public class Log
    {
        private readonly string name;

        public Log(string name)
        {
            this.name = name;
        }

        public Log(Type type) : this(type.Name)
        {
        }

        public void Debug(string message)
        {
            Write("DEBUG", message);
        }

        public void Info(string message, params object[] args)
        {
            Write("INFO", string.Format(message, args));
        }

        public void Info(Exception ex, string message)
        {
            Write("INFO", message + " " + ex.Message);
        }

        public void Warn(string message, params object[] args)
        {
            Write("WARN", string.Format(message, args));
        }

        public void Error(Exception ex)
        {
            Write("ERROR", ex.ToString());
        }

        public void Error(Exception ex, string message)
        {
            Write("ERROR", message + " " + ex);
        }

        public void LogError(object source, Exception ex, string message)
        {
            Write("ERROR", message + " (" + source + ") " + ex);
        }

        private void Write(string level, string message)
        {
            Console.WriteLine("{0} [{1}] {2}", level, name, message);
        }
    }

    public class LoggedException : Exception
    {
        public LoggedException(string message, Exception innerException) : base(message, innerException)
        {
            new Log("LoggedException").Error(this);
        }
    }
}
