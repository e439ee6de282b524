using System.Collections.Generic;
using ExtraStandard;

namespace Quanedex.Oluemp.KomServer
{
    /// <summary>A reply package fetched from the GKV communication server.</summary>
    public interface IExtraPackage
    {
        /// <summary>The receiver the reply is addressed to.</summary>
        string ReceiverId { get; }

        /// <summary>The server's id of the reply, used to acknowledge it.</summary>
        string ResponseId { get; }

        /// <summary>The name of the reply's data (its file name).</summary>
        string DataName { get; }

        /// <summary>The flags the server gave for this reply.</summary>
        IReadOnlyCollection<ExtraFlag> Flags { get; }

        /// <summary>The reply's data as text, decrypted; null when the package carries none.</summary>
        string GetResponseData();
    }
}
