/*
 * Tests upgrading program data left by an older version of the app to this version's resources,
 * using UvtVersionUpdateManager inside a TestFolder. Each test builds a request with MakeRequest,
 * calls Initialize, then calls Upgrade or the version comparisons. The tests then check the
 * rewritten test list, the forms database, the attachments and the backup zip. Two tests make
 * Upgrade throw and check that the old program data is back in place. One test removes a result's
 * fingerprint and checks that the result is not carried over.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using Intel.ConformanceApps.PVT;
using Intel.PVT.ApplicationModel.ImportExport;
using Intel.PVT.ApplicationModel.SystemFingerprint;
using Intel.PVT.ApplicationModel.TestResults;
using Intel.PVT.ApplicationModel.UvtVersionUpgrade;
using Intel.PVT.Common;
using Intel.PVT.Forms;
using Xunit;

namespace Intel.PVT.ApplicationModel.Tests
{
    /// <summary>
    /// Program data of an older version upgraded to this one.
    /// </summary>
    public class UpgradeTests : IDisposable
    {
        /// <summary>
        /// xUnit creates a new instance of the class for each test, so each test gets its own
        /// TestFolder, which Dispose then disposes.
        /// </summary>
        private readonly TestFolder _folder = new TestFolder();

        public UpgradeTests()
        {
            // The upgrade works in a fixed temp folder, which a failed run leaves behind (on Linux
            // the backslash is part of its name).
            string upgradeTemp = Path.Combine(Path.GetTempPath(), @"UpgradeVersionTemp\");
            if (Directory.Exists(upgradeTemp))
            {
                Directory.Delete(upgradeTemp, true);
            }
        }

        public void Dispose()
        {
            _folder.Dispose();
        }

        /// <summary>
        /// Turns a path relative to ProgramData, written with forward slashes such as
        /// "Attachments/SystemInfo/photo.txt", into a full path through the folder's indexer.
        /// </summary>
        private string ProgramData(string name)
        {
            return _folder["ProgramData/" + name];
        }

        /// <summary>
        /// Program data of version programDataVersion holding a completed idle battery result, a
        /// completed form and a detection result, beside the resources of this version.
        /// </summary>
        private UvtVersionUpdateRequest MakeRequest(string programDataVersion = "11.0.0", string oldListFile = "ProgramData/TestInfoList.xml")
        {
            // The resources list carries version 12.0.0 with every test "Not Run", while the
            // program data list carries programDataVersion and "Completed"; this version gap and
            // these statuses are what the assertions tell apart.
            _folder.Write("Resources/TestInfoList.xml", string.Format(TestListTests.TEST_LIST, "12.0.0", "Not Run"));
            _folder.Write("Resources/BvtFormsSpec.xml", string.Format(ImportExportTests.FORMS_SPEC, "1.0", "", ""));
            _folder.Write(oldListFile, string.Format(TestListTests.TEST_LIST, programDataVersion, "Completed"));
            // The old forms database holds the value "Acme", which the tests later look for as
            // ">Acme</Field>" to see whether the old form data survived.
            _folder.Write("ProgramData/BvtFormsDB.xml", string.Format(ImportExportTests.FORMS_SPEC, "1.0", "Acme", "photo.jpg"));
            // These three loose files show what the upgrade keeps: a successful upgrade keeps the
            // SystemInfo photo, drops notes.txt (which must then be in the backup zip) and removes
            // the Physical folder.
            _folder.Write("ProgramData/Attachments/SystemInfo/photo.txt", "a photo");
            _folder.Write("ProgramData/notes.txt", "old notes");
            _folder.Write("ProgramData/Attachments/Physical/scale.txt", "scale");
            // The result file and its fingerprint are written as a pair, and the fingerprint names
            // the result file; one test deletes the fingerprint to check that an unmatched result
            // is skipped.
            UvtTestResults.Make("Battery Test - Idle", "Idle").Serialize(ProgramData("BatteryIdle.xml"));
            new SystemFingerprintInfo
            {
                TestName = "Battery Test - Idle",
                ResultFileName = "BatteryIdle.xml",
                LaunchingAppInfo = new AppInfo { AppName = "UVT", AppVersion = UVTVersion.Make(programDataVersion) }
            }.Serialize(ProgramData("BatteryIdleFingerprint.xml"));

            // The old list is read from oldListFile rather than a fixed path, so the failure test
            // can keep ProgramData/TestInfoList.xml free to be replaced by a directory.
            var oldList = new TestInfoList();
            oldList.DeserializeFromPath(_folder[oldListFile]);
            // The spec must exist here, because the read-only export manager is initialized at
            // once over the old database; the import manager is left uninitialized.
            var exportForms = new BvtFormsApi { IsReadonly = true };
            exportForms.Initialize(_folder["ProgramData"], _folder["Resources/BvtFormsSpec.xml"], ProgramData("BvtFormsDB.xml"));
            return new UvtVersionUpdateRequest
                   {
                       ProgramDataPath = new DirectoryInfo(_folder["ProgramData"]),
                       AttachmentsPath = new DirectoryInfo(ProgramData("Attachments")),
                       TestInfoListInProgramData = oldList,
                       ResourcesDirectory = _folder["Resources"],
                       FormsExportMgr = exportForms,
                       FormsImportMgr = new BvtFormsApi(),
                       ELFromProgramData = "EL3",
                       TestInfoListFileName = "TestInfoList.xml",
                       FormSpecFileName = "BvtFormsSpec.xml",
                       AppName = "UVT"
                   };
        }

        [Fact]
        public void Upgrade_CarriesWizardResultAndFormOverAndKeepsBackup()
        {
            // Initialize runs before any version query or Upgrade, in every test.
            var manager = new UvtVersionUpdateManager(MakeRequest());
            manager.Initialize();
            Assert.True(manager.IsProgramDataFromOlderVersionOfUvt());

            manager.Upgrade();

            var list = new TestInfoList();
            list.DeserializeFromPath(ProgramData("TestInfoList.xml"));
            // The upgraded list takes the running build's version and the ELFromProgramData value
            // "EL3" from the request.
            Assert.Equal(UVTVersion.PvtVersionInfo().ToString(), list.AppVersion);
            Assert.Equal("EL3", list.EL);
            // Entry 0 is the idle battery test; its HTML result name comes from BatteryIdle.xml
            // with the extension changed, and entry 2 keeps the resources status "Not Run".
            TestInfo idle = list._testInfoList[0];
            Assert.Equal("Completed", idle.Status);
            Assert.Equal("BatteryIdle.html", idle.HTMLResultFile);
            Assert.Equal("Completed", list._testInfoList[1].Status);
            Assert.Equal("Not Run", list._testInfoList[2].Status);
            Assert.True(File.Exists(ProgramData("BatteryIdle.xml")));
            Assert.True(File.Exists(ProgramData("BatteryIdleFingerprint.xml")));
            Assert.Contains(">Acme</Field>", File.ReadAllText(ProgramData("BvtFormsDB.xml")));
            Assert.False(File.Exists(ProgramData("notes.txt")));
            Assert.Equal("a photo", File.ReadAllText(ProgramData("Attachments/SystemInfo/photo.txt")));
            Assert.False(Directory.Exists(ProgramData("Attachments/Physical")));
            // Single fails unless exactly one backup zip sits in the folder root, beside
            // ProgramData.
            FileInfo backup = new DirectoryInfo(_folder.Path).GetFiles("UVT_VersionUpdate_Backup_*.zip").Single();
            using (ZipArchive zip = ZipFile.OpenRead(backup.FullName))
            {
                Assert.Contains(zip.Entries, e => e.FullName == "notes.txt");
            }
        }

        [Fact]
        public void Upgrade_FailureRestoresProgramDataFromBackup()
        {
            UvtVersionUpdateRequest request = MakeRequest(oldListFile: "old/TestInfoList.xml");
            // The new test list cannot be written where a folder stands in its place.
            Directory.CreateDirectory(ProgramData("TestInfoList.xml"));
            var manager = new UvtVersionUpdateManager(request);
            manager.Initialize();

            // Writing the new list onto a directory throws UnauthorizedAccessException, and
            // afterwards notes.txt and the Physical folder, which a successful upgrade removes,
            // must both be back.
            Assert.Throws<UnauthorizedAccessException>(() => manager.Upgrade());

            Assert.Equal("old notes", File.ReadAllText(ProgramData("notes.txt")));
            Assert.Equal("scale", File.ReadAllText(ProgramData("Attachments/Physical/scale.txt")));
        }

        [Fact]
        public void Upgrade_FormsSpecMissingRestoresProgramDataFromBackup()
        {
            UvtVersionUpdateRequest request = MakeRequest();
            // The spec is deleted only after MakeRequest, whose export manager needs it; Upgrade
            // then throws FileNotFoundException and the old Acme form data must be intact.
            File.Delete(_folder["Resources/BvtFormsSpec.xml"]);
            var manager = new UvtVersionUpdateManager(request);
            manager.Initialize();

            Assert.Throws<FileNotFoundException>(() => manager.Upgrade());

            Assert.Equal("old notes", File.ReadAllText(ProgramData("notes.txt")));
            Assert.Contains(">Acme</Field>", File.ReadAllText(ProgramData("BvtFormsDB.xml")));
        }

        [Fact]
        public void Upgrade_SkipsWizardResultWhoseFingerprintIsMissing()
        {
            UvtVersionUpdateRequest request = MakeRequest();
            File.Delete(ProgramData("BatteryIdleFingerprint.xml"));
            var manager = new UvtVersionUpdateManager(request);
            manager.Initialize();

            manager.Upgrade();

            var list = new TestInfoList();
            list.DeserializeFromPath(ProgramData("TestInfoList.xml"));
            // Without its fingerprint, the idle result is not carried over, so entry 0 stays "Not
            // Run" while entry 1 still comes over as "Completed".
            Assert.Equal("Not Run", list._testInfoList[0].Status);
            Assert.Equal("Completed", list._testInfoList[1].Status);
        }

        [Fact]
        public void Initialize_ComparesProgramDataVersionAndNeedsCompleteRequest()
        {
            // "13.0" is newer than the running build, while the second request uses the build's
            // own version string so the versions compare equal.
            var newer = new UvtVersionUpdateManager(MakeRequest("13.0"));
            newer.Initialize();
            Assert.True(newer.IsProgramDataFromNewerVersionOfUvt());
            Assert.False(newer.AreUvtVersionsEqual());

            var same = new UvtVersionUpdateManager(MakeRequest(UVTVersion.PvtVersionInfo().ToString()));
            same.Initialize();
            Assert.True(same.AreUvtVersionsEqual());

            UvtVersionUpdateRequest incomplete = MakeRequest();
            incomplete.FormSpecFileName = null;
            // Assert.Throws matches the exact type, so Initialize must throw a plain Exception
            // when FormSpecFileName is null.
            Assert.Throws<Exception>(() => new UvtVersionUpdateManager(incomplete).Initialize());
        }
    }
}
