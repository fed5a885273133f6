/*
 * Marker attribute with no data, allowed once each on a class, constructor, method or property.
 */
using System;

namespace DALRORO.Profiler
{
    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Constructor | AttributeTargets.Method | AttributeTargets.Property, AllowMultiple = false)]
    public class SkipInstrumentationAttribute : Attribute
    {
        public SkipInstrumentationAttribute()
        {
        }
    }
}
