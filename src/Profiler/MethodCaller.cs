/*
 * Accumulates how many times one method was called from one caller and the total elapsed time of
 * those calls, and writes both as XML attributes.
 */
using System;

using DALRORO.Profiler.Common;

namespace DALRORO.Profiler
{
	/// <summary>
	/// Specify calls and elapse times spend in a specific method
	/// </summary>
	class MethodCaller
	{
		public MethodCaller( MethodInfo caller ) 
		{
			Caller = caller;
			Calls = 0;
			Elapsed = 0; 
		}
        
		public int Calls;
		public int Elapsed;

        public readonly MethodInfo Caller;

		public string FormatStatusAttr( MethodInfo method ) 
		{
            return String.Format("calls='{0}' totaltime='{1}' {2}", Calls, Elapsed, method.XMLAttrID);
		}

		public static int CompareByElapsed( MethodCaller c1, MethodCaller c2 )
		{
			// Sorts in descending order: elapsed 30 against 10 gives -20, so 30 comes first.
			return c2.Elapsed - c1.Elapsed;
		}
	}
}
