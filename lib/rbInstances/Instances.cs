using System;
using System.Collections.Generic;
using Microsoft.Win32;

namespace rbInstances
{
    /// <summary>
    /// Lists the SQL Server instances installed on this machine, as the names a connection string
    /// takes: MACHINE for the default instance, MACHINE\NAME for a named one. Read from
    /// HKLM\SOFTWARE\Microsoft\Microsoft SQL Server, value InstalledInstances (and its Wow6432Node twin).
    /// </summary>
    public class Instances
    {
        public string[] GetInstances()
        {
            List<string> lstInstances = new List<string>();
            foreach (string sKey in new[] { @"SOFTWARE\Microsoft\Microsoft SQL Server", @"SOFTWARE\Wow6432Node\Microsoft\Microsoft SQL Server" })
            {
                using (RegistryKey oKey = Registry.LocalMachine.OpenSubKey(sKey))
                {
                    string[] aNames = oKey?.GetValue("InstalledInstances") as string[];
                    if (aNames == null)
                        continue;
                    foreach (string sName in aNames)
                    {
                        string sInstance = sName.Equals("MSSQLSERVER", StringComparison.OrdinalIgnoreCase)
                            ? Environment.MachineName : Environment.MachineName + "\\" + sName;
                        if (!lstInstances.Contains(sInstance))
                            lstInstances.Add(sInstance);
                    }
                }
            }
            return lstInstances.ToArray();
        }
    }
}
