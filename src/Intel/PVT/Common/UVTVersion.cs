/*
 * Keeps a version's text for XML and compares versions by their numeric parts. All six operators
 * and Equals go through Compare, and GetHashCode follows the same rule. GetParts splits
 * VersionString again on every call, so nothing parsed is cached and a new VersionString changes
 * results at once.
 */
using System;
using System.Linq;
using System.Xml.Serialization;

namespace Intel.PVT.Common
{
    /// <summary>
    /// A dotted version such as "12.0.1", kept as the text of its XML element. Versions compare by
    /// their numeric parts, a missing part counting as 0, so "12.0" equals "12.0.0"; a part that is
    /// not a number counts as 0 too. A null version is lower than any other.
    /// </summary>
    public class UVTVersion
    {
        public UVTVersion()
        {
        }

        public UVTVersion(string version)
        {
            VersionString = version;
        }

        public static UVTVersion Make(string version)
        {
            return new UVTVersion(version);
        }

        /// <summary>
        /// The version of this library's assembly.
        /// </summary>
        public static UVTVersion PvtVersionInfo()
        {
            return new UVTVersion(typeof(UVTVersion).Assembly.GetName().Version.ToString());
        }

        [XmlText]
        public string VersionString { get; set; }

        public int MajorReleaseNumber
        {
            // Split always gives at least one element, so a null or empty VersionString yields [0]
            // and this returns 0 instead of throwing.
            get { return GetParts()[0]; }
        }

        private int[] GetParts()
        {
            string[] parts = (VersionString ?? string.Empty).Trim().Split('.');
            return parts.Select(p =>
                                {
                                    int number;
                                    // Example: "12.x.3" gives [12, 0, 3].
                                    return int.TryParse(p, out number) ? number : 0;
                                }).ToArray();
        }

        private static int Compare(UVTVersion v1, UVTVersion v2)
        {
            // ReferenceEquals, not ==, because == would call back into Compare; two nulls compare
            // as 0, so null == null is true.
            if (ReferenceEquals(v1, v2))
            {
                return 0;
            }
            if (ReferenceEquals(v1, null))
            {
                return -1;
            }
            if (ReferenceEquals(v2, null))
            {
                return 1;
            }

            int[] parts1 = v1.GetParts();
            int[] parts2 = v2.GetParts();
            // Example: "12.0" against "12.0.1" gives [12, 0] and [12, 0, 1]; at i = 2 the missing
            // part counts as 0 and 0.CompareTo(1) is -1, so "12.0" < "12.0.1".
            for (int i = 0; i < Math.Max(parts1.Length, parts2.Length); i++)
            {
                int result = (i < parts1.Length ? parts1[i] : 0).CompareTo(i < parts2.Length ? parts2[i] : 0);
                if (result != 0)
                {
                    return result;
                }
            }
            return 0;
        }

        public static bool operator ==(UVTVersion v1, UVTVersion v2)
        {
            return Compare(v1, v2) == 0;
        }

        public static bool operator !=(UVTVersion v1, UVTVersion v2)
        {
            return Compare(v1, v2) != 0;
        }

        public static bool operator <(UVTVersion v1, UVTVersion v2)
        {
            return Compare(v1, v2) < 0;
        }

        public static bool operator >(UVTVersion v1, UVTVersion v2)
        {
            return Compare(v1, v2) > 0;
        }

        public static bool operator <=(UVTVersion v1, UVTVersion v2)
        {
            return Compare(v1, v2) <= 0;
        }

        public static bool operator >=(UVTVersion v1, UVTVersion v2)
        {
            return Compare(v1, v2) >= 0;
        }

        public override bool Equals(object obj)
        {
            // A null or non-UVTVersion obj gives false.
            return obj is UVTVersion && Compare(this, (UVTVersion)obj) == 0;
        }

        /// <summary>
        /// Trailing zero parts are left out, so versions that compare equal hash alike.
        /// </summary>
        public override int GetHashCode()
        {
            unchecked
            {
                int hashCode = 0;
                // Parts are hashed last to first once trailing zeros are skipped: "12.0" and
                // "12.0.0" both reduce to [12] and hash alike. unchecked lets the multiply wrap on
                // overflow.
                foreach (int part in GetParts().Reverse().SkipWhile(p => p == 0))
                {
                    hashCode = (hashCode * 397) ^ part;
                }
                return hashCode;
            }
        }

        public override string ToString()
        {
            // Null when VersionString was never set.
            return VersionString;
        }
    }
}
