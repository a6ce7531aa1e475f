using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.IO;
using System.Text;
using System.Xml.Serialization;
using Intel.PVT.Common;
using Intel.PVT.Common.Exceptions;
using Intel.PVT.ApplicationModel.SystemFingerprint;
using Intel.PVT.Forms;
using Microsoft.Practices.EnterpriseLibrary.Logging;

namespace Intel.PVT.ApplicationModel.ImportExport
{
    /// <summary>
    /// Holds the single result package between BeginImportResults and EndImportResults, so one
    /// instance serves one result import at a time; form imports keep no state here and pass their
    /// package through the caller.
    /// </summary>
    public class ImportExportManager
    {
        /// <summary>
        /// Passed as the source of every ImportExportException and as the log category for Alert
        /// and the Logger.Write calls in this class.
        /// </summary>
        private const string THIS_MODULE = "ImportExportManager.cs";

        #region Text Constants
        /// <summary>
        /// Message texts passed to ImportExportException or written to the log; several checks
        /// below share one text, so a message alone does not always identify the failing check.
        /// </summary>
        public const string ERR_IMPORT_EXPORT_MGR_NOT_INITIALIZE = "UVT Import/export infrastructure not properly not properly initialized.";
        public const string ERR_INVALID_EXPORT_FILE = "The file selected does not appear to be an exported test result file";
        public const string ERR_INVALID_VERSION = "The file selected was created by a later version of the verification tool and can’t be imported. The verification tool will need to be updated to the latest version to be able to import the selected file.";
        public const string ERR_MIN_REQUIRED_VERSION_NOT_MET = "The file selected has a lower version than the minimum required for the selected test. To be able to import, a newer version of the verification tool must be used to run the test and then export its results.";
        public const string ERR_MISMATCHED_IMPORT_FILE = "The file selected is an exported result file for a different test and so can’t be imported for currently selected test.";
        public const string ERR_NULL_EXPORT_DESTINATION_FILE = "Unable to export results, null destination file.";
        public const string ERR_EXPORT_DIRECTORY_NOT_FOUND = "Unable to export results, desired directory does not exist: ";
        public const string ERR_MISSING_IMPORT_DATA = "Unable to initiate import, invalid or missing inputs.";
        public const string ERR_MISSING_FINGERPRINT_FILENAME = "System fingerprint file name missing.";
        public const string ERR_MISSING_FINGERPRINT_FILE = "System fingerprint file not found.";
        public const string ERR_INVALID_IMPORT_FILE = "The hash signature in the system fingerprint file does not match the file’s content.";

        /// <summary>
        /// Form-related texts; despite the IMPORT prefix, the first three are raised by the export
        /// path and the last by the import path.
        /// </summary>
        public const string FORM_IMPORT_ERROR_INVALID_FORMS_API = "The form cannot be exported because of an internal error (0x01).";
        public const string FORM_IMPORT_ERROR_FORM_NOT_FOUND = "Unable to export, named form not found.";
        public const string FORM_IMPORT_ERROR_MISSING_INPUTS = "Unable to export form, missing information on what form to export.";
        public const string FORM_IMPORT_ERROR_MISMATCHED_FORMS = "The file selected is for a different form so can’t be imported for the currently selected form.";
        #endregion

        /// <summary>
        /// Set only at the very end of a successful BeginImportResults; a failed Begin leaves
        /// whatever package an earlier successful Begin stored.
        /// </summary>
        private TestResultPackage _importPackage;
        /// <summary>
        /// Decodes raw fingerprint bytes for GetImportedResultFingerprint and
        /// ValidatePackageFingerprints; if it is null, fingerprint validation fails and every
        /// result import is rejected.
        /// </summary>
        private readonly ISystemFingerprintFactory _fingerPrintFactory;
        /// <summary>
        /// Uses the concrete SystemFingerprintFactory; the other constructor lets a caller inject a
        /// different factory.
        /// </summary>
        public ImportExportManager()
        {
            _fingerPrintFactory = new SystemFingerprintFactory();
            IgnoreVersionCheck = false;
        }
        public ImportExportManager(ISystemFingerprintFactory fpFactory)
        {
            _fingerPrintFactory = fpFactory;
            IgnoreVersionCheck = false;
        }
        /// <summary>
        /// Must be set before EndImportResults, which saves the fingerprint and every result file
        /// into it.
        /// </summary>
        public DirectoryInfo ProgramDataDir { get; set; }
        /// <summary>
        /// Must be set before EndImportForm runs with attachments, since each form gets its own
        /// subdirectory here.
        /// </summary>
        public DirectoryInfo AttachmentsDir { get; set; }
        /// <summary>
        /// When true, both version checks in MatchImportRequestAndImportPackage are skipped, but
        /// the test name and required-file checks still run.
        /// </summary>
        public bool IgnoreVersionCheck { get; set; }
        /// <summary>
        /// Null until BeginImportResults succeeds; afterwards it exposes the metadata of the stored
        /// package.
        /// </summary>
        public TestResultInfo ImportTestResultInfo
        {
            get
            {
                if (_importPackage == null)
                {
                    return null;
                }
                return _importPackage.ResultInfo;
            }
        }
        /// <summary>
        /// Decodes the stored fingerprint bytes again on every call, so each call returns a new
        /// object; returns null before a successful BeginImportResults.
        /// </summary>
        public SystemFingerprintInfo GetImportedResultFingerprint()
        {
            if (_importPackage == null)
            {
                return null;
            }
            byte[] buffer = _importPackage.SystemFingerprint.GetOriginalRawFileData();
            return _fingerPrintFactory.Create(buffer);
        }

