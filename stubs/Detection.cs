// STAND-IN for the Intel.PVT.Detection hardware detection engine and its kernel driver, a device
// layer that is not rebuilt here. The engine reads a simulator file of Name=Value lines, one per
// member (for example "CPU.BrandString=...", "Chipset.DeviceID=A029", "PowerInfo.HasS3State=true");
// on real hardware (InitializeInterfaces(bool)) it reports a machine on which nothing was detected.
// Only the members that the library calls are here.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Runtime.CompilerServices;
using Intel.PVT.Detection.Platform.PlatformLib.PciExpress;
using Intel.PVT.Detection.PlatformInfo;

namespace Intel.PVT.Detection
{
    /// <summary>
    /// Holds what was detected and hands out the platform interfaces.
    /// </summary>
    public static class DetectionEngine
    {
        private static Dictionary<string, string> _detected = new Dictionary<string, string>();

        public static PciExpressCfg PciExpressCfg { get; private set; }

        public static PowerInfo PowerInfoApi { get; private set; }

        public static BatteryInfo BatteryInfoApi { get; private set; }

        /// <summary>
        /// Initializes the interfaces on the real hardware. No driver exists here, so nothing is
        /// detected.
        /// </summary>
        public static void InitializeInterfaces(bool loadDriver)
        {
            Initialize(new Dictionary<string, string>());
        }

        /// <summary>
        /// Initializes the interfaces from a simulator file of Name=Value lines.
        /// </summary>
        public static void InitializeInterfaces(string simulatorFile)
        {
            var detected = new Dictionary<string, string>();
            foreach (string line in File.ReadAllLines(simulatorFile))
            {
                int separator = line.IndexOf('=');
                if (separator > 0)
                {
                    detected[line.Substring(0, separator).Trim()] = line.Substring(separator + 1).Trim();
                }
            }
            Initialize(detected);
        }

        public static void InitializeInterfacesForBattery()
        {
            BatteryInfoApi = new BatteryInfo();
        }

        private static void Initialize(Dictionary<string, string> detected)
        {
            _detected = detected;
            PciExpressCfg = new PciExpressCfg();
            PowerInfoApi = new PowerInfo();
            BatteryInfoApi = new BatteryInfo();
        }

        internal static string GetValue(string name)
        {
            string value;
            return _detected.TryGetValue(name, out value) ? value : string.Empty;
        }
    }

    /// <summary>
    /// Base of the detected parts: each member reads the value named "Part.Member".
    /// </summary>
    public abstract class DetectedPart
    {
        protected string GetString([CallerMemberName] string member = null)
        {
            return DetectionEngine.GetValue(GetType().Name + "." + member);
        }

        protected bool GetBool([CallerMemberName] string member = null)
        {
            return GetString(member).Equals("true", StringComparison.OrdinalIgnoreCase);
        }

        protected ulong GetNumber([CallerMemberName] string member = null)
        {
            string value = GetString(member);
            if (value.StartsWith("0x", StringComparison.OrdinalIgnoreCase))
            {
                return ulong.Parse(value.Substring(2), NumberStyles.HexNumber, CultureInfo.InvariantCulture);
            }
            return value.Length == 0 ? 0 : ulong.Parse(value, CultureInfo.InvariantCulture);
        }

        protected decimal GetDecimal([CallerMemberName] string member = null)
        {
            string value = GetString(member);
            return value.Length == 0 ? 0 : decimal.Parse(value, CultureInfo.InvariantCulture);
        }
    }

    public class Power : DetectedPart
    {
        public static readonly Power Instance = new Power();
        public bool IsConnectedStandbySupported { get { return GetBool(); } }
    }

    public class OS : DetectedPart
    {
        public static readonly OS Instance = new OS();
        public string OsLanguage { get { return GetString(); } }
        public string OsName { get { return GetString(); } }
        public string OsBitSize { get { return GetString(); } }
        public string OsBuildNumber { get { return GetString(); } }
    }

    public class S4Resume : DetectedPart
    {
        public static readonly S4Resume Instance = new S4Resume();
        public ulong TotalInstalledMemoryInMegaBytes { get { return GetNumber(); } }
    }

    public class Graphics : DetectedPart
    {
        public static readonly Graphics Instance = new Graphics();
        public string GraphicsAdapterManufacturer1 { get { return GetString(); } }
        public string GraphicsAdapterManufacturer2 { get { return GetString(); } }
        public string GraphicsAdapterModel1 { get { return GetString(); } }
        public string GraphicsAdapterModel2 { get { return GetString(); } }
    }

