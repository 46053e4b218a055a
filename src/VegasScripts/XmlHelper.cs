/*
 * Creates elements in the parent's own document, appends each as the last child and returns it,
 * optionally with text content. Numbers use ToString with the current culture.
 */
using System.Xml;

namespace VegasScripts
{
    /// <summary>
    /// Appends child elements holding one value each; booleans are written TRUE/FALSE.
    /// </summary>
    public static class XmlHelper
    {
        public static XmlElement AddChild(XmlElement parent, string name)
        {
            // Uses the parent's OwnerDocument so the child belongs to the same document; the
            // parent must therefore be in a document.
            XmlElement child = parent.OwnerDocument.CreateElement(name);
            parent.AppendChild(child);
            return child;
        }

        public static XmlElement ChildString(XmlElement parent, string name, string value)
        {
            XmlElement child = AddChild(parent, name);
            // InnerText stores the value as text, so markup characters are escaped when written.
            child.InnerText = value;
            return child;
        }

        public static XmlElement ChildInt32(XmlElement parent, string name, int value)
        {
            return ChildString(parent, name, value.ToString());
        }

        public static XmlElement ChildUInt32(XmlElement parent, string name, uint value)
        {
            return ChildString(parent, name, value.ToString());
        }

        public static XmlElement ChildBoolean(XmlElement parent, string name, bool value)
        {
            return ChildString(parent, name, value ? "TRUE" : "FALSE");
        }
    }
}