        /// <summary>
        /// Accepts only a file whose parent directory already exists; the directory is never
        /// created. A null file or one with no directory name yields the null-destination message,
        /// a missing directory yields the not-found message followed by its full path.
        /// </summary>
        private static bool ValidateExportDestination(FileInfo dstFile, out string errMsg)
        {
            if (dstFile == null || string.IsNullOrEmpty(dstFile.DirectoryName))
            {
                errMsg = ERR_NULL_EXPORT_DESTINATION_FILE;
                return false;
            }
            DirectoryInfo destDir = new DirectoryInfo(dstFile.DirectoryName);
            if (!destDir.Exists)
            {
                errMsg = ERR_EXPORT_DIRECTORY_NOT_FOUND + destDir.FullName;
                return false;
            }
            errMsg = string.Empty;
            return true;
        }
        /// <summary>
        /// Checks the destination before any result files are read, so a bad path fails without
        /// touching the sources; CreateExportResults may still throw for missing or incomplete
        /// result data.
        /// </summary>
        public void ExportResults(TestResultInfo resultSpec, FileInfo dstFile)
        {
            string errMsg;
            if (!ValidateExportDestination(dstFile, out errMsg))
            {
                throw new ImportExportException(errMsg, THIS_MODULE);
            }

            TestResultPackage resultsPackage = CreateExportResults(resultSpec);
            resultsPackage.Serialize(dstFile.FullName);
        }
        /// <summary>
        /// Static and free of manager state, so it can build a package in memory without writing
        /// it; it throws ImportExportException as soon as the description is incomplete or a
        /// required file is absent.
        /// </summary>
        public static TestResultPackage CreateExportResults(TestResultInfo resultSpec)
        {
            ValidateTestResultInfoForExport(resultSpec);
            // Resolving to FullName stores an absolute fingerprint path in the exported metadata
            // even when the caller gave a relative one.
            FileInfo fingerprintFile = new FileInfo(resultSpec.FingerprintFile);

            // Builds a fresh metadata object rather than exporting resultSpec itself; ResultFiles
            // is the same list reference as the caller's, so later edits to one list show up in
            // the other.
            TestResultInfo expResInfo = new TestResultInfo()
                                        {
                                            LaunchingAppInfo = resultSpec.LaunchingAppInfo,
                                            EvaluationLevel = resultSpec.EvaluationLevel,
                                            ExportDate = resultSpec.ExportDate,
                                            PlatformName = resultSpec.PlatformName,
                                            ProjectName = resultSpec.ProjectName,
                                            TestCreationDate = resultSpec.TestCreationDate,
                                            UserComments = resultSpec.UserComments,
                                            UserCompany = resultSpec.UserCompany,
                                            TestName = resultSpec.TestName,
                                            FingerprintFile = fingerprintFile.FullName,
                                            ResultFiles = resultSpec.ResultFiles
                                        };
            List<FileAttachment> resultFiles = new List<FileAttachment>();
            // Gather the result files:
            foreach (ResultFileInfo rfn in resultSpec.ResultFiles)
            {
                // Each entry's Name is treated as a file path, resolved against the current
                // directory when relative.
                FileInfo attchFile = new FileInfo(rfn.Name);
                if (!attchFile.Exists)
                {
                    // A missing optional file is skipped silently. For entries a.log (required)
                    // and b.log (optional) where only a.log exists, the package holds one
                    // attachment; if a.log is missing the whole export throws.
                    if (!rfn.Optional)
                    {
                        throw new ImportExportException(
                            string.Format("Error: Unable to export results, required result file not found: {0}", rfn.Name),
                            THIS_MODULE);
                    }
                    continue;
                }
                // The attachment takes the bare file name without its directory, which is the name
                // that later import checks match against.
                FileAttachment att = new FileAttachment(attchFile.Name, attchFile, false);
                resultFiles.Add(att);
            }
            return new TestResultPackage()
                   {
                       ResultInfo = expResInfo,
                       SystemFingerprint = new FileAttachment("System Fingerprint", fingerprintFile, false),
                       TestResultFiles = resultFiles
                   };
        }
        /// <summary>
        /// Writes an informational message at priority 3 under this module's category; it has no
        /// effect on control flow.
        /// </summary>
        private void Alert(string msg)
        {
            Logger.Write(msg, THIS_MODULE, 3);
        }
        /// <summary>
        /// Collects every problem into one message instead of stopping at the first, so a missing
        /// fingerprint file and incomplete metadata are reported together in a single exception;
        /// the null-spec and empty-fingerprint-name cases throw at once because nothing else can be
        /// checked.
        /// </summary>
        public static void ValidateTestResultInfoForExport(TestResultInfo resultSpec)
        {
            if (resultSpec == null)
            {
                throw new ImportExportException(ERR_NULL_EXPORT_DESTINATION_FILE, THIS_MODULE);
            }
            if (string.IsNullOrEmpty(resultSpec.FingerprintFile))
            {
                throw new ImportExportException(ERR_MISSING_FINGERPRINT_FILENAME, THIS_MODULE);
            }
            StringBuilder sb = new StringBuilder();

            // Is there a fingerprint file to export?
            FileInfo fingerprintFile = new FileInfo(resultSpec.FingerprintFile);
            if (!fingerprintFile.Exists)
            {
                sb.Append(ERR_MISSING_FINGERPRINT_FILE);
            }

            // Are the detial results complete?
            bool testResultDetailsInvalid = resultSpec.LaunchingAppInfo == null
                                            || resultSpec.LaunchingAppInfo.AppVersion == null
                                            || string.IsNullOrEmpty(resultSpec.LaunchingAppInfo.AppName);

            // An unset creation date shows up as DateTime.MinValue, and an empty ResultFiles list
            // counts as incomplete because an export needs at least one result file.
            if ((string.IsNullOrEmpty(resultSpec.EvaluationLevel)
                    || string.IsNullOrEmpty(resultSpec.PlatformName)
                    || string.IsNullOrEmpty(resultSpec.ProjectName)
                    || string.IsNullOrEmpty(resultSpec.TestName)
                    || testResultDetailsInvalid
                    || resultSpec.TestCreationDate == DateTime.MinValue
                    || resultSpec.ResultFiles.Count == 0)
                )
            {
                sb.Append("Result data incomplete.");
            }

            // Did we find any missing data?
            if (sb.Length > 0)
            {
                throw new ImportExportException(sb.ToString(), THIS_MODULE);
            }
        }