    public class NIC : DetectedPart
    {
        public static readonly NIC Instance = new NIC();
        public string WirelessManufacturer { get { return GetString(); } }
        public string WirelessDescription { get { return GetString(); } }
        public string Type2_WirelessManufacturer { get { return GetString(); } }
        public string Type2_WirelessDescription { get { return GetString(); } }
    }

    public class Drives : DetectedPart
    {
        public static readonly Drives Instance = new Drives();
        public string DrivesModel1 { get { return GetString(); } }
        public string DrivesModel2 { get { return GetString(); } }
        public ulong DrivesSize1 { get { return GetNumber(); } }
        public ulong DrivesSize2 { get { return GetNumber(); } }
    }

    public class CPU : DetectedPart
    {
        public static readonly CPU Instance = new CPU();
        public string BrandString { get { return GetString(); } }
        public uint CpuidEAX { get { return (uint)GetNumber(); } }
    }

    public class Chipset : DetectedPart
    {
        public static readonly Chipset Instance = new Chipset();
        public string Model { get { return GetString(); } }

        /// <summary>
        /// The chipset's PCI device; "Chipset.DeviceID" holds its ID in hexadecimal.
        /// </summary>
        public object GetCurrentChipset()
        {
            string deviceId = GetString("DeviceID");
            return new PciExDevice(deviceId.Length == 0 ? (ushort)0 : Convert.ToUInt16(deviceId, 16));
        }
    }

    public class BIOS : DetectedPart
    {
        public static readonly BIOS Instance = new BIOS();
        public string Type0BIOSVendor { get { return GetString(); } }
        public string Type0BIOSVersion { get { return GetString(); } }
    }

    public class Battery : DetectedPart
    {
        public static readonly Battery Instance = new Battery();
        public decimal BatteryOneCapacity { get { return GetDecimal(); } }
        public decimal BatteryTwoCapacity { get { return GetDecimal(); } }
        public decimal BatteryOneFullChargeCapacity { get { return GetDecimal(); } }
        public decimal BatteryTwoFullChargeCapacity { get { return GetDecimal(); } }
        public string BatteryOneManufacturerName { get { return GetString(); } }
        public string BatteryTwoManufacturerName { get { return GetString(); } }
        public string BatteryOneDeviceName { get { return GetString(); } }
        public string BatteryTwoDeviceName { get { return GetString(); } }
    }
}

namespace Intel.PVT.Detection.PlatformInfo
{
    public class PowerInfo : DetectedPart
    {
        public bool HasS3State { get { return GetBool(); } }

        public bool IsConnectedStandbySupported()
        {
            return GetBool();
        }

        public bool IsModernStandbySupported()
        {
            return GetBool();
        }
    }

    public class BatteryInfo : DetectedPart
    {
        /// <summary>
        /// The second battery's data; it exists when "BatteryInfo.BatteryTwoExists" is true.
        /// </summary>
        public BatteryData GetBatteryTwoData()
        {
            return new BatteryData(GetBool("BatteryTwoExists") ? "True" : "False");
        }
    }

    public class BatteryData
    {
        public BatteryData(string exists)
        {
            Exists = exists;
        }

        /// <summary>
        /// "True" or "False".
        /// </summary>
        public string Exists { get; private set; }
    }
}

namespace Intel.PVT.Detection.Platform.PlatformLib.PciExpress
{
    /// <summary>
    /// Access to the PCI Express configuration space.
    /// </summary>
    public class PciExpressCfg
    {
    }

    /// <summary>
    /// One device on the PCI Express bus.
    /// </summary>
    public class PciExDevice
    {
        public PciExDevice(ushort deviceId)
        {
            DeviceID = deviceId;
        }

        public ushort DeviceID { get; private set; }
    }
}

namespace Intel.PVT.Detection.Platform.PlatformLib.Graphics
{
    /// <summary>
    /// The graphics adapters found on the PCI Express bus.
    /// </summary>
    public class GraphicsAdapters : DetectedPart, IDisposable
    {
        public GraphicsAdapters(PciExpressCfg pciExpressCfg)
        {
        }

        public bool IsIGfxSupported { get { return GetBool(); } }
        public bool IsUsable { get { return GetBool(); } }
        public bool IsIGfxEnabled { get { return GetBool(); } }
        public bool IsIGFxDriverEnabled { get { return GetBool(); } }

        public void Dispose()
        {
        }
    }
}

namespace Intel.PVT.Detection.Driver.DriverLib
{
    public static class ManagedDriverLib
    {
        /// <summary>
        /// Unloads the detection driver; none is loaded here.
        /// </summary>
        public static void ForceUnload()
        {
        }
    }
}
