using System.Collections.Generic;

namespace DALRORO.Profiler
{
    internal class ThreadCallStack
    {

		#region Members

        /// <summary>
        /// Initial capacity only; the stack grows past it.
        /// </summary>
        static int s_ThreadCallStackSize = 30;  // typical stack depth

        /// <summary>
        /// Stack contains MethodIndex frames
        /// </summary>
        public readonly Stack<CallStackFrame> CallStack;

        /// <summary>
        /// Hide all method invocations at runtime levels above this value
        /// 0 = not hidden
        /// </summary>
        public int HideAtRuntimeLevel;        

		#endregion

		#region Constructor

        /// <summary>
        /// A NoMethod frame with tick 0 stays at the bottom, so the stack starts non-empty.
        /// </summary>
        public ThreadCallStack(int methodCount)
        {
            // Make it a bit bigger than probable start size
            CallStack = new Stack<CallStackFrame>(s_ThreadCallStackSize);

            // Add 1 object to start with tick 0
            CallStackFrame frame = new CallStackFrame();
            frame.Method = MethodInfo.NoMethod;
            frame.Tick = 0;
            CallStack.Push(frame);
        }

		#endregion

    }
}