        /// <summary>
        /// The call order matters: deserialize, match the request against the package, then
        /// validate the fingerprint, and only then store the package. Any failure throws
        /// ImportExportException and leaves the previously stored package in place.
        /// </summary>
        public void BeginImportResults(TestImportRequest testResRequest, FileInfo packageToImport)
        {
            // packageToImport is dereferenced without a null check, so callers must pass a
            // FileInfo.
            if (testResRequest == null || !packageToImport.Exists)
            {
                throw new ImportExportException(ERR_MISSING_IMPORT_DATA, THIS_MODULE);
            }

            // Load the test result package into memory:
            TestResultPackage loadedResults = new TestResultPackage();
            try
            {
                // Only XmlSerializeException is turned into the invalid-file message; any other
                // exception from deserialization propagates unchanged.
                loadedResults.DeserializeFromPath(packageToImport.FullName);
            }
            catch (XmlSerializeException)
            {
                throw new ImportExportException(ERR_INVALID_EXPORT_FILE, THIS_MODULE);
            }
            Alert("BeginImportResults: OK - Import package PASSES signatures check.");

            // Sanity check loaded data:
            string errMsg;
            // On a mismatch errMsg already holds the reason, so the fingerprint check runs only
            // for a package whose version, test name and files have already matched.
            bool canImport = MatchImportRequestAndImportPackage(testResRequest, loadedResults, out errMsg);
            if (canImport)
            {
                Alert("BeginImportResults: OK - TestPackage and testRequest are matched.");
                // Check that the loaded fingerprint file is in the list of result files and exists in the existing results.
                if (!ValidatePackageFingerprints(loadedResults))
                {
                    // Overrides the empty errMsg so the throw below fires; the detailed reason is
                    // logged by ValidatePackageFingerprints.
                    errMsg = ERR_INVALID_IMPORT_FILE;
                }
            }
            if (!string.IsNullOrEmpty(errMsg))
            {
                throw new ImportExportException(errMsg, THIS_MODULE);
            }
            Alert("BeginImportResults: OK - import request and import package match.");
            _importPackage = loadedResults;
        }
        /// <summary>
        /// Decodes the package's fingerprint to learn which result file it refers to, then requires
        /// that name both in the package metadata's ResultFiles and among the attached result
        /// files. A full path or a bare file name satisfies the metadata check; the attachment
        /// check goes through FileAttachmentList.Contains. The outcome is logged at priority 1 and
        /// returned as a bool.
        /// </summary>
        private bool ValidatePackageFingerprints(TestResultPackage pkg)
        {
            bool retVal = false;
            string msg;
            if (_fingerPrintFactory == null)
            {
                msg = ERR_IMPORT_EXPORT_MGR_NOT_INITIALIZE;
            }
            else
            {
                Alert("ValidatePackageFingerprints: OK - FingerprintFactory instantiated.");
                byte[] fingerprintData = pkg.SystemFingerprint.GetOriginalRawFileData();
                SystemFingerprintInfo pkgFp = _fingerPrintFactory.Create(fingerprintData);
                string fpResFileName = pkgFp.ResultFileName;
                // ResultFileList.Contains with its default ignorePath, so a fingerprint naming
                // run.xml matches a metadata entry of logs\run.xml.
                if (!ResultFileList.Contains(fpResFileName, pkg.ResultInfo.ResultFiles))
                {
                    msg = string.Format("ERROR, fingerprint result file ({0}) not in results list.", fpResFileName);
                }
                else if (!FileAttachmentList.Contains(fpResFileName, pkg.TestResultFiles.OfType<INameable>()))
                {
                    msg = string.Format("ERROR, fingerprint result file ({0}) not in results list.", fpResFileName);
                }
                else
                {
                    msg = "ValidatePackageFingerprints: OK.";
                    retVal = true;
                }
            }
            if (!string.IsNullOrEmpty(msg))
            {
                Logger.Write(msg, THIS_MODULE, 1);
            }
            return retVal;
        }
        /// <summary>
        /// Requires a prior successful BeginImportResults and a non-null ProgramDataDir; the
        /// fingerprint is saved first, then each result file in list order, so a failure partway
        /// leaves the earlier files already written.
        /// </summary>
        public void EndImportResults()
        {
            if (_importPackage == null)
            {
                throw new ImportExportException("Unable to complete results import, the process wasn't properly initiated.", THIS_MODULE);
            }
            // Save the file attachments:
            _importPackage.SystemFingerprint.SaveAttachment(ProgramDataDir);
            foreach (FileAttachment fa in _importPackage.TestResultFiles)
            {
                fa.SaveAttachment(ProgramDataDir);
            }
        }
        /// <summary>
        /// Every non-optional expected entry must appear among the attachments by name; optional
        /// entries are never checked, and an empty expected list returns true. The loop stops at
        /// the first missing file and logs only that one name at priority 2.
        /// </summary>
        public static bool MatchResultFiles(List<ResultFileInfo> resultEntries, List<FileAttachment> actualResultFiles)
        {
            bool retVal = true;
            string msg = string.Empty;
            foreach (ResultFileInfo rfn in resultEntries)
            {
                if (!rfn.Optional && !FileAttachmentList.Contains(rfn.Name, actualResultFiles))
                {
                    retVal = false;
                    msg = string.Format("Results file <{0}> not in expected list of results.", rfn.Name);
                    break;
                }
            }
            if (!string.IsNullOrEmpty(msg))
            {
                Logger.Write(msg, THIS_MODULE, 2);
            }
            return retVal;
        }

