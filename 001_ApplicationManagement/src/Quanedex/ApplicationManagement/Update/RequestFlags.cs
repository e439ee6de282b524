using System.Collections.Generic;
using System.Linq;
using Quanedex.ApplicationManagement.Ipc;

namespace Quanedex.ApplicationManagement.Update
{
    /// <summary>
    /// The flags a request was made with (InvocationInfo.RequestFlags); commands see them as
    /// DLVERCTL_FLAGS, negated ones with a leading '!'.
    /// </summary>
    public class RequestFlags
    {
        readonly List<FlagType> _flags;

        public RequestFlags(List<FlagType>? flags)
        {
            _flags = flags ?? new List<FlagType>();
        }

        public override string ToString() => string.Join(",", _flags.Select(x => (x.Negated ? "!" : "") + x.Name));
    }
}
