using System.Collections.Generic;
using System;

namespace Intel.PVT.ApplicationModel.SystemFingerprint {
    /// <summary>
    /// Snapshot of a system taken against a spec. The spec and PVT versions record which format and
    /// tool produced it.
    /// </summary>
    internal interface ISysFingerprint {
        /// <summary>
        ///   Fingerprint specification version
        /// </summary>
        /// <returns> </returns>
        string GetSpecVersion();

        /// <summary>
        ///   Version of PVT Application that created this fingerprint
        /// </summary>
        /// <returns> </returns>
        string GetPvtVersion();

        /// <summary>
        /// Identifies the physical machine. Comparison depends on this to tell the same system from
        /// an equivalent one.
        /// </summary>
        ISysID GetSystemId();

        /// <summary>
        ///   Containig directory name of the system settings file
        /// </summary>
        /// <returns> </returns>
        string GetName();

        /// <summary>
        /// Gets this instance last modified date.
        /// </summary>
        /// <returns></returns>
        DateTime GetSpecDate();
        /// <summary>
        /// When the data was read from the system. It can differ from GetSpecDate, which is the
        /// last-modified date.
        /// </summary>
        DateTime GetExtractionDate();
    }

    /// <summary>
    /// Describes which fingerprint format to extract. It is passed to
    /// ISysFingerprintEvaluator.GetFingerprint.
    /// </summary>
    internal interface ISysFingerprintSpec {
        DateTime GetDate();
        string GetName();
        string GetPvtVersion();
        string GetSpecVersion();
    }

    /// <summary>
    /// Hardware and OS identifiers. Either MAC address may be absent on a machine that lacks that
    /// adapter.
    /// </summary>
    internal interface ISysID {
        /// <summary>
        ///   Computer Name as given by the computer and/or the operating system
        /// </summary>
        /// <returns> </returns>
        string GetComputerName();

        /// <summary>
        ///   System UUID
        /// </summary>
        /// <returns> </returns>
        string GetSystemUuid();

        /// <summary>
        ///   Wife Mac Address
        /// </summary>
        /// <returns> </returns>
        String GetWirelessMacAddress();

        /// <summary>
        ///    Ethernet Mac Address
        /// </summary>
        /// <returns> </returns>
        string GetWiredMacAddress();
    }

    /// <summary>
    /// Source is checked against target, so the order matters: swapping them changes which value
    /// appears as SourceVal and TargetVal. AreIdentical is stricter than AreEquivalent.
    /// </summary>
    internal interface ISysFingerprintComparison {
        /// <summary>
        ///   Fingerprint being evaluated for compatibility
        /// </summary>
        /// <returns> </returns>
        ISysFingerprint GetSourceFp();

        /// <summary>
        ///   Fingerprint being used as a target for compatible comparison
        /// </summary>
        /// <returns> </returns>
        ISysFingerprint GetTargetFp();

        /// <summary>
        ///   Determines if Source fingerprint is compatible with Target
        /// </summary>
        /// <returns> </returns>
        bool AreEquivalent();

        /// <summary>
        ///   Determines if the 2 systems are completely identical
        /// </summary>
        /// <returns> </returns>
        bool AreIdentical();

        /// <summary>
        ///   Differences in Fingerprints
        /// </summary>
        /// <returns> </returns>
        List<IFpComparisonResult> GetDifferences();

        /// <summary>
        ///   Similarities in Fingerprints
        /// </summary>
        /// <returns> </returns>
        List<IFpComparisonResult> GetSimilarities();
    }

    /// <summary>
    /// One compared element, with both sides given as strings, whatever the element's native type.
    /// </summary>
    internal interface IFpComparisonResult {
        /// <summary>
        ///    Name of the fingerprint
        /// </summary>
        /// <returns> </returns>
        string GetFpElementName();

        string SourceVal();
        string TargetVal();
    }

    /// <summary>
    /// Reads fingerprints from the live system and compares them. Compare takes the source first
    /// and the target second.
    /// </summary>
    internal interface ISysFingerprintEvaluator {
        /// <summary>
        ///   Extracts fingerprint from system
        /// </summary>
        /// <returns> </returns>
        ISysFingerprint GetFingerprint(ISysFingerprintSpec src);

        /// <summary>
        ///   Compares fingerprints of target system to specified fingerprint spec
        /// </summary>
        /// <param name="src"> </param>
        /// <param name="target"> </param>
        /// <returns> Comparison Object </returns>
        ISysFingerprintComparison Compare(
            ISysFingerprint src, ISysFingerprint target);
    }
}
