using System;
using System.Collections.Generic;
using System.Linq;
using ExtraStandard;

namespace Eve.Uebertragung
{
    /// <summary>
    /// A transfer failed.
    /// </summary>
    public class TransferException : System.Exception
    {
        public TransferException(string message) : base(message)
        {
        }
    }

    /// <summary>
    /// The server refused the content of a transfer.
    /// </summary>
    public class TransferContentException : TransferException
    {
        public TransferContentException(string message) : base(message)
        {
        }
    }

    /// <summary>
    /// A transfer could not be built or the server answered outside the protocol.
    /// </summary>
    public class TransferProtocolException : TransferException
    {
        public TransferProtocolException(string message) : base(message)
        {
        }
    }

    /// <summary>
    /// The server answered with an eXTra error document instead of a response.
    /// </summary>
    public class ExtraProtocolException : TransferProtocolException
    {
        public ExtraProtocolException(IReadOnlyCollection<ExtraFlag> flags)
            : base(string.Join("\r\n", flags.Select(x => string.IsNullOrEmpty(x.Code) ? x.Text : $"{x.Code}: {x.Text}")))
        {
            Flags = flags;
        }

        public IReadOnlyCollection<ExtraFlag> Flags { get; }
    }
}
