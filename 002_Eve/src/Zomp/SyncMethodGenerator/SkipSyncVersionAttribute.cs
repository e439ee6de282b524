using System;

namespace Zomp.SyncMethodGenerator
{
    /// <summary>
    /// Specifies that the annotated method should not be copied when
    /// generating a synchronous version of the annotated class, struct, or
    /// interface.
    /// </summary>
    [AttributeUsage(AttributeTargets.Method, AllowMultiple = false, Inherited = false)]
    internal class SkipSyncVersionAttribute : Attribute
    {
    }
}
