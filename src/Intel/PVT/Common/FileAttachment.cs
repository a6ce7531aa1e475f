using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Xml.Serialization;

namespace Intel.PVT.Common
{
    /// <summary>
    /// Something known by its name.
    /// </summary>
    public interface INameable
    {
        string Name { get; }
    }

    /// <summary>
    /// A file carried inside an XML package: its name and its bytes, GZip compressed on request.
    /// </summary>
    public class FileAttachment : Serializeable, INameable
    {
        public FileAttachment()
        {
        }

        public FileAttachment(string name, FileInfo file, bool compress)
        {
            Name = name;
            FileName = file.Name;
            IsCompressed = compress;
            byte[] data = File.ReadAllBytes(file.FullName);
            if (compress)
            {
                using (var compressed = new MemoryStream())
                {
                    using (var zip = new GZipStream(compressed, CompressionMode.Compress))
                    {
                        zip.Write(data, 0, data.Length);
                    }
                    data = compressed.ToArray();
                }
            }
            Data = data;
        }

        [XmlAttribute(AttributeName = "Name")]
        public string Name { get; set; }

        [XmlAttribute(AttributeName = "FileName")]
        public string FileName { get; set; }

        [XmlAttribute(AttributeName = "Compressed")]
        public bool IsCompressed { get; set; }

        [XmlElement(ElementName = "Data")]
        public byte[] Data { get; set; }

        /// <summary>
        /// The bytes of the attached file as they were on disk.
        /// </summary>
        public byte[] GetOriginalRawFileData()
        {
            if (!IsCompressed)
            {
                return Data;
            }
            using (var zip = new GZipStream(new MemoryStream(Data), CompressionMode.Decompress))
            using (var original = new MemoryStream())
            {
                zip.CopyTo(original);
                return original.ToArray();
            }
        }

        /// <summary>
        /// Writes the attached file into dir under its file name.
        /// </summary>
        public void SaveAttachment(DirectoryInfo dir)
        {
            File.WriteAllBytes(Path.Combine(dir.FullName, FileName), GetOriginalRawFileData());
        }
    }

    public static class FileAttachmentList
    {
        /// <summary>
        /// True when an item's Name is name, or the file name part of name.
        /// </summary>
        public static bool Contains(string name, IEnumerable<INameable> items)
        {
            if (string.IsNullOrEmpty(name) || items == null)
            {
                return false;
            }
            return items.Any(item => item.Name == name || item.Name == Path.GetFileName(name));
        }
    }
}
