/*
 * Describes a request to import a form, serialized as XML alongside the platform fields inherited
 * from BaseExportInfo. Requests compare equal by PlatformName, EvaluationLevel and FormName only,
 * so Label, FormModifyDate and LaunchingAppInfo play no part.
 */
using System;
using System.Xml.Serialization;

namespace Intel.PVT.ApplicationModel.ImportExport {
    public class FormImportRequest : BaseExportInfo, IEquatable<FormImportRequest> {
        /// <summary>
        /// The name of the requested form (export directory).
        /// </summary>
        [XmlElement(ElementName="FormName")]
        public string FormName { get; set; }

        /// <summary>
        /// Name of the form in the UnVal application.
        /// </summary>
        [XmlElement(ElementName = "Label")]
        public string Label { get; set; }

        [XmlElement(ElementName = "FormModifyDate")]
        public DateTime FormModifyDate { get; set; }

        public bool Equals(FormImportRequest other) {
            // This goes through the overloaded `==`, which calls the static object.Equals. That
            // returns true for a null `other` and false otherwise, without coming back into this
            // method.
            if (other == null) {
                return false;
            }

            if (ReferenceEquals(this, other)) {
                return true;
            }

            return string.Equals(PlatformName, other.PlatformName) && string.Equals(EvaluationLevel, other.EvaluationLevel) && string.Equals(FormName, other.FormName);
        }

        static public bool operator ==(FormImportRequest self, FormImportRequest other) {
            // The static object.Equals returns true for two nulls, false for one null, and
            // otherwise calls the virtual Equals(object).
            return Equals(self, other);
        }

        static public bool operator !=(FormImportRequest self, FormImportRequest other) {
            return !(self == other);
        }

        public override bool Equals(object obj) {
            if (ReferenceEquals(null, obj)) {
                return false;
            }

            if (ReferenceEquals(this, obj)) {
                return true;
            }

            // Requires an exact type match, so an instance of a derived type never equals a base
            // instance.
            if (obj.GetType() != GetType()) {
                return false;
            }

            return Equals((FormImportRequest)obj);
        }

        public override int GetHashCode() {
            unchecked {
                // Hashes the same three fields that Equals compares, so requests that compare
                // equal always get the same hash.
                return (((PlatformName != null ? PlatformName.GetHashCode() : 0) * 397) ^ (EvaluationLevel != null ? EvaluationLevel.GetHashCode() : 0)) * 397 ^ (FormName != null ? FormName.GetHashCode() : 0);
            }
        }
    }
}
