// STAND-IN for System.Windows.Forms.SystemInformation.PowerStatus: .NET on Linux has no Windows
// Forms. Only PowerLineStatus and BatteryLifePercent are called (by BatteryLifeTest); both are read
// from /sys/class/power_supply, and are Unknown and 1 where the machine reports no supply.
using System;
using System.IO;

namespace System.Windows.Forms
{
    public enum PowerLineStatus
    {
        Offline = 0,
        Online = 1,
        Unknown = 255
    }

    /// <summary>
    /// The machine's power supply state, read when it is asked for.
    /// </summary>
    public class PowerStatus
    {
        private const string POWER_SUPPLY_DIR = "/sys/class/power_supply";

        internal PowerStatus()
        {
            PowerLineStatus = PowerLineStatus.Unknown;
            BatteryLifePercent = 1;
            if (!Directory.Exists(POWER_SUPPLY_DIR))
            {
                return;
            }

            foreach (string supply in Directory.GetDirectories(POWER_SUPPLY_DIR))
            {
                string type = ReadValue(supply, "type");
                if (type == "Mains" && ReadValue(supply, "online") != null)
                {
                    PowerLineStatus = ReadValue(supply, "online") == "1" ? PowerLineStatus.Online : PowerLineStatus.Offline;
                }
                else if (type == "Battery" && ReadValue(supply, "capacity") != null)
                {
                    BatteryLifePercent = Convert.ToSingle(ReadValue(supply, "capacity")) / 100;
                }
            }
        }

        public PowerLineStatus PowerLineStatus { get; private set; }

        /// <summary>
        /// The remaining charge as a fraction from 0 to 1.
        /// </summary>
        public float BatteryLifePercent { get; private set; }

        private static string ReadValue(string supplyDir, string name)
        {
            string file = Path.Combine(supplyDir, name);
            return File.Exists(file) ? File.ReadAllText(file).Trim() : null;
        }
    }

    public static class SystemInformation
    {
        public static PowerStatus PowerStatus
        {
            get { return new PowerStatus(); }
        }
    }
}
