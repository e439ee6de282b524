/*
 * Transfer content exception for eXTra error flags: the message is built from the flags by
 * TransferUtilities.GetMessage, and the flags are kept in Errors.
 */
using System.Collections.Generic;
using ExtraStandard;

namespace Eve.Uebertragung
{
    public class ExtraContentException : TransferContentException
    {
        public ExtraContentException(IEnumerable<ExtraFlag> errors)
            : base(TransferUtilities.GetMessage(errors))
        {
            Errors = new List<ExtraFlag>(errors);
        }

        public IEnumerable<ExtraFlag> Errors { get; private set; }
    }
}
