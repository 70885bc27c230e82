using System.Collections;
using System.Globalization;
using System.Security;
using System.Text;

namespace SOLRENIX.ReaderSides
{
    /// <summary>
    /// Writes the object trees of the ConexxusCommands builders as XML: the one member of the
    /// outer object is the root element; a member holding an object becomes a child element, a
    /// list one element per item, a plain value an attribute (a member named Value the element's
    /// text); xsi, xsd and xmlns declare the namespaces. Null members are left out.
    /// </summary>
    public static class XmlFromObjectExtension
    {
        public static string XMLFromObject(this object value)
        {
            var xml = new StringBuilder();
            foreach (var member in value.GetType().GetProperties())
                Write(xml, member.Name, member.GetValue(value));
            return xml.ToString();
        }

        private static void Write(StringBuilder xml, string name, object value)
        {
            if (value == null) return;
            if (value is IEnumerable items && value is not string)
            {
                foreach (object item in items) Write(xml, name, item);
                return;
            }
            xml.Append('<').Append(name);
            if (IsPlain(value))
            {
                xml.Append('>').Append(Escape(value)).Append("</").Append(name).Append('>');
                return;
            }
            var children = new StringBuilder();
            string text = null;
            foreach (var member in value.GetType().GetProperties())
            {
                object memberValue = member.GetValue(value);
                if (memberValue == null) continue;
                if (!IsPlain(memberValue)) Write(children, member.Name, memberValue);
                else if (member.Name == "Value") text = Escape(memberValue);
                else
                {
                    string attribute = member.Name is "xsi" or "xsd" ? "xmlns:" + member.Name : member.Name;
                    xml.Append(' ').Append(attribute).Append("=\"").Append(Escape(memberValue)).Append('"');
                }
            }
            if (children.Length == 0 && text == null)
            {
                xml.Append("/>");
                return;
            }
            xml.Append('>').Append(text).Append(children).Append("</").Append(name).Append('>');
        }

        private static bool IsPlain(object value) => value is string || value.GetType().IsPrimitive || value is decimal || value is Enum;

        private static string Escape(object value) =>
            SecurityElement.Escape(value is bool b ? (b ? "true" : "false") : Convert.ToString(value, CultureInfo.InvariantCulture));
    }
}
