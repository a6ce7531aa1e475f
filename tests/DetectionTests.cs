/*
 * Checks the S3 wake response preconditions and the system fingerprint built from simulator files
 * written to a per-test folder. The wake response tests load the engine with a chosen set of
 * graphics and power keys, ask for the launch status, and build the default result from that
 * status; the theory steps through the preconditions one at a time. The fingerprint tests point
 * the factory's static simulator file at MACHINE, at MACHINE with extra entries, or at a missing
 * file, and compare the fields it fills. Dispose clears that static so no later test reads a
 * deleted file.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using Intel.PVT.ApplicationModel.S3WakeResponse;
using Intel.PVT.ApplicationModel.SystemFingerprint;
using Intel.PVT.ApplicationModel.TestResults;
using Intel.PVT.Detection;
using Xunit;

namespace Intel.PVT.ApplicationModel.Tests
{
    /// <summary>
    /// The S3 wake response preconditions and the system fingerprint, from what the
    /// detection engine reads in a simulator file.
    /// </summary>
    public class DetectionTests : IDisposable
    {
        /// <summary>
        /// The brand string carries leading spaces that the fingerprint is expected to drop, and
        /// the CPUID is given in decimal.
        /// </summary>
        private const string MACHINE = @"CPU.BrandString=  Intel(R) Core(TM) i7-4770 CPU @ 3.40GHz
CPU.CpuidEAX=198339
Chipset.DeviceID=8C4F
Chipset.Model=QM87
BIOS.Type0BIOSVendor=Acme BIOS
BIOS.Type0BIOSVersion=A07
OS.OsName=Debian
OS.OsBitSize=64
OS.OsLanguage=en-US
OS.OsBuildNumber=12
S4Resume.TotalInstalledMemoryInMegaBytes=8192
Power.IsConnectedStandbySupported=true
Graphics.GraphicsAdapterManufacturer1=Intel
Graphics.GraphicsAdapterModel1=HD Graphics 4600
NIC.WirelessManufacturer=Intel
NIC.WirelessDescription=Wireless-N 7260
Drives.DrivesModel1=SSD 256
Drives.DrivesSize1=256060514304
Battery.BatteryOneCapacity=45.5
Battery.BatteryOneManufacturerName=Acme
Battery.BatteryOneDeviceName=Acme 4-cell
";

        private readonly TestFolder _folder = new TestFolder();

        public void Dispose()
        {
            // SimulatorFilename is static; clearing it keeps later tests from reading the file
            // that the next line deletes.
            SystemFingerprintFactory.SimulatorFilename = null;
            _folder.Dispose();
        }

        /// <summary>
        /// Loads the given simulator text before constructing the wake response, so its
        /// precondition checks read those keys.
        /// </summary>
        private static S3WakeResponse.S3WakeResponse WakeResponseOn(TestFolder folder, string machine)
        {
            DetectionEngine.InitializeInterfaces(folder.Write("machine.txt", machine));
            return new S3WakeResponse.S3WakeResponse();
        }

        /// <summary>
        /// Looks up one named value in the single result group; Single throws if the group or the
        /// name is missing or appears twice.
        /// </summary>
        private static string Value(UvtTestResults results, string name)
        {
            return results.TheTestResults.Single().TheTestResults.Single(d => d.Name == name).ResultValue;
        }

        /// <summary>
        /// With all graphics keys and the S3 state set, the status asks for the test app to be run.
        /// </summary>
        [Fact]
        public void S3WakeResponse_RunsTestAppWhereS3IsSupported()
        {
            S3WakeResponse.S3WakeResponse wake = WakeResponseOn(_folder,
                "GraphicsAdapters.IsIGfxSupported=true\nGraphicsAdapters.IsUsable=true\nGraphicsAdapters.IsIGfxEnabled=true\n" +
                "GraphicsAdapters.IsIGFxDriverEnabled=true\nPowerInfo.HasS3State=true\n");

            S3WakeResponseStatus status = wake.GetAppLaunchStatus();
            UvtTestResults result = wake.GenerateDefaultResult(status);

            Assert.Equal(S3WakeResponseStatus.RunTestApp, status);
            // The default result built before the app runs is not a pass and carries no message.
            Assert.False(result.TestPass);
            Assert.Equal(string.Empty, result.Message);
            Assert.Equal("True", Value(result, "S3StateSupported"));
            Assert.Equal("True", Value(result, "IntegratedGraphics"));
        }

        /// <summary>
        /// The rows step through the preconditions in order, and the first unmet one decides: no
        /// enabled integrated graphics passes, a missing driver fails, Connected or Modern Standby
        /// passes, and no S3 state fails.
        /// </summary>
        [Theory]
        [InlineData("GraphicsAdapters.IsIGfxSupported=true\nGraphicsAdapters.IsUsable=true\n", S3WakeResponseStatus.PassOnUnmetPrecondition,
                    "Since this system does not have integrated graphics")]
        [InlineData("GraphicsAdapters.IsIGfxSupported=true\nGraphicsAdapters.IsUsable=true\nGraphicsAdapters.IsIGfxEnabled=true\n",
                    S3WakeResponseStatus.FailOnUnmetPrecondition, "Since the Intel graphics driver for the integrated graphics is not installed")]
        [InlineData("GraphicsAdapters.IsIGfxSupported=true\nGraphicsAdapters.IsUsable=true\nGraphicsAdapters.IsIGfxEnabled=true\n" +
                    "GraphicsAdapters.IsIGFxDriverEnabled=true\nPowerInfo.IsConnectedStandbySupported=true\n",
                    S3WakeResponseStatus.PassOnUnmetPrecondition, "Since this system supports Windows Connected Standby")]
        [InlineData("GraphicsAdapters.IsIGfxSupported=true\nGraphicsAdapters.IsUsable=true\nGraphicsAdapters.IsIGfxEnabled=true\n" +
                    "GraphicsAdapters.IsIGFxDriverEnabled=true\nPowerInfo.IsModernStandbySupported=true\n",
                    S3WakeResponseStatus.PassOnUnmetPrecondition, "Since this system supports Windows Modern Standby")]
        [InlineData("GraphicsAdapters.IsIGfxSupported=true\nGraphicsAdapters.IsUsable=true\nGraphicsAdapters.IsIGfxEnabled=true\n" +
                    "GraphicsAdapters.IsIGFxDriverEnabled=true\n",
                    S3WakeResponseStatus.FailOnUnmetPrecondition, "Since the system as configured does not support the ACPI S3 Sleep state")]
        public void S3WakeResponse_UnmetPreconditionsPassOrFailWithTheirMessage(string machine, S3WakeResponseStatus expected, string message)
        {
            S3WakeResponse.S3WakeResponse wake = WakeResponseOn(_folder, machine);

            S3WakeResponseStatus status = wake.GetAppLaunchStatus();
            UvtTestResults result = wake.GenerateDefaultResult(status);

            Assert.Equal(expected, status);
            // A pass on an unmet precondition must set TestPass and a fail must not; neither
            // counts as a completed run.
            Assert.Equal(status == S3WakeResponseStatus.PassOnUnmetPrecondition, result.TestPass);
            Assert.False(result.TestRunComplete);
            Assert.StartsWith(message, result.Message);
        }

        /// <summary>
        /// Fills each fingerprint section from MACHINE, then reads the XML form back.
        /// </summary>
        [Fact]
        public void Fingerprint_CreatedFromSimulatedMachine()
        {
            // The factory reads this file instead of detecting hardware.
            SystemFingerprintFactory.SimulatorFilename = _folder.Write("machine.txt", MACHINE);
            var factory = new SystemFingerprintFactory();

            // Only the file's name is kept as ResultFileName, not its path.
            SystemFingerprintInfo fp = factory.Create("Battery Test - Idle", new FileInfo(_folder["BatteryIdle.xml"]));

            Assert.Equal("Battery Test - Idle", fp.TestName);
            Assert.Equal("BatteryIdle.xml", fp.ResultFileName);
            // The leading spaces of the brand string are dropped.
            Assert.Equal("Intel(R) Core(TM) i7-4770 CPU @ 3.40GHz", fp.CpuInformation.Brandstring);
            // CPUID 198339 from the simulator appears as hexadecimal 0x306C3.
            Assert.Equal("0x306C3", fp.CpuInformation.CpuId);
            Assert.Equal("8C4F", fp.ChipsetInformation.PchDeviceId);
            // The QM87 model maps to its full chipset name.
            Assert.Equal("Mobile Intel® QM87 Express Chipset", fp.ChipsetInformation.PchName);
            Assert.Equal("A07", fp.BiosInformation.BiosVersion);
            // The expected OS version equals the OsBitSize value of 64.
            Assert.Equal("64", fp.OsInformation.OsVersion);
            Assert.Equal(8192UL, fp.MemoryInformation.MemorySize);
            Assert.True(fp.SystemInformation.IsConnectedStandbySupported);
            Assert.Equal(45.5m, fp.BatteriesList.Single().BatteryCapacity);
            Assert.Equal("HD Graphics 4600", fp.GraphicsAdapterList.Single().GraphicsAdapterModel);
            Assert.Equal("Wireless-N 7260", fp.WifiAdapterList.Single().WifiAdapterModel);
            Assert.Equal(256060514304UL, fp.DrivesList.Single().HddSize);

            // Round trip through AsXml and the byte-array overload of Create.
            SystemFingerprintInfo read = factory.Create(Encoding.UTF8.GetBytes(fp.AsXml()));
            Assert.Equal("BatteryIdle.xml", read.ResultFileName);
            Assert.Equal("Acme 4-cell", read.BatteriesList.Single().BatteryName);
        }

        /// <summary>
        /// The second graphics adapter, wireless adapter, drive and battery appear only because the
        /// extra keys define them; the second wireless entry uses the Type2_ prefix.
        /// </summary>
        [Fact]
        public void Fingerprint_ListsSecondAdapterBatteryAndDriveOnlyWhenPresent()
        {
            // Chipset.Model=Z99 follows the earlier QM87 line and must take effect for the chipset
            // name checked below to be null.
            SystemFingerprintFactory.SimulatorFilename = _folder.Write("machine.txt", MACHINE +
                "Graphics.GraphicsAdapterManufacturer2=NVIDIA\nGraphics.GraphicsAdapterModel2=GT 750M\n" +
                "NIC.Type2_WirelessManufacturer=Acme\nNIC.Type2_WirelessDescription=Acme AC\n" +
                "Drives.DrivesModel2=HDD 1T\nDrives.DrivesSize2=1000204886016\n" +
                "Battery.BatteryTwoCapacity=20\nBattery.BatteryTwoManufacturerName=Acme\nBattery.BatteryTwoDeviceName=Acme slice\n" +
                "Chipset.Model=Z99\n");

            // The overload that takes only a test name, with no result file.
            SystemFingerprintInfo fp = new SystemFingerprintFactory().Create("Idle");

            Assert.Equal("GT 750M", fp.GraphicsAdapterList[1].GraphicsAdapterModel);
            Assert.Equal("Acme AC", fp.WifiAdapterList[1].WifiAdapterModel);
            Assert.Equal(1000204886016UL, fp.DrivesList[1].HddSize);
            Assert.Equal(20m, fp.BatteriesList[1].BatteryCapacity);
            // A chipset without a marketing name keeps its device ID.
            Assert.Null(fp.ChipsetInformation.PchName);
            Assert.Equal("8C4F", fp.ChipsetInformation.PchDeviceId);
        }

        [Fact]
        public void Fingerprint_MissingSimulatorFileGivesNull()
        {
            SystemFingerprintFactory.SimulatorFilename = _folder["none.txt"];

            // A missing simulator file yields null rather than an exception.
            Assert.Null(new SystemFingerprintFactory().Create("Idle"));
        }
    }
}
