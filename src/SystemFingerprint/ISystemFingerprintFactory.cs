/*
 * Builds SystemFingerprintInfo either from serialized bytes or from a test name and result file.
 */
using System;
using System.IO;

namespace Intel.PVT.ApplicationModel.SystemFingerprint {
    public interface ISystemFingerprintFactory {
        SystemFingerprintInfo Create(Byte[] serializedFp);
        SystemFingerprintInfo Create(string testName, FileInfo resultFile);
    }
}