        /// <summary>
        /// Returns false with the reason in errMsg instead of throwing; the first failed check
        /// wins. The package's application version must be no later than the request's Version and
        /// no earlier than its MinRequiredVersion. For example, with Version 3.2 and minimum 3.0, a
        /// package made by 3.5 fails the first check, 2.9 fails the second, and 3.1 passes both.
        /// </summary>
        public bool MatchImportRequestAndImportPackage(TestImportRequest importRequest, TestResultPackage package, out string errMsg)
        {
            errMsg = string.Empty;

            // Assumes the package carries LaunchingAppInfo; the deserialized package is read here
            // without a null check.
            bool retVal = IgnoreVersionCheck || importRequest.Version >= package.ResultInfo.LaunchingAppInfo.AppVersion;
            if (!retVal)
            {
                errMsg = ERR_INVALID_VERSION;
                return false;
            }
            retVal = IgnoreVersionCheck || importRequest.MinRequiredVersion <= package.ResultInfo.LaunchingAppInfo.AppVersion;
            if (!retVal)
            {
                errMsg = ERR_MIN_REQUIRED_VERSION_NOT_MET;
                return false;
            }
            // The test name must match exactly (ordinal, case-sensitive) and the request's
            // required files must all be present in the package.
            retVal = importRequest.TestName == package.ResultInfo.TestName &&
                     MatchResultFiles(importRequest.ResultFiles, package.TestResultFiles);
            if (!retVal)
            {
                errMsg = ERR_MISMATCHED_IMPORT_FILE;
            }
            return retVal;
        }

        /// <summary>
        /// Accepts only a forms API whose IsReadonly is true; the checks run before the destination
        /// is validated and before anything is serialized to dstFile.
        /// </summary>
        public void ExportForm(BvtFormsApi formsMgr, FormExportInfo exportRequest, FileInfo dstFile, bool preserveAttachments = false)
        {
            if (formsMgr == null || !formsMgr.IsReadonly)
            {
                throw new ImportExportException(FORM_IMPORT_ERROR_INVALID_FORMS_API, THIS_MODULE);
            }
            if (exportRequest == null)
            {
                throw new ImportExportException(FORM_IMPORT_ERROR_MISSING_INPUTS, THIS_MODULE);
            }

            string errMsg;
            if (!ValidateExportDestination(dstFile, out errMsg))
            {
                throw new ImportExportException(errMsg, THIS_MODULE);
            }

            var exportPackage = CreateExportedForm(formsMgr, exportRequest, preserveAttachments);
            exportPackage.Serialize(dstFile.FullName);
        }
        /// <summary>
        /// Static, so it repeats the forms API and request checks that ExportForm already made,
        /// guarding direct callers. It also writes the current forms database version into the
        /// caller's exportRequest, which travels in the package and is compared on import.
        /// </summary>
        public static FormExportPackage CreateExportedForm(BvtFormsApi formsMgr, FormExportInfo exportRequest, bool preserveAttachments)
        {
            if (formsMgr == null || !formsMgr.IsReadonly)
            {
                throw new ImportExportException(FORM_IMPORT_ERROR_INVALID_FORMS_API, THIS_MODULE);
            }
            if (exportRequest == null)
            {
                throw new ImportExportException(FORM_IMPORT_ERROR_MISSING_INPUTS, THIS_MODULE);
            }

            string formName = exportRequest.FormName;
            // A null copy means the form name was not found; preserveAttachments is passed through
            // to the copy as well as deciding below whether files are packed.
            BvtForm exportedForm = formsMgr.MakeExportableFormCopy(formName, preserveAttachments);
            if (exportedForm == null)
            {
                throw new ImportExportException(FORM_IMPORT_ERROR_FORM_NOT_FOUND, THIS_MODULE);
            }
            exportRequest.FormDbVersion = formsMgr.GetDbVersion();
            var exportPackage = new FormExportPackage()
                                  {
                                      ExportedForm = exportedForm,
                                      ExportInfo = exportRequest,
                                  };
            if (preserveAttachments)
            {
                var filePackedAttachments = new List<FileAttachment>();
                // Only fields whose value has been set and whose file exists at DestDirAbsolute
                // plus DestinationFileName are packed; a missing file is skipped without error,
                // and the field's Label becomes the attachment name.
                foreach (FileAttachmentFormField att in exportedForm.GetAttachmentFields())
                {
                    if (!att.HasValueBeenSet)
                    {
                        continue;
                    }
                    var attSrcFile = new FileInfo(Path.Combine(att.DestDirAbsolute, att.DestinationFileName));
                    if (attSrcFile.Exists)
                    {
                        var fileAtt = new FileAttachment(att.Label, attSrcFile, false);
                        filePackedAttachments.Add(fileAtt);
                    }
                }
                exportPackage.Attachments = filePackedAttachments;
            }
            else
            {
                // Null, not an empty list, signals that no attachments were requested;
                // EndImportForm skips the save step for null.
                exportPackage.Attachments = null;
            }
            return exportPackage;
        }

