/*
 * Turns a nested dictionary into an XmlDocument under one root element, for building requests.
 */
using System.Xml;

namespace Allabex.Orchard.Libs.MssServiceClient.Service;

internal static class XmlHelper
{
    /// <summary>
    ///     Словарь в XML: вложенный словарь - дочерний элемент, список словарей - повторяющиеся
    ///     элементы с именем ключа, прочее - текст элемента
    /// </summary>
    public static XmlDocument DictionaryToXmlDocument(Dictionary<string, object> dict, string rootName)
    {
        // An invalid root or key name makes CreateElement throw XmlException.
        var xdoc = new XmlDocument();
        xdoc.AppendChild(xdoc.CreateElement(rootName));
        appendValues(xdoc.DocumentElement, dict);
        return xdoc;
    }

    private static void appendValues(XmlElement parent, Dictionary<string, object> dict)
    {
        foreach (var (name, value) in dict)
        {
            // Checked before the dictionary case: a list of dictionaries gives one element with
            // the key's name per item, so {"c": [{"x":1},{"x":2}]} under root "r" gives
            // <r><c><x>1</x></c><c><x>2</x></c></r>, and an empty list gives no element.
            if (value is IEnumerable<Dictionary<string, object>> list)
            {
                foreach (var item in list)
                    appendValues((XmlElement)parent.AppendChild(parent.OwnerDocument.CreateElement(name)), item);
                continue;
            }
            var elem = (XmlElement)parent.AppendChild(parent.OwnerDocument.CreateElement(name));
            if (value is Dictionary<string, object> child)
                appendValues(elem, child);
            else
                elem.InnerText = value?.ToString() ?? "";
        }
    }
}
