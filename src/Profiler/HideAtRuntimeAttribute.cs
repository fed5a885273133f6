using System;

namespace DALRORO.Profiler 
{
    /// <summary>Hide an instrumented method/... from the call-graph at runtime</summary>
    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Constructor | AttributeTargets.Method | AttributeTargets.Property, AllowMultiple=false)]
    public class HideAtRuntimeAttribute : System.Attribute {}
}
