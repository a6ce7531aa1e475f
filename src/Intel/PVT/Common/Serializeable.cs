/*
 * Gives derived classes an XML round trip. Writing uses the XmlSerializer of the runtime type.
 * Reading deserializes a new object of that type and copies its public state onto this instance,
 * so callers keep their own reference. For example, BvtFormsApi fills an existing BvtFormsDb this
 * way, and it copies a form by serializing it and then reading the text into a new BvtForm. Parse
 * failures come out as XmlSerializeException, which is logged when it is created.
 */
using System;
using System.IO;
using System.Reflection;
using System.Xml.Serialization;
using Intel.PVT.Common.Exceptions;

namespace Intel.PVT.Common
{
    /// <summary>
    /// Base of the classes kept as XML. The XML is written and read with the XmlSerializer of the
    /// runtime type, and reading fills this instance.
    /// </summary>
    public abstract class Serializeable
    {
        public void Serialize(string path)
        {
            using (var writer = new StreamWriter(path))
            {
                // GetType() is used so that the derived class's members and XML attributes decide
                // the output, not this base class's.
                new XmlSerializer(GetType()).Serialize(writer, this);
            }
        }

        /// <summary>
        /// The XmlSerializer is built from obj.GetType(), so a null obj throws
        /// NullReferenceException.
        /// </summary>
        public static string Serialize(object obj)
        {
            using (var writer = new StringWriter())
            {
                new XmlSerializer(obj.GetType()).Serialize(writer, obj);
                return writer.ToString();
            }
        }

        public void DeserializeFromPath(string path)
        {
            using (var reader = new StreamReader(path))
            {
                Deserialize(reader, path);
            }
        }

        public void DeserializeFromString(string xml)
        {
            using (var reader = new StringReader(xml))
            {
                // The text "XML string" only names the source in an error message.
                Deserialize(reader, "XML string");
            }
        }

        /// <summary>
        /// Reads an object of this type and copies its public read/write properties and public
        /// fields onto this instance.
        /// </summary>
        private void Deserialize(TextReader reader, string source)
        {
            object read;
            try
            {
                read = new XmlSerializer(GetType()).Deserialize(reader);
            }
            catch (InvalidOperationException ex)
            {
                // XmlSerializer wraps parse errors in InvalidOperationException, and the inner
                // exception usually carries the specific cause. Exceptions of any other type pass
                // through unwrapped.
                string detail = ex.InnerException != null ? ex.InnerException.Message : ex.Message;
                throw new XmlSerializeException(
                    string.Format("Unable to read {0} from {1}: {2} {3}", GetType().Name, source, ex.Message, detail), ex);
            }

            foreach (PropertyInfo property in GetType().GetProperties(BindingFlags.Public | BindingFlags.Instance))
            {
                // GetSetMethod() returns only a public setter. Get-only properties, properties
                // with non-public setters and indexers are therefore left as they were.
                if (property.CanRead && property.GetSetMethod() != null && property.GetIndexParameters().Length == 0)
                {
                    property.SetValue(this, property.GetValue(read));
                }
            }

            foreach (FieldInfo field in GetType().GetFields(BindingFlags.Public | BindingFlags.Instance))
            {
                // Readonly fields cannot be set after construction, so they keep this instance's
                // values.
                if (!field.IsInitOnly)
                {
                    field.SetValue(this, field.GetValue(read));
                }
            }
        }
    }
}