        /// <summary>
        /// Loads and checks a form package but changes nothing in the forms store; the returned
        /// package must be passed to EndImportForm to be merged. The form name must match exactly,
        /// and a comparison result of -1 against the current database version is rejected.
        /// </summary>
        public FormExportPackage BeginImportForm(BvtFormsApi formsMgr, FormImportRequest formImportReq, FileInfo formFileToImport, bool preserveAttachments = false)
        {
            if (formImportReq == null || !formFileToImport.Exists)
            {
                throw new ImportExportException(ERR_MISSING_IMPORT_DATA, THIS_MODULE);
            }

            // Load the form package into memory:
            var pkgToImport = new FormExportPackage();
            try
            {
                // Only ConformanceEngineException is turned into the invalid-file message; other
                // exceptions propagate.
                pkgToImport.DeserializeFromPath(formFileToImport.FullName);
            }
            catch (ConformanceEngineException)
            {
                throw new ImportExportException(ERR_INVALID_EXPORT_FILE, THIS_MODULE);
            }
            if (formImportReq.FormName != pkgToImport.ExportInfo.FormName)
            {
                throw new ImportExportException(FORM_IMPORT_ERROR_MISMATCHED_FORMS, THIS_MODULE);
            }
            // This log text reuses the result-import wording although it reports a form match.
            Alert("BeginImportResults: OK - import request and import package match.");

            // Validate the Db versions:
            if (CompareCurrentFormsDbLaterVersionWithPackage(formsMgr, pkgToImport) == -1)
            {
                throw new ImportExportException(ERR_INVALID_VERSION, THIS_MODULE);
            }

            // Clean up and return:
            if (!preserveAttachments)
            {
                // Dropping attachments here means EndImportForm will merge the form but save no
                // files, even if the package carried some.
                pkgToImport.Attachments = null;
            }
            return pkgToImport;
        }

