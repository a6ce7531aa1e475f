/*
 * Collects pass/fail rows for 2 in 1 mode detection and turns them into one results document that
 * can be saved. Static methods add rows to two static lists, form factor and rotation. Every
 * instance shares these lists, and the rows stay until the Clear methods run. An instance built
 * with an app name and version starts as a passing shell. GenerateCaptruedResults then attaches
 * both lists, a derived "Rotations 1-4 Pass" group and an overall verdict, and Save writes the
 * document out. GenerateDefaultResult instead builds a not-applicable result that holds only the
 * form factor group.
 */
using System.Collections.Generic;
using Intel.PVT.ApplicationModel.TestResults;

namespace Intel.PVT.ApplicationModel.TwoInOneModeResults
{
    public class TwoInOneModeResults
    {
        /// <summary>
        /// These lists are static, so rows added before any instance exists, or through another
        /// instance, appear in every result this class generates.
        /// </summary>
        private static readonly List<UvtTestData> _formFactorResults = new List<UvtTestData>();
        private static readonly List<UvtTestData> _rotationResults = new List<UvtTestData>();
        private UvtTestResults _uvtTestResults;

        private const int BEGINNING_INSTRUCTION_PAGE_RESULT_INDEX = 3; // the starting index of form factor instruction page result
        private const int ENDING_INSTRUCTION_PAGE_RESULT_INDEX = 6;   // the ending index of form factor instruction page result
        /// <summary>
        /// Only the first 8 rotation results are checked for the 1-4 summary; with fewer, those
        /// recorded are checked.
        /// </summary>
        private const int TOTAL_ROTATION_TESTS_MINUS_FACE_UP_DOWN = 8; //there are 10 rotation test names. But we do a min and max, so exclude those 2 reset values


        /// <summary>
        /// Leaves the results document unset. GenerateDefaultResult creates one, but
        /// GenerateCaptruedResults, AddTestDataList and Save need one to exist already.
        /// </summary>
        public TwoInOneModeResults()
        { }

        public TwoInOneModeResults(string appName, string appVersion)
        {
            GenerateResultShell(appName, appVersion);
        }
        /// <summary>
        /// Starts from a passing, complete run. Only EvaluateOverallTestResult sets TestPass to
        /// false and replaces the message.
        /// </summary>
        private void GenerateResultShell(string appName, string appVersion)
        {
            _uvtTestResults = UvtTestResults.Make("2 in 1 Mode Detection Test Results", "2 in 1 Mode Detection Results");
            _uvtTestResults.TestError = false;
            _uvtTestResults.AppInfo = new UvtAppInfo {AppName = appName, AppVersion = appVersion};
            _uvtTestResults.TestRunComplete = true;
            _uvtTestResults.TestPass = true;
            _uvtTestResults.Message = "All tests passed.";
        }

        public static void ClearInstructionPageResults()
        {
            // Removes indexes 6 down to 3 in that order so earlier removals don't shift later
            // ones. With 4 to 6 entries, the entries from index 3 on are removed.
            if (_formFactorResults.Count > BEGINNING_INSTRUCTION_PAGE_RESULT_INDEX)
            {
                // With 8 entries the loop starts at 6 and removes 6, 5, 4 and 3, so the entry that
                // was at index 7 moves to index 3.
                for (int i = System.Math.Min(ENDING_INSTRUCTION_PAGE_RESULT_INDEX, _formFactorResults.Count - 1); i >= BEGINNING_INSTRUCTION_PAGE_RESULT_INDEX; i--)
                {
                    _formFactorResults.RemoveAt(i);
                }
            }
        }

        public static void ClearFormFactorResults()
        {
            _formFactorResults.Clear();
        }

        public static void ClearRotationResults()
        {
            _rotationResults.Clear();
        }

        public static void AddFormFactorTestData(string name, string label, UvtResultType type, string resultValue, string expectedValue, string testResult)
        {
            _formFactorResults.Add(new UvtTestData
                {
                    Name = name,
                    Label = label,
                    Type = type,
                    ResultValue = resultValue,
                    ExpectedValue = expectedValue,
                    TestResult = testResult
                });
        }

        public static void AddRotationTestData(string name, string label, UvtResultType type, string resultValue, string expectedValue, string testResult)
        {
            // A rotation added again under the same name replaces its earlier row. The new row
            // goes to the end of the list, which changes which rows fall within the first 8
            // checked for the 1-4 summary.
            RemoveDuplicates(_rotationResults, name);

            _rotationResults.Add(new UvtTestData
                {
                    Name = name,
                    Label = label,
                    Type = type,
                    ResultValue = resultValue,
                    ExpectedValue = expectedValue,
                    TestResult = testResult
                });
        }

