/*
 * Builds, serializes and reads back a snapshot of a machine's battery, BIOS, chipset, CPU, drives,
 * Wi-Fi, graphics, memory, OS and connected-standby support.
 * SystemFingerprintFactory.Create(label) initializes the detection engine and then calls one Make*
 * helper per part. Each helper reads a static Instance object, catches its own exceptions and
 * falls back to empty strings, zero or a single blank list entry, so one failed probe does not
 * stop the others. The results fill a SystemFingerprintInfo, whose XML attributes fix the names
 * that AsXml writes and Create(byte[]) reads back. After a label-based Create, the driver is
 * force-unloaded unless RemoveDriver is false.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Resources;
using System.Xml.Serialization;
using Intel.PVT.ApplicationModel.ImportExport;
using Intel.PVT.Common;
using Intel.PVT.Common.Resources;
using Intel.PVT.Detection;
using Intel.PVT.Detection.Driver.DriverLib;
using Intel.PVT.Detection.Platform.PlatformLib.PciExpress;
using Microsoft.Practices.EnterpriseLibrary.Logging;

namespace Intel.PVT.ApplicationModel.SystemFingerprint
{
    /// <summary>
    /// XmlInclude lets the serializer handle the AppInfo type used by LaunchingAppInfo, and the
    /// fixed TypeName keeps the XML type name independent of the class name.
    /// </summary>
    [XmlInclude(typeof(AppInfo))]
    [XmlType(AnonymousType = false, TypeName = "SystemFingerprintInfo")]
    public class SystemFingerprintInfo : Serializeable
    {
        /// <summary>
        /// XmlSerializer needs this parameterless constructor, and the factory also uses it. Every
        /// part is created empty so callers can read members without null checks, while
        /// ResultFileName and LaunchingAppInfo stay null.
        /// </summary>
        public SystemFingerprintInfo()
        {
            TestName = string.Empty;
            ResultFileSignature = null;
            BatteriesList = new List<BatteryInfo>();
            CpuInformation = new CpuInfo();
            ChipsetInformation = new ChipsetInfo();
            BiosInformation = new BiosInfo();
            DrivesList = new List<DrivesInfo>();
            OsInformation = new OsInfo();
            WifiAdapterList = new List<WifiAdapterInfo>();
            GraphicsAdapterList = new List<GraphicAdapterInfo>();
            SystemInformation = new SystemInfo();
            MemoryInformation = new MemoryInfo();
        }

        /// <summary>
        /// Each single-value part is rebuilt as a new object from its fields, but the four lists
        /// are stored by reference, so later changes to a passed list show up here.
        /// resultsSignature and every info argument must be non-null, because their members are
        /// read.
        /// </summary>
        public SystemFingerprintInfo(string testName, byte[] resultsSignature, List<BatteryInfo> batteryList,
                                     BiosInfo biosInfo,
                                     ChipsetInfo chipsetInfo, CpuInfo cpuInfo, List<DrivesInfo> drivesInfos,
                                     List<WifiAdapterInfo> wifiAdapterInfos,
                                     List<GraphicAdapterInfo> graphicAdapterInfos, MemoryInfo memoryInfo,
                                     OsInfo osInfo, SystemInfo systemInfo)
        {
            TestName = testName;
            ResultFileSignature = new byte[resultsSignature.Length];
            ResultFileSignature = resultsSignature;
            BatteriesList = batteryList;
            CpuInformation = new CpuInfo(cpuInfo.Brandstring, cpuInfo.CpuId);
            ChipsetInformation = new ChipsetInfo(chipsetInfo.PchDeviceId, chipsetInfo.PchName);
            BiosInformation = new BiosInfo(biosInfo.BiosManufacturer, biosInfo.BiosVersion);
            DrivesList = drivesInfos;
            OsInformation = new OsInfo(osInfo.OsName, osInfo.OsVersion, osInfo.OsLanguage, osInfo.OsBuildNumber);
            WifiAdapterList = wifiAdapterInfos;
            GraphicsAdapterList = graphicAdapterInfos;
            MemoryInformation = new MemoryInfo(memoryInfo.MemorySize);
            SystemInformation = new SystemInfo(systemInfo.IsConnectedStandbySupported);
        }

        /// <summary>
        /// Neither constructor nor the factory sets this, so it stays null unless a caller assigns
        /// it.
        /// </summary>
        [XmlElement(ElementName = "LaunchingApp")]
        public AppInfo LaunchingAppInfo { get; set; }

        [XmlAttribute(AttributeName = "TestName")]
        public string TestName { get; set; }

        /// <summary>
        /// Create(testName, resultFile) sets this to the file name without its directory, and
        /// Create(label) sets it to an empty string.
        /// </summary>
        [XmlElement(ElementName = "ResultFileName")]
        public string ResultFileName { get; set; }

        /// <summary>
        /// XmlSerializer writes a byte array as base64 text.
        /// </summary>
        [XmlElement(ElementName = "ResultFileSignature")]
        public byte[] ResultFileSignature { get; set; }

        [XmlElement(ElementName = "CpuInfo")]
        public CpuInfo CpuInformation { get; set; }

        [XmlElement(ElementName = "BiosInfo")]
        public BiosInfo BiosInformation { get; set; }

        /// <summary>
        /// Each list serializes as a wrapper element holding one child per entry, for example a
        /// Batteries element that contains BatteryInfo elements.
        /// </summary>
        [XmlArray("Batteries")]
        [XmlArrayItem(ElementName = "BatteryInfo")]
        public List<BatteryInfo> BatteriesList { get; set; }

        [XmlElement(ElementName = "ChipsetInfo")]
        public ChipsetInfo ChipsetInformation { get; set; }

        [XmlElement(ElementName = "MemoryInfo")]
        public MemoryInfo MemoryInformation { get; set; }

        [XmlArray("Drives")]
        [XmlArrayItem(ElementName = "DrivesInfo")]
        public List<DrivesInfo> DrivesList { get; set; }

        [XmlArray("WifiAdapters")]
        [XmlArrayItem(ElementName = "WifiAdapterInfo")]
        public List<WifiAdapterInfo> WifiAdapterList { get; set; }

        [XmlElement(ElementName = "OSInfo")]
        public OsInfo OsInformation { get; set; }

        [XmlElement(ElementName = "SystemInfo")]
        public SystemInfo SystemInformation { get; set; }

        [XmlArray("GraphicsAdapters")]
        [XmlArrayItem(ElementName = "GraphicsAdapterInfo")]
        public List<GraphicAdapterInfo> GraphicsAdapterList { get; set; }

        /// <summary>
        /// Like the other nested info classes, this keeps a parameterless constructor for
        /// XmlSerializer and writes its values as attributes. The AttributeName strings define the
        /// XML, not the property names, so changing one changes what Create(byte[]) can read back.
        /// </summary>
        public class MemoryInfo
        {
            public MemoryInfo()
            {
            }

            public MemoryInfo(ulong size)
            {
                MemorySize = size;
            }

            /// <summary>
            /// MakeMemoryInfo leaves this at 0 when its read fails.
            /// </summary>
            [XmlAttribute(AttributeName = "TotalMemoryCapacity")]
            public ulong MemorySize { get; set; }
        }

        public class BatteryInfo
        {
            public BatteryInfo()
            {
            }

            public BatteryInfo(decimal batteryCapacity, string batteryManufacturer, string batteryName)
            {
                BatteryName = batteryName;
                BatteryManufacturer = batteryManufacturer;
                BatteryCapacity = batteryCapacity;
            }

            [XmlAttribute(AttributeName = "BatteryName")]
            public string BatteryName { get; set; }

            [XmlAttribute(AttributeName = "BatteryManufacturer")]
            public string BatteryManufacturer { get; set; }

            /// <summary>
            /// Written as DesignCapacity. It is zero in the fallback entry that MakeBatteryInfo
            /// adds on failure.
            /// </summary>
            [XmlAttribute(AttributeName = "DesignCapacity")]
            public decimal BatteryCapacity { get; set; }
        }

        public class BiosInfo
        {
            public BiosInfo()
            {
            }

            public BiosInfo(string biosManufacturer, string biosVersion)
            {
                BiosVersion = biosVersion;
                BiosManufacturer = biosManufacturer;
            }

            [XmlAttribute(AttributeName = "BiosVersion")]
            public string BiosVersion { get; set; }

            [XmlAttribute(AttributeName = "BiosManufacturer")]
            public string BiosManufacturer { get; set; }
        }

        public class SystemInfo
        {
            public SystemInfo()
            {
            }

            public SystemInfo(bool isConnectedStandbySupported)
            {
                IsConnectedStandbySupported = isConnectedStandbySupported;
            }

            [XmlAttribute(AttributeName = "IsConnectedStandbySupported")]
            public bool IsConnectedStandbySupported { get; set; }
        }

        public class ChipsetInfo
        {
            public ChipsetInfo()
            {
            }

            public ChipsetInfo(string pchDeviceId, string pchName)
            {
                PchDeviceId = pchDeviceId;
                PchName = pchName;
            }

            /// <summary>
            /// Holds the uppercase hex device ID without a prefix, for example "9C40" for 40000.
            /// </summary>
            [XmlAttribute(AttributeName = "ChipsetDeviceId")]
            public string PchDeviceId { get; set; }

            [XmlAttribute(AttributeName = "ChipsetName")]
            public string PchName { get; set; }
        }

        public class CpuInfo
        {
            public CpuInfo()
            {
            }

            public CpuInfo(string brandstring, string cpuId)
            {
                CpuId = cpuId;
                Brandstring = brandstring;
            }

            /// <summary>
            /// Holds "0x" followed by uppercase hex, unlike ChipsetDeviceId, which has no prefix.
            /// </summary>
            [XmlAttribute(AttributeName = "CPUID")]
            public string CpuId { get; set; }

            [XmlAttribute(AttributeName = "CPUBrandstring")]
            public string Brandstring { get; set; }
        }

        public class DrivesInfo
        {
            public DrivesInfo()
            {
            }

            public DrivesInfo(string hddModel, ulong hddSize)
            {
                HddModel = hddModel;
                HddSize = hddSize;
            }

            [XmlAttribute(AttributeName = "Model")]
            public string HddModel { get; set; }

            /// <summary>
            /// An empty model with size 0 is the fallback entry that MakeDrivesInfo produces on
            /// failure.
            /// </summary>
            [XmlAttribute(AttributeName = "Size")]
            public ulong HddSize { get; set; }
        }

        public class WifiAdapterInfo
        {
            public WifiAdapterInfo()
            {
            }

            public WifiAdapterInfo(string wifiAdapterManufacturer, string wifiAdapterModel)
            {
                WifiAdapterManufacturer = wifiAdapterManufacturer;
                WifiAdapterModel = wifiAdapterModel;
            }

            [XmlAttribute(AttributeName = "WifiAdapterModel")]
            public string WifiAdapterModel { get; set; }

            [XmlAttribute(AttributeName = "WifiAdapterManufacturer")]
            public string WifiAdapterManufacturer { get; set; }
        }

        public class OsInfo
        {
            public OsInfo()
            {
            }

            public OsInfo(string osName, string osVersion, string osLanguage, string osBuildNumber)
            {
                OsVersion = osVersion;
                OsName = osName;
                OsLanguage = osLanguage;
                OsBuildNumber = osBuildNumber;
            }

            /// <summary>
            /// The OsVersion property is written as the OSBitSize attribute, and MakeOsInfo fills
            /// it from OS.Instance.OsBitSize.
            /// </summary>
            [XmlAttribute(AttributeName = "OSBitSize")]
            public string OsVersion { get; set; }

            [XmlAttribute(AttributeName = "OSName")]
            public string OsName { get; set; }

            [XmlAttribute(AttributeName = "OSLanguage")]
            public string OsLanguage { get; set; }

            [XmlAttribute(AttributeName = "OSBuildNumber")]
            public string OsBuildNumber { get; set; }
        }

        public class GraphicAdapterInfo
        {
            public GraphicAdapterInfo()
            {
            }

            public GraphicAdapterInfo(string graphicsAdapterManufacturer, string graphicsAdapterModel)
            {
                GraphicsAdapterManufacturer = graphicsAdapterManufacturer;
                GraphicsAdapterModel = graphicsAdapterModel;
            }

            [XmlAttribute(AttributeName = "GraphicsAdapterModel")]
            public string GraphicsAdapterModel { get; set; }

            [XmlAttribute(AttributeName = "GraphicsAdapterManufacturer")]
            public string GraphicsAdapterManufacturer { get; set; }
        }

        public bool MatchFingerprint(SystemFingerprintInfo fp)
        {
            return true;
        }

        /// <summary>
        /// Uses the inherited Serialize, and its output is the form that Create(byte[]) parses.
        /// </summary>
        public string AsXml()
        {
            return Serialize(this);
        }
    }

    /// <summary>
    /// RemoveDriver is set per instance, but SimulatorFilename is static and shared by every
    /// factory in the process.
    /// </summary>
    public class SystemFingerprintFactory : ISystemFingerprintFactory, IDisposable
    {
        /// <summary>
        /// Passed to Logger.Write as the category for this module's messages.
        /// </summary>
        private const string THIS_MODULE = "SystemFingerprintInfo.CS";
        /// <summary>
        /// When true, Create(label) force-unloads the driver after every call. Set it to false to
        /// keep the driver loaded across several calls, then release it with UnloadDriver or
        /// Dispose.
        /// </summary>
        public bool RemoveDriver = true;
        public static string SimulatorFilename { get; set; }

        public SystemFingerprintInfo Create(byte[] serializedFp)
        {
            // The XML bytes go through a temporary file because deserialisation reads from a path.
            // The file is deleted whether or not the read succeeds.
            string tempResultFile = Path.GetTempFileName();
            // Path.GetTempFileName has already created an empty file with a unique name, and
            // WriteAllBytes overwrites it with the XML.
            File.WriteAllBytes(tempResultFile, serializedFp);
            var fp = new SystemFingerprintInfo();
            try
            {
                // A malformed document throws here, and the exception reaches the caller after the
                // file is deleted, unlike Create(label), which returns null on failure.
                fp.DeserializeFromPath(tempResultFile);
            }
            finally
            {
                File.Delete(tempResultFile);
            }
            return fp;
        }

        /// <summary>
        /// If SimulatorFilename is null or empty, InitializeInterfaces(true) is called. Otherwise
        /// the engine is initialized from that file name. Create(label) runs this on every call.
        /// </summary>
        private void InitializeDetectionEngine()
        {
            if (string.IsNullOrEmpty(SimulatorFilename))
                DetectionEngine.InitializeInterfaces(true);
            else
                DetectionEngine.InitializeInterfaces(SimulatorFilename);
        }

        public SystemFingerprintInfo Create(string label)
        {
            // The Make* helpers swallow their own errors, so this catch mainly sees failures
            // outside them, such as engine initialization.
            try
            {
                InitializeDetectionEngine();
                var sysFp = new SystemFingerprintInfo();
                sysFp.TestName = label;
                sysFp.ResultFileName = String.Empty;
                sysFp.BatteriesList = MakeBatteryInfo();
                sysFp.BiosInformation = MakeBiosInfo();
                sysFp.ChipsetInformation = MakeChipsetInfo();
                sysFp.CpuInformation = MakeCpuInfo();
                sysFp.DrivesList = MakeDrivesInfo();
                sysFp.WifiAdapterList = MakeWifiInfo();
                sysFp.MemoryInformation = MakeMemoryInfo();
                sysFp.OsInformation = MakeOsInfo();
                sysFp.SystemInformation = MakeSystemInfo();
                sysFp.GraphicsAdapterList = MakeGraphicsInfo();

                // Success is logged with priority 3 and errors with priority 1.
                Logger.Write("System Fingerprint created ", THIS_MODULE, 3);

                return sysFp;
            }
            catch (Exception ex)
            {
                Logger.Write("Error getting the fingerprint. errormsg: " + ex.Message, THIS_MODULE,
                             1);
                // Callers must check for null, because no exception leaves this method.
                return null;
            }
            finally
            {
                // The finally block also runs after both return statements, so the unload happens
                // on success and on failure alike.
                if (RemoveDriver)
                {
                    ManagedDriverLib.ForceUnload();
                }
            }
        }

        public void UnloadDriver()
        {
            // Unloads the driver regardless of RemoveDriver.
            ManagedDriverLib.ForceUnload();
        }

        /// <summary>
        /// Returns null if the fingerprint could not be built or resultFile is null, because either
        /// case ends in the catch below.
        /// </summary>
        public SystemFingerprintInfo Create(string testName, FileInfo resultFile)
        {
            try
            {
                SystemFingerprintInfo sysFp = Create(testName);
                if (sysFp == null)
                {
                    // The catch below turns this throw back into a null result, so both failure
                    // paths log the same way.
                    throw new Exception("error creating SystemFingerprintInfo, Create returned null");
                }
                sysFp.ResultFileName = resultFile.Name;
                return sysFp;
            }
            catch (Exception ex)
            {
                // Uses the one-argument Logger.Write, so this message carries no module category
                // or priority.
                Logger.Write("Error getting the fingerprint. errormsg: " + ex.Message +
                             " inner exception: " + ex.InnerException);
                return null;
            }
        }

        public SystemFingerprintInfo.SystemInfo MakeSystemInfo()
        {
            try
            {
                return new SystemFingerprintInfo.SystemInfo(Power.Instance.IsConnectedStandbySupported);
            }
            catch (Exception ex)
            {
                Logger.Write(
                    "An error occurred while getting connected standby info: " + ex.Message,
                    THIS_MODULE, 1);
                // Reports that connected standby is not supported when the query fails.
                return new SystemFingerprintInfo.SystemInfo(false);
            }
        }

        public SystemFingerprintInfo.OsInfo MakeOsInfo()
        {
            // Every value starts empty, so anything not read stays empty.
            string osName = String.Empty;
            string osVersion = String.Empty;
            string osLanguage = String.Empty;
            string osBuildNumber = String.Empty;

            try
            {
                // Values are read in order, and any read before a throw is kept. For example, if
                // OsName throws, the language keeps its value and the other three stay empty.
                osLanguage = OS.Instance.OsLanguage;
                osName = OS.Instance.OsName;
                osVersion = OS.Instance.OsBitSize;
                osBuildNumber = OS.Instance.OsBuildNumber;
            }
            catch (Exception ex)
            {
                Logger.Write("An error occurred while getting OS info: " + ex.Message,
                             THIS_MODULE, 1);
            }
            return new SystemFingerprintInfo.OsInfo(osName, osVersion, osLanguage, osBuildNumber);
        }

        public SystemFingerprintInfo.MemoryInfo MakeMemoryInfo()
        {
            ulong memSize = 0;
            try
            {
                // Stays 0 if the property throws.
                memSize = S4Resume.Instance.TotalInstalledMemoryInMegaBytes;
            }
            catch (Exception ex)
            {
                Logger.Write(
                    "An error occurred while getting memory info: " + ex.Message, THIS_MODULE,
                    1);
            }
            return new SystemFingerprintInfo.MemoryInfo(memSize);
        }

        public List<SystemFingerprintInfo.GraphicAdapterInfo> MakeGraphicsInfo()
        {
            var gfx = new List<SystemFingerprintInfo.GraphicAdapterInfo>();

            try
            {
                // All four values are read before anything is added, so a failed read leaves the
                // list empty before the catch runs.
                String gfxManufacturer1 = Graphics.Instance.GraphicsAdapterManufacturer1;
                String gfxManufacturer2 = Graphics.Instance.GraphicsAdapterManufacturer2;
                String gfxDescription1 = Graphics.Instance.GraphicsAdapterModel1;
                String gfxDescription2 = Graphics.Instance.GraphicsAdapterModel2;

                // The first adapter is always added, even when both of its strings are empty.
                gfx.Add(new SystemFingerprintInfo.GraphicAdapterInfo(gfxManufacturer1, gfxDescription1));

                // A second entry is added only when both of its strings differ from the empty
                // string.
                if ((gfxDescription2 != string.Empty) && (gfxManufacturer2 != string.Empty))
                {
                    gfx.Add(new SystemFingerprintInfo.GraphicAdapterInfo(gfxManufacturer2, gfxDescription2));
                }
            }
            catch (Exception ex)
            {
                // Clearing first guarantees exactly one blank entry on failure, while success
                // yields one or two entries.
                gfx.Clear();
                gfx.Add(new SystemFingerprintInfo.GraphicAdapterInfo(String.Empty, String.Empty));
                Logger.Write(
                    "An error occurred while getting graphics info: " + ex.Message, THIS_MODULE,
                    1);
            }

            return gfx;
        }

        public List<SystemFingerprintInfo.WifiAdapterInfo> MakeWifiInfo()
        {
            var wifi = new List<SystemFingerprintInfo.WifiAdapterInfo>();
            try
            {
                // Uses the same pattern as graphics: read all four values, always add the first
                // adapter, and add the Type2 adapter only when both of its strings are non-empty.
                String wifiManufacturer = NIC.Instance.WirelessManufacturer;
                String wifiDescription = NIC.Instance.WirelessDescription;

                String wifiT2Manufacturer = NIC.Instance.Type2_WirelessManufacturer;
                String wifiT2Description = NIC.Instance.Type2_WirelessDescription;

                //Add optional 1
                wifi.Add(new SystemFingerprintInfo.WifiAdapterInfo(wifiManufacturer, wifiDescription));

                //Add optional 2
                if ((wifiT2Description != string.Empty) && (wifiT2Manufacturer != string.Empty))
                {
                    wifi.Add(new SystemFingerprintInfo.WifiAdapterInfo(wifiT2Manufacturer, wifiT2Description));
                }
            }
            catch (Exception ex)
            {
                wifi.Clear();
                // On failure the list holds a single entry with empty manufacturer and model.
                wifi.Add(new SystemFingerprintInfo.WifiAdapterInfo(String.Empty, String.Empty));
                Logger.Write(
                    "An error occurred while getting wi-fi info: " + ex.Message,
                    THIS_MODULE, 1);
            }
            return wifi;
        }

        public List<SystemFingerprintInfo.DrivesInfo> MakeDrivesInfo()
        {
            var drives = new List<SystemFingerprintInfo.DrivesInfo>();

            try
            {
                // The second drive is tested differently from the other lists: its model must be
                // non-null and its size non-zero, and an empty-string model still passes.
                String d1Model = Drives.Instance.DrivesModel1;
                String d2Model = Drives.Instance.DrivesModel2;
                ulong d1Size = Drives.Instance.DrivesSize1;
                ulong d2Size = Drives.Instance.DrivesSize2;

                //add optional 1
                drives.Add(new SystemFingerprintInfo.DrivesInfo(d1Model, d1Size));

                //add optional 2
                if ((d2Model != null) && (d2Size != 0))
                {
                    drives.Add(new SystemFingerprintInfo.DrivesInfo(d2Model, d2Size));
                }
            }
            catch (Exception ex)
            {
                drives.Clear();
                // On failure the list holds one entry with an empty model and size 0.
                drives.Add(new SystemFingerprintInfo.DrivesInfo(String.Empty, 0));
                Logger.Write(
                    "An error occurred while getting drives info: " + ex.Message,
                    THIS_MODULE, 1);
            }

            return drives;
        }

        public SystemFingerprintInfo.CpuInfo MakeCpuInfo()
        {
            string cpuBrandstring = string.Empty;
            string cpuId = string.Empty;

            try
            {
                // Trim removes surrounding whitespace. Because both reads share one try, a failing
                // brand read also leaves cpuId empty, while a failing CPUID read keeps the brand
                // string.
                cpuBrandstring = CPU.Instance.BrandString.Trim();
                // Formats as uppercase hex with a 0x prefix, for example 1709 becomes "0x6AD".
                cpuId = String.Format("0x{0:X}", CPU.Instance.CpuidEAX);
            }
            catch (Exception ex)
            {
                Logger.Write("An error occurred while getting cpu info: " + ex.Message,
                             THIS_MODULE, 1);
            }

            return new SystemFingerprintInfo.CpuInfo(cpuBrandstring, cpuId);
        }

        public SystemFingerprintInfo.ChipsetInfo MakeChipsetInfo()
        {
            var pchDeviceId = String.Empty;
            string pchName = String.Empty;
            try
            {
                // The device ID is cast to int, written in base 16 and upper-cased, for example
                // 40000 becomes "9C40". If the current chipset is not a PciExDevice, the cast
                // throws, the catch logs it, and both values stay empty.
                pchDeviceId = Convert.ToString((int)((PciExDevice)Chipset.Instance.GetCurrentChipset()).DeviceID,
                                               16).ToUpper();
                string pchModel = Chipset.Instance.Model;
                // An empty model skips the lookup, leaving pchName empty while pchDeviceId keeps
                // its value.
                if (!String.IsNullOrEmpty(pchModel))
                {
                    // Get the marketing name of the chipset
                    var rm = new ResourceManager("Intel.PVT.Common.Resources.Marketing",
                                                 Assembly.GetAssembly(typeof(Marketing)));
                    // The model string is the resource key. ResourceManager.GetString returns null
                    // for a missing key, so pchName can be null rather than empty.
                    pchName = rm.GetString(pchModel);
                }
            }
            catch (Exception ex)
            {
                Logger.Write(
                    "An error occurred while getting chipset info: " + ex.Message,
                    THIS_MODULE, 1);
            }

            return new SystemFingerprintInfo.ChipsetInfo(pchDeviceId, pchName);
        }

        public SystemFingerprintInfo.BiosInfo MakeBiosInfo()
        {
            string biosManufacturer = String.Empty;
            string biosVersion = String.Empty;

            try
            {
                // The vendor is read first, so a failing version read keeps the vendor and leaves
                // the version empty.
                biosManufacturer = BIOS.Instance.Type0BIOSVendor;
                biosVersion = BIOS.Instance.Type0BIOSVersion;
            }
            catch (Exception ex)
            {
                Logger.Write("An error occurred while getting bios info: " + ex.Message,
                             THIS_MODULE, 1);
            }

            return new SystemFingerprintInfo.BiosInfo(biosManufacturer, biosVersion);
        }

        public List<SystemFingerprintInfo.BatteryInfo> MakeBatteryInfo()
        {
            var batteries = new List<SystemFingerprintInfo.BatteryInfo>();

            try
            {
                // All six values are read before any entry is added, so any failed read sends
                // control to the catch with the list still empty.
                decimal b1Capacity = Battery.Instance.BatteryOneCapacity;
                string b1Manufacturer = Battery.Instance.BatteryOneManufacturerName;
                string b1Model = Battery.Instance.BatteryOneDeviceName;
                decimal b2Capacity = Battery.Instance.BatteryTwoCapacity;
                string b2Manufacturer = Battery.Instance.BatteryTwoManufacturerName;
                string b2Model = Battery.Instance.BatteryTwoDeviceName;

                //here we add the optional battery, if present, or a dummy
                batteries.Add(new SystemFingerprintInfo.BatteryInfo(b1Capacity, b1Manufacturer,
                                                                    b1Model));

                //here we add the second optional battery, if present
                if ((b2Model != string.Empty) && (b2Manufacturer != string.Empty))
                {
                    batteries.Add(new SystemFingerprintInfo.BatteryInfo(b2Capacity, b2Manufacturer,
                                                                        b2Model));
                }
            }
            catch (Exception ex)
            {
                // Clearing first means the result on failure is exactly one entry with zero
                // capacity and empty strings.
                batteries.Clear();
                Logger.Write("An error occurred while getting battery info: " + ex.Message,
                             THIS_MODULE, 1);
                batteries.Add(new SystemFingerprintInfo.BatteryInfo(Decimal.Zero, String.Empty, String.Empty));
            }
            return batteries;
        }

        public void Dispose()
        {
            // Unloads regardless of RemoveDriver, so wrapping the factory in a using block
            // releases the driver even when RemoveDriver is false.
            ManagedDriverLib.ForceUnload();
        }
    }
}
