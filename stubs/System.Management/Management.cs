// Stand-in for Windows' System.Management (WMI), which Mono does not implement. It holds only the
// members that LicenseManager.MachineId() calls and answers its one query,
// SELECT UUID FROM Win32_ComputerSystemProduct, with this machine's identity:
// /sys/class/dmi/id/product_uuid where it can be read, else /etc/machine-id.
using System;
using System.IO;

namespace System.Management
{
    public sealed class ManagementObjectSearcher : IDisposable
    {
        private readonly string query;

        public ManagementObjectSearcher(string queryString) { query = queryString; }

        public ManagementObject[] Get()
        {
            if (!string.Equals(query.Trim(), "SELECT UUID FROM Win32_ComputerSystemProduct", StringComparison.OrdinalIgnoreCase))
                throw new NotSupportedException("Query not available in this stand-in: " + query);
            return new[] { new ManagementObject() };
        }

        public void Dispose() { }
    }

    public sealed class ManagementObject
    {
        public object this[string propertyName]
        {
            get
            {
                if (propertyName != "UUID") throw new ArgumentException("Not found: " + propertyName);
                try { return File.ReadAllText("/sys/class/dmi/id/product_uuid").Trim(); }
                catch (Exception) { return File.ReadAllText("/etc/machine-id").Trim(); }
            }
        }
    }
}
