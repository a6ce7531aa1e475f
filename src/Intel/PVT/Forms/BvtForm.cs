using System.Collections.Generic;
using System.Linq;
using System.Xml.Serialization;
using Intel.PVT.Common;

namespace Intel.PVT.Forms
{
    /// <summary>
    /// A form the user fills in: its fields with their values.
    /// </summary>
    [XmlType(TypeName = "Form")]
    public class BvtForm : Serializeable
    {
        public BvtForm()
        {
            Fields = new List<BvtFormField>();
        }

        [XmlAttribute(AttributeName = "Name")]
        public string Name { get; set; }

        [XmlAttribute(AttributeName = "Label")]
        public string Label { get; set; }

        [XmlArray("Fields")]
        [XmlArrayItem("Field", typeof(BvtFormField))]
        [XmlArrayItem("FileAttachmentField", typeof(FileAttachmentFormField))]
        public List<BvtFormField> Fields { get; set; }

        public List<FileAttachmentFormField> GetAttachmentFields()
        {
            return Fields.OfType<FileAttachmentFormField>().ToList();
        }
    }

    /// <summary>
    /// One field of a form; its value is the element's text.
    /// </summary>
    public class BvtFormField
    {
        [XmlAttribute(AttributeName = "Name")]
        public string Name { get; set; }

        [XmlAttribute(AttributeName = "Label")]
        public string Label { get; set; }

        [XmlAttribute(AttributeName = "Required")]
        public bool IsRequired { get; set; }

        [XmlText]
        public string Value { get; set; }

        public bool HasValueBeenSet
        {
            get { return !string.IsNullOrEmpty(Value); }
        }
    }

    /// <summary>
    /// A field whose value is a file, kept in the form's attachments folder under
    /// DestinationFileName.
    /// </summary>
    public class FileAttachmentFormField : BvtFormField
    {
        [XmlAttribute(AttributeName = "DestinationFileName")]
        public string DestinationFileName { get; set; }

        /// <summary>
        /// The form's attachments folder, set by the BvtFormsApi that handed the form out.
        /// </summary>
        [XmlIgnore]
        public string DestDirAbsolute { get; set; }
    }

    /// <summary>
    /// The forms database file: its version and its forms.
    /// </summary>
    [XmlRoot("BvtForms")]
    public class BvtFormsDb : Serializeable
    {
        public BvtFormsDb()
        {
            Forms = new List<BvtForm>();
        }

        [XmlAttribute(AttributeName = "Version")]
        public string Version { get; set; }

        [XmlArray("Forms")]
        [XmlArrayItem("Form")]
        public List<BvtForm> Forms { get; set; }
    }
}
