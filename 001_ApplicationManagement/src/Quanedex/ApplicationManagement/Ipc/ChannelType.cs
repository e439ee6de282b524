/*
 * Holds a channel name, a current flag and metadata; the constructor sets only Name, leaving
 * Metadata null.
 */
using System.Collections.Generic;

namespace Quanedex.ApplicationManagement.Ipc
{
    public class ChannelType
    {
        public string Name { get; set; }

        public bool IsCurrent { get; set; }

        public List<MetadataType> Metadata { get; set; }

        public ChannelType(string name)
        {
            Name = name;
        }
    }
}
