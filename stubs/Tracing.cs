// Stand-in for the maker's framework (tracer and instrumentation factory): a small working
// replacement that writes to System.Diagnostics.Trace.
using System;
using System.Diagnostics;

namespace IXVEVO.Imaging.Wjp.Core.Framework
{
    /// <summary>
    /// Writes diagnostic lines at a level.
    /// </summary>
    public interface ITracer
    {
        void Debug(string message);
        void Info(string message);
        void Warning(string message);
        void Warning(string message, Exception exception);
        void Error(string message, Exception exception);
        void Fatal(string message);
    }

    /// <summary>
    /// Creates the tracers of the components.
    /// </summary>
    public static class InstrumentationFactory
    {
        /// <summary>
        /// Creates a tracer whose lines name the level and the given type.
        /// </summary>
        /// <param name="type">the type that traces</param>
        /// <returns>the tracer</returns>
        public static ITracer CreateTracer(Type type)
        {
            return new Tracer(type);
        }

        /// <summary>
        /// Writes each line, with its level and type, to System.Diagnostics.Trace.
        /// </summary>
        private class Tracer : ITracer
        {
            private Type type;

            public Tracer(Type type)
            {
                this.type = type;
            }

            public void Debug(string message) { this.Write("DEBUG", message, null); }
            public void Info(string message) { this.Write("INFO", message, null); }
            public void Warning(string message) { this.Write("WARNING", message, null); }
            public void Warning(string message, Exception exception) { this.Write("WARNING", message, exception); }
            public void Error(string message, Exception exception) { this.Write("ERROR", message, exception); }
            public void Fatal(string message) { this.Write("FATAL", message, null); }

            private void Write(string level, string message, Exception exception)
            {
                Trace.WriteLine(level + " " + this.type.FullName + ": " + message
                    + (exception == null ? string.Empty : " - " + exception));
            }
        }
    }
}
