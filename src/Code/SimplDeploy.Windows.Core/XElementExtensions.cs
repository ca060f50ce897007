/*
 * Finds child elements and attributes by local name alone, ignoring the XML namespace, so callers
 * need not know a document's namespace. Only direct children are searched, and the single-item
 * getters return the first match or null.
 */
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;

namespace SimplDeploy.Xml.Linq
{
    public static class XElementExtensions
    {
        public static IEnumerable<XElement> ElementsByLocalName(this XContainer container, string localName)
        {
            return container.Elements().Where(e => e.Name.LocalName == localName);
        }

        public static XElement GetElementByLocalName(this XContainer container, string localName)
        {
            return container.ElementsByLocalName(localName).FirstOrDefault();
        }

        public static XAttribute GetAttributeByLocalName(this XElement element, string localName)
        {
            return element.Attributes().FirstOrDefault(a => a.Name.LocalName == localName);
        }
    }
}
