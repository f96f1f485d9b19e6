// Stand-in for the OrigoDB.Core engine library (no registry serves it): logging to the console.
using System;
using System.Diagnostics;

namespace OrigoDB.Core.Logging
{
    public interface ILog
    {
        void Debug(string format, params object[] args);
        void Info(string format, params object[] args);
        void Warn(string format, params object[] args);
        void Error(string format, params object[] args);
        void Exception(Exception exception);
    }

    public class LogProvider
    {
        public static readonly LogProvider Factory = new LogProvider();

        public ILog GetLog(Type type)
        {
            return new ConsoleLog(type.Name);
        }

        public ILog GetLogForCallingType()
        {
            return GetLog(new StackFrame(1).GetMethod().DeclaringType);
        }

        private class ConsoleLog : ILog
        {
            private readonly string _name;

            public ConsoleLog(string name)
            {
                _name = name;
            }

            private void Write(string level, string format, object[] args)
            {
                var text = args.Length == 0 ? format : string.Format(format, args);
                Console.WriteLine("{0:HH:mm:ss.fff} {1} {2}: {3}", DateTime.Now, level, _name, text);
            }

            public void Debug(string format, params object[] args) { Write("DEBUG", format, args); }
            public void Info(string format, params object[] args) { Write("INFO", format, args); }
            public void Warn(string format, params object[] args) { Write("WARN", format, args); }
            public void Error(string format, params object[] args) { Write("ERROR", format, args); }
            public void Exception(Exception exception) { Write("ERROR", "{0}", new object[] {exception}); }
        }
    }
}
