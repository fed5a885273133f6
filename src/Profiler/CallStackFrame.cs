/*
 * Holds one call-stack entry: a Method value and an integer Tick.
 */
using System.Runtime.CompilerServices;
using DALRORO.Profiler;

namespace DALRORO.Profiler
{
    internal struct CallStackFrame
    {
        public MethodInfo Method;
        public int Tick;
    };
}
