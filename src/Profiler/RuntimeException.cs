/*
 * Profiler exception whose message always begins with a fixed prefix. Each constructor logs the
 * final message as soon as the exception is created.
 */
using System;

namespace DALRORO.Profiler
{
    public class RuntimeException : Exception
    {
        /// <summary>
        /// format and args go through string.Format, so braces in format must match args.
        /// </summary>
        public RuntimeException(string format, params object[] args) : base(
            "DALRORO Profiler error: " + string.Format(format, args)
        ) {
            RuntimeLogger.Log.Error(this.Message);
        }

        public RuntimeException(string message) : base(
            "DALRORO Profiler error: " + message
        ) {
            RuntimeLogger.Log.Error(this.Message);
        }

        public RuntimeException(string message, Exception ex) : base(
            "DALRORO Profiler error: " + message, ex
        ) {
            RuntimeLogger.Log.Exception(this.Message, ex);
        }
    }
}
