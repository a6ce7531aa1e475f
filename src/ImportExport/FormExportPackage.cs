/*
 * Bundles export metadata, the exported form and a list of attachments into one XML-serializable
 * package.
 */
using System;
using System.Collections.Generic;
using System.Xml.Serialization;
using Intel.PVT.Common;
using Intel.PVT.ApplicationModel.ImportExport;
using Intel.PVT.Forms;

namespace Intel.PVT.ApplicationModel.ImportExport {
    public class FormExportPackage : Serializeable, IEquatable<FormExportPackage> {


        [XmlElement(ElementName = "FormExportInfo")]
        public FormExportInfo ExportInfo { get; set; }

        [XmlElement(ElementName="Form")]
        public BvtForm ExportedForm { get; set; }

        #region attachments


        /// <summary>
        /// files to copy, and destination name, if any
        /// </summary>
        [XmlArray("Attachments")]
        [XmlArrayItem(ElementName = "Attachment")]
        public List<FileAttachment> Attachments { get; set; }

        #endregion attachments

        public bool Equals(FormExportPackage other) {
            // Equality looks only at the export info and the form; Attachments are ignored.
            // `other`, ExportInfo and ExportedForm must not be null, since each is dereferenced
            // directly.
            return ExportInfo.Equals(other.ExportInfo) && ExportedForm.Equals(other.ExportedForm);
        }
    }
}