        /// <summary>
        /// Wraps formsMgr.CompareDbVersion: a false return from that call throws the
        /// invalid-version error, otherwise the comparison result is passed through for the callers
        /// to interpret.
        /// </summary>
        private int CompareCurrentFormsDbLaterVersionWithPackage(BvtFormsApi formsMgr, FormExportPackage formPackage)
        {
            string exportVersion = formPackage.ExportInfo.FormDbVersion;
            int comResult;
            if (!formsMgr.CompareDbVersion(exportVersion, out comResult))
            {
                throw new ImportExportException(ERR_INVALID_VERSION, THIS_MODULE);
            }
            return comResult;
        }
        /// <summary>
        /// Checks the version again because the package arrives from the caller and may not have
        /// passed through BeginImportForm. Only comparison results 0 or 1 proceed; any other value
        /// throws before anything is merged.
        /// </summary>
        public void EndImportForm(BvtFormsApi formsMgr, FormExportPackage importFormPackage)
        {
            if (formsMgr == null || importFormPackage == null)
            {
                throw new ImportExportException("Unable to complete form import.", THIS_MODULE);
            }

            int verCompResult = CompareCurrentFormsDbLaterVersionWithPackage(formsMgr, importFormPackage);
            if (verCompResult == 1 || verCompResult == 0)
            {
                // The form is merged before any attachment is saved, so a failure while saving
                // leaves the form already merged with only some of its files.
                formsMgr.MergeForm(importFormPackage.ExportedForm);
                // Save the file attachments into the form's attachments folder:
                if (importFormPackage.Attachments != null)
                {
                    foreach (FileAttachment fa in importFormPackage.Attachments)
                    {
                        // CreateSubdirectory runs for each attachment, giving AttachmentsDir a
                        // folder named after the form; every attachment of one form lands in the
                        // same folder.
                        fa.SaveAttachment(AttachmentsDir.CreateSubdirectory(importFormPackage.ExportedForm.Name));
                    }
                }
            }
            else
            {
                throw new ImportExportException(ERR_INVALID_VERSION, THIS_MODULE);
            }
        }
    }
    /// <summary>
    /// Names one expected result file and whether it may be absent. Equality needs both Name
    /// (ordinal, case-sensitive) and Optional to match.
    /// </summary>
    public class ResultFileInfo : Serializeable, IEquatable<ResultFileInfo>
    {
        public ResultFileInfo()
        {
            Optional = false;
        }
        [XmlAttribute(AttributeName = "Name")]
        public string Name { get; set; }
        /// <summary>
        /// With DefaultValue(false), XmlSerializer omits the attribute when Optional is false, and
        /// a missing attribute leaves the constructor's false in place.
        /// </summary>
        [XmlAttribute(AttributeName = "Optional")]
        [DefaultValue(false)]
        public bool Optional { get; set; }
        public bool Equals(ResultFileInfo other)
        {
            if (ReferenceEquals(other, null))
            {
                return false;
            }
            if (ReferenceEquals(this, other))
            {
                return true;
            }
            return string.Equals(Name, other.Name) && Optional.Equals(other.Optional);
        }
        public override bool Equals(object obj)
        {
            if (obj == null)
            {
                return false;
            }
            if (ReferenceEquals(this, obj))
            {
                return true;
            }
            if (obj.GetType() != GetType())
            {
                return false;
            }
            return Equals((ResultFileInfo)obj);
        }
        /// <summary>
        /// Combines the same two fields that Equals compares, so equal entries always share a hash
        /// code.
        /// </summary>
        public override int GetHashCode()
        {
            unchecked
            {
                return ((Name != null ? Name.GetHashCode() : 0) * 397) ^ Optional.GetHashCode();
            }
        }
        /// <summary>
        /// Resolves to object.Equals(object, object), which handles null on either side before
        /// calling the overridden Equals.
        /// </summary>
        public static bool operator ==(ResultFileInfo self, ResultFileInfo other)
        {
            return Equals(self, other);
        }
        public static bool operator !=(ResultFileInfo self, ResultFileInfo other)
        {
            return !(self == other);
        }
    }
    /// <summary>
    /// Static helpers for lists of ResultFileInfo used by the import and equality checks.
    /// </summary>
    public class ResultFileList
    {
        /// <summary>
        /// Each string becomes a non-optional entry with that name; a null list throws.
        /// </summary>
        public static List<ResultFileInfo> Create(List<string> sList)
        {
            return sList.Select(s => new ResultFileInfo() { Name = s }).ToList();
        }

        /// <summary>
        /// Matches when the target equals an entry's full path or, with ignorePath, its bare file
        /// name, using exact string comparison. A relative entry name is resolved against the
        /// current directory, so the target must be an absolute path to match on the path branch. A
        /// null or empty target, or a null list, returns false.
        /// </summary>
        public static bool Contains(string targetFileName, List<ResultFileInfo> desiredResultFileNames, bool ignorePath = true)
        {
            if (string.IsNullOrEmpty(targetFileName) || desiredResultFileNames == null)
            {
                return false;
            }
            bool retVal = false;
            foreach (ResultFileInfo resFile in desiredResultFileNames)
            {
                FileInfo fi = new FileInfo(resFile.Name);
                if
                    (targetFileName.Equals(fi.FullName) || (ignorePath && targetFileName.Equals(fi.Name)))
                {
                    retVal = true;
                    break;
                }
            }
            return retVal;
        }

        /// <summary>
        /// Lists are equal when they have the same count and each name in list1, as a full path, is
        /// found in list2 by full path; Optional flags are not compared. Because only membership is
        /// checked, list1 [a, a] and list2 [a, b] compare as equal.
        /// </summary>
        public static bool Compare(List<ResultFileInfo> list1, List<ResultFileInfo> list2)
        {
            if (list1.Count != list2.Count)
            {
                return false;
            }
            bool retVal = true;
            foreach (ResultFileInfo rfi in list1)
            {
                retVal = Contains(new FileInfo(rfi.Name).FullName, list2, false);
                if (!retVal)
                {
                    break;
                }
            }
            return retVal;
        }
    }
    /// <summary>
    /// Describes what the importing side expects: the tool's version range, test identity and
    /// required result files.
    /// </summary>
    public class TestImportRequest : Serializeable, IEquatable<TestImportRequest>
    {
        [XmlElement(ElementName = "Version")]
        public UVTVersion Version { get; set; }
        [XmlElement(ElementName = "EvaluationLevel")]
        public string EvaluationLevel { get; set; }
        [XmlElement(ElementName = "PlatformName")]
        public string PlatformName { get; set; }
        [XmlElement(ElementName = "TestName")]
        public string TestName { get; set; }
        [XmlElement(ElementName = "MinRequiredVersion")]
        public UVTVersion MinRequiredVersion { get; set; }
        [XmlArray("ResultFiles"), XmlArrayItem(ElementName = "ResultFile")]
        public List<ResultFileInfo> ResultFiles { get; set; }
        public TestImportRequest()
        {
            ResultFiles = new List<ResultFileInfo>();
        }
        /// <summary>
        /// Static null-aware comparison used by the == operator; two nulls are equal and a null
        /// left side against a non-null right side is unequal.
        /// </summary>
        public static bool Equals(TestImportRequest self, TestImportRequest other)
        {
            if (ReferenceEquals(self, other))
            {
                return true;
            }
            if (ReferenceEquals(self, null))
            {
                return false;
            }
            return self.Equals(other);
        }

