// Stand-in for WMI (System.Management), which is a Windows service: Mono's System.Management throws
// NotImplementedException on every call. It holds only what TheVaultLib.GetInfo calls, and answers
// from this machine: the volume serial from /etc/machine-id, the processor id from /proc/cpuinfo.
using System.IO;

namespace System.Management
{
    public class ManagementObject
    {
        private string path;

        public ManagementObject(string path)
        {
            this.path = path;
        }

        public object this[string propertyName]
        {
            get
            {
                if (path.StartsWith("Win32_LogicalDisk.") && propertyName == "VolumeSerialNumber")
                {
                    return File.ReadAllText("/etc/machine-id").Substring(0, 8).ToUpperInvariant();
                }
                if (path.StartsWith("Win32_Processor.") && propertyName == "ProcessorId")
                {
                    return getProcessorId();
                }
                // Any other class or property throws NotSupportedException here; WMI answers every
                // property its class defines.
                throw new NotSupportedException(path + " " + propertyName);
            }
        }

        // The first processor's identifying fields (x86, then Arm), never its clock speed
        private static string getProcessorId()
        {
            string[] fields = { "vendor_id", "cpu family", "model", "stepping",
                "CPU implementer", "CPU architecture", "CPU variant", "CPU part", "CPU revision" };
            string id = "";
            foreach (string line in File.ReadAllLines("/proc/cpuinfo"))
            {
                if (line.Trim() == "")
                {
                    break;
                }
                int colon = line.IndexOf(':');
                if (colon > 0 && Array.IndexOf(fields, line.Substring(0, colon).Trim()) >= 0)
                {
                    id += (id == "" ? "" : "-") + line.Substring(colon + 1).Trim();
                }
            }
            return id;
        }
    }
}
