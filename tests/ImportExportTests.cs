/*
 * Exports test results and forms to package files and imports them back through
 * ImportExportManager, all inside a per-test folder. Results go through a two-step import:
 * BeginImportResults reads the package and checks it against a request, then EndImportResults
 * copies its files into ProgramDataDir, so End needs a prior Begin on the same manager. Forms
 * follow the same Begin and End pattern against a BvtFormsApi built from FORMS_SPEC, and the
 * target database file is written only when CommitDb is called. The failure tests compare each
 * ImportExportException message with the manager's error constants.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Intel.PVT.ApplicationModel.ImportExport;
using Intel.PVT.ApplicationModel.SystemFingerprint;
using Intel.PVT.Common;
using Intel.PVT.Common.Exceptions;
using Intel.PVT.Forms;
using Xunit;

namespace Intel.PVT.ApplicationModel.Tests
{
    /// <summary>
    /// Export and import of test results and of a form.
    /// </summary>
    public class ImportExportTests : IDisposable
    {
        /// <summary>
        /// Format string: {0} is the forms database version, {1} the Vendor value and {2} the Photo
        /// attachment value; Vendor and Weight are required and Notes is not.
        /// </summary>
        public const string FORMS_SPEC = @"<BvtForms Version='{0}'>
  <Forms>
    <Form Name='SystemInfo' Label='System Information Form'>
      <Fields>
        <Field Name='Vendor' Label='Vendor' Required='true'>{1}</Field>
        <Field Name='Notes' Label='Notes' />
        <FileAttachmentField Name='Photo' Label='Photo' DestinationFileName='photo.txt'>{2}</FileAttachmentField>
      </Fields>
    </Form>
    <Form Name='Physical' Label='Physical Measurements Form'>
      <Fields>
        <Field Name='Weight' Label='Weight' Required='true' />
      </Fields>
    </Form>
  </Forms>
</BvtForms>";

        private readonly TestFolder _folder = new TestFolder();

        public void Dispose()
        {
            _folder.Dispose();
        }

        /// <summary>
        /// A complete export request for results.xml, with its fingerprint file.
        /// </summary>
        private TestResultInfo MakeResultInfo(string appVersion = "12.0.0", string fingerprintResultFile = "results.xml")
        {
            // Rewritten on each call, so the results and fingerprint files always belong to the
            // latest request.
            string results = _folder.Write("run/results.xml", "<TestResults Name='Idle' />");
            // An import accepts the package only when the fingerprint's ResultFileName names the
            // exported results file; passing another name makes the import fail with
            // ERR_INVALID_IMPORT_FILE.
            new SystemFingerprintInfo { TestName = "Battery Test - Idle", ResultFileName = fingerprintResultFile }
                .Serialize(_folder["run/fingerprint.xml"]);
            return new TestResultInfo
                   {
                       TestName = "Battery Test - Idle",
                       EvaluationLevel = "EL3",
                       PlatformName = "Platform",
                       ProjectName = "Project",
                       UserCompany = "Acme",
                       TestCreationDate = new DateTime(2026, 12, 1),
                       ExportDate = new DateTime(2026, 12, 2),
                       FingerprintFile = _folder["run/fingerprint.xml"],
                       LaunchingAppInfo = new AppInfo { AppName = "UVT", AppVersion = UVTVersion.Make(appVersion) },
                       ResultFiles = new List<ResultFileInfo> { new ResultFileInfo { Name = results } }
                   };
        }

        /// <summary>
        /// Accepts packages from version 11.5 up to 12.0.0 for the named test, listing one file,
        /// results.xml.
        /// </summary>
        private static TestImportRequest MakeImportRequest(string testName = "Battery Test - Idle")
        {
            return new TestImportRequest
                   {
                       TestName = testName,
                       Version = UVTVersion.Make("12.0.0"),
                       MinRequiredVersion = UVTVersion.Make("11.5"),
                       ResultFiles = ResultFileList.Create(new List<string> { "results.xml" })
                   };
        }

        /// <summary>
        /// Exports a package, expects Begin to throw and returns its message; export.xml is
        /// overwritten on each call.
        /// </summary>
        private string BeginImportError(TestResultInfo exported, TestImportRequest request)
        {
            new ImportExportManager().ExportResults(exported, new FileInfo(_folder["export.xml"]));
            return Assert.Throws<ImportExportException>(
                () => new ImportExportManager().BeginImportResults(request, new FileInfo(_folder["export.xml"]))).Message;
        }

        [Fact]
        public void Results_ExportedThenImportedIntoProgramData()
        {
            var exporter = new ImportExportManager();
            exporter.ExportResults(MakeResultInfo(), new FileInfo(_folder["export.xml"]));
            // Created before the import, because the manager copies files into it.
            Directory.CreateDirectory(_folder["programData"]);
            var importer = new ImportExportManager { ProgramDataDir = new DirectoryInfo(_folder["programData"]) };

            // Begin checks the package; End copies results.xml and fingerprint.xml into
            // ProgramDataDir.
            importer.BeginImportResults(MakeImportRequest(), new FileInfo(_folder["export.xml"]));
            importer.EndImportResults();

            Assert.Equal("<TestResults Name='Idle' />", File.ReadAllText(_folder["programData/results.xml"]));
            Assert.True(File.Exists(_folder["programData/fingerprint.xml"]));
            // The fingerprint returned after the import still names results.xml.
            Assert.Equal("results.xml", importer.GetImportedResultFingerprint().ResultFileName);
            Assert.Equal("Project", importer.ImportTestResultInfo.ProjectName);
            Assert.Equal(new DateTime(2026, 12, 1), importer.ImportTestResultInfo.TestCreationDate);
        }

        [Fact]
        public void ImportResults_RefusesLaterOlderOtherTestAndUnsignedPackages()
        {
            // 12.1 is later than the request's 12.0.0.
            Assert.Equal(ImportExportManager.ERR_INVALID_VERSION, BeginImportError(MakeResultInfo("12.1"), MakeImportRequest()));
            // 11.4.9 is below the 11.5 minimum.
            Assert.Equal(ImportExportManager.ERR_MIN_REQUIRED_VERSION_NOT_MET, BeginImportError(MakeResultInfo("11.4.9"), MakeImportRequest()));
            // The same package, requested for a different test.
            Assert.Equal(ImportExportManager.ERR_MISMATCHED_IMPORT_FILE, BeginImportError(MakeResultInfo(), MakeImportRequest("Battery Test - Full HD Playback")));
            // Version 12.0 passes the range checks, so the error comes from the fingerprint naming
            // other.xml instead of results.xml.
            Assert.Equal(ImportExportManager.ERR_INVALID_IMPORT_FILE, BeginImportError(MakeResultInfo("12.0", "other.xml"), MakeImportRequest()));

            new ImportExportManager().ExportResults(MakeResultInfo("12.1"), new FileInfo(_folder["export.xml"]));
            // IgnoreVersionCheck lets the 12.1 package through Begin, and its version stays
            // readable afterwards.
            var manager = new ImportExportManager { IgnoreVersionCheck = true };
            manager.BeginImportResults(MakeImportRequest(), new FileInfo(_folder["export.xml"]));
            Assert.Equal("12.1", manager.ImportTestResultInfo.LaunchingAppInfo.AppVersion.ToString());
            // End on a fresh manager that never ran Begin throws.
            Assert.Throws<ImportExportException>(() => new ImportExportManager().EndImportResults());
        }

        [Fact]
        public void ImportResults_RefusesFileThatIsNoPackage()
        {
            // Well-formed XML that is not an export package is refused with
            // ERR_INVALID_EXPORT_FILE.
            var error = Assert.Throws<ImportExportException>(
                () => new ImportExportManager().BeginImportResults(MakeImportRequest(), new FileInfo(_folder.Write("x.xml", "<Form />"))));

            Assert.Equal(ImportExportManager.ERR_INVALID_EXPORT_FILE, error.Message);
        }

        [Fact]
        public void ExportResults_RefusesMissingFingerprintOrIncompleteData()
        {
            TestResultInfo noFingerprint = MakeResultInfo();
            noFingerprint.FingerprintFile = _folder["none.xml"];
            TestResultInfo incomplete = MakeResultInfo();
            // An empty PlatformName alone makes the result data incomplete.
            incomplete.PlatformName = string.Empty;
            TestResultInfo missingResult = MakeResultInfo();
            // The same missing file is fatal unless it is marked Optional, in which case it is
            // left out of the package.
            missingResult.ResultFiles.Add(new ResultFileInfo { Name = _folder["none.log"] });
            TestResultInfo optionalResult = MakeResultInfo();
            optionalResult.ResultFiles.Add(new ResultFileInfo { Name = _folder["none.log"], Optional = true });

            Assert.Equal(ImportExportManager.ERR_MISSING_FINGERPRINT_FILE,
                         Assert.Throws<ImportExportException>(() => ImportExportManager.CreateExportResults(noFingerprint)).Message);
            Assert.Equal("Result data incomplete.",
                         Assert.Throws<ImportExportException>(() => ImportExportManager.CreateExportResults(incomplete)).Message);
            // The message ends with the path of the missing file.
            Assert.EndsWith(": " + _folder["none.log"],
                            Assert.Throws<ImportExportException>(() => ImportExportManager.CreateExportResults(missingResult)).Message);
            // Only results.xml remains, because the optional missing log was dropped.
            Assert.Single(ImportExportManager.CreateExportResults(optionalResult).TestResultFiles);
            // Exporting into a folder that does not exist throws.
            Assert.Throws<ImportExportException>(() => new ImportExportManager().ExportResults(MakeResultInfo(), new FileInfo(_folder["none/export.xml"])));
        }

        /// <summary>
        /// Writes the spec into its own subfolder and initializes the API there, with its database
        /// file beside it; an empty vendor also leaves the photo value empty.
        /// </summary>
        private BvtFormsApi MakeFormsApi(string name, string version, string vendor, bool isReadonly)
        {
            var forms = new BvtFormsApi { IsReadonly = isReadonly };
            string spec = _folder.Write(name + "/BvtFormsSpec.xml", string.Format(FORMS_SPEC, version, vendor, vendor == "" ? "" : "photo.jpg"));
            forms.Initialize(_folder[name], spec, _folder[name + "/BvtFormsDB.xml"]);
            return forms;
        }

        [Fact]
        public void Form_ExportedWithAttachmentThenImported()
        {
            // Export needs a read-only forms API.
            BvtFormsApi source = MakeFormsApi("source", "1.0", "Acme", true);
            // The attachment sits under Attachments/SystemInfo with the DestinationFileName given
            // in the spec.
            _folder.Write("source/Attachments/SystemInfo/photo.txt", "a photo");
            var target = MakeFormsApi("target", "1.0", "", false);
            // The required Vendor is empty in the target, so the form starts out incomplete.
            Assert.False(target.IsComplete("SystemInfo"));
            var manager = new ImportExportManager { AttachmentsDir = new DirectoryInfo(_folder["target/Attachments"]) };

            // true includes attachments; CreateExportedForm with false leaves them null.
            manager.ExportForm(source, new FormExportInfo { FormName = "SystemInfo" }, new FileInfo(_folder["form.xml"]), true);
            FormExportPackage package = manager.BeginImportForm(target, new FormImportRequest { FormName = "SystemInfo" },
                                                                new FileInfo(_folder["form.xml"]), true);
            manager.EndImportForm(target, package);
            // CommitDb writes the imported values to BvtFormsDB.xml, which the last check reads.
            target.CommitDb();

            Assert.Equal("1.0", package.ExportInfo.FormDbVersion);
            Assert.Equal("a photo", File.ReadAllText(_folder["target/Attachments/SystemInfo/photo.txt"]));
            Assert.True(target.IsComplete("SystemInfo"));
            Assert.Contains(">Acme</Field>", File.ReadAllText(_folder["target/BvtFormsDB.xml"]));
        }

        [Fact]
        public void Form_ImportRefusedForOtherFormOrLaterFormsDb()
        {
            var manager = new ImportExportManager();
            manager.ExportForm(MakeFormsApi("source", "1.1", "Acme", true), new FormExportInfo { FormName = "SystemInfo" },
                               new FileInfo(_folder["form.xml"]));
            // The target's forms database is version 1.0, older than the exported 1.1.
            BvtFormsApi target = MakeFormsApi("target", "1.0", "", false);

            // Asking to import Physical from a SystemInfo package is refused.
            Assert.Equal(ImportExportManager.FORM_IMPORT_ERROR_MISMATCHED_FORMS, Assert.Throws<ImportExportException>(
                () => manager.BeginImportForm(target, new FormImportRequest { FormName = "Physical" }, new FileInfo(_folder["form.xml"]))).Message);
            // The right form this time, but its forms database version 1.1 is later than the
            // target's 1.0.
            Assert.Equal(ImportExportManager.ERR_INVALID_VERSION, Assert.Throws<ImportExportException>(
                () => manager.BeginImportForm(target, new FormImportRequest { FormName = "SystemInfo" }, new FileInfo(_folder["form.xml"]))).Message);
        }

        [Fact]
        public void Form_ExportNeedsReadonlyFormsApiAndKnownForm()
        {
            // A writable forms API is refused for export.
            Assert.Equal(ImportExportManager.FORM_IMPORT_ERROR_INVALID_FORMS_API, Assert.Throws<ImportExportException>(
                () => ImportExportManager.CreateExportedForm(MakeFormsApi("rw", "1.0", "Acme", false), new FormExportInfo { FormName = "SystemInfo" }, false)).Message);
            // A form name not in the spec is refused.
            Assert.Equal(ImportExportManager.FORM_IMPORT_ERROR_FORM_NOT_FOUND, Assert.Throws<ImportExportException>(
                () => ImportExportManager.CreateExportedForm(MakeFormsApi("ro", "1.0", "Acme", true), new FormExportInfo { FormName = "None" }, false)).Message);
            // With false for attachments, the package has no Attachments.
            FormExportPackage withoutAttachments = ImportExportManager.CreateExportedForm(
                MakeFormsApi("ro2", "1.0", "Acme", true), new FormExportInfo { FormName = "SystemInfo" }, false);
            Assert.Null(withoutAttachments.Attachments);
        }
    }
}
