using System;
using System.Management;

namespace RBExch2010
{
    /// <summary>Shares a folder of a server over WMI (Win32_Share), as the session's DeleteShare removes one.</summary>
    public class AD_ShareUtil
    {
        /// <summary>
        /// Creates the disk share shareName for localPath (a path on that server). True when the share is
        /// there afterwards: created (0) or already shared under that name (22, "Duplicate share").
        /// </summary>
        public bool CreateNetworkShare(string serverName, string localPath, string shareName, string description)
        {
            try
            {
                ManagementScope scope = new ManagementScope(@"\\" + serverName + @"\root\cimv2");
                scope.Connect();
                using (ManagementClass share = new ManagementClass(scope, new ManagementPath("Win32_Share"), null))
                {
                    ManagementBaseObject inParams = share.GetMethodParameters("Create");
                    inParams["Path"] = localPath;
                    inParams["Name"] = shareName;
                    inParams["Type"] = 0;
                    inParams["Description"] = description;
                    ManagementBaseObject outParams = share.InvokeMethod("Create", inParams, null);
                    uint result = (uint)outParams.Properties["ReturnValue"].Value;
                    return result == 0 || result == 22;
                }
            }
            catch (Exception Ex)
            {
                clsLog.WriteLog("[Error] CreateNetworkShare " + shareName + " on " + serverName + ": " + Ex.Message, 0, 0);
                return false;
            }
        }
    }
}
