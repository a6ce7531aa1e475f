namespace Intel.ConformanceApps.PVT
{
    #region Usings

    using System;
    using System.Collections.Generic;
    using System.Collections.ObjectModel;
    using System.ComponentModel;
    using System.Configuration;
    using System.Linq;
    using System.Xml.Serialization;

    using Intel.PVT.ApplicationModel.ImportExport;
    using Intel.PVT.Common;

    #endregion

    /// <summary>
    /// A class for assigning a UB
    /// TestName -> TestID mapping.
    /// </summary>
    public class TestIdentifier
    {
        /// <summary>
        /// Maps each known test name to a fixed ID. A name must match a key exactly, including case
        /// and the ® sign, or it gets no ID.
        /// </summary>
        private static readonly Dictionary<string, string> TestNameToTestId = 
            new Dictionary<string, string>() { 
                { "System Information Form"                   , "1" },
                { "Physical Measurements Form"                , "2" },
                { "Hardware Detection and Security tests"     , "3" },
                { "Disk Performance Test"                     , "4" },
                { "Battery Test - Idle"                       , "5" }, 
                { "Battery Test - Full HD Playback"           , "6" },
                { "Intel® Identity Protection Technology"     , "7" },
                { "Responsiveness Wake Up Test"               , "8" },
                { "Battery Test - MobileMark 2007 Form"       , "9" }
            };

        /// <summary>
        /// Returns null for a name that is not in the table, so the caller has to check for null. A
        /// null name throws from the dictionary lookup.
        /// </summary>
        public static string GetTestIDByTestName(string testName)
        {
            string result;
            TestNameToTestId.TryGetValue(testName, out result);
            return result;
        }

        /// <summary>
        /// Test names are not unique in V12 related to DR... 
        /// </summary>
        /// <param name="test1"></param>
        /// <param name="test2"></param>
        /// <returns></returns>
        public static bool TestsAreIdentical(TestInfo test1, TestInfo test2)
        {
            // Throws if either test is null. Only the names are compared, through their mapped
            // IDs.
            return TestsAreIdentical(test1.TestName, test2.TestName );
        }

        /// <summary>
        /// Two names count as identical only when both map to an ID and the IDs are equal. Two
        /// unknown names are never identical, even when the strings are the same.
        /// </summary>
        public static bool TestsAreIdentical(string test1Name, string test2Name)
        {
            string test1Id = GetTestIDByTestName(test1Name);
            string test2Id = GetTestIDByTestName(test2Name);

            return (  (test1Id != null) 
                    &&(test2Id != null) 
                    && test1Id.Equals(test2Id));
        }
    }

    /// <summary>
    /// A class to hold information about the tests to be
    /// performed from the XML file
    /// </summary>
    public class TestInfo :Serializeable,INotifyPropertyChanged, IEquatable<TestInfo>
    {
        #region Event Handlers

        public event PropertyChangedEventHandler PropertyChanged;

        #endregion

        /// <summary>
        /// Test location from config file
        /// </summary>
        private string _testLocation;

        #region Private Fields

        private string _status;
        private string _alertColor;
        private string _statusIcon;

        /// <summary>
        /// Readonly with a getter only: the XML serializer fills this same list when loading, and
        /// callers cannot swap in another list.
        /// </summary>
        private readonly List<ResultFileInfo> _resultFiles = new List<ResultFileInfo>();
        private string _testName;

        private bool? _isUpgradeable;
        private TestType? _testType;

        #endregion

        #region Public Properties

        public string TestName
        {
            get { return this._testName; }
            set
            {
                this._testName = value;
            }
        }
        public string Status
        {
            get
            {
                return this._status;
            }
            set
            {
                this._status = value;
                this.OnPropertyChanged("Status");
            }
        }
        public string TestLocation
        {
            get
            {
                return this._testLocation;
            }
            set
            {
                this._testLocation = value;
                this.OnPropertyChanged("TestLocation");
            }
        }

        /// <summary>
        /// The .doc version of the user guide served by this test.
        /// </summary>
        public string TestGuideDoc { get; set; }

        /// <summary>
        /// The PDF version of the user guide served by this test.
        /// </summary>
        public string TestGuidePDF { get; set; }

        public string AlertColor 
        { 
            get
            {
                return this._alertColor;
            }
            set
            {
                this._alertColor = value;
                this.OnPropertyChanged("AlertColor");
            }
        }

        public string StatusIcon
        {
            get
            {
                return this._statusIcon;
            }
            set
            {
                this._statusIcon = value;
                this.OnPropertyChanged("StatusIcon");
            }
        }

        public string XMLResultFile { get; set; }
        public string HTMLResultFile { get; set; }
        public string FingerprintFile { get; set; }
        public string BrandIndex { get; set; }
        public string FormName { get; set; }

        [XmlArray("ResultFiles")]
        [XmlArrayItem("FileInfo", typeof(ResultFileInfo))]
        public List<ResultFileInfo> ResultFiles
        {
            get
            {
                return this._resultFiles;
            }
        }

        /// <summary>
        /// Gets or sets the parameters associated with this test.
        /// </summary>    
        [XmlElement(ElementName = "Parameters")]
        public Parameters Parameters { get; set; }

        /// <summary>
        /// Gets the path of the ECT executable corresponding to this test.
        /// Note: This method relies on prior initialization of the ConfigurationManager
        /// so that corrent execution mode (LITE/UB) is used.</summary>
        public string ExecutablePath
        {
            get 
            {
                // Looks up the app setting whose key is the test name. It returns null when the
                // key is absent or the name is null, and it reflects whatever configuration is
                // loaded at the moment it is read.
                return ConfigurationManager.AppSettings[this._testName];
            }
        }

        public string MinImportVersion { get; set; }
        #endregion

        #region Methods

        /// <summary>
        /// Raises the PropertyChanged event.
        /// </summary>
        /// <param name="name">The name of the property that is changing.</param>
        protected void OnPropertyChanged(string name)
        {
            if (this.PropertyChanged != null)
            {
                this.PropertyChanged(this, new PropertyChangedEventArgs(name));
            }
        }

        public string TestID { get; set; }

        public TestType? Type
        {
            get
            {
                //if nothing is set, calculate it
                if (!this._testType.HasValue)
                {
                    // With no explicit type, a test with a form name is a Form and any other test
                    // is a Wizard. For example, an empty FormName gives Wizard.
                    return (string.IsNullOrEmpty(this.FormName))
                               ? TestType.Wizard
                               : TestType.Form;
                }
                    
                return this._testType;
            }
            set
            {
                this._testType = value;
            }
        }

        public bool? IsUpgradeable
        {
            get 
            {
                //if nothing is set, calculate it
                if (!this._isUpgradeable.HasValue)
                {
                    // When no explicit value is set, the ID decides if there is one, and the name
                    // decides otherwise. Only ID "3", or the detection test's name, is reported as
                    // not upgradeable.
                    if (this.TestID != null)
                    {
                        // Detection tool upgrade does not work because engine does not save current
                        // application version number to file. When reading existing results, engine
                        // returns the latest version supported instead of the version used to collect.
                        // Therefore an older version of HDCP cannot be upgrade.
                        return (this.TestID == "3")
                            ? false 
                            : true;
                    }
                    
                    return (this.TestName == "Hardware Detection and Security tests")
                               ? false
                               : true;
                }

                return this._isUpgradeable;
            }
            set
            {
                this._isUpgradeable = value;
            }
        }

        /// <summary>
        /// For serialization
        /// </summary>
        public TestInfo()
        {
        }


        public bool Equals(TestInfo other)
        {
            // Identity uses TestID when both sides have one and TestName otherwise, then every
            // listed field must also match. This throws when other is null. ExecutablePath is read
            // from configuration on both sides. Equals(object) and GetHashCode are not overridden,
            // so hashed collections still compare by reference.
            return (( !String.IsNullOrEmpty(this.TestID) && !String.IsNullOrEmpty(other.TestID)) 
                        ? this.TestID == other.TestID
                        : this.TestName == other.TestName)
                && this.AlertColor == other.AlertColor
                && this.BrandIndex == other.BrandIndex
                && this.ExecutablePath == other.ExecutablePath
                && this.FingerprintFile == other.FingerprintFile
                && this.FormName == other.FormName
                && this.HTMLResultFile == other.HTMLResultFile
                && this.IsUpgradeable == other.IsUpgradeable
                && this.MinImportVersion == other.MinImportVersion
                && this.Status == other.Status
                && this.StatusIcon == other.StatusIcon
                && this.Parameters == other.Parameters
                && this.ResultFiles.SequenceEqual(other.ResultFiles);
        }

        /// <summary>
        /// Can not do a strict object comparison (Equals) since test names are not unique... 
        /// Instead use the test ID only (and test name if test id is empty)
        /// </summary>
        /// <param name="other"></param>
        /// <returns></returns>
        public bool HasMatchingTestId(TestInfo other)
        {
            // Unlike Equals, this compares identity only. When either ID is null or empty, the
            // names decide, so two tests with the same name and one missing ID match.
            return (!String.IsNullOrEmpty(this.TestID) && !String.IsNullOrEmpty(other.TestID))
                        ? this.TestID == other.TestID
                        : this.TestName == other.TestName;
        }

        #endregion
    }

    /// <summary>
    /// The Parameters class holds test parameteres.
    /// 
    /// </summary>
    public class Parameters : Serializeable, IEquatable<Parameters>
    {
        #region Data Members

        /// <summary>
        /// Gets or sets the mode attribute.
        /// 
        /// </summary>
        [XmlAttribute(AttributeName = "Mode")]
        public string Mode { get; set; }


        #endregion

        #region Operators

        public override bool Equals(object obj)
        {
            if (ReferenceEquals(null, obj)) return false;
            if (ReferenceEquals(this, obj)) return true;
            if (obj.GetType() != this.GetType()) return false;
            // The exact runtime type must match, so a subclass instance is never equal to a
            // Parameters.
            return this.Equals((Parameters)obj);
        }

        public override int GetHashCode()
        {
            return this.Mode != null ? this.Mode.GetHashCode() : 0;
        }

        /// <summary>
        /// Throws when other is null. The == operator avoids that by checking for null first.
        /// </summary>
        public bool Equals(Parameters other)
        {
            return this.Mode == other.Mode;
        }

        public static bool operator ==( Parameters a, Parameters b )
        {
            if( ReferenceEquals(a,b) )
                return true;

            // The casts to object stop this check from calling the overloaded operator again,
            // which would recurse without end.
            if( null != (object)a && null != (object)b )
                return a.Equals(b);

            // Reached when exactly one side is null, so null equals only null.
            return false;
        }

        public static bool operator !=( Parameters a, Parameters b )
        {
            return !(a == b);
        }

        #endregion
    }

    /// <summary>
    /// The list of UB tests, as stored in the XML file.
    /// </summary>
    [XmlRoot("UBTestsData")]
    public class TestInfoList : Serializeable
    {
        #region Private Fields

        private string _version;
        private string _pvtVersion;
        private string _el;

        #endregion

        /// <summary>
        /// A public field so the XML serializer can read and write the UBTests array through it.
        /// </summary>
        [XmlArray("UBTests")]
        [XmlArrayItem("Test", typeof(TestInfo))]
        public ObservableCollection<TestInfo> _testInfoList;

        #region Public Properties

        [XmlAttribute(AttributeName = "Version")]
        public string Version
        {
            get
            {
                return this._version ?? string.Empty;
            }
            set
            {
                // Null or whitespace-only values are stored as empty strings, and the getter never
                // returns null. The same rule applies to AppVersion and EL.
                this._version = string.IsNullOrWhiteSpace(value) ? string.Empty : value;
            }
        }

        [XmlAttribute(AttributeName = "PVTVersion")]
        public string AppVersion
        {
            get
            {
                return this._pvtVersion ?? string.Empty;
            }
            set
            {
                this._pvtVersion = string.IsNullOrWhiteSpace(value) ? string.Empty : value;
            }
        }

        [XmlAttribute(AttributeName = "EL")]
        public string EL
        {
            get
            {
                return this._el ?? string.Empty;
            }
            set
            {
                this._el = string.IsNullOrWhiteSpace(value) ? string.Empty : value;
            }
        }

        #endregion

        #region Methods

        /// <summary>
        /// For serialization
        /// </summary>
        public TestInfoList()
        {
            this._testInfoList = new ObservableCollection<TestInfo>();
        }

        public TestInfoList(TestInfoList testInfoListFromCurrentBuild)
        {
            // Copies the raw field without normalizing. The getter still turns a null into an
            // empty string.
            this._pvtVersion = testInfoListFromCurrentBuild._pvtVersion;
            this.Version = testInfoListFromCurrentBuild.Version;
            // Shares the same collection instance rather than copying it, so changes made through
            // either list show in both. EL is not copied.
            this._testInfoList = testInfoListFromCurrentBuild._testInfoList;
        }

        public void AddTest(TestInfo test)
        {
            // Duplicates are not checked, so the same test can be added twice.
            this._testInfoList.Add(test);
        }

        #endregion
    }
}
