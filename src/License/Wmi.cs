/*
 * Reads the BIOS manufacturer and serial number and the OS serial number via WMI; Initialize must
 * run first, or all three stay null.
 */
using System.Management;

namespace ZalriTra.Caldavio.License
{
    internal class Wmi
    {
        internal string BiosManufacturer { get; private set; }
        internal string BiosSerialNumber { get; private set; }
        internal string OsSerialNumber { get; private set; }
        internal string DontCare => "DON'T CARE";

        internal void Initialize()
        {
            // If several instances are returned, the last one's values win; if none are returned,
            // the properties keep their previous values.
            foreach (ManagementObject managementObject in new ManagementObjectSearcher("SELECT * FROM Win32_BIOS").Get())
            {
                // The as cast turns a null or non-string value into null rather than throwing.
                BiosManufacturer = managementObject["Manufacturer"] as string;
                BiosSerialNumber = managementObject["SerialNumber"] as string;
            }

            foreach (ManagementObject managementObject in new ManagementClass("Win32_OperatingSystem").GetInstances())
            {
                OsSerialNumber = managementObject["SerialNumber"] as string;
            }
        }
    }
}
