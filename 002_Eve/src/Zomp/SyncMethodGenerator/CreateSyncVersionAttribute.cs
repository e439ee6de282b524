using System;

namespace Zomp.SyncMethodGenerator
{
    /// <summary>
    /// Specifies creation of an additionally generated version of the annotated
    /// class, struct, or interface method where 'async'/'await' keyword are removed
    /// and certain asynchronous API's are converted to their synchronous versions
    /// (for instance, some methods that return 'Task&lt;>' are converted to ones that
    /// return 'IEnumerable&lt;>').
    /// </summary>
    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Struct | AttributeTargets.Method | AttributeTargets.Interface,
        AllowMultiple = false, Inherited = false)]
    internal class CreateSyncVersionAttribute : Attribute
    {
        /// <summary>
        /// The generator reads these flags at compile time. At run time the attribute only stores
        /// them and does nothing else.
        /// </summary>
        public bool OmitNullableDirective { get; set; }

        public bool PreserveProgress { get; set; }
    }
}
