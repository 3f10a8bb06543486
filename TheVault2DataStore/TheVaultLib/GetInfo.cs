/*
 * Reads three identifiers of this machine as strings: a network adapter's physical address from
 * the .NET network API, and a drive's volume serial and the first processor's id from WMI object
 * paths.
 */
using System.Management;
using System.Net.NetworkInformation;

namespace TheVaultLib
{
    // This machine's identifiers, which bind a .dat file to it
    public class GetInfo
    {
        public string GetMACAddress()
        {
            // The first adapter that is up and not loopback wins, in the order the system lists
            // them; with none the method returns an empty string.
            foreach (NetworkInterface nic in NetworkInterface.GetAllNetworkInterfaces())
            {
                if (nic.OperationalStatus == OperationalStatus.Up && nic.NetworkInterfaceType != NetworkInterfaceType.Loopback)
                {
                    return nic.GetPhysicalAddress().ToString();
                }
            }
            return "";
        }

        public string GetVolumeSerial(string drive)
        {
            ManagementObject disk = new ManagementObject("Win32_LogicalDisk.DeviceID=\"" + drive.ToUpper() + ":\"");
            return disk["VolumeSerialNumber"].ToString();
        }

        public string GetCPUId()
        {
            ManagementObject cpu = new ManagementObject("Win32_Processor.DeviceID=\"CPU0\"");
            return cpu["ProcessorId"].ToString();
        }
    }
}
