/*
 * Finds the first Anmeldungssteuern element in any namespace and returns the first four characters
 * of its version attribute as an integer.
 */
using System.Linq;
using System.Xml;
using System.Xml.Linq;

namespace Eve.Elster
{
    public static class ElsterAnmeldungYear
    {
        public static int GetYear(XDocument document)
        {
            var anmeldungssteuern = document.DescendantNodes().OfType<XElement>().FirstOrDefault(element =>
                                                                                                     element.Name.LocalName
                                                                                                         .Equals("Anmeldungssteuern"));

            if (anmeldungssteuern == null)
            {
                throw new EveException("Die Version der Anmeldung kann nicht ermittelt werden.");
            }

            // A version starting "2024" gives 2024; a missing attribute or one shorter than four
            // characters makes Substring throw, and non-digits make XmlConvert throw.
            return XmlConvert.ToInt32(((string)anmeldungssteuern.Attribute("version")).Substring(0, 4));
        }
    }
}