        /// <summary>
        /// Compares Version, EvaluationLevel, PlatformName, TestName and the ResultFiles in order;
        /// MinRequiredVersion is not part of equality.
        /// </summary>
        public bool Equals(TestImportRequest other)
        {
            if (ReferenceEquals(other, null))
            {
                return false;
            }
            if (ReferenceEquals(this, other))
            {
                return true;
            }
            // SequenceEqual relies on ResultFileInfo equality and on order, so the same files
            // listed in a different order make two requests unequal.
            return Version == other.Version && string.Equals(EvaluationLevel, other.EvaluationLevel) && string.Equals(PlatformName, other.PlatformName) && string.Equals(TestName, other.TestName) && ResultFiles.SequenceEqual(other.ResultFiles);
        }

        public override bool Equals(object obj)
        {
            if (obj == null)
            {
                return false;
            }
            if (ReferenceEquals(this, obj))
            {
                return true;
            }
            if (obj.GetType() != GetType())
            {
                return false;
            }
            return Equals((TestImportRequest)obj);
        }
        public override int GetHashCode()
        {
            unchecked
            {
                var hashCode = (Version != null ? Version.GetHashCode() : 0);
                hashCode = (hashCode * 397) ^ (EvaluationLevel != null ? EvaluationLevel.GetHashCode() : 0);
                hashCode = (hashCode * 397) ^ (PlatformName != null ? PlatformName.GetHashCode() : 0);
                hashCode = (hashCode * 397) ^ (TestName != null ? TestName.GetHashCode() : 0);
                // Uses only the count of ResultFiles, so equal requests, which need equal lists,
                // still share a hash code.
                hashCode = (hashCode * 397) ^ (ResultFiles != null ? ResultFiles.Count : 0);
                return hashCode;
            }
        }
        public static bool operator ==(TestImportRequest self, TestImportRequest other)
        {
            return Equals(self, other);
        }
        public static bool operator !=(TestImportRequest self, TestImportRequest other)
        {
            return !(self == other);
        }
    }

    /// <summary>
    /// The serialized unit of a result export: metadata, the attached result files and the system
    /// fingerprint.
    /// </summary>
    public class TestResultPackage : Serializeable
    {
        private const string THIS_MODULE = "TestResultExportPackage";
        public TestResultPackage()
        {
            // Starting with empty lists means a package created in code has non-null collections
            // even when nothing is added.
            TestResultFiles = new List<FileAttachment>();
            Attachments = new List<FileAttachment>();
        }
        [XmlElement(ElementName = "ResultInfo")]
        public TestResultInfo ResultInfo { get; set; }
        [XmlArray("TestResultFiles"), XmlArrayItem(ElementName = "TestResultFile")]
        public List<FileAttachment> TestResultFiles { get; set; }
        [XmlElement(ElementName = "SystemFingerprint")]
        public FileAttachment SystemFingerprint { get; set; }
        /// <summary>
        /// IsNullable lets the element serialize as an explicit nil when the list is null.
        /// </summary>
        [XmlArray(ElementName = "Attachments", IsNullable = true), XmlArrayItem(ElementName = "Attachment")]
        public List<FileAttachment> Attachments { get; set; }

        /// <summary>
        /// XmlSerializer writes a byte array as base64 text.
        /// </summary>
        [XmlElement(ElementName = "Signature")]
        public byte[] Signature { get; set; }
        private string TestName
        {
            get
            {
                if (!string.IsNullOrEmpty(ResultInfo.TestName))
                {
                    return ResultInfo.TestName;
                }
                return string.Empty;
            }
        }
    }

    /// <summary>
    /// Result metadata carried in both directions; the date properties are serialized through
    /// string shadows because the DateTime properties are ignored by the serializer.
    /// </summary>
    public class TestResultInfo : BaseExportInfo, IEquatable<TestResultInfo>
    {
        private const string THIS_MODULE = "TestResultInfo";
        public TestResultInfo()
        {
            ResultFiles = new List<ResultFileInfo>();
            // LaunchingAppInfo starts non-null; SyncVersionInfo replaces it with data from the
            // fingerprint file.
            LaunchingAppInfo = new AppInfo();
        }
        [XmlElement(ElementName = "TestName")]
        public string TestName { get; set; }
        [XmlArray("ResultFiles"), XmlArrayItem(ElementName = "ResultFile")]
        public List<ResultFileInfo> ResultFiles { get; set; }
        [XmlElement(ElementName = "UserCompany")]
        public string UserCompany { get; set; }
        [XmlElement(ElementName = "ProjectName")]
        public string ProjectName { get; set; }
        [XmlIgnore]
        public DateTime ExportDate { get; set; }
        [XmlIgnore]
        public DateTime TestCreationDate { get; set; }

        /// <summary>
        /// Caches the exact ExportDate text read from XML; once set, the getter keeps returning it
        /// even if ExportDate is later assigned directly.
        /// </summary>
        private string _exportDateString;
        [XmlElement(ElementName = "ExportDate")]
        public string ExportDateString
        {
            // With no cached text, ExportDate is formatted to seven fractional digits plus a UTC
            // offset, so it can be read back by the setter.
            get
            {
                if (string.IsNullOrEmpty(_exportDateString))
                {
                    return ExportDate.ToString("yyyy-MM-ddTHH:mm:ss.fffffffzzz");
                }
                return _exportDateString;
            }
            set
            {
                _exportDateString = value;
                // DateTime.Parse uses the current culture and throws on unparseable text, which
                // aborts deserialization of the whole object.
                ExportDate = DateTime.Parse(value);
            }
        }

