/*
 * Declares what a transfer handler can do within one request: send several transmissions, fetch
 * several responses or acknowledge several responses, and whether test and live data may be mixed
 * in each case.
 */
namespace Eve.Uebertragung
{
    /// <summary>
    /// What a transfer handler can put into one request.
    /// </summary>
    public interface ITransferMethodHandlerCapabilities
    {
        bool CanSendMultipleTransmissions { get; }
        bool CanSendMixedTestAndLiveData { get; }
        bool CanReceiveMultipleReponses { get; }
        bool CanReceiveMixedTestAndLiveData { get; }
        bool CanAcknowledgeMultipleResponses { get; }
        bool CanAcknowledgeMixedTestAndLiveData { get; }
    }

    /// <summary>
    /// Settable implementation of the interface; each flag stays false until it is set.
    /// </summary>
    public class TransferMethodHandlerCapabilities : ITransferMethodHandlerCapabilities
    {
        public bool CanSendMultipleTransmissions { get; set; }
        public bool CanSendMixedTestAndLiveData { get; set; }
        public bool CanReceiveMultipleReponses { get; set; }
        public bool CanReceiveMixedTestAndLiveData { get; set; }
        public bool CanAcknowledgeMultipleResponses { get; set; }
        public bool CanAcknowledgeMixedTestAndLiveData { get; set; }
    }
}
