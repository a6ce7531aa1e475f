/*
 * Describes an application by name and version for XML serialization, and compares two such
 * descriptions by value. The copy constructor treats a null source as an empty instance and gives
 * the copy its own version object. The `==` operator and `Equals(object)` both settle reference
 * and null cases first, then hand off to `Equals(AppInfo)`, which compares the two fields.
 */
using System;
using System.Xml.Serialization;
using Intel.PVT.Common;

namespace Intel.PVT.ApplicationModel.ImportExport {
    [XmlType(TypeName = "AppInfo")]
    public class AppInfo : Serializeable, IEquatable<AppInfo> {
        [XmlElement(ElementName = "AppName")]
        public string AppName { get; set; }

        [XmlElement(ElementName = "AppVersion")]
        public UVTVersion AppVersion { get; set; }

        public AppInfo() {
        }

        public AppInfo(AppInfo other) {
            if (other == null) {
                other = new AppInfo();
            }

            AppName = other.AppName;
            // The copy gets a new UVTVersion rebuilt from the source's VersionString, so the two
            // instances never share a version object.
            AppVersion = other.AppVersion != null ? new UVTVersion(other.AppVersion.VersionString) : null;
        }

        static public bool operator ==(AppInfo self, AppInfo other) {
            if (ReferenceEquals(self, other)) {
                return true;
            }

            if (ReferenceEquals(self, null)) {
                return false;
            }

            return self.Equals(other);
        }

        static public bool operator !=(AppInfo self, AppInfo other) {
            return !(self == other);
        }

        public override bool Equals(object obj) {
            if (ReferenceEquals(null, obj)) {
                return false;
            }

            if (ReferenceEquals(this, obj)) {
                return true;
            }

            if (obj.GetType() != GetType()) {
                return false;
            }

            return Equals((AppInfo)obj);
        }
        public override int GetHashCode() {
            unchecked {
                // Null fields count as 0. The name hash is multiplied by 397 and XORed with the
                // version hash, and `unchecked` lets the product wrap instead of throwing on
                // overflow.
                return ((AppName != null ? AppName.GetHashCode() : 0) * 397) ^ (AppVersion != null ? AppVersion.GetHashCode() : 0);
            }
        }

        public bool Equals(AppInfo other) {
            if (other == null) {
                return false;
            }

            if (ReferenceEquals(this, other)) {
                return true;
            }

            // The static object.Equals makes two null versions equal; otherwise UVTVersion's own
            // Equals decides.
            return String.Equals(AppName, other.AppName) && Equals(AppVersion, other.AppVersion);
        }
    }
}
