// Stand-in for WMI (System.Management) outside Windows: the Plug and Play entities of the Ports
// device class are the lines of pnp.txt in the working directory, one device Name per line, with
// the same Caption. No file: no devices.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

namespace System.Management
{
    public class ManagementObjectSearcher
    {
        private const string PortsClassGuid = "{4d36e978-e325-11ce-bfc1-08002be10318}";
        private readonly string query;

        public ManagementObjectSearcher(string scope, string queryString)
        {
            query = queryString;
        }

        /// <summary>
        /// Runs a query of the form SELECT ... FROM Win32_PnPEntity [WHERE ClassGuid="{...}"].
        /// </summary>
        public IEnumerable<ManagementObject> Get()
        {
            Match m = Regex.Match(query, @"^\s*SELECT\s+.+?\s+FROM\s+(\w+)(?:\s+WHERE\s+ClassGuid\s*=\s*[""']([^""']*)[""'])?\s*$", RegexOptions.IgnoreCase);
            if (!m.Success)
                throw new ArgumentException("Invalid query: " + query);
            if (!m.Groups[1].Value.Equals("Win32_PnPEntity", StringComparison.OrdinalIgnoreCase)
                || (m.Groups[2].Success && !m.Groups[2].Value.Equals(PortsClassGuid, StringComparison.OrdinalIgnoreCase))
                || !File.Exists("pnp.txt"))
                return new List<ManagementObject>();
            return File.ReadAllLines("pnp.txt").Where(l => l.Trim() != "").Select(l => new ManagementObject(l.Trim())).ToList();
        }
    }

    public class ManagementObject
    {
        private readonly string name;

        internal ManagementObject(string deviceName)
        {
            name = deviceName;
        }

        public object GetPropertyValue(string propertyName)
        {
            if (propertyName == "Name" || propertyName == "Caption")
                return name;
            throw new ArgumentException("Not found: " + propertyName);
        }
    }
}