        /// <summary>
        /// Same caching rule as the export date: text read from XML is returned verbatim until
        /// replaced.
        /// </summary>
        private string _testCreationDateString;
        [XmlElement(ElementName = "TestCreationDate")]
        public string TestCreationDateString
        {
            get
            {
                if (string.IsNullOrEmpty(_testCreationDateString))
                {
                    return TestCreationDate.ToString("yyyy-MM-ddTHH:mm:ss.fffffffzzz");
                }
                return _testCreationDateString;
            }
            set
            {
                _testCreationDateString = value;
                // Keeps TestCreationDate in step with the serialized text; the export validation
                // treats DateTime.MinValue as an unset creation date.
                TestCreationDate = DateTime.Parse(value);
            }
        }

        [XmlElement(ElementName = "UserComments"), XmlText]
        public string UserComments { get; set; }
        [XmlElement(ElementName = "FingerprintFile")]
        public string FingerprintFile { get; set; }
        /// <summary>
        /// Does nothing when no fingerprint file is named and throws when the named file is
        /// missing; otherwise it deserializes the fingerprint and replaces LaunchingAppInfo with a
        /// new AppInfo built from the fingerprint's own app info.
        /// </summary>
        public void SyncVersionInfo()
        {
            if (string.IsNullOrEmpty(FingerprintFile))
            {
                return;
            }
            FileInfo fp = new FileInfo(FingerprintFile);
            if (!fp.Exists)
            {
                throw new ImportExportException("System fingerprint file does not exists.  Unable to generate test results information.", THIS_MODULE);
            }
            SystemFingerprintInfo fpInfo = new SystemFingerprintInfo();
            fpInfo.DeserializeFromPath(fp.FullName);
            LaunchingAppInfo = new AppInfo(fpInfo.LaunchingAppInfo);
        }

        /// <summary>
        /// Static null-aware comparison used by the == operator, with the same null rules as
        /// TestImportRequest.
        /// </summary>
        public static bool Equals(TestResultInfo self, TestResultInfo other)
        {
            if (ReferenceEquals(self, other))
            {
                return true;
            }
            if (ReferenceEquals(self, null))
            {
                return false;
            }
            return self.Equals(other);
        }
        public bool Equals(TestResultInfo other)
        {
            if (ReferenceEquals(other, null))
            {
                return false;
            }
            if (ReferenceEquals(this, other))
            {
                return true;
            }
            // ResultFiles go through ResultFileList.Compare, so paths are resolved to full paths
            // and Optional flags are ignored; every other field must match exactly, with strings
            // compared case-sensitively.
            return ResultFileList.Compare(ResultFiles, other.ResultFiles) && LaunchingAppInfo == other.LaunchingAppInfo && string.Equals(EvaluationLevel, other.EvaluationLevel) && string.Equals(PlatformName, other.PlatformName) && string.Equals(TestName, other.TestName) && string.Equals(UserCompany, other.UserCompany) && string.Equals(ProjectName, other.ProjectName) && ExportDate.Equals(other.ExportDate) && TestCreationDate.Equals(other.TestCreationDate) && string.Equals(UserComments, other.UserComments) && string.Equals(FingerprintFile, other.FingerprintFile);
        }
        public static bool operator ==(TestResultInfo self, TestResultInfo other)
        {
            return Equals(self, other);
        }

        public static bool operator !=(TestResultInfo self, TestResultInfo other)
        {
            return !(self == other);
        }
        public override bool Equals(object obj)
        {
            if (obj == null)
            {
                return false;
            }
            if (ReferenceEquals(this, obj))
            {
                return true;
            }
            if (obj.GetType() != GetType())
            {
                return false;
            }
            return Equals((TestResultInfo)obj);
        }

        /// <summary>
        /// LaunchingAppInfo is left out, and ResultFiles contribute only their count, which Compare
        /// already requires to match, so equal objects still share a hash code.
        /// </summary>
        public override int GetHashCode()
        {
            unchecked
            {
                int hashCode = (EvaluationLevel != null ? EvaluationLevel.GetHashCode() : 0);
                hashCode = (hashCode * 397) ^ (PlatformName != null ? PlatformName.GetHashCode() : 0);
                hashCode = (hashCode * 397) ^ (TestName != null ? TestName.GetHashCode() : 0);
                hashCode = (hashCode * 397) ^ (ResultFiles != null ? ResultFiles.Count : 0);
                hashCode = (hashCode * 397) ^ (UserCompany != null ? UserCompany.GetHashCode() : 0);
                hashCode = (hashCode * 397) ^ (ProjectName != null ? ProjectName.GetHashCode() : 0);
                hashCode = (hashCode * 397) ^ ExportDate.GetHashCode();
                hashCode = (hashCode * 397) ^ TestCreationDate.GetHashCode();
                hashCode = (hashCode * 397) ^ (UserComments != null ? UserComments.GetHashCode() : 0);
                hashCode = (hashCode * 397) ^ (FingerprintFile != null ? FingerprintFile.GetHashCode() : 0);
                return hashCode;
            }
        }
    }
}
