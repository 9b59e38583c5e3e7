// Stand-in of Lantedor's logging library (not the real one): only the members the client library calls.
using System;

namespace Lantedor.Diagnostics.Logging
{
    public interface ILogger
    {
        /// <summary>The error tracer, or null when that level is off.</summary>
        ITracer Error { get; }

        /// <summary>The info tracer, or null when that level is off.</summary>
        ITracer Info { get; }
    }

    public interface ITracer
    {
        void Trace(string message);
        void Trace(Exception exception);
    }
}
