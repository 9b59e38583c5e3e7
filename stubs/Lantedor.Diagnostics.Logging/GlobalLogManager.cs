// Stand-in of Lantedor's logging library (not the real one): every level is on, one line a trace to standard error.
using System;

namespace Lantedor.Diagnostics.Logging
{
    public static class GlobalLogManager
    {
        public static ILogger GetClassLogger(Type type)
        {
            return new ClassLogger(type.FullName);
        }

        private class ClassLogger : ILogger
        {
            public ClassLogger(string className)
            {
                Error = new StandardErrorTracer("ERROR", className);
                Info = new StandardErrorTracer("INFO", className);
            }

            public ITracer Error { get; }
            public ITracer Info { get; }
        }

        private class StandardErrorTracer : ITracer
        {
            private readonly string m_level;
            private readonly string m_className;

            public StandardErrorTracer(string level, string className)
            {
                m_level = level;
                m_className = className;
            }

            public void Trace(string message)
            {
                Console.Error.WriteLine($"{DateTime.UtcNow:O} {m_level} {m_className}: {message}");
            }

            public void Trace(Exception exception)
            {
                Trace($"{exception.GetType().Name}: {exception.Message}");
            }
        }
    }
}
