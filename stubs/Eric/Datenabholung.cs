// Stand-in for the data-retrieval (Datenabholung, version 31) document model of ERiC's managed wrapper
// (ELSTER, the tax administration's library): the root element that requests and replies are
// serialised as. A reply carries, in its DatenTeil, the ELSTER protocols (server answers) fetched.
using System.Collections.Generic;
using System.Xml.Serialization;

namespace Quanedex.Elster.Eric.Models.Datenabholung.V31
{
    [XmlRoot("Elster", Namespace = "http://www.elster.de/elsterxml/schema/v11")]
    public class Elster
    {
        [XmlArray("DatenTeil", Namespace = "http://www.elster.de/elsterxml/schema/v11")]
        [XmlArrayItem("Protokoll", Namespace = "http://www.elster.de/elsterxml/schema/v11")]
        public List<string> Protokolle { get; set; }
    }
}
