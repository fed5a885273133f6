/*
 * Records which callers invoked each profiled method, how often and for how long, in a dictionary
 * of MethodCaller entries keyed by the caller. The enter and leave callbacks each lock the
 * instance. They track active call stacks so that recursive invocations add calls but no extra
 * time. ListProfileStatus writes the per-caller totals as XML sorted by elapsed time, and Total
 * sums them.
 */
using System;
using System.Collections.Generic;
using System.IO;

using DALRORO.Profiler.Common;

namespace DALRORO.Profiler
{
	/// <summary>
	/// Specify origins of calls, as methods that can call this method
	/// </summary>
	class MethodInfo 
	{
        /// <summary>
        /// Initializes a new instance of the MethodInfo class.
        /// </summary>
        /// <param name="name">Name of method (with context if it is local)</param>
        /// <param name="parameters">Parameters that represent the signature of the method as a string</param>
        /// <param name="handle">Handle that identifies the method</param>
		public MethodInfo( string name, string parameters, int handle ) 
		{
			Name = name;
			Parameters = parameters;
			Handle = handle;

			m_CalledBy = new Dictionary<MethodInfo,MethodCaller>( s_CallsDefaultCount );
			m_ActiveCalls = new List<ThreadCallStack>();
		}

		/// <summary>
		/// Builds the NoMethod and TotalMethod sentinels. It leaves both collections null, so only
		/// the identity, name and XMLAttrID of these instances are usable.
		/// </summary>
		private MethodInfo( string name ) 
		{
			Name = name;
			Parameters = "";
			Handle = 0;
		}

		private static int s_CallsDefaultCount = 5;

		public readonly string Name;
		public readonly string Parameters;
		public readonly int Handle;

        public bool HideAtRuntime;

		public readonly static MethodInfo NoMethod = new MethodInfo("[none]");
		public readonly static MethodInfo TotalMethod = new MethodInfo("[total]");

		public override string ToString() 
		{
            return String.Format("[{0}{1}, {2}]", Name, Parameters, Handle);
        }

        /// <summary>
        /// Provides an XML string that can be inserted as attributes in an item element, e.g. handle="..." name="..." param="..."
        /// </summary>
		public string XMLAttrID 
		{
            get {
                return String.Format("handle='{0}' name='{1}' param='{2}'", 
                                     Handle, ContentHelper.EscapeXml(Name), ContentHelper.EscapeXml(Parameters));
            }
        }

		/// <summary>
		/// NoMethod stands in as the caller when there is none, and ListProfileStatus leaves that
		/// entry out.
		/// </summary>
		readonly IDictionary<MethodInfo /*NoMethod OR the calling method*/,MethodCaller> m_CalledBy;
		/// <summary>
		/// Holds one entry per active invocation, newest at the front, so a thread that recurses
		/// into this method appears several times.
		/// </summary>
		readonly List<ThreadCallStack> m_ActiveCalls;
	
		public int CurrentActiveCalls
		{
			get { return m_ActiveCalls.Count; }
		}

		//==============================================================================
		public void OnMethodEnter( ThreadCallStack tcs )
		{
			lock(this) 
			{
				m_ActiveCalls.Insert( 0, tcs );
			}
		}

		//==============================================================================
		public void OnMethodLeave( ThreadCallStack tcs, MethodInfo caller, int elapsed )
		{
			lock(this) 
			{
				MethodCaller call;
				if (!m_CalledBy.TryGetValue( caller, out call )) 
				{
					call = new MethodCaller( caller );
					m_CalledBy.Add( caller, call );
				}

				// Remove drops only one occurrence. If the same stack is still listed, an outer
				// invocation is still running on that thread, and its own leave counts time that
				// covers this one, so this nested time is zeroed to avoid counting it twice.
				m_ActiveCalls.Remove( tcs );
				if (m_ActiveCalls.Contains( tcs )) 
				{
					elapsed = 0; // this invocation was recursive
				}

				call.Calls += 1;
				call.Elapsed += elapsed;
			}
		}

		//==============================================================================
		public void OnMethodLeaveHideAtRuntime( ThreadCallStack tcs )
		{
			lock(this) 
			{
				// Hidden methods only keep the active-call list balanced; no caller entry is
				// created or updated.
				m_ActiveCalls.Remove( tcs );
			}
		}

	    //==============================================================================
		public void OnMethodEnterLeave( MethodInfo caller )
		{
			lock(this)
			{
				MethodCaller call;
                if (!m_CalledBy.TryGetValue(caller, out call))
                {
                    call = new MethodCaller(caller);
                    m_CalledBy.Add(caller, call);
                }
                // Counts a call without any elapsed time, adding the caller entry on first use.
                call.Calls += 1;
			}
		}

		//==============================================================================
		public void ClearProfileStatus() 
		{
			lock(this) 
			{
				// Entries are zeroed rather than removed, so existing MethodCaller objects stay in
				// place.
				foreach (MethodCaller call in m_CalledBy.Values) 
				{
					call.Calls = 0;
					call.Elapsed = 0;
				}
			}
		}

		//==============================================================================
		public void ListProfileStatus( TextWriter writer ) 
		{
			lock(this) 
			{
				writer.WriteLine("<method {0}>", this.XMLAttrID);

				MethodCaller[] calls = new MethodCaller[ m_CalledBy.Count ];
				m_CalledBy.Values.CopyTo( calls, 0 );

				// Sorts a copy, leaving the dictionary untouched, with the largest elapsed time
				// first.
				Array.Sort( calls, MethodCaller.CompareByElapsed );

				foreach (MethodCaller call in calls) 
				{
					// Skips callers zeroed by ClearProfileStatus and the NoMethod pseudo-caller.
					if (call.Calls != 0 && call.Caller != NoMethod) 
					{
                        writer.WriteLine( "<called-by {0}/>", call.FormatStatusAttr(call.Caller) );
					}
				}

				writer.WriteLine("</method>");
			}
		}

		//==============================================================================
        internal MethodCaller Total 
		{
			get 
			{
				// Builds a fresh object on each read. For example, callers with 3 calls/40 ms and
				// 2 calls/10 ms give 5 calls/50 ms.
				MethodCaller t = new MethodCaller( TotalMethod );
				foreach ( MethodCaller c in m_CalledBy.Values ) 
				{
					t.Calls += c.Calls;
					t.Elapsed += c.Elapsed;
				}
				return t;
			}
		}
	}
}
