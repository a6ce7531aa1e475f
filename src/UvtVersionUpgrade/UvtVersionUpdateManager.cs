/*
 * Moves saved test results and form data from the program data folder of one app version into the
 * form used by the current build. Initialize must run first. It checks the request, reads both
 * versions and the current build's TestInfoList from the resources folder, and works out the form
 * spec and database paths. Upgrade then exports each matching, upgradeable wizard result or form
 * into a temporary folder, backs program data up to a zip and clears it. It then imports the
 * wizard results and forms back and writes a replacement TestInfoList. If anything inside
 * Upgrade's try block throws, the backup zip, when one exists, is unpacked over program data and
 * the exception is passed on.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Serialization;
using Intel.ConformanceApps.PVT;
using Intel.PVT.ApplicationModel.SystemFingerprint;
using Intel.PVT.ApplicationModel.ImportExport;
using Intel.PVT.Common;
using Intel.PVT.Forms;
using Microsoft.Practices.EnterpriseLibrary.Logging;
using System.Configuration;

namespace Intel.PVT.ApplicationModel.UvtVersionUpgrade
{
    /// <summary>
    /// Carries every input the manager uses; the manager reads these values and assigns none of the
    /// properties.
    /// </summary>
    public class UvtVersionUpdateRequest
    {
        public DirectoryInfo ProgramDataPath { get; set; }
        public DirectoryInfo AttachmentsPath { get; set; }
        public TestInfoList TestInfoListInProgramData { get; set; }
        public string ResourcesDirectory { get; set; }
        public BvtFormsApi FormsExportMgr { get; set; }
        public BvtFormsApi FormsImportMgr { get; set; }
        public string ELFromProgramData { get; set; }

        public string TestInfoListFileName { get; set; }
        public string FormSpecFileName { get; set; }
        public string AppName { get; set; }

        /// <summary>
        /// True only when every path, list, forms API and file name is set. AppName is not checked;
        /// it only feeds the backup zip name and the launching app name.
        /// </summary>
        public Boolean IsUpdateRequestWellFormed()
        {
            return
                (
                    ProgramDataPath != null &&
                    AttachmentsPath != null &&
                    TestInfoListInProgramData != null &&
                    !String.IsNullOrEmpty(ResourcesDirectory) &&
                    FormsExportMgr != null &&
                    FormsImportMgr != null && !String.IsNullOrEmpty(ELFromProgramData) &&
                    !String.IsNullOrEmpty(TestInfoListFileName) &&
                    !String.IsNullOrEmpty(FormSpecFileName));

        }
    }

    public class UvtVersionUpdateManager
    {
        /// <summary>
        /// Set by Initialize from the request. The replacement list is written back under this same
        /// name, which overwrites the copy in program data.
        /// </summary>
        private string _testInfoListFromProgramDataFileName;
        private UVTVersion _uvtVersionFromProgramData;
        private UVTVersion _currentUvtVersion;
        private TestInfoList _testInfoListFromCurrentBuild;
        /// <summary>
        /// CreateTempDirectories creates _tempDir and its Wizards and Forms subfolders. The exports
        /// write one file per test into these folders, and the import steps read those files back.
        /// </summary>
        private DirectoryInfo _tempDir;
        private DirectoryInfo _wizardsFolder;
        private DirectoryInfo _formsFolder;
        private ImportExportManager _ieMgr;
        private string _formsSpecFile = string.Empty;
        private string _dbFileName = string.Empty;
        private string _newFormDbFile = string.Empty;
        private const string THIS_MODULE = "UvtVersionUpdateManager.cs";
        /// <summary>
        /// Set by CreateBackupZip and reset to null when that fails. Upgrade's failure path
        /// restores program data only when this points to an existing file.
        /// </summary>
        private FileInfo _backupFile;
        private const string BVT_RUN = "Hardware Detection and Security tests";
        /// <summary>
        /// These status strings are compared with TestInfo.Status using exact, case-sensitive
        /// string equality.
        /// </summary>
        private const string NOT_RUN = "Not Run";
        private const string NOT_COMPLETED = "Not Completed";
        private const string COMPLETED = "Completed";
        private const string NOT_APPLICABLE = "NA";
        private readonly UvtVersionUpdateRequest _updateRequest;

        public UvtVersionUpdateManager(UvtVersionUpdateRequest updateRequest)
        {
            _updateRequest = updateRequest;
        }

        /// <summary>
        /// Leaves the request null, so Initialize and Upgrade work only through the other
        /// constructor.
        /// </summary>
        public UvtVersionUpdateManager()
        {

        }

        public UVTVersion ProgramDataUVTVersion
        {
            get { return _uvtVersionFromProgramData; }
        }

        public UVTVersion CurrentUVTVersion
        {
            get { return _currentUvtVersion; }
        }


        /// <summary>
        /// These three compare the versions read by Initialize, using UVTVersion's own comparison
        /// operators.
        /// </summary>
        public Boolean AreUvtVersionsEqual()
        {
            return (_uvtVersionFromProgramData == _currentUvtVersion);
        }

        public Boolean IsProgramDataFromNewerVersionOfUvt()
        {
            return (_uvtVersionFromProgramData > _currentUvtVersion);
        }

        public Boolean IsProgramDataFromOlderVersionOfUvt()
        {
            return (_uvtVersionFromProgramData < _currentUvtVersion);
        }


        /// <summary>
        /// Initialize must have run first, because this reads the current build's list, the current
        /// version and the import/export manager that Initialize sets. If the temp folders cannot
        /// be made, nothing changes and no error is raised.
        /// </summary>
        public void Upgrade()
        {
            bool tempDirCreated = CreateTempDirectories();
            if (tempDirCreated)
            {
                try
                {
                    // Starts from the current build's list and sets the current app version, the
                    // "TestListInfoVersion" app setting and the program data EL. The export and
                    // import steps then fill in statuses and file paths for the tests that carry
                    // over.
                    TestInfoList replacementTestInfoList = new TestInfoList(_testInfoListFromCurrentBuild)
                {
                    AppVersion = _currentUvtVersion.ToString(),
                    Version = ConfigurationManager.AppSettings["TestListInfoVersion"],
                    EL = this._updateRequest.ELFromProgramData
                };

                  Logger.Write("Iterating over TestInfos from new TestInfoList file", THIS_MODULE, 3);

                  foreach (TestInfo currentTest in _testInfoListFromCurrentBuild._testInfoList)
                  {
                      Logger.Write("Current TestInfo (from new TestInfoList): " + currentTest.TestName, THIS_MODULE, 3);
                      
                      TestInfo testFromProgramData = GetCorrespondingTestInfo(_updateRequest.TestInfoListInProgramData, currentTest);

                      // A test that is not upgradeable, or has no entry with a matching test id in
                      // the program data list, keeps what the current build's list gives it.
                      if (currentTest.IsUpgradeable == false || testFromProgramData == null)
                      {
                          if (currentTest.IsUpgradeable == false)
                          {
                              Logger.Write("Test not upgradeable: " + currentTest.TestName, THIS_MODULE, 3);
                          }
                          if (testFromProgramData == null)
                          {
                              Logger.Write("Matching test not found in old TestInfoList. Test Name: " + currentTest.TestName, THIS_MODULE, 3);
                          }
                          continue;
                      }

                    
                      // Wizards carry result files and forms carry database data; a test of any
                      // other type is not carried over.
                      if (currentTest.Type == TestType.Wizard)
                      {
                          Logger.Write("Exporting test/wizard: " + currentTest.TestName, THIS_MODULE, 3);
                          ExportTestDataToUpgrade(testFromProgramData, currentTest, ref replacementTestInfoList);
                      }
                      else if (currentTest.Type == TestType.Form)
                      {
                          Logger.Write("Exporting form: " + currentTest.TestName, THIS_MODULE, 3);
                          ExportFormDataToUpgrade(testFromProgramData, currentTest, ref replacementTestInfoList);
                      }
                      else
                      {
                          continue;
                      }
                  }

                  // The exports must finish before this point because the next steps wipe the
                  // program data they read from. The backup comes before the wipe so that the
                  // catch below has something to restore.
                  Logger.Write("Backing up program data", THIS_MODULE, 3);
                  CreateBackupZip();

                  Logger.Write("Clearing program data", THIS_MODULE, 3);
                  ClearProgramData();

                  // Wizard results are imported before forms. Form import then builds a new forms
                  // database in the cleared folder.
                  Logger.Write("Importing test/wizard data", THIS_MODULE, 3);
                  ImportTestDataToUpgrade();

                  Logger.Write("Importing form data", THIS_MODULE, 3);
                  ImportFormDataToUpgrade(ref replacementTestInfoList);

                  Logger.Write("Writing replacement TestInfoList", THIS_MODULE, 3);
                  // Written last, so the list in program data changes only after every import step
                  // has succeeded.
                  replacementTestInfoList.Serialize(Path.Combine(_updateRequest.ProgramDataPath.FullName, _testInfoListFromProgramDataFileName));

                  try
                  {
                      // A temp folder that cannot be deleted is only logged; CreateTempDirectories
                      // deletes it at the start of the next run.
                      _tempDir.Delete(true);
                  }
                  catch (IOException ex)
                  {
                      Logger.Write("Unable to delete temporary upgrade directory: " + ex.Message, THIS_MODULE, 3);
                  }
                }
                catch (Exception ex)
                {
                    if (ex is IOException)
                    {
                        Logger.Write("An IO error occured during the upgrade process: " + ex.Message, THIS_MODULE, 3);
                    }
                    // When there is no backup, because CreateBackupZip failed or made none,
                    // program data is left as it is and the exception is rethrown.
                    if (_backupFile != null && _backupFile.Exists)
                    {
                        ClearProgramData();
                        ZipHelper.UnzipAllFilesToDir(_backupFile.FullName, _updateRequest.ProgramDataPath.FullName);
                    }
                    throw;
                }
            }
        }

        /// <summary>
        /// Returns false instead of throwing when any folder is missing afterwards, and Upgrade
        /// then does nothing. Files left by an earlier run are removed first.
        /// </summary>
        private bool CreateTempDirectories()
        {
            _tempDir     = new DirectoryInfo(Path.Combine(Path.GetTempPath(), @"UpgradeVersionTemp\"));
            if (_tempDir.Exists)
                _tempDir.Delete(true);
            _tempDir.Create();
            _wizardsFolder = _tempDir.CreateSubdirectory("Wizards");
            _formsFolder   = _tempDir.CreateSubdirectory("Forms");
            //Also ensure they were created successfully. If these don't exist, there's no point in going further
            if (_tempDir.Exists && _wizardsFolder.Exists && _formsFolder.Exists )
            {
                Logger.Write("Temp directories created for upgrade process", THIS_MODULE, 3);
                return true;
            }
            else
                return false;
        }

        /// <summary>
        /// Throws when the request is not well formed. Otherwise it reads the program data version
        /// from that list's AppVersion and the current version from the running build.
        /// </summary>
        public void Initialize()
        {
            Boolean isRequestValid = _updateRequest.IsUpdateRequestWellFormed();
            if (isRequestValid == false)
            {
                Logger.Write("The update request package is not formed well. Cannot perform the upgrade", THIS_MODULE, 1);
                throw new Exception("The update request package is not formed well. Cannot perform the upgrade");
            }

            _uvtVersionFromProgramData = UVTVersion.Make(_updateRequest.TestInfoListInProgramData.AppVersion);
            _currentUvtVersion = UVTVersion.PvtVersionInfo();
            _testInfoListFromProgramDataFileName = _updateRequest.TestInfoListFileName;
            // Needs _testInfoListFromProgramDataFileName from the line above, since the current
            // build's list is read under that file name.
            _testInfoListFromCurrentBuild = GetTestInfoListFromCurrentBuild();

            //The Work horse when it comes to preparing the xml for the Wizards.
            _ieMgr = new ImportExportManager() { ProgramDataDir = _updateRequest.ProgramDataPath, AttachmentsDir = _updateRequest.AttachmentsPath};

            _formsSpecFile = System.IO.Path.Combine(_updateRequest.ResourcesDirectory, _updateRequest.FormSpecFileName);
            // Example: a spec file named "FormsSpec.xml" gives "FormsDB.xml". A name without
            // "Spec.xml" is used unchanged, so the database would carry the spec's file name.
            _dbFileName = _updateRequest.FormSpecFileName.Replace("Spec.xml", "DB.xml");
            // Database path inside program data; ImportFormDataToUpgrade builds the same path
            // again from _dbFileName.
            _newFormDbFile = System.IO.Path.Combine(_updateRequest.ProgramDataPath.FullName, _dbFileName);
        }

        /// <summary>
        /// Exports any form whose program data status is other than "Not Run", including unfinished
        /// ones, to Forms\&lt;TestName&gt;.xml. A failed export is only logged, and that form is
        /// then missing from the upgraded data. Its status in the replacement list is set later, at
        /// import.
        /// </summary>
        public void ExportFormDataToUpgrade(TestInfo testFromProgramData, TestInfo currentTest, ref TestInfoList replacementTestInfoList)
        {
            if (testFromProgramData.Status != NOT_RUN)
            {
                if (_updateRequest.FormsExportMgr != null)
                {
                    try
                    {
                        FormExportInfo formsExportInfo = GetFormExportInfo(currentTest);
                        _ieMgr.ExportForm(_updateRequest.FormsExportMgr, formsExportInfo,
                                          new FileInfo(Path.Combine(_formsFolder.FullName, currentTest.TestName + ".xml")), true);
                    }
                    catch(Exception e)
                    {
                        Logger.Write("Failed to export Form data to upgrade: " + e.Message, THIS_MODULE, 1);
                    }
                }
                else
                {
                    Logger.Write(String.Format("The form {0} was not exported for Version Upgrade because the BvtFormsApi is null",currentTest.TestName));
                }
            }
        }

        /// <summary>
        /// Exports a wizard's results only when its program data status is "Completed" and its
        /// fingerprint shows a version at or above the test's MinImportVersion. For example,
        /// results from 2.0 with a minimum of 3.0 are dropped. Unlike forms, the wizard's
        /// replacement list entry is updated right here at export time.
        /// </summary>
        public void ExportTestDataToUpgrade(TestInfo testFromProgramData, TestInfo currentTest, ref TestInfoList replacementTestInfoList)
        {
            if (testFromProgramData.Status == COMPLETED)
            {
                try
                {
                    // Reading the fingerprint can throw, for example when the file is missing. The
                    // catch below then logs it and skips this test without stopping the upgrade.
                    if (GetTestResultVersion(testFromProgramData) >= UVTVersion.Make(currentTest.MinImportVersion))
                    {
                        TestResultInfo testResultInfo = GetBasicTestResultInfoForExport(currentTest, testFromProgramData);
                        _ieMgr.ExportResults(testResultInfo, new FileInfo(Path.Combine(_wizardsFolder.FullName, currentTest.TestName + ".xml")));
                        UpdateReplacementTestInfoList(currentTest, ref replacementTestInfoList);
                    }
                }
                catch (Exception e)
                {
                    Logger.Write(String.Format("Failed to export {0} for Version Upgrade. Exception message: {1}", currentTest.TestName, e.Message), THIS_MODULE, 1);
                }
            }
            else
            {
                Logger.Write(String.Format("The test {0} was not exported for Version Upgrade because it's test Status = {1}", currentTest.TestName, currentTest.Status), THIS_MODULE, 1);
            }
        }

        /// <summary>
        /// Deletes only files directly inside the program data folder and leaves its subfolders,
        /// except the attachments folder, which is deleted with its contents and recreated empty.
        /// An IOException is logged and rethrown so that Upgrade can restore the backup.
        /// </summary>
        public void ClearProgramData()
		{
            try
            {
                // Names are matched exactly and case-sensitively, so a file named "EULA_PG.txt"
                // would be deleted.
                string[] filesToKeep =
                    {
                        "Trace_EVTWizard.log", "Trace_BVTWizard.log", "Trace_TVTWizard.log", "eula_pg.txt"
                    };
                
                //Clear all files but exempt these special files used by other applications
                foreach (FileInfo file in _updateRequest.ProgramDataPath.GetFiles())
                {
                    if (!filesToKeep.Contains(file.Name))
                    {
                        file.Delete();
                    }
                }
                _updateRequest.AttachmentsPath.Delete(true);
                _updateRequest.AttachmentsPath.Create();
            }
            catch (IOException ex)
            {
                Logger.Write("Unable to succesfully delete old data while trying to upgrade: " + ex.Message, THIS_MODULE, 1);
                throw;
            }
		}

        /// <summary>
        /// Looks the test up by id in the old list and in the replacement list; if either lookup
        /// finds nothing, no change is made.
        /// </summary>
        public void UpdateReplacementTestInfoList(TestInfo test, ref TestInfoList replacementTestInfoList)
        {
            TestInfo testFromOldList = GetCorrespondingTestInfo(_updateRequest.TestInfoListInProgramData, test);
            
            if (testFromOldList != null)
            {
                TestInfo correspondingTestInTheNewList = GetCorrespondingTestInfo(replacementTestInfoList, test);
                if (correspondingTestInTheNewList != null)
                {
                    // A form's status comes from the forms database, so it reflects imported data
                    // only once that form has been imported and committed. That is why
                    // ImportFormDataToUpgrade calls this after EndImportForm and CommitDb.
                    if (testFromOldList.Type == TestType.Form)
                    {
                        //Form test state can only be determined by importing db and calling BvtFormApi.IsCompleted
                        if (_updateRequest.FormsImportMgr.IsComplete(testFromOldList.FormName))
                        {
                            correspondingTestInTheNewList.Status = COMPLETED;
                        }
                        else
                        {
                            correspondingTestInTheNewList.Status = NOT_COMPLETED;
                        }
                    }
                    else if (testFromOldList.Type == TestType.Wizard)
                    {
                        // Wizards keep their old status. A test of any other type keeps the
                        // replacement list's status but still gets the three paths copied below.
                        correspondingTestInTheNewList.Status = testFromOldList.Status;
                    }

                    //Copy over these properties from the old test info
                    correspondingTestInTheNewList.TestLocation = testFromOldList.TestLocation;
                    correspondingTestInTheNewList.HTMLResultFile = testFromOldList.HTMLResultFile;
                    correspondingTestInTheNewList.FingerprintFile = testFromOldList.FingerprintFile;
                }
            }
        }

        /// <summary>
        /// Scans in order and returns the first entry that HasMatchingTestId accepts, or null when
        /// none does.
        /// </summary>
        public TestInfo GetCorrespondingTestInfo(TestInfoList listToSearch, TestInfo currentTest)
        {
            foreach (TestInfo testInfo in listToSearch._testInfoList)
            {
                if (currentTest.HasMatchingTestId(testInfo))
                {
                    return testInfo;
                }
            }

           return null;
        }

        /// <summary>
        /// Builds new entries rather than changing the input. A null list gives an empty list, and
        /// entries with a null Name are dropped. Example: "Results\a.xml" becomes the program data
        /// path joined with "Results\a.xml"; a rooted Name is kept as it is, since Path.Combine
        /// returns the rooted part.
        /// </summary>
        public List<ResultFileInfo> GetResultFilesWithFullPath(List<ResultFileInfo> resultFiles)
        {
            List<ResultFileInfo> resultFilesWithFullPath = new List<ResultFileInfo>();
            if (resultFiles != null)
            {
                foreach (ResultFileInfo sourceFile in resultFiles)
                {
                    //sourceFile.Name is the path relative to the program data directory
                    if (sourceFile.Name != null)
                            resultFilesWithFullPath.Add(new ResultFileInfo(){Name = Path.Combine(_updateRequest.ProgramDataPath.FullName, sourceFile.Name), Optional = sourceFile.Optional});
                }
                
            }

            return resultFilesWithFullPath;
        }

        #region Private Helper methods
        /// <summary>
        /// Points the forms import API at the database path in program data, which ClearProgramData
        /// has just emptied, and commits before any form is imported into it.
        /// </summary>
        private void ImportFormDataToUpgrade(ref TestInfoList replacementTestInfoList)
        {
            try
            {
                _updateRequest.FormsImportMgr.Initialize(_updateRequest.ProgramDataPath.FullName, _formsSpecFile, System.IO.Path.Combine(_updateRequest.ProgramDataPath.FullName, _dbFileName));
                _updateRequest.FormsImportMgr.CommitDb();

                // Each exported file's name without .xml is matched by name to a current-build
                // test, and files with no match are skipped.
                foreach (FileInfo file in _formsFolder.GetFiles())
                {
                    string testName = Path.GetFileNameWithoutExtension(file.Name);
                    TestInfo testInfoFromNewTestList = GetCorrespondingTestInfoByName(_testInfoListFromCurrentBuild, testName);
                    if (testInfoFromNewTestList != null)
                    {
                        FormImportRequest formImportRequest = new FormImportRequest
                                              {
                                                  PlatformName = NOT_APPLICABLE,
                                                  FormName = testInfoFromNewTestList.FormName,
                                                  Label = testInfoFromNewTestList.TestName,
                                                  EvaluationLevel = NOT_APPLICABLE
                                              };

                        FormExportPackage formExportPackage = null;
                        try
                        {
                            // If BeginImportForm throws, EndImportForm still runs with a null
                            // package and throws, which stops the upgrade.
                            formExportPackage = _ieMgr.BeginImportForm(_updateRequest.FormsImportMgr, formImportRequest, file, true); //allow import of formsDB with different version than current build formsspec
                        }
                        catch (Exception e)
                        {
                            Logger.Write("BeginImport form data failed while upgrading " + e.Message, THIS_MODULE, 1);
                        }
                        _ieMgr.EndImportForm(_updateRequest.FormsImportMgr, formExportPackage);

                        // Committing after each form stores that form before the next import and
                        // before UpdateReplacementTestInfoList reads its completion state.
                        _updateRequest.FormsImportMgr.CommitDb();
                        
                        UpdateReplacementTestInfoList(testInfoFromNewTestList, ref replacementTestInfoList);
                    }
                }

                //Delete attachments for the form not present in the replacementTestInfoList
                List<string> formsToKeep = new List<string>();
                // Every form named in the replacement list goes to FormsToKeep, whether or not it
                // was imported here.
                foreach (TestInfo test in replacementTestInfoList._testInfoList)
                {
                    if (!string.IsNullOrEmpty(test.FormName))
                        formsToKeep.Add(test.FormName);
                }
                _updateRequest.FormsImportMgr.FormsToKeep(formsToKeep);
                _updateRequest.FormsImportMgr.CommitDb();
            }
            catch (Exception ex)
            {
                // Any failure is rethrown so that Upgrade restores the backup.
                Logger.Write("Importing back form data while upgrading failed " + ex.Message, THIS_MODULE, 1);
                throw;
            }
        }

        /// <summary>
        /// Exact, case-sensitive name match where the first hit wins; returns null when no name
        /// matches.
        /// </summary>
        private TestInfo GetCorrespondingTestInfoByName(TestInfoList testInfoListFromCurrentBuild, string testName)
        {
            foreach (TestInfo testInfo in testInfoListFromCurrentBuild._testInfoList)
            {
                if (testInfo.TestName == testName)
                {
                    return testInfo;
                }
            }
            
            return null;
        }

        /// <summary>
        /// Each file's name without .xml is mapped to a current-build test, which supplies the
        /// result file list and the minimum import version. Files with no match are skipped.
        /// </summary>
        private void ImportTestDataToUpgrade()
        {
            try
            {
                foreach (FileInfo file in _wizardsFolder.GetFiles())
                {
                    string testName = Path.GetFileNameWithoutExtension(file.Name);
                    TestInfo testInfoFromNewTestList = GetCorrespondingTestInfoByName(_testInfoListFromCurrentBuild, testName);
                    if (testInfoFromNewTestList != null)
                    {
                        TestImportRequest testImportRequest = new TestImportRequest()
                        {
                            PlatformName = NOT_APPLICABLE,
                            TestName = testInfoFromNewTestList.TestName,
                            EvaluationLevel = NOT_APPLICABLE,
                            Version = _currentUvtVersion,
                            ResultFiles = testInfoFromNewTestList.ResultFiles,
                            MinRequiredVersion = UVTVersion.Make(testInfoFromNewTestList.MinImportVersion)
                        };
                        // Each file needs a Begin/End pair; an exception is logged and stops
                        // the upgrade.
                        _ieMgr.BeginImportResults(testImportRequest, file);
                        _ieMgr.EndImportResults();
                    }
                }
            }
            catch (Exception e)
            {
                Logger.Write("Importing back form data while upgrading failed: " + e.Message, THIS_MODULE, 1);
                throw;
            }
        }

        private void CreateBackupZip()
        {
            // With no parent folder no backup is made, and a later failure cannot be rolled back.
            // A backup that fails stops the upgrade before program data is cleared.
            if (_updateRequest.ProgramDataPath.Parent != null)
            {
                try
                {
                    DirectoryInfo parentDir = _updateRequest.ProgramDataPath.Parent;
                    // The zip goes in the parent of program data. Its name joins AppName with a
                    // timestamp down to the minute on a 12-hour clock ("hh").
                    _backupFile = new FileInfo(Path.Combine(parentDir.FullName, _updateRequest.AppName + "_VersionUpdate_Backup_" + DateTime.Now.ToString("yyyy_MM_dd.hh_mm") + ".zip"));
                    ZipHelper.ZipDirectory(_updateRequest.ProgramDataPath, _backupFile);

                    // This pattern also matches the zip just made, because "?" takes the
                    // underscore that follows "Backup".
                    FileInfo[] backupFilesFound = parentDir.GetFiles(_updateRequest.AppName + "_VersionUpdate_Backup?*.zip");
                    //if more than 5 backup files exist, delete the oldest ones
                    if (backupFilesFound.Length > 5)
                    {
                        backupFilesFound = backupFilesFound.OrderBy(f => f.LastWriteTime).ToArray();
                        // Deletes the Length - 5 oldest zips. With 7 zips, indexes 0 and 1 are
                        // removed, and the 5 newest remain, including this run's.
                        for (int i = 0; i <= backupFilesFound.Length - 1 - 5; i++)
                        {
                            backupFilesFound[i].Delete();
                        }
                    }
                }
                catch (Exception e)
                {
                    Logger.Write(String.Format("Failed to create backupzip {0}", e.Message), THIS_MODULE, 1);
                    // Cleared so that Upgrade's catch does not restore from a zip that may be
                    // incomplete; program data has not been cleared yet at this point.
                    _backupFile = null;
                    throw;
                }
            }
        }

        /// <summary>
        /// The database time and version are read from FormsExportMgr at export time, before
        /// program data is cleared.
        /// </summary>
        private FormExportInfo GetFormExportInfo(TestInfo test)
        {
            return new FormExportInfo
            {
                FormModifyDate = _updateRequest.FormsExportMgr.GetDbLastWriteTime(),
                FormDbVersion = _updateRequest.FormsExportMgr.GetDbVersion(),
                FormName = test.FormName,
                Label = test.TestName,
                ExportDate = DateTime.Now,
                PlatformName = NOT_APPLICABLE,
                AppVersion = _currentUvtVersion,
                ProjectName = NOT_APPLICABLE,
                UserCompany = NOT_APPLICABLE,
                UserComments = NOT_APPLICABLE,
                EvaluationLevel = NOT_APPLICABLE,
            };
        }

        /// <summary>
        /// Mixes both lists. The creation date and result files come from the current build's
        /// definition, resolved inside program data, while the fingerprint path comes from the
        /// program data entry.
        /// </summary>
        private TestResultInfo GetBasicTestResultInfoForExport(TestInfo test, TestInfo testFromProgramData)
        {
            TestResultInfo testresultInfo = new TestResultInfo();
            FileInfo file = new FileInfo(Path.Combine(_updateRequest.ProgramDataPath.FullName, test.XMLResultFile));

            testresultInfo.TestCreationDate = file.CreationTime;

            testresultInfo.PlatformName = NOT_APPLICABLE;
            testresultInfo.TestName = test.TestName;
            testresultInfo.ExportDate = DateTime.Now;
            testresultInfo.ProjectName = NOT_APPLICABLE;
            testresultInfo.UserCompany = NOT_APPLICABLE;
            testresultInfo.UserComments = NOT_APPLICABLE;
            testresultInfo.EvaluationLevel = NOT_APPLICABLE;

            testresultInfo.FingerprintFile = Path.Combine(_updateRequest.ProgramDataPath.FullName, testFromProgramData.FingerprintFile);

            //Fill in result files paths from the testInfo. Make sure these contain entire path since importexport manager expects that
            testresultInfo.ResultFiles = GetResultFilesWithFullPath(test.ResultFiles);

            // The launching app name is AppName followed by "VersionUpdateManager", paired with
            // the current version.
            testresultInfo.LaunchingAppInfo = new AppInfo
                {
                    AppName = _updateRequest.AppName + "VersionUpdateManager",
                    AppVersion = _currentUvtVersion
                };
            return testresultInfo;
        }

        private TestInfoList GetTestInfoListFromCurrentBuild()
        {
            // The current build's list is read from resources under the same file name as the one
            // in program data.
            using TextReader reader = new StreamReader(Path.Combine(_updateRequest.ResourcesDirectory, _testInfoListFromProgramDataFileName));
            XmlSerializer serializer = new XmlSerializer(typeof(TestInfoList));
            return (TestInfoList)serializer.Deserialize(reader);
        }

        /// <summary>
        /// Returns the launching app version stored in the test's fingerprint file;
        /// ExportTestDataToUpgrade compares it against MinImportVersion.
        /// </summary>
        private UVTVersion GetTestResultVersion(TestInfo testFromProgramData)
        {
            using TextReader reader = new StreamReader(Path.Combine(_updateRequest.ProgramDataPath.FullName, testFromProgramData.FingerprintFile));
            XmlSerializer serializer = new XmlSerializer(typeof(SystemFingerprintInfo));
            SystemFingerprintInfo sys = (SystemFingerprintInfo)serializer.Deserialize(reader);
            return sys.LaunchingAppInfo.AppVersion;
        }

        #endregion
    }
}