        /// <summary>
        /// Order matters here. The 1-4 group is appended after the two lists, and the overall
        /// verdict is computed last from the rotation and form factor rows.
        /// </summary>
        public void GenerateCaptruedResults()
        {
            AddTestDataList(FormFactorResults, "Form Factor Mode Tests", "FormFactorModeTests");
            AddTestDataList(RotationResults, "Rotation Tests", "RotationTests");
            EvaluateRotationResults1Through4();
            EvaluateOverallTestResult();
        }

        public List<UvtTestData> FormFactorResults
        {
            get { return _formFactorResults; }
        }

        public List<UvtTestData> RotationResults
        {
            get { return _rotationResults; }
        }

        /// <summary>
        /// Appends a new named group each time it is called, so calling GenerateCaptruedResults
        /// twice adds every group twice.
        /// </summary>
        public void AddTestDataList(List<UvtTestData> list, string name, string label)
        {
            UvtTestResult formFactor = new UvtTestResult();
            formFactor.Name = name;
            formFactor.Label = label;
            formFactor.TestError = false;
            formFactor.TheTestResults = list;
            _uvtTestResults.TheTestResults.Add(formFactor);
        }

        public void Save(string url)
        {
            _uvtTestResults.Serialize(url);
        }

        /// <summary>
        /// Replaces any shell built by the constructor. App info is left unset, and TestRunComplete
        /// is false while TestPass stays true.
        /// </summary>
        public void GenerateDefaultResult()
        {
            _uvtTestResults = UvtTestResults.Make("2 in 1 Mode Detection Test Results", "2 in 1 Mode Detection Results");
            _uvtTestResults.TestError = false;
            _uvtTestResults.TheTestResults.Add(new UvtTestResult
                {
                    Name = "Form Factor Mode Tests",
                    Label = "FormFactorModeTests",
                    TestError = false,
                    TheTestResults = _formFactorResults
                });
            _uvtTestResults.TestRunComplete = false;
            _uvtTestResults.TestPass = true;
            _uvtTestResults.Message = "Since the system is not a Convertible or Detachable, the mode tests are not applicable.";
        }


        /// <summary>
        /// Removes only the first row with that name. The break right after Remove is needed
        /// because continuing a foreach over a List after changing it throws
        /// InvalidOperationException.
        /// </summary>
        private static void RemoveDuplicates(List<UvtTestData> list, string name)
        {
            foreach (UvtTestData data in list)
            {
                if (data.Name.Equals(name))
                {
                    list.Remove(data);
                    break;
                }
            }
        }

        /// <summary>
        /// The comparison with "fail" is exact and case-sensitive, so any other TestResult text
        /// counts as a pass. With no rotation rows the loop runs zero times and the group reports
        /// pass.
        /// </summary>
        private void EvaluateRotationResults1Through4()
        {
            List<UvtTestData> rotations1To4 = new List<UvtTestData>();

            UvtTestData result = new UvtTestData
                {
                    Name = "Rotations 1-4 Pass",
                    Label = "Rotations_1-4_Pass",
                    Type = UvtResultType.Boolean,
                    ResultValue = "true",
                    ExpectedValue = "true",
                    TestResult = "pass"
                };

            // With 10 rows, indexes 0 to 7 are checked; with 5 rows, indexes 0 to 4.
            for(int i=0; i < TOTAL_ROTATION_TESTS_MINUS_FACE_UP_DOWN && i < _rotationResults.Count; i++)
            {
                if(_rotationResults[i].TestResult.Equals("fail"))
                {
                    result.ResultValue = "false";
                    result.TestResult = "fail";
                    break;
                }
            }

            rotations1To4.Add(result);
            AddTestDataList(rotations1To4, "Rotations 1-4 Pass", "Rotations_1-4_Pass");
        }

        /// <summary>
        /// Checks rotation rows first, then form factor rows, and stops at the first "fail". The
        /// 1-4 group is not checked here because it only summarises rotation rows that are already
        /// covered. If nothing fails, the shell's passing message and TestPass stay as set.
        /// </summary>
        private void EvaluateOverallTestResult()
        {
            foreach (UvtTestData data in this.RotationResults)
            {
                if(data.TestResult.Equals("fail"))
                {
                    _uvtTestResults.Message = "One or more tests failed as indicated in the table below.";
                    _uvtTestResults.TestPass = false;
                    return;
                }
            }
            foreach (UvtTestData data in this.FormFactorResults)
            {
                if (data.TestResult.Equals("fail"))
                {
                    _uvtTestResults.Message = "One or more tests failed as indicated in the table below.";
                    _uvtTestResults.TestPass = false;
                    return;
                }
            }
        }
    }
}
