/*
 * Immutable pair of an update error message and an informative flag, both set only by the
 * constructor.
 */
namespace Quanedex.ApplicationManagement.Integration
{
    public readonly struct EmbeddedUpdateError
    {
        public EmbeddedUpdateError(string message, bool isInformative) => 
            (Message, IsInformative) = 
            (message, isInformative);

        public string Message { get; }
        public bool IsInformative { get; }
    }
}
