/*
 * Writes a dictionary's entries to XML and reads them back. Each entry is an Item element holding
 * a Key and a Value element, whose contents come from an XmlSerializer built for the key or value
 * type. WriteToXml writes only the Item elements. ReadFromXml starts on the enclosing element and
 * consumes it through its end tag, so the caller supplies that wrapper.
 */
using System.Collections.Generic;
using System.Xml;
using System.Xml.Serialization;

namespace FenroNor.AcPlant.Extensions
{
    public static class DictionaryExtensions
    {
        const string DEFAULT_ITEM_TAG = "Item";
        const string DEFAULT_KEY_TAG = "Key";
        const string DEFAULT_VALUE_TAG = "Value";

        public static void WriteToXml<TKey, TValue>(this IDictionary<TKey, TValue> data, XmlWriter writer)
        {
            XmlSerializerNamespaces namespaces = new XmlSerializerNamespaces();
            // An empty prefix mapped to an empty namespace stops the serializer from adding xsi
            // and xsd declarations to each key and value.
            namespaces.Add(string.Empty, string.Empty);
            XmlSerializer xmlKeySerializer = new XmlSerializer(typeof(TKey));
            XmlSerializer xmlValueSerializer = new XmlSerializer(typeof(TValue));

            foreach (TKey key in data.Keys)
            {
                writer.WriteStartElement(DEFAULT_ITEM_TAG);
                writer.WriteStartElement(DEFAULT_KEY_TAG);
                xmlKeySerializer.Serialize(writer, key, namespaces);
                writer.WriteEndElement();
                writer.WriteStartElement(DEFAULT_VALUE_TAG);
                TValue value = data[key];
                xmlValueSerializer.Serialize(writer, value, namespaces);
                writer.WriteEndElement();
                writer.WriteEndElement();
            }
        }

        public static void ReadFromXml<TKey, TValue>(this IDictionary<TKey, TValue> data, XmlReader reader)
        {
            XmlSerializer xmlKeySerializer = new XmlSerializer(typeof(TKey));
            XmlSerializer xmlValueSerializer = new XmlSerializer(typeof(TValue));
            // An empty wrapper has no end tag, so after stepping past it the method returns before
            // the closing ReadEndElement could fail.
            bool wasEmpty = reader.IsEmptyElement;
            reader.Read();
            if (wasEmpty)
                return;
            while (reader.NodeType != XmlNodeType.EndElement)
            {
                reader.ReadStartElement(DEFAULT_ITEM_TAG);

                reader.ReadStartElement(DEFAULT_KEY_TAG);
                TKey keyValue = (TKey)xmlKeySerializer.Deserialize(reader);
                reader.ReadEndElement();

                reader.ReadStartElement(DEFAULT_VALUE_TAG);
                TValue valueValue = (TValue)xmlValueSerializer.Deserialize(reader);
                reader.ReadEndElement();

                // Add throws on a duplicate key, including one already present before reading.
                data.Add(keyValue, valueValue);

                reader.ReadEndElement();
                // Skips whitespace so the loop condition sees either the next Item or the
                // wrapper's end tag.
                reader.MoveToContent();
            }
            reader.ReadEndElement();
        }
    }
}
