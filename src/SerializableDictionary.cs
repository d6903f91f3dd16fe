/*
 * WriteXml writes only the entries and leaves the enclosing element to the caller's XmlSerializer,
 * while ReadXml reads that enclosing element itself, from its start tag through its end tag. Each
 * call builds a new XmlSerializer for the key type and the value type. Writing passes an empty
 * namespace map, so the key and value payloads come out without the default xsi and xsd
 * declarations.
 */
using System.Collections.Generic;
using System.Xml;
using System.Xml.Schema;
using System.Xml.Serialization;

namespace SolmeRix
{
    /// <summary>
    /// A Dictionary that XmlSerializer can write and read: each entry is an &lt;item&gt; holding a
    /// &lt;key&gt; and a &lt;value&gt;, each written by the XmlSerializer of its type.
    /// </summary>
    public class SerializableDictionary<TKey, TValue> : Dictionary<TKey, TValue>, IXmlSerializable
    {
        const string ItemElement = "item";
        const string KeyElement = "key";
        const string ValueElement = "value";

        public SerializableDictionary()
        {
        }

        #region IXmlSerializable

        public XmlSchema GetSchema()
        {
            // No schema is given, so XmlSerializer works only from ReadXml and WriteXml.
            return null;
        }

        public void ReadXml(XmlReader reader)
        {
            XmlSerializer keySerializer = new XmlSerializer(typeof(TKey));
            XmlSerializer valueSerializer = new XmlSerializer(typeof(TValue));

            // An empty container such as <dict/> has no content and no end tag, so after it is
            // read the loop and the closing ReadEndElement must both be skipped.
            bool wasEmpty = reader.IsEmptyElement;
            reader.Read();
            if (wasEmpty)
                return;

            reader.MoveToContent();
            // One pass per <item> until the container's end tag; None stops the loop if the input
            // ends first.
            while (reader.NodeType != XmlNodeType.EndElement && reader.NodeType != XmlNodeType.None)
            {
                reader.ReadStartElement(ItemElement);
                reader.MoveToContent();
                reader.ReadStartElement(KeyElement);
                reader.MoveToContent();
                // The key serializer reads the key's own element nested inside <key>.
                TKey key = (TKey)keySerializer.Deserialize(reader);
                reader.MoveToContent();
                reader.ReadEndElement();

                reader.MoveToContent();
                reader.ReadStartElement(ValueElement);
                reader.MoveToContent();
                TValue value = (TValue)valueSerializer.Deserialize(reader);
                reader.MoveToContent();
                reader.ReadEndElement();

                // The indexer is used instead of Add, so a repeated key keeps the last value read
                // rather than throwing.
                this[key] = value;

                reader.MoveToContent();
                reader.ReadEndElement();
                reader.MoveToContent();
            }
            // Consumes the container's end tag, leaving the reader on the next node for the
            // caller.
            reader.ReadEndElement();
        }

        public void WriteXml(XmlWriter writer)
        {
            XmlSerializer keySerializer = new XmlSerializer(typeof(TKey));
            XmlSerializer valueSerializer = new XmlSerializer(typeof(TValue));
            XmlSerializerNamespaces noNamespaces = new XmlSerializerNamespaces();
            noNamespaces.Add(string.Empty, string.Empty);

            foreach (KeyValuePair<TKey, TValue> pair in this)
            {
                writer.WriteStartElement(ItemElement);
                writer.WriteStartElement(KeyElement);
                keySerializer.Serialize(writer, pair.Key, noNamespaces);
                writer.WriteEndElement();
                writer.WriteStartElement(ValueElement);
                valueSerializer.Serialize(writer, pair.Value, noNamespaces);
                writer.WriteEndElement();
                writer.WriteEndElement();
            }
        }

        #endregion
    }
}
