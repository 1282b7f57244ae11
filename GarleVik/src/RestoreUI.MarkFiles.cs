/*
 * Marks or unmarks catalog rows for restore by building SQL UPDATE statements from a selected tree
 * node, a plugin name and filter settings held on Manager, then running them through set_Data.
 * MarkFilesForRestore turns the selection into a WHERE clause and adds the filename, set, date and
 * backup-location filters. It chooses between a plain update and a subquery that picks one row per
 * group, depending on chkLatest and on whether DBConn.DB_Type is Access. It then passes its folder
 * clause to update_LongPaths for rows linked through LONGPATHS256 and, when Filters.REVERSE_SPLIT
 * is set, to update_BBCatalog for rows linked through BBCatalog; Hyper-V selections also go to
 * LoadHyperVCatalogInfo. The helpers re-read Manager's filters and chkLatest rather than receiving
 * them, so any rewrite MarkFilesForRestore makes to Manager.Filters_Filename carries into them.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using System.Net.NetworkInformation;
using System.IO;
using Microsoft.VisualBasic;
using Dart.PowerTCP.Ftp;
using ADODB;
using System.Threading;
using System.Runtime.CompilerServices;

namespace GarleVik
{
    public partial class RestoreUI : System.Windows.Forms.Form
    {
        /// <summary>
        /// Builds and runs the UPDATE for one tree selection. sPath is either a plugin label such
        /// as "SQL Server" or "Hyper-V\Host1", or a folder path, possibly several joined by ';'.
        /// sPlugIn names the selection's plugin and is later overwritten with a clause. bStatus
        /// true marks and false unmarks. Nothing runs while Manager.ResumeRestore is set, and every
        /// error is logged and swallowed, so callers get no failure signal.
        /// </summary>
        private void MarkFilesForRestore(string sPath, bool bStatus, string sPlugIn)
        {
            string sCmdText = "";
            string sStatus = "";
            string sFilters = "";
            // Column used in GROUP BY when only one row per item is marked; Exchange selections,
            // and Hyper-V selections with chkLatest, switch it to [File].
            string sGroupBy_Field = "[Filename]";
            // Stays true for every plugin-label branch; only the plain folder branch can clear it.
            // It later decides whether long-path handling runs and which clause reaches
            // update_BBCatalog.
            bool bIsPlugIn = true;
            // Receives a copy of the path clause that starts with AND instead of WHERE, so it can
            // follow an existing WHERE. It is rewritten and passed to LoadHyperVCatalogInfo only
            // for Hyper-V selections.
            string sSubFoldersNew = "";

            try
            {
                Manager.WriteLog("Calling MarkFilesForRestore()..");
                // When bLoadCustom is set, the status text comes from getcultureText; otherwise
                // the fixed English text is shown.
                if (bLoadCustom)
                    AddStatus(getcultureText(langfile, "GarleVik", "statusMSG31", "Updating Files, Please wait") + "...");
                else
                    AddStatus("Updating Files, Please wait...");
                // Holds only the folder clause built in the final else branch, without the plugin
                // condition. It stays empty for every plugin label and is reused by
                // update_LongPaths and update_BBCatalog.
                string sLPFilename = "";
                // Database plugin labels are matched as a prefix on [Plugin]; for example, "MySQL"
                // becomes " WHERE [Plugin] LIKE 'MySQL%'". These fixed labels are embedded without
                // quote doubling, unlike the later branches that embed caller text.
                if (sPath == "SQL Server")
                {
                    sPath = " WHERE [Plugin] LIKE '" + sPath + "%'";
                }
                else if (sPath == "PostgreSQL")
                {
                    sPath = " WHERE [Plugin] LIKE '" + sPath + "%'";
                }
                else if (sPath == "MySQL")
                {
                    sPath = " WHERE [Plugin] LIKE '" + sPath + "%'";
                }
                else if (sPath == "Full Image Backup") {
                    // There is no trailing % here, so only rows whose [Plugin] equals this label
                    // are matched.
                    sPath = " WHERE [Plugin] LIKE '" + sPath + "'";
                }
                else if (sPath.Contains("Hyper-V"))
                {
                    // Hyper-V rows are matched on a [Plugin] starting with Hyperv, so sPlugIn is
                    // renamed. The machine name is whatever follows the "Hyper-V\" prefix; for
                    // example, "Hyper-V\Host1" gives "Host1", which is matched anywhere in [File]
                    // with its quotes doubled.
                    sPlugIn = "Hyperv";
                    string sHyperVMachineName = sPath.Replace("Hyper-V\\", "").Trim();
                    // The bare "Hyper-V" node selects all Hyper-V rows; any deeper node adds the
                    // [File] match on the machine name.
                    if (sPath == "Hyper-V")
                        sPath = " WHERE [Plugin] LIKE 'Hyperv%'";
                    else
                        sPath = " WHERE [Plugin] LIKE 'Hyperv%' AND [File] Like '%" + sHyperVMachineName.Replace("'", "''") + "%'";
                    // For latest-only marking, Hyper-V rows are grouped per [File] rather than per
                    // [Filename].
                    if (chkLatest.Checked)
                        sGroupBy_Field = "[File]";
                }
                else if (sPath.Contains("System State"))
                {
                    // Quotes are doubled because the label is embedded in a SQL literal. The whole
                    // label becomes a prefix match on [Plugin].
                    sPath = " WHERE [Plugin] LIKE '" + sPath.Replace("'", "''") + "%'";
                }
                else if (sPath.Contains("Exchange Server-Database Level"))
                {
                    // This check must stay ahead of the plain "Exchange Server" branch below,
                    // because that Contains test would also match this label and build a [File]
                    // filter instead.
                    sPath = " WHERE [Plugin] LIKE '" + sPath.Replace("'", "''") + "%'";
                }
                else if (sPath.Contains("VMware - "))
                {
                    // Strips the "VMware - " prefix to get the machine name. For example, "VMware
                    // - web01" matches rows whose [Plugin] starts with VMBackup and whose [File]
                    // contains web01.
                    string sVMMachineName = sPath.Replace("VMware - ", "").Trim();
                    sPath = " WHERE [Plugin] LIKE 'VMBackup%' AND [File] Like '%" + sVMMachineName.Replace("'", "''") + "%'";
                }
                else if (sPath.Contains("Exchange Server"))
                {
                    sGroupBy_Field = "[File]";
                    Manager.WriteLog("EX-sPlugIn - " + sPlugIn);
                    Manager.WriteLog("EX-sPath - " + sPath);
                    // The first else pairs with the inner if. With sPlugIn "Exchange Server", the
                    // root label matches any [File] containing it, and any other path matches
                    // [File] starting with that path. With any other sPlugIn, [File] must start
                    // with the path followed by a backslash, so only items under that folder
                    // match.
                    if (sPlugIn == "Exchange Server")
                        if (sPath == "Exchange Server")
                            sPath = " WHERE [Plugin] LIKE 'Exchange Server' AND [File] Like '%" + sPath + "%'";
                        else
                            sPath = " WHERE [Plugin] LIKE 'Exchange Server' AND [File] Like '" + sPath.Replace("'", "''") + "%'";
                    else
                        sPath = " WHERE [Plugin] LIKE 'Exchange Server' AND [File] Like '" + sPath.Replace("'", "''") + "\\%'";
                }
                else if (sPath.Contains("Active Directory(VSS)")) {
                    // Active Directory labels use the same escaped prefix match on [Plugin] as the
                    // System State branch.
                    sPath = " WHERE [Plugin] LIKE '" + sPath.Replace("'", "''") + "%'";
                }
                else
                {
                    // For ordinary folder nodes, the "Data Files\" prefix is removed to get the
                    // stored path. The top node (strTopNode) means no path restriction at all.
                    if (sPath.StartsWith("Data Files\\"))
                        sPath = sPath.Replace("Data Files\\", "");
                    else if (sPath == strTopNode)
                        sPath = "";
                    // With no plugin, or with the top node passed as the plugin, only rows whose
                    // [Plugin] is empty or NULL are touched. The leading " AND " matters: the
                    // clause is either appended to the path clause or has that prefix cut off by
                    // Substring(5) when there is no path.
                    if (sPlugIn == "" || sPlugIn == strTopNode)
                    {
                        bIsPlugIn = false;
                        sPlugIn = " AND (([Plugin] = '') Or ([Plugin] IS NULL))";
                    }
                    if (!string.IsNullOrEmpty(sPath))
                    {
                        // Several folders joined by ';' become one OR group, each forced to end in
                        // a backslash so a folder's pattern cannot match a sibling that shares its
                        // prefix. For example, "C:\A;D:\B" gives (([FileName] LIKE N'C:\A\%') OR
                        // ([FileName] LIKE N'D:\B\%')) on non-Access engines.
                        if (sPath.Contains(";"))
                        {
                            string sFoldersNew = "";
                            string sSubFolders = "";
                            string[] oFolderInfo = sPath.Split(';');
                            foreach (var oFolder in oFolderInfo)
                            {
                                sSubFolders = oFolder;
                                if (!oFolder.EndsWith("\\"))
                                    sSubFolders = oFolder + "\\";
                                // Access gets a plain string literal, and other engines get an N''
                                // Unicode literal.
                                if (DBConn.DB_Type == (int)DB_TYPE.Access)
                                    sFoldersNew = sFoldersNew + ("([FileName] LIKE '" + sSubFolders.Replace("'", "''") + "%') OR ");
                                else
                                    sFoldersNew = sFoldersNew + ("([FileName] LIKE N'" + sSubFolders.Replace("'", "''") + "%') OR ");
                            }
                            // Removes the dangling OR left by the loop. The trim must come first
                            // because the text ends in "OR " with a trailing space.
                            sFoldersNew = sFoldersNew.Trim();
                            if (sFoldersNew.EndsWith("OR"))
                                sFoldersNew = sFoldersNew.Substring(0, sFoldersNew.Length - 2);
                            sFoldersNew = sFoldersNew.Trim();
                            sPath = " WHERE (" + sFoldersNew + ") ";
                        }
                        else
                        {
                            // A single folder gets the same trailing backslash; for example,
                            // "C:\Docs" becomes " WHERE ([FileName] LIKE N'C:\Docs\%') " outside
                            // Access.
                            if (!sPath.EndsWith("\\"))
                                sPath += "\\";
                            if (DBConn.DB_Type == (int)DB_TYPE.Access)
                                sPath = " WHERE ([FileName] LIKE '" + sPath.Replace("'", "''") + "%') ";
                            else
                                sPath = " WHERE ([FileName] LIKE N'" + sPath.Replace("'", "''") + "%') ";
                        }
                    }
                    sLPFilename = sPath;
                    // With no path and no plugin, Substring(5) drops the leading " AND " so the
                    // empty-or-NULL [Plugin] test stands alone after WHERE. Otherwise sPlugIn is
                    // appended as it stands.
                    if (string.IsNullOrEmpty(sPath) && !bIsPlugIn)
                        sPath = " WHERE " + sPlugIn.Substring(5);
                    else
                        sPath = sPath + sPlugIn;
                }
                // For plugin selections, sPlugIn now holds the full WHERE clause. Later code
                // searches it for "[Plugin] LIKE 'Hyperv%'" to detect Hyper-V.
                if (bIsPlugIn)
                    sPlugIn = sPath;
                sFilters = get_Filters_Info();
                if (DBConn.DB_Type == (int)DB_TYPE.Access)
                    sFilters = get_Filters_Info_MDB();
                Manager.WriteLog("bStatus          => " + bStatus);
                Manager.WriteLog("sFilters          => " + sFilters);
                Manager.WriteLog("sPlugIn          => " + sPlugIn);
                Manager.WriteLog("sPath            => " + sPath);
                Manager.WriteLog("Filters_Filename => " + Manager.Filters_Filename);
                Manager.WriteLog("SetNameID        => " + Manager.SetNameID);
                Manager.WriteLog("sLPFilename      => " + sLPFilename);
                Manager.WriteLog("Filters_Date     => " + Manager.Filters_Date);
                Manager.WriteLog("sGroupBy_Field   => " + sGroupBy_Field);
                // Each optional Manager filter is joined with AND if a WHERE already exists;
                // otherwise it starts the clause. The test looks for " WHERE " with spaces, which
                // every branch above produces.
                if (!string.IsNullOrEmpty(Manager.Filters_Filename))
                {
                    // For Access without latest-only marking, the shared Manager.Filters_Filename
                    // itself is rewritten from [OrigName] to [FileName]. This means
                    // update_LongPaths, update_BBCatalog and later calls all see the rewritten
                    // text.
                    if (DBConn.DB_Type == (int)DB_TYPE.Access && !chkLatest.Checked)
                    {
                        if (!string.IsNullOrEmpty(Manager.Filters_Filename))
                        {
                            Manager.Filters_Filename = Manager.Filters_Filename.Replace("[OrigName]", "[FileName]");
                        }
                    }
                    if (sPath.Contains(" WHERE "))
                        sPath = sPath + " AND " + Manager.Filters_Filename;
                    else
                        sPath = " WHERE " + Manager.Filters_Filename;


                }
                // A SetNameID of 0 means no set restriction.
                if (Manager.SetNameID != 0)
                {
                    if (sPath.Contains(" WHERE "))
                        sPath = sPath + " AND SetNameID = " + Manager.SetNameID;
                    else
                        sPath = " WHERE SetNameID = " + Manager.SetNameID;
                }
                if (!string.IsNullOrEmpty(Manager.Filters_Date))
                {
                    if (sPath.Contains(" WHERE "))
                        sPath = sPath + " AND " + Manager.Filters_Date;
                    else
                        sPath = " WHERE " + Manager.Filters_Date;
                }
                if (!string.IsNullOrEmpty(Manager.Filters_Date))
                {
                    if (sPath.Contains(" WHERE "))
                        sPath = sPath + " AND " + Manager.Filters_Date;
                    else
                        sPath = " WHERE " + Manager.Filters_Date;
                }
                // The backup-location filter is appended as complete condition text, just like the
                // filename and date filters.
                if (!string.IsNullOrEmpty(Manager.Filters_BkupLoc))
                {
                    if (sPath.Contains(" WHERE "))
                        sPath = sPath + " AND " + Manager.Filters_BkupLoc;
                    else
                        sPath = " WHERE " + Manager.Filters_BkupLoc;
                }
                // Access stores true as -1 and other engines store it as 1; unmarking writes 0 on
                // every engine.
                sStatus = "[Restore] = 0";
                if (bStatus)
                {
                    if (DBConn.DB_Type == (int)DB_TYPE.Access)
                        sStatus = "[Restore] = -1";
                    else
                        sStatus = "[Restore] = 1";
                }
                // For latest-only marking, sPath must end in WHERE or AND, because the subqueries
                // below append "(LPathID = 0 OR LPathID IS NULL)" directly after it.
                if (chkLatest.Checked)
                {
                    if (string.IsNullOrEmpty(sPath))
                        sPath = " WHERE ";
                    else if (!sPath.Trim().EndsWith(" AND"))
                        sPath += " AND ";
                }
                Manager.WriteLog("sStatus(1) : " + sStatus);
                Manager.WriteLog("sPath(1) : " + sPath);
                // Access branch: it uses Jet SQL, where Last() stands in for the MAX() used on the
                // other engines.
                if (DBConn.DB_Type == (int)DB_TYPE.Access)
                {
                    if (!chkLatest.Checked)
                    {
                        try
                        {
                            // For Hyper-V, lowercases the clause and turns its WHERE into AND; for
                            // example, " WHERE [Plugin] LIKE 'Hyperv%'" becomes " AND [plugin]
                            // like 'hyperv%' ". Other selections keep the unchanged copy, which is
                            // not passed on.
                            sSubFoldersNew = sPath;
                            if (!string.IsNullOrEmpty(sSubFoldersNew) && sPlugIn.Contains("[Plugin] LIKE 'Hyperv%'"))
                            {
                                sSubFoldersNew = sSubFoldersNew.ToLower().Replace(" where ", " AND ");
                                sSubFoldersNew = sSubFoldersNew.Trim();
                                if (sSubFoldersNew.ToLower().EndsWith(" and"))
                                    sSubFoldersNew = sSubFoldersNew.Substring(0, sSubFoldersNew.Length - 4);
                                sSubFoldersNew = " " + sSubFoldersNew + " ";
                            }
                        }
                        catch (Exception exSF)
                        {
                            Manager.WriteLog("Excp- " + exSF.Message.ToString(), Manager.LogType.Error);
                        }
                        // Without latest-only marking, the whole clause is applied directly to
                        // [CATALOG].
                        sCmdText = "UPDATE [CATALOG] SET " + sStatus + sPath;
                    }
                    else
                    {
                        // Non-Hyper-V latest-only marking on Access selects IDs from FCLATEST
                        // (aliased FC), restricted to FC.[Status] = 2.
                        if (!sPlugIn.Contains("[Plugin] LIKE 'Hyperv%'"))
                        {
                            // Each filter is re-targeted to FC columns: the folder clause and the
                            // filename filter use FC.[OrigName], the date filter uses
                            // FC.[DateStamp], and the set filter uses FC.SetNameID. The
                            // replacements are case-sensitive, so only those exact column
                            // spellings are rewritten.
                            string sSubPath = "WHERE FC.[Status] = 2";
                            string sCLEPath = "";
                            if (!string.IsNullOrEmpty(sLPFilename))
                                sCLEPath = " AND " + sLPFilename.Replace("[FileName]", "FC.[OrigName]").Replace("WHERE", "") + " ";
                            string sSetName = "";
                            if (Manager.SetNameID > 0)
                                sSetName = " AND FC.SetNameID = " + Manager.SetNameID + " ";
                            string sDateRange = "";
                            if (!string.IsNullOrEmpty(Manager.Filters_Date))
                                sDateRange = " AND " + Manager.Filters_Date.Replace("[DateStamp]", "FC.[DateStamp]") + " ";
                            string sRSFilename = "";
                            if (!string.IsNullOrEmpty(Manager.Filters_Filename))
                                sRSFilename = " AND " + Manager.Filters_Filename.Replace("[Filename]", "FC.[OrigName]") + " ";
                            // The WHERE in the plugin clause becomes AND so it joins the
                            // subquery's own WHERE.
                            if (!string.IsNullOrEmpty(sPlugIn))
                                sPlugIn = sPlugIn.Replace("WHERE ", " AND ") + " ";

                            if (!string.IsNullOrEmpty(sCLEPath)) sSubPath += sCLEPath;
                            if (!string.IsNullOrEmpty(sSetName)) sSubPath += sSetName;
                            if (!string.IsNullOrEmpty(sDateRange)) sSubPath += sDateRange;
                            if (!string.IsNullOrEmpty(sRSFilename)) sSubPath += sRSFilename;
                            if (!string.IsNullOrEmpty(sPlugIn)) sSubPath += sPlugIn;

                            // Only rows with [BBCatID] = 0 are updated here; rows that carry a
                            // BBCatID are handled by update_BBCatalog.
                            sCmdText = "UPDATE [CATALOG] SET " + sStatus + " WHERE [BBCatID] = 0 AND [ID] " +
                                       "IN  (SELECT FC.[ID] FROM [FCLATEST] FC " + sSubPath + ")";
                        }
                        else
                        {
                            try
                            {
                                sSubFoldersNew = sPath;
                                if (!string.IsNullOrEmpty(sSubFoldersNew))
                                {
                                    // Here sPath ends with " AND " from the latest-only step, so
                                    // the trailing "and" is cut after trimming. For example, "
                                    // WHERE [Plugin] LIKE 'Hyperv%' AND " becomes " AND [plugin]
                                    // like 'hyperv%' ".
                                    sSubFoldersNew = sSubFoldersNew.ToLower().Replace(" where ", " AND ");
                                    sSubFoldersNew = sSubFoldersNew.Trim();
                                    if (sSubFoldersNew.ToLower().EndsWith(" and"))
                                        sSubFoldersNew = sSubFoldersNew.Substring(0, sSubFoldersNew.Length - 4);
                                    sSubFoldersNew = " " + sSubFoldersNew + " ";
                                }
                            }
                            catch (Exception exSF)
                            {
                                Manager.WriteLog("Excp- " + exSF.Message.ToString(), Manager.LogType.Error);
                            }
                            // Hyper-V on Access: Last([ID]) picks one row per [File], and every
                            // row sharing that row's [SubFolder] is marked, narrowed again by the
                            // AND-form clause.
                            sCmdText = "UPDATE [CATALOG] SET " + sStatus + " WHERE [BBCatID] = 0 " +
                                       "AND [SubFolder] IN " +
                                       " (SELECT [SubFolder] FROM [CATALOG] WHERE [ID] IN " +
                                       " (SELECT Last([ID]) AS ID FROM [CATALOG] " + sPath +
                                       " (LPathID = 0 OR LPathID IS NULL) " +
                                       " AND ([Status] = 2) " +
                                       " GROUP BY " + sGroupBy_Field + "))" + sSubFoldersNew;
                        }
                    }
                }
                else
                {
                    // The set restriction is repeated inside the subqueries on non-Access engines.
                    string sSetDataFilter = "";
                    if (Manager.SetNameID > 0)
                        sSetDataFilter = " AND SetNameID = " + Manager.SetNameID + " ";
                    try
                    {
                        // Filename filters may name [OrigName]; on these engines the statement
                        // targets [CATALOG], so that column is rewritten to [Filename].
                        if (sPath.Contains("[OrigName]"))
                        {
                            sPath = sPath.Replace("[OrigName]", "[Filename]");
                        }
                    }
                    catch (Exception exFilename)
                    {
                        Manager.WriteLog("Excp- " + exFilename.Message.ToString(), Manager.LogType.Error);
                    }

                    Manager.WriteLog("sStatus(2) : " + sStatus);
                    Manager.WriteLog("sPath(2) : " + sPath);

                    if (!chkLatest.Checked)
                        sCmdText = "UPDATE [CATALOG] SET " + sStatus + sPath;
                    else
                    {
                        Manager.WriteLog("sPlugIn(N) : " + sPlugIn);
                        try
                        {
                            // Turns a clause that begins with AND into one that begins with WHERE,
                            // so it can follow FROM [CATALOG] directly. For example, " AND x AND "
                            // becomes "WHERE x AND ". Any error here is ignored silently.
                            if (!string.IsNullOrEmpty(sPath))
                            {
                                string sPathTrimmed = sPath.TrimStart();
                                if (sPathTrimmed.StartsWith("AND ", StringComparison.OrdinalIgnoreCase))
                                    sPath = "WHERE " + sPathTrimmed.Substring(4);
                                Manager.WriteLog("sPath(N) : " + sPath);
                            }
                        }
                        catch { }
                        if (!sPlugIn.Contains("[Plugin] LIKE 'Hyperv%'"))
                        {
                            sCmdText = "UPDATE [CATALOG] SET " + sStatus + " WHERE [BBCatID] = 0 " +
                                       "AND [ID] IN " +
                                       " (SELECT MAX([ID]) AS ID FROM [CATALOG] " + sPath +
                                       " (LPathID = 0 OR LPathID IS NULL) " +
                                       " AND ([Status] = 2) " + sSetDataFilter +
                                       " GROUP BY " + sGroupBy_Field + ") " +
                                       sSetDataFilter;
                            // Among rows with [BBCatID] = 0, marks the highest [ID] in each group
                            // of [Status] = 2 rows that have no long-path link (LPathID 0 or
                            // NULL). The set filter is applied inside the subquery.
                            sCmdText = "UPDATE [CATALOG] SET " + sStatus + " WHERE [BBCatID] = 0 " +
                                       "AND [ID] IN " +
                                       " (SELECT MAX([ID]) AS ID FROM [CATALOG] " + sPath +
                                       " (LPathID = 0 OR LPathID IS NULL) " +
                                       " AND ([Status] = 2) " +
                                       sSetDataFilter +
                                       " GROUP BY " + sGroupBy_Field + ") ";
                        }
                        else
                        {
                            try
                            {
                                sSubFoldersNew = sPath;
                                if (!string.IsNullOrEmpty(sSubFoldersNew))
                                {
                                    sSubFoldersNew = sSubFoldersNew.ToLower().Replace(" where ", " AND ");
                                    sSubFoldersNew = sSubFoldersNew.Trim();
                                    if (sSubFoldersNew.ToLower().EndsWith(" and"))
                                        sSubFoldersNew = sSubFoldersNew.Substring(0, sSubFoldersNew.Length - 4);
                                    sSubFoldersNew = " " + sSubFoldersNew + " ";
                                }
                            }
                            catch (Exception exSF)
                            {
                                Manager.WriteLog("Excp- " + exSF.Message.ToString(), Manager.LogType.Error);
                            }

                            sCmdText = "UPDATE [CATALOG] SET " + sStatus + " WHERE [BBCatID] = 0 " +
                                       "AND [SubFolder] IN " +
                                       " (SELECT [SubFolder] FROM [CATALOG] WHERE [ID] IN " +
                                       " (SELECT MAX([ID]) AS ID FROM [CATALOG] " + sPath +
                                       " (LPathID = 0 OR LPathID IS NULL) " +
                                       " AND ([Status] = 2) " + sSetDataFilter +
                                       " GROUP BY " + sGroupBy_Field + "))" + sSetDataFilter + sSubFoldersNew;
                            // Hyper-V on non-Access engines: MAX([ID]) per [File] picks one row,
                            // and all rows in that row's [SubFolder] are marked. The AND-form copy
                            // is added inside the subquery, before GROUP BY.
                            sCmdText = "UPDATE [CATALOG] SET " + sStatus + " WHERE [BBCatID] = 0 " +
                                       "AND [SubFolder] IN " +
                                       " (SELECT [SubFolder] FROM [CATALOG] WHERE [ID] IN " +
                                       " (SELECT MAX([ID]) AS ID FROM [CATALOG] " + sPath +
                                       " (LPathID = 0 OR LPathID IS NULL) " +
                                       " AND ([Status] = 2) " + sSetDataFilter + sSubFoldersNew +
                                       " GROUP BY " + sGroupBy_Field + "))";
                        }
                    }
                }

                // All database work is skipped while Manager.ResumeRestore is set.
                if (!Manager.ResumeRestore)
                {
                    // Lets the form process pending messages, such as the status text added above,
                    // before the blocking update.
                    System.Windows.Forms.Application.DoEvents();
                    // The returned count is used only for logging.
                    int iRowCount = set_Data(sCmdText);

                    // Long-path rows are updated only for folder selections, using the folder
                    // clause without the plugin condition.
                    if (!bIsPlugIn)
                        update_LongPaths(bStatus, sLPFilename);

                    if (iRowCount > 0)
                    {
                        if (bStatus)
                            Manager.WriteLog("Files marked - " + iRowCount);
                        else
                            Manager.WriteLog("Files unmarked - " + iRowCount);
                    }
                    // With Filters.REVERSE_SPLIT, rows linked through BBCatalog are updated too.
                    // Folder selections pass the plain folder clause, plugin selections pass the
                    // full clause, and bIsPlugIn tells update_BBCatalog which of the two it
                    // received.
                    if (Filters.REVERSE_SPLIT)
                    {
                        Manager.WriteLog("bIsPlugIn : " + bIsPlugIn + "; sPath : " + sPath);
                        if (!bIsPlugIn)
                            sPath = sLPFilename;
                        update_BBCatalog(bStatus, Manager.Filters_Filename, sPath, bIsPlugIn);
                        if (iRowCount > 0)
                        {
                            if (bStatus)
                                Manager.WriteLog("Files marked - " + iRowCount);
                            else
                                Manager.WriteLog("Files unmarked - " + iRowCount);
                        }
                    }
                    // Hyper-V is detected from the clause text, and the AND-form copy built above
                    // is passed along.
                    if (sPlugIn.Contains("[Plugin] LIKE 'Hyperv%'"))
                        LoadHyperVCatalogInfo(bStatus, sSubFoldersNew);

                    // Reached only on success; an exception earlier leaves
                    // Manager.UpdateInProgress and Manager.SubStatus unchanged.
                    Manager.UpdateInProgress = false;
                    // ResumeRestore is read again after the updates; if it is still clear,
                    // SubStatus becomes "BindGrid" after a 500 ms pause.
                    if (!Manager.ResumeRestore)
                    {
                        System.Threading.Thread.Sleep(500);
                        Manager.SubStatus = "BindGrid";
                    }
                }
            }
            catch (Exception exMF)
            {
                // Any failure while building or running the statements is logged with the method
                // name and not rethrown.
                Manager.WriteLog("Excp(MarkFilesForRestore) - " + exMF.Message.ToString());
            }
        }
        /// <summary>
        /// Applies the same mark or unmark to [CATALOG] rows linked by LPathID to LONGPATHS256
        /// rows. The set filter, folder clause and filename filter are matched against SourceFolder
        /// + '\' + SourceFile.
        /// </summary>
        private void update_LongPaths(bool bStatus, string sLPFilename)
        {
            Manager.WriteLog("CALLING update_LongPaths()..." + sLPFilename);
            try
            {
                string sCmdText = "";
                string sStatus = "";
                string sRSFilter = "";
                string sCatalogFilters = "";
                string sLongPathFilters = "";
                if (Manager.SetNameID > 0)
                    sRSFilter = " SetNameID = " + Manager.SetNameID;
                string sLPFilename_Sub = "";
                if (!string.IsNullOrEmpty(sLPFilename))
                {
                    // Removes the WHERE from the folder clause and maps [FileName] to the joined
                    // path. For example, " WHERE ([FileName] LIKE N'C:\Docs\%') " becomes "
                    // ((SourceFolder + '\' + SourceFile) LIKE N'C:\Docs\%')".
                    sLPFilename = sLPFilename.Trim();
                    if (sLPFilename.StartsWith("WHERE"))
                        sLPFilename = sLPFilename.Replace("WHERE", "");
                    sLPFilename = sLPFilename.Replace("[FileName]", "(SourceFolder + '\\' + SourceFile)");
                    sLPFilename_Sub = sLPFilename;
                }
                // The filename filter is ORed with the folder clause, so a row matching either one
                // is updated. The filter is lowercased so that [filename] is found in any casing,
                // which also lowercases the rest of its text.
                if (!string.IsNullOrEmpty(Manager.Filters_Filename))
                {
                        if (!string.IsNullOrEmpty(sLPFilename_Sub))
                        {
                            sLPFilename_Sub = "(" + sLPFilename_Sub + " OR (" + Manager.Filters_Filename.ToLower().Replace("[filename]", "([SourceFolder] + '\\' + [SourceFile])") + "))";
                        }
                        else
                            sLPFilename_Sub = "(" + Manager.Filters_Filename.ToLower().Replace("[filename]", "([SourceFolder] + '\\' + [SourceFile])") + ")";
                }
                sLongPathFilters = sLPFilename_Sub;
                try
                {
                        // Lowercasing turned N'' prefixes into n''; they are put back in upper
                        // case.
                        sLongPathFilters = sLongPathFilters.Replace(" like n'", " LIKE N'");
                }
                catch (Exception exLIKE)
                {
                    Manager.WriteLog("Excp- " + exLIKE.Message.ToString(), Manager.LogType.Error);
                }
                    // The set filter gets a trailing AND only when a path filter follows it.
                    if (!string.IsNullOrEmpty(sLongPathFilters))
                        if (!string.IsNullOrEmpty(sRSFilter))
                            sRSFilter += " AND ";
                    // The date and backup-location filters are applied to [CATALOG] after the
                    // subquery, each joined with AND.
                    if (!string.IsNullOrEmpty(Manager.Filters_Date))
                        sCatalogFilters = Manager.Filters_Date;
                    if (!string.IsNullOrEmpty(Manager.Filters_BkupLoc))
                        if (!string.IsNullOrEmpty(sCatalogFilters))
                            sCatalogFilters = sCatalogFilters + " AND " + Manager.Filters_BkupLoc;
                        else
                            sCatalogFilters = Manager.Filters_BkupLoc;
                    if (!string.IsNullOrEmpty(sCatalogFilters))
                        sCatalogFilters = " AND " + sCatalogFilters;
                    sStatus = "[Restore] = 0";
                    if (bStatus)
                    {
                        if (DBConn.DB_Type == (int)DB_TYPE.Access)
                            sStatus = "[Restore] = -1";
                        else
                            sStatus = "[Restore] = 1";
                    }
                    string sSubPath = "";
                    // For example, SetNameID 5 with a folder clause gives " WHERE  SetNameID = 5
                    // AND (...)". With neither, the subquery has no WHERE and covers all of
                    // LONGPATHS256.
                    if (!string.IsNullOrEmpty(sRSFilter) || !string.IsNullOrEmpty(sLongPathFilters))
                        sSubPath = " WHERE " + sRSFilter + sLongPathFilters;
                    // The outer condition limits the update to [Status] = 2 rows. With chkLatest,
                    // one LPathID is chosen per full path (MAX on DB_TYPE.SQL, Last on other
                    // engines); otherwise every matching LPathID is used.
                    if (DBConn.DB_Type == (int)DB_TYPE.SQL)
                        if (chkLatest.Checked)
                            sCmdText = "UPDATE [CATALOG] SET " + sStatus + " WHERE ([Status] = 2) AND LPathID IN " +
                                       "( SELECT MAX(LPathID) FROM LONGPATHS256 " + sSubPath + " GROUP BY (SourceFolder + '\\' + SourceFile)) " + sCatalogFilters;
                        else
                            sCmdText = "UPDATE [CATALOG] SET " + sStatus + " WHERE ([Status] = 2) AND LPathID IN " +
                                       "( SELECT LPathID FROM LONGPATHS256 " + sSubPath + ") " + sCatalogFilters;
                    else if (chkLatest.Checked)
                        sCmdText = "UPDATE [CATALOG] SET " + sStatus + " WHERE ([Status] = 2) AND LPathID IN " +
                                   "( SELECT Last(LPathID) FROM LONGPATHS256 " + sSubPath + " GROUP BY (SourceFolder + '\\' + SourceFile)) " + sCatalogFilters;
                    else
                        sCmdText = "UPDATE [CATALOG] SET " + sStatus + " WHERE ([Status] = 2) AND LPathID IN " +
                                   "( SELECT LPathID FROM LONGPATHS256 " + sSubPath + ") " + sCatalogFilters;
                    int iRowCount = set_Data(sCmdText);
                    if (iRowCount > 0)
                        if (bStatus)
                            Manager.WriteLog("LPFiles marked - " + iRowCount);
                        else
                            Manager.WriteLog("LPFiles unmarked - " + iRowCount);
            }
            catch (Exception exLP)
            {
                Manager.WriteLog("Excp(update_LongPaths) - " + exLP.Message.ToString());
            }
        }
        /// <summary>
        /// Marks or unmarks [CATALOG] rows whose LPathID belongs to LONGPATHS256 rows with [Status]
        /// = 2 that match the set, folder and filename filters. The date and backup-location
        /// filters apply to [CATALOG], and the column is written as [RESTORE].
        /// </summary>
        private void update_LongPaths_OLD(bool bStatus, string sLPFilename)
        {
            Manager.WriteLog("CALLING update_LongPaths()..." + sLPFilename);
            try
            {
                string sCmdText = "";
                string sStatus = "";
                string sRSFilter = "";
                string sCatalogFilters = "";
                string sLongPathFilters = "";
                if (Manager.SetNameID > 0)
                    sRSFilter = " SetNameID = " + Manager.SetNameID;
                string sLPFilename_Sub = "";
                if (!string.IsNullOrEmpty(sLPFilename))
                {
                    sLPFilename = sLPFilename.Trim();
                    if (sLPFilename.StartsWith("WHERE"))
                        sLPFilename = sLPFilename.Replace("WHERE", "");
                    // Removes the WHERE and maps [FileName] to SourceFolder + '\' + SourceFile,
                    // the same way as the filename filter below.
                    sLPFilename = sLPFilename.Replace("[FileName]", "(SourceFolder + '\\' + SourceFile)");
                    sLPFilename_Sub = sLPFilename;
                }
                if (!string.IsNullOrEmpty(Manager.Filters_Filename))
                {
                        if (!string.IsNullOrEmpty(sLPFilename_Sub))
                        {
                            sLPFilename_Sub = "(" + sLPFilename_Sub + " OR (" + Manager.Filters_Filename.ToLower().Replace("[filename]", "([SourceFolder] + '\\' + [SourceFile])") + "))";
                        }
                        else
                            sLPFilename_Sub = "(" + Manager.Filters_Filename.ToLower().Replace("[filename]", "([SourceFolder] + '\\' + [SourceFile])") + ")";
                }
                sLongPathFilters = sLPFilename_Sub;
                try
                {
                        sLongPathFilters = sLongPathFilters.Replace(" like n'", " LIKE N'");
                }
                catch (Exception exLIKE)
                {
                    Manager.WriteLog("Excp- " + exLIKE.Message.ToString(), Manager.LogType.Error);
                }
                    if (!string.IsNullOrEmpty(sLongPathFilters))
                        if (!string.IsNullOrEmpty(sRSFilter))
                            sRSFilter += " AND ";
                    if (!string.IsNullOrEmpty(Manager.Filters_Date))
                        sCatalogFilters = Manager.Filters_Date;
                    if (!string.IsNullOrEmpty(Manager.Filters_BkupLoc))
                        if (!string.IsNullOrEmpty(sCatalogFilters))
                            sCatalogFilters = sCatalogFilters + " AND " + Manager.Filters_BkupLoc;
                        else
                            sCatalogFilters = Manager.Filters_BkupLoc;
                    if (!string.IsNullOrEmpty(sCatalogFilters))
                        sCatalogFilters = " AND " + sCatalogFilters;
                    sStatus = "[RESTORE] = 0";
                    if (bStatus)
                    {
                        if (DBConn.DB_Type == (int)DB_TYPE.Access)
                            sStatus = "[RESTORE] = -1";
                        else
                            sStatus = "[RESTORE] = 1";
                    }
                    string sSubPath = "";
                    // The subquery always starts with [Status] = 2. For example, SetNameID 5 alone
                    // gives " WHERE ([Status] = 2) AND  SetNameID = 5".
                    if (!string.IsNullOrEmpty(sRSFilter) || !string.IsNullOrEmpty(sLongPathFilters))
                        sSubPath = " WHERE ([Status] = 2) AND " + sRSFilter + sLongPathFilters;
                    else
                        sSubPath = " WHERE ([Status] = 2) ";
                    // Latest-only marking picks MAX(LPathID) per full path on DB_TYPE.SQL and
                    // Last(LPathID) otherwise.
                    if (DBConn.DB_Type == (int)DB_TYPE.SQL)
                        if (chkLatest.Checked)
                            sCmdText = "UPDATE [CATALOG] SET " + sStatus + " WHERE LPathID IN " +
                                       "( SELECT MAX(LPathID) FROM LONGPATHS256 " + sSubPath + " GROUP BY (SourceFolder + '\\' + SourceFile)) " + sCatalogFilters;
                        else
                            sCmdText = "UPDATE [CATALOG] SET " + sStatus + " WHERE LPathID IN " +
                                       "( SELECT LPathID FROM LONGPATHS256 " + sSubPath + ") " + sCatalogFilters;
                    else if (chkLatest.Checked)
                        sCmdText = "UPDATE [CATALOG] SET " + sStatus + " WHERE LPathID IN " +
                                   "( SELECT Last(LPathID) FROM LONGPATHS256 " + sSubPath + " GROUP BY (SourceFolder + '\\' + SourceFile)) " + sCatalogFilters;
                    else
                        sCmdText = "UPDATE [CATALOG] SET " + sStatus + " WHERE LPathID IN " +
                                   "( SELECT LPathID FROM LONGPATHS256 " + sSubPath + ") " + sCatalogFilters;
                    int iRowCount = set_Data(sCmdText);
                    if (iRowCount > 0)
                        if (bStatus)
                            Manager.WriteLog("LPFiles marked - " + iRowCount);
                        else
                            Manager.WriteLog("LPFiles unmarked - " + iRowCount);
            }
            catch (Exception exLP)
            {
                Manager.WriteLog("Excp(update_LongPaths) - " + exLP.Message.ToString());
            }
        }
        /// <summary>
        /// Marks or unmarks [CATALOG] rows whose BBCatID appears in BBCatalog rows matching the
        /// filename filter and, for folder selections, the folder clause. Plugin selections add
        /// their clause to the [CATALOG] condition instead. If any row changed, a second statement
        /// clears marked rows whose BBCatID no longer has a matching BBCatalog row.
        /// </summary>
        private void update_BBCatalog(bool bStatus, string sRSFilename, string sPlugIn = "", bool bPlugIn = false)
        {
            Manager.WriteLog("CALLING update_BBCatalog()..." + sRSFilename);
            try
            {
                string sCmdText = "";
                string sStatus = "";
                string sRSFilter = "";
                string sCatalogFilters = "";
                if (Manager.SetNameID > 0)
                    sRSFilter = " SetNameID = " + Manager.SetNameID;
                string sRSFilename_New = "";
                if (!string.IsNullOrEmpty(sRSFilename))
                {
                    // Removes every WHERE so the filter can be re-prefixed below.
                    sRSFilename = sRSFilename.Trim();
                    if (sRSFilename.StartsWith("WHERE"))
                        sRSFilename = sRSFilename.Replace("WHERE", "");
                      sRSFilename_New = sRSFilename;
                }

                try
                {
                        // Any lowercase n'' literal prefix is put back in upper case.
                        sRSFilename_New = sRSFilename_New.Replace(" like n'", " LIKE N'");
                }
                catch (Exception exLIKE)
                {
                    Manager.WriteLog("Excp- " + exLIKE.Message.ToString(), Manager.LogType.Error);
                }

                    // The date and backup-location filters become one AND-prefixed condition on
                    // [CATALOG].
                    if (!string.IsNullOrEmpty(Manager.Filters_Date))
                        sCatalogFilters = Manager.Filters_Date;
                    if (!string.IsNullOrEmpty(Manager.Filters_BkupLoc))
                        if (!string.IsNullOrEmpty(sCatalogFilters))
                            sCatalogFilters = sCatalogFilters + " AND " + Manager.Filters_BkupLoc;
                        else
                            sCatalogFilters = Manager.Filters_BkupLoc;
                    if (!string.IsNullOrEmpty(sCatalogFilters))
                        sCatalogFilters = " AND " + sCatalogFilters;
                    sStatus = "[Restore] = 0";
                    if (bStatus)
                    {
                        if (DBConn.DB_Type == (int)DB_TYPE.Access)
                            sStatus = "[Restore] = -1";
                        else
                            sStatus = "[Restore] = 1";
                    }
                    string sSubPath = "";
                    if (!string.IsNullOrEmpty(sRSFilter) || !string.IsNullOrEmpty(sRSFilename_New))
                        sSubPath = " WHERE ([Status] = 2) AND " + sRSFilter + sRSFilename_New;
                    else
                        sSubPath = " WHERE ([Status] = 2) ";
                    Manager.WriteLog("sSetNameFilter    - " + sRSFilter);
                    Manager.WriteLog("sFile             - " + sRSFilename_New);
                    Manager.WriteLog("bPlugIn           - " + bPlugIn);
                    Manager.WriteLog("sPlugIn           - " + sPlugIn);
                    Manager.WriteLog("sCatalogFilters   - " + sCatalogFilters);
                    // The set filter gets a trailing AND because the plugin condition or the
                    // BBCatID test follows it directly.
                    if (!string.IsNullOrEmpty(sRSFilter))
                        sRSFilter += " AND ";
                    // The filename condition becomes the WHERE of the BBCatalog subquery.
                    if (!string.IsNullOrEmpty(sRSFilename_New))
                        sRSFilename_New = " WHERE " + sRSFilename_New;
                    string sCLEFilter = "";
                    if (!string.IsNullOrEmpty(sPlugIn))
                    {
                        try
                        {
                            // For a plugin clause, its WHERE is dropped and a trailing AND is
                            // normalized. For example, " WHERE [Plugin] LIKE 'MySQL%' AND "
                            // becomes "[Plugin] LIKE 'MySQL%' AND ".
                            if (bPlugIn)
                            {
                                sPlugIn = sPlugIn.Replace("WHERE", "").Trim();
                                if (sPlugIn.ToLower().EndsWith("and"))
                                    sPlugIn = sPlugIn.Substring(0, sPlugIn.Length - 4) + " AND ";
                            }
                            else
                            {
                                // A folder clause moves into the BBCatalog subquery: it is
                                // appended with AND after the filename condition, or used alone if
                                // there is none. sPlugIn is then cleared so the clause is not also
                                // applied to [CATALOG].
                                sCLEFilter = sPlugIn;
                                if (!string.IsNullOrEmpty(sRSFilename_New))
                                {
                                    if (sRSFilename_New.Contains("WHERE"))
                                    {
                                        if (sCLEFilter.Contains("WHERE"))
                                            sRSFilename_New += sCLEFilter.Replace("WHERE", "AND");
                                    }
                                }
                                else
                                    sRSFilename_New = sCLEFilter;
                                sPlugIn = "";
                            }
                            // Guarantees a trailing AND before the BBCatID test.
                            if (!string.IsNullOrEmpty(sPlugIn) && !sPlugIn.Trim().ToLower().EndsWith(" and"))
                            {
                                sPlugIn += " AND ";
                            }
                        }
                        catch (Exception exPL)
                        {
                            Manager.WriteLog("Excp- " + exPL.Message.ToString(), Manager.LogType.Error);
                        }
                    }
                    // With chkLatest, a row is marked only if its [DATESTAMP] equals the latest
                    // one found for any BBCatID among rows passing the same filters (MAX on
                    // DB_TYPE.SQL, Last otherwise), and the filters are repeated on the outer
                    // query. Without chkLatest, every [Status] = 2 row passing them is marked.
                    if (DBConn.DB_Type == (int)DB_TYPE.SQL)
                    {
                        if (chkLatest.Checked)
                            sCmdText = "UPDATE [CATALOG] SET " + sStatus + " WHERE ([Status] = 2) AND [DATESTAMP] IN " +
                                       "( SELECT MAX([DATESTAMP]) FROM [Catalog] WHERE " + sRSFilter + sPlugIn + " BBCatID IN " +
                                       "( SELECT BBCatID FROM BBCatalog " + sRSFilename_New + ") " + sCatalogFilters + " GROUP BY [BBCatID])" +
                                       " AND " + sRSFilter + sPlugIn + " BBCatID IN ( SELECT BBCatID FROM BBCatalog " + sRSFilename_New + ") " + sCatalogFilters;
                        else
                            sCmdText = "UPDATE [CATALOG] SET " + sStatus + " WHERE([Status] = 2) AND " + sRSFilter + sPlugIn + " BBCatID " +
                                       "IN ( SELECT BBCatID FROM BBCatalog " + sRSFilename_New + ") " + sCatalogFilters;
                    }
                    else
                    {
                        if (chkLatest.Checked)
                            sCmdText = "UPDATE [CATALOG] SET " + sStatus + " WHERE ([Status] = 2) AND [DATESTAMP] IN " +
                                       "( SELECT Last([DATESTAMP]) FROM [Catalog] WHERE " + sRSFilter + sPlugIn + " BBCatID IN " +
                                       "( SELECT BBCatID FROM BBCatalog " + sRSFilename_New + ") " + sCatalogFilters + " GROUP BY [BBCatID])" +
                                       " AND " + sRSFilter + sPlugIn + " BBCatID IN ( SELECT BBCatID FROM BBCatalog " + sRSFilename_New + ") " + sCatalogFilters;
                        else
                            sCmdText = "UPDATE [CATALOG] SET " + sStatus + " WHERE ([Status] = 2) AND " + sRSFilter + sPlugIn + " BBCatID " +
                                       "IN ( SELECT BBCatID FROM BBCatalog " + sRSFilename_New + ") " + sCatalogFilters;
                    }
                // The count is used only for logging and for deciding whether the cleanup runs.
                int iRowCount = set_Data(sCmdText);
                if (iRowCount > 0)
                    if (bStatus)
                        Manager.WriteLog("RSFiles marked - " + iRowCount);
                    else
                        Manager.WriteLog("RSFiles unmarked - " + iRowCount);

                // The cleanup runs only when the first statement changed rows.
                if (iRowCount > 0)
                {
                    // Rebuilds the set filter with a leading AND; for example, " SetNameID = 5 AND
                    // " becomes " AND  SetNameID = 5".
                    if (!string.IsNullOrEmpty(sRSFilter))
                        sRSFilter = " AND " + sRSFilter.Replace(" AND ", "");
                    // This clears [Restore] on marked rows that have a BBCatID but no BBCatalog
                    // entry matching the current filters. The statement uses plain UPDATE syntax,
                    // and it is sent for every DB_Type.
                    sCmdText = "UPDATE [CATALOG] SET [Restore] = 0 " +
                               "WHERE [CATALOG].BBCatID <> 0 " +
                               "AND ([CATALOG].[Restore] = 1 OR [CATALOG].[Restore] = -1) " +     // limit to rows that are currently marked
                               "AND NOT EXISTS (     " +
                               "SELECT 1 FROM BBCatalog B " + (string.IsNullOrEmpty(sRSFilename_New) ? " WHERE 1 = 1 " : sRSFilename_New) +
                               sRSFilter +
                               "    AND B.BBCatID = [CATALOG].BBCatID " +
                               ")";


                    iRowCount = set_Data(sCmdText);
                }

            }
            catch (Exception exBB)
            {
                Manager.WriteLog("Excp(update_BBCatalog) - " + exBB.Message.ToString());
            }
        }






    }
}
