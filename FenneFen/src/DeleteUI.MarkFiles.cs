/*
 * Sets or clears the [Delete] flag on CATALOG rows, choosing the rows from a tree selection (a
 * plugin name or a file path), the filter strings held on Manager and the
 * chkLatest/chkExceptLatest check boxes. MarkFilesForDelete turns the selection into a WHERE
 * clause, appends Manager's filename, set, date and backup-location filters, picks an Access (MDB)
 * or SQL query shape, and runs it through set_Data unless Filters.Resume_Delete is set. For
 * ordinary file selections it then calls update_LongPaths for rows linked through LONGPATHS256,
 * and with Filters.REVERSE_SPLIT it calls update_BBCatalog for rows linked through BBCatalog. Each
 * method catches its own exceptions and only logs them.
 */
using System;
using System.Data.OleDb;
using System.Drawing;
using System.IO;
using System.Threading;
using System.Windows.Forms;
using System.Linq;

namespace FenneFen
{
	public partial class DeleteUI : Form
	{
        /// <summary>
        /// bStatus true marks rows (Access -1, SQL 1) and false sets the flag to 0. sPath is the
        /// selected node text and is rebuilt in place into a WHERE clause. sPlugIn is the node's
        /// plugin name, and it ends up holding the full clause for plugin selections. Hyper-V
        /// selections are handled separately afterwards through LoadHyperVCatalogInfo.
        /// </summary>
        private void MarkFilesForDelete(string sPath, bool bStatus, string sPlugIn)
        {
            string strUpdateQry = "";
            string strProdFilter = "";
            string strPathFilter = "";
            // Defines what counts as one file when a latest version is chosen by MAX or Last per
            // group. Exchange Server selections, and Hyper-V selections with a latest option
            // checked, switch it to [File].
            string sGroupBy_Field = "[Filename]";
            // Stays true in every named-plugin branch. It is cleared only in the generic path
            // branch when no real plugin was given. It decides whether sPlugIn takes the final
            // clause, whether long paths are updated and what update_BBCatalog receives.
            bool bIsPlugIn = true;
            // Holds the Hyper-V conditions rewritten as an AND-prefixed tail, so they can be
            // appended after a fixed WHERE and passed to LoadHyperVCatalogInfo.
            string sWhereClause_PlugIn = "";

            try
            {
                Manager.WriteLog("Calling MarkFilesForRestore()..");
                // With bLoadCustom, the status text comes from langfile through getcultureText,
                // with the English text passed as the last argument.
                if (bLoadCustom)
                    this.AddStatus(this.getcultureText(langfile, "GarleVik", "statusMSG31", "Updating Files, Please wait") + "...");
                else
                    this.AddStatus("Updating Files, Please wait...");

                // Remains empty for every plugin branch. Only the generic path branch fills it, so
                // the later long-path and BBCatalog steps get a path-only clause.
                strPathFilter = "";

                // Order matters in this chain: exact names are tested first, then Contains checks.
                // "Exchange Server-Database Level" is tested before the broader "Exchange Server",
                // so such a node never reaches the Exchange branch. Every branch replaces sPath
                // with text that begins with " WHERE ".
                if (sPath == "SQL Server")
                {
                    // For example, "SQL Server" becomes " WHERE [Plugin] LIKE 'SQL Server%'",
                    // which matches any plugin name starting with that text.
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
                else if (sPath == "Full Image Backup")
                {
                    // There is no trailing %, so only the exact plugin name matches.
                    sPath = " WHERE [Plugin] LIKE '" + sPath + "'";
                }
                else if (sPath.Contains("Hyper-V"))
                {
                    // sPlugIn is later overwritten with sPath (bIsPlugIn stays true). The checks
                    // for "[Plugin] LIKE 'Hyperv%'" further down then recognise a Hyper-V
                    // selection from the clause built here.
                    sPlugIn = "Hyperv";
                    // For example, "Hyper-V\VM01" gives sSplPath "VM01" and the clause " WHERE
                    // [Plugin] LIKE 'Hyperv%' AND [File] Like '%VM01%'". The bare "Hyper-V" root
                    // filters on the plugin only.
                    string sSplPath = sPath.Replace("Hyper-V\\", "").Trim();

                    if (sPath == "Hyper-V")
                        sPath = " WHERE [Plugin] LIKE 'Hyperv%'";
                    else
                        sPath = " WHERE [Plugin] LIKE 'Hyperv%' AND [File] Like '%" + sSplPath.Replace("'", "''") + "%'";

                    if(chkLatest.Checked || chkExceptLatest.Checked)
                        sGroupBy_Field = "[File]";
                }
                else if (sPath.Contains("System State"))
                {
                    // Single quotes are doubled so that a quote in the node name stays inside the
                    // SQL literal.
                    sPath = " WHERE [Plugin] LIKE '" + sPath.Replace("'", "''") + "%'";
                }
                else if (sPath.Contains("Exchange Server-Database Level"))
                {
                    sPath = " WHERE [Plugin] LIKE '" + sPath.Replace("'", "''") + "%'";
                }
                else if (sPath.Contains("VMware - "))
                {

                    // The node text after "VMware - " becomes a [File] substring match, and the
                    // plugin matched is VMBackup%, not the node text.
                    string sSplPath = sPath.Replace("VMware - ", "").Trim();
                    sPath = " WHERE [Plugin] LIKE 'VMBackup%' AND [File] Like '%" + sSplPath.Replace("'", "''") + "%'";
                }
                else if (sPath.Contains("Exchange Server"))
                {
                    sGroupBy_Field = "[File]";

                    Manager.WriteLog("EX-sPlugIn - " + sPlugIn);
                    Manager.WriteLog("EX-sPath - " + sPath);
                    
                    // There are three shapes. When both plugin and path are "Exchange Server",
                    // [File] must contain that text. When the plugin is Exchange Server with a
                    // deeper path, [File] must start with the path. Any other plugin value
                    // requires [File] to start with the path plus a backslash, so only entries
                    // below that folder match. Each inner else binds to the inner if.
                    if(sPlugIn == "Exchange Server")
                        if (sPath == "Exchange Server")
                            sPath = " WHERE [Plugin] LIKE 'Exchange Server' AND [File] Like '%" + sPath + "%'";
                        else
                            sPath = " WHERE [Plugin] LIKE 'Exchange Server' AND [File] Like '" + sPath.Replace("'", "''") + "%'";
                    else
                        sPath = " WHERE [Plugin] LIKE 'Exchange Server' AND [File] Like '" + sPath.Replace("'", "''") + "\\%'";
                }
                else if (sPath.Contains("Active Directory(VSS)"))
                {
                    sPath = " WHERE [Plugin] LIKE '" + sPath.Replace("'", "''") + "%'";
                }
                else
                {
                    // This is the generic file-path branch. The "Data Files\" prefix is removed,
                    // and the top node maps to an empty path, which means no path condition.
                    if (sPath.StartsWith("Data Files\\"))
                        sPath = sPath.Replace("Data Files\\", "");
                    else if (sPath == strTopNode)
                        sPath = "";

                    // An empty or top-node plugin means ordinary files. sPlugIn becomes an AND
                    // condition for empty or NULL Plugin, and bIsPlugIn is cleared.
                    if (sPlugIn == "" || sPlugIn == FenneFen.DeleteUI.strTopNode)
                    {
                        bIsPlugIn = false;
                        sPlugIn = " AND (([Plugin] = '') Or ([Plugin] IS NULL))";
                    }

                    if (!string.IsNullOrEmpty(sPath))
                    {
                        // Several folders separated by ';' become ORed LIKE tests. "C:\A;C:\B"
                        // yields " WHERE (([FileName] LIKE N'C:\A\%') OR ([FileName] LIKE
                        // N'C:\B\%')) ".
                        if (sPath.Contains(";"))
                        {
                            string sSplPath_All = "";

                            string[] spl_sPath_All = sPath.Split(';');

                            foreach (string Slice in spl_sPath_All)
                            {
                                string sPath_All = Slice;

                                // The trailing backslash limits the match to the folder's
                                // contents, so "C:\A" does not also match "C:\AB\x".
                                if (!Slice.EndsWith("\\"))
                                    sPath_All = Slice + "\\";

                                // Access gets a plain literal. The SQL path uses the N prefix for
                                // a Unicode literal.
                                if (DBConn.DB_Type == (int)DBConn.enumDBType.TYPE_ACCESS)
                                    sSplPath_All += "([FileName] LIKE '" + sPath_All.Replace("'", "''") + "%') OR ";
                                else
                                    sSplPath_All += "([FileName] LIKE N'" + sPath_All.Replace("'", "''") + "%') OR ";
                            }
                            // Each slice leaves a trailing "OR ". After trimming, the last "OR" is
                            // cut off so the clause ends on a complete condition.
                            sSplPath_All = sSplPath_All.Trim();
                            if (sSplPath_All.EndsWith("OR"))
                                sSplPath_All = sSplPath_All.Substring(0, (sSplPath_All.Length - 2));
                            sSplPath_All = sSplPath_All.Trim();

                            sPath = " WHERE (" + sSplPath_All + ") ";
                        }
                        else
                        {
                            if (!sPath.EndsWith("\\"))
                                sPath += "\\";

                            if (DBConn.DB_Type == (int)DBConn.enumDBType.TYPE_ACCESS)
                                sPath = " WHERE ([FileName] LIKE '" + sPath.Replace("'", "''") + "%') ";
                            else
                                sPath = " WHERE ([FileName] LIKE N'" + sPath.Replace("'", "''") + "%') ";
                        }
                    }

                    // Keeps the path-only clause, without the plugin condition, for
                    // update_LongPaths, update_BBCatalog and the Access FCLatest query.
                    strPathFilter = sPath;
                    // For ordinary files with no path, the empty-or-NULL plugin condition becomes
                    // the whole WHERE. With a path it is appended, for example " WHERE ([FileName]
                    // LIKE N'C:\A\%')  AND (([Plugin] = '') Or ([Plugin] IS NULL))".
                    if (string.IsNullOrEmpty(sPath) && !bIsPlugIn)
                        sPath = " WHERE (([Plugin] = '') Or ([Plugin] IS NULL))";
                    else
                        sPath += sPlugIn;
                }

                // From here on, sPlugIn holds the full WHERE clause for plugin selections, and the
                // Hyper-V tests below search it.
                if (bIsPlugIn)
                    sPlugIn = sPath;

                // Access replaces the general filter text with get_Filters_Info_MDB. sFilters is
                // used only in the Access FCLatest query.
                string sFilters = get_Filters_Info();
                if (DBConn.DB_Type == (int)DBConn.enumDBType.TYPE_ACCESS)
                    sFilters = get_Filters_Info_MDB();

                Manager.WriteLog("bStatus          => " + bStatus.ToString());
                Manager.WriteLog("sFilters          => " + sFilters);
                Manager.WriteLog("sPlugIn          => " + sPlugIn);
                Manager.WriteLog("sPath            => " + sPath);
                Manager.WriteLog("Filters_Filename => " + Manager.Filters_Filename);
                Manager.WriteLog("SetNameID        => " + Manager.SetNameID);
                Manager.WriteLog("sLPFilename      => " + strPathFilter);
                Manager.WriteLog("Filters_Date     => " + Manager.Filters_Date);
                Manager.WriteLog("sGroupBy_Field   => " + sGroupBy_Field);

                // This and the next three blocks (set, date, backup location) each start the WHERE
                // when sPath has none and otherwise join with AND. The test looks for " WHERE "
                // with surrounding spaces.
                if (!string.IsNullOrEmpty(Manager.Filters_Filename))
                {
                    // This rewrite changes the shared Manager.Filters_Filename. Later steps in
                    // this call, including update_LongPaths and update_BBCatalog, and any later
                    // call all see [FileName] instead of [OrigName].
                    if (DBConn.DB_Type == (int)DBConn.enumDBType.TYPE_ACCESS && (!chkLatest.Checked && !chkExceptLatest.Checked))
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

                if (!string.IsNullOrEmpty(Manager.Filters_BkupLoc))
                {
                    if (sPath.Contains(" WHERE "))
                        sPath = sPath + " AND " + Manager.Filters_BkupLoc;
                    else
                        sPath = " WHERE " + Manager.Filters_BkupLoc;
                }

                // Access stores true as -1, while the SQL path uses 1. Unmarking writes 0 on both.
                string sStatus = "[Delete] = 0";
                if (bStatus)
                {
                    if (DBConn.DB_Type == (int)DBConn.enumDBType.TYPE_ACCESS)
                        sStatus = "[Delete] = -1";
                    else
                        sStatus = "[Delete] = 1";
                }

                // The latest-version queries append "(LPathID = 0 OR LPathID IS NULL)" or
                // "[BBCatID] = 0" directly after sPath, so sPath must end with WHERE or AND. For
                // example, " WHERE [Plugin] LIKE 'SQL Server%'" becomes " WHERE [Plugin] LIKE 'SQL
                // Server%' AND ".
                if (chkLatest.Checked || chkExceptLatest.Checked)
                {
                    if (string.IsNullOrEmpty(sPath))
                        sPath = " WHERE ";
                    else if (!sPath.Trim().EndsWith(" AND"))
                        sPath = sPath + " AND ";
                }

                Manager.WriteLog("sStatus(1) : " + sStatus);
                Manager.WriteLog("sPath(1) : " + sPath);

                // This filter is qualified with the C alias for queries that use it. Branches
                // without an alias strip "C." before use.
                string strSetNameFilter = "";
                if (Manager.SetNameID > 0)
                    strSetNameFilter = " AND C.SetNameID = " + Manager.SetNameID + " ";

                if (DBConn.DB_Type == (int)DBConn.enumDBType.TYPE_ACCESS)
                {
                    if (!chkLatest.Checked && !chkExceptLatest.Checked)
                    {
                        // The Access query without a latest option updates every row matched by
                        // sPath.
                        strUpdateQry = "UPDATE [CATALOG] SET " + sStatus + sPath;

                        sWhereClause_PlugIn = sPath;
                        // A Hyper-V clause becomes a tail for LoadHyperVCatalogInfo. The whole
                        // text is lowercased, literals included, WHERE turns into AND, and a
                        // trailing "and" is cut. " WHERE [Plugin] LIKE 'Hyperv%'" becomes " AND
                        // [plugin] like 'hyperv%' ".
                        if (!string.IsNullOrEmpty(sWhereClause_PlugIn) && sPlugIn.Contains("[Plugin] LIKE 'Hyperv%'"))
                        {
                            sWhereClause_PlugIn = sWhereClause_PlugIn.ToLower().Replace(" where ", " AND ");
                            sWhereClause_PlugIn = sWhereClause_PlugIn.Trim();
                            if (sWhereClause_PlugIn.ToLower().EndsWith(" and"))
                                sWhereClause_PlugIn = sWhereClause_PlugIn.Substring(0, sWhereClause_PlugIn.Length - 4);
                            sWhereClause_PlugIn = " " + sWhereClause_PlugIn + " ";
                        }
                    }
                    else
                    {
                        // The Access latest options for non-Hyper-V selections pick rows by ID
                        // from FCLatest (aliased FCL).
                        if (!sPlugIn.Contains("[Plugin] LIKE 'Hyperv%'"))
                        {
                            string sWhereClause = "";

                            // The clause starts as the plugin clause for plugin selections. If
                            // there is a path, it is replaced by the path clause with [FileName]
                            // mapped to FCL.[OrigName].
                            if (bIsPlugIn)
                                sWhereClause = sPlugIn;
                            Manager.WriteLog("sWhereClause(1) : " + sWhereClause);
                            if (!string.IsNullOrEmpty(strPathFilter))
                                sWhereClause = strPathFilter.Replace("[FileName]", "FCL.[OrigName]");

                            if (!string.IsNullOrEmpty(sFilters))
                            {
                                if (!string.IsNullOrEmpty(sWhereClause))
                                    sWhereClause = sWhereClause + " AND " + sFilters;
                                else
                                {
                                    // Here sWhereClause is empty, so the filters start a new WHERE
                                    // clause.
                                    if (!sWhereClause.ToLower().Contains(" where "))
                                        sWhereClause = "WHERE " + sFilters;
                                    else
                                        sWhereClause = sFilters;
                                }
                            }
                            
                            Manager.WriteLog("sWhereClause(2) : " + sWhereClause);

                            // For ordinary files, the empty-or-NULL plugin condition, which begins
                            // with " AND", is appended.
                            if (!bIsPlugIn)
                                sWhereClause = sWhereClause + sPlugIn;
                            Manager.WriteLog("sWhereClause(3) : " + sWhereClause);

                            // The Status 2 condition is added only when the clause already has an
                            // " and ". The " where " test is case-sensitive, so a clause with
                            // upper-case WHERE takes the first form and gets the condition
                            // appended at the end.
                            if (sWhereClause.ToLower().Contains(" and "))
                            {
                                if (!sWhereClause.Contains(" where "))
                                    sWhereClause = sWhereClause + " AND FCL.[STATUS] = 2";
                                else
                                    sWhereClause = " WHERE FCL.[STATUS] = 2 " + sWhereClause;
                            }

                            Manager.WriteLog("sWhereClause(4) : " + sWhereClause);

                            // Only rows without a BBCatalog link (BBCatID 0) whose ID appears in
                            // the filtered FCLatest selection are flagged.
                            strUpdateQry = "UPDATE [CATALOG] C SET C." + sStatus + " WHERE C.[BBCatID] = 0 AND C.[ID] IN "
                                + " (SELECT FCL.[ID] FROM FCLatest FCL " + sWhereClause + ")";

                            if (chkExceptLatest.Checked)
                            {
                                // This flags rows with BBCatID 0 and LPathID 0 that match sPath,
                                // but not those listed in FCLatest. sPath ends with WHERE or AND,
                                // so the LPathID test continues it directly.
                                strUpdateQry = "UPDATE [CATALOG] C SET C." + sStatus + " WHERE C.[BBCatID] = 0 AND LPathID = 0 " + strSetNameFilter
                            + " AND C.[ID] IN (SELECT [ID] FROM [CATALOG] " + sPath.Replace("[OrigName]", "[FileName]") + " (LPathID = 0 OR LPathID IS NULL)) AND C.[ID] NOT IN "
                            + " (SELECT FCL.[ID] FROM FCLatest FCL " + sWhereClause + ")";
                            }
                        }
                        else
                        {
                            // For Hyper-V on Access, Last([ID]) picks one row per group. Every row
                            // sharing an [Extension] value with those picked rows is flagged.
                            strUpdateQry = "UPDATE [CATALOG] SET " + sStatus + " WHERE [BBCatID] = 0 AND[Extension] IN "
                                + " (SELECT [Extension] FROM [CATALOG] WHERE [ID] IN (SELECT Last([ID]) AS ID FROM [CATALOG] "
                                + sPath + " (LPathID = 0 OR LPathID IS NULL) AND ([Status] = 2) GROUP BY " + sGroupBy_Field + "))";

                            if (chkExceptLatest.Checked)
                            {
                                // The query has no C alias, so "C." is removed from the set
                                // filter.
                                strSetNameFilter = strSetNameFilter.Replace("C.", "");
                                strUpdateQry = "UPDATE [CATALOG] SET " + sStatus + " WHERE [BBCatID] = 0 AND LPathID = 0" + strSetNameFilter + " AND [Extension] IN "
                                    + " (SELECT [Extension] FROM [CATALOG] WHERE [ID] NOT IN (SELECT Last([ID]) AS ID FROM [CATALOG] "
                                    + sPath + " (LPathID = 0 OR LPathID IS NULL) AND ([Status] = 2) GROUP BY " + sGroupBy_Field + "))";
                            }
                        }
                    }
                } //CATALOG - MDB Updates
                else //SQL Updates
                {
                    try
                    {
                        // On the SQL path, the filename filter's [OrigName] column is addressed as
                        // [Filename].
                        if (sPath.Contains("[OrigName]"))
                        {
                            sPath = sPath.Replace("[OrigName]", "[Filename]");
                        }
                    }
                    catch
                    {
                        //ignore error
                    }

                    Manager.WriteLog("sStatus(2) : " + sStatus);
                    Manager.WriteLog("sPath(2) : " + sPath);

                    if (!chkLatest.Checked && !chkExceptLatest.Checked)
                        strUpdateQry = "UPDATE [CATALOG] SET " + sStatus + sPath;
                    else
                    {
                        if (!sPlugIn.Contains("[Plugin] LIKE 'Hyperv%'"))
                        {
                            // The highest ID per group among Status 2 rows without a long path
                            // counts as the latest. If IDs 10, 14 and 21 share one [Filename],
                            // only 21 is flagged.
                            strUpdateQry = "UPDATE [CATALOG] SET " + sStatus + " WHERE [BBCatID] = 0 AND [ID] IN "
                                + " (SELECT MAX([ID]) AS ID FROM [CATALOG] " + sPath + " (LPathID = 0 OR LPathID IS NULL) "
                                + " AND ([Status] = 2) GROUP BY " + sGroupBy_Field + ")";

                            if (chkExceptLatest.Checked)
                            {
                                strSetNameFilter = strSetNameFilter.Replace("C.", "");
                                // This flags the non-latest rows instead. With the IDs 10, 14 and
                                // 21, it flags 10 and 14. sPath's trailing WHERE or AND is
                                // followed directly by "[BBCatID] = 0".
                                strUpdateQry = "UPDATE [CATALOG] SET " + sStatus + " WHERE [BBCatID] = 0 AND LPathID = 0 " + strSetNameFilter + " AND [ID] IN "
                                    + " (SELECT [ID] FROM [CATALOG] " + sPath + " [BBCatID] = 0 AND LPathID = 0 " + strSetNameFilter + " AND [ID] NOT IN "
                                    + " (SELECT MAX([ID]) AS ID FROM [CATALOG] " + sPath + " (LPathID = 0 OR LPathID IS NULL) "
                                    + " AND ([Status] = 2) GROUP BY " + sGroupBy_Field + "))";
                            }
                        }
                        else
                        {
                            // Same tail rewrite as on Access: the lowercased clause with WHERE
                            // turned into AND is appended after the fixed Hyper-V conditions.
                            sWhereClause_PlugIn = sPath;
                            if(!string.IsNullOrEmpty(sWhereClause_PlugIn))
                            {
                                sWhereClause_PlugIn = sWhereClause_PlugIn.ToLower().Replace(" where ", " AND ");
                                sWhereClause_PlugIn = sWhereClause_PlugIn.Trim();
                                if (sWhereClause_PlugIn.ToLower().EndsWith(" and"))
                                    sWhereClause_PlugIn = sWhereClause_PlugIn.Substring(0, sWhereClause_PlugIn.Length - 4);
                                sWhereClause_PlugIn = " " + sWhereClause_PlugIn + " ";
                            }

                            if (chkLatest.Checked)
                            {
                                // With Hyper-V catalog entries loaded, the latest is the highest
                                // HyperVCatID among Status 2 rows. If that maximum is not
                                // positive, no statement is built and strUpdateQry stays empty
                                // when passed to set_Data.
                                if (lstHypeVCat.Count > 0)
                                {
                                    long lngMaxID = lstHypeVCat.Max(x => x.HyperVCatID);

                                    if (lngMaxID > 0)
                                    {
                                        strUpdateQry = "UPDATE [CATALOG] SET " + sStatus + " WHERE [STATUS] = 2 AND HyperVCatID = "
                                            + @lngMaxID + sWhereClause_PlugIn;
                                    }
                                }
                                else
                                {
                                    // Without entries in lstHypeVCat, the latest row per group is
                                    // found by MAX(ID). Every row sharing its [SubFolder] is
                                    // flagged.
                                    strUpdateQry = "UPDATE [CATALOG] SET " + sStatus + " WHERE [BBCatID] = 0 AND [SubFolder] IN "
                                        + " (SELECT [SubFolder] FROM [CATALOG] WHERE [ID] IN (SELECT MAX([ID]) AS ID FROM [CATALOG] "
                                        + sPath + " (LPathID = 0 OR LPathID IS NULL) AND ([Status] = 2) GROUP BY " + sGroupBy_Field
                                        + ")) " + sWhereClause_PlugIn;
                                }
                            }
                            else if (chkExceptLatest.Checked)
                            {
                                if (lstHypeVCat.Count > 0)
                                {
                                    long lngMaxID = lstHypeVCat.Max(x => x.HyperVCatID);

                                    long lngFullRefID = 0;
                                    // lngMaxID was taken from the same list, so First finds a
                                    // matching entry.
                                    HyperVCatalog objHypeVCat = lstHypeVCat.First(x => x.HyperVCatID == @lngMaxID);
                                    if (objHypeVCat != null)
                                    {
                                        lngFullRefID = objHypeVCat.FullRefID;
                                    }

                                    if (lngMaxID > 0)
                                    {
                                        strUpdateQry = "UPDATE [CATALOG] SET " + sStatus + " WHERE [STATUS] = 2 AND HyperVCatID != "
                                            + @lngMaxID + sWhereClause_PlugIn;

                                        // Both the newest entry and the one named by its FullRefID
                                        // are excluded. With a maximum of 9 and a FullRefID of 5,
                                        // Status 2 rows of every other HyperVCatID are flagged.
                                        if(lngFullRefID > 0)
                                            strUpdateQry = "UPDATE [CATALOG] SET " + sStatus + " WHERE [STATUS] = 2 AND HyperVCatID != "
                                            + @lngMaxID + " AND HyperVCatID != " + @lngFullRefID + sWhereClause_PlugIn;
                                    }
                                }
                                else
                                {
                                    strSetNameFilter = strSetNameFilter.Replace("C.", "");
                                    // The fallback for all-but-latest flags rows whose [Extension]
                                    // occurs among the non-latest rows of the selection.
                                    strUpdateQry = "UPDATE [CATALOG] SET " + sStatus + " WHERE [BBCatID] = 0 AND LPathID = 0" + strSetNameFilter + " AND [Extension] IN "
                                        + " (SELECT [Extension] FROM [CATALOG] WHERE [ID] IN (SELECT [ID] FROM [CATALOG] WHERE [BBCatID] = 0 AND LPathID = 0 "
                                        + strSetNameFilter + " AND [ID] NOT IN (SELECT MAX([ID]) AS ID FROM [CATALOG] " + sPath + " (LPathID = 0 OR LPathID IS NULL) "
                                        + " AND ([Status] = 2) GROUP BY " + sGroupBy_Field
                                        + ")))" + sWhereClause_PlugIn;
                                }
                            }
                        }
                    }
                }

                // With Filters.Resume_Delete set, nothing is written, and Manager.UpdateInProgress
                // and SubStatus are left unchanged.
                if (!Filters.Resume_Delete)
                {
                    // Lets the form process pending messages, such as the status text, before the
                    // update runs on this thread.
                    Application.DoEvents();
                    // The return value of set_Data is treated as the affected-row count, and it is
                    // used only for logging.
                    int intRowsAffected = set_Data(strUpdateQry);

                    // Rows under long paths are handled only for ordinary file selections, and
                    // they get the path-only clause.
                    if (!bIsPlugIn)
                    {
                        update_LongPaths(bStatus, strPathFilter);
                    }

                    if (intRowsAffected > 0)
                    {
                        if (bStatus)
                            Manager.WriteLog("Files marked - " + intRowsAffected);
                        else
                            Manager.WriteLog("Files unmarked - " + intRowsAffected);
                    }

                    if (Filters.REVERSE_SPLIT)
                    {
                        Manager.WriteLog("bIsPlugIn : " + bIsPlugIn.ToString() + "; sPath : " + sPath);

                        // For ordinary files, the path-only clause replaces the combined clause,
                        // so update_BBCatalog receives it as its sPlugIn argument with bPlugIn
                        // false.
                        if(!bIsPlugIn)   
                            sPath = strPathFilter;

                        update_BBCatalog(bStatus, Manager.Filters_Filename, sPath,bIsPlugIn);

                        if (intRowsAffected > 0)
                        {
                            if (bStatus)
                                Manager.WriteLog("Files marked - " + intRowsAffected);
                            else
                                Manager.WriteLog("Files unmarked - " + intRowsAffected);
                        }
                    }

                    // The Hyper-V tail built above is passed on, so the Hyper-V catalog step sees
                    // the same conditions.
                    if (sPlugIn.Contains("[Plugin] LIKE 'Hyperv%'"))
                        LoadHyperVCatalogInfo(bStatus, sWhereClause_PlugIn);

                    // The in-progress flag is cleared first. After a 500 ms pause of this thread,
                    // SubStatus is set to "BindGrid" for code that watches Manager.
                    Manager.UpdateInProgress = false;
                    Thread.Sleep(500);
                    Manager.SubStatus = "BindGrid";
                }
            }
            catch (Exception exc)
            {
                // When an exception is caught, the steps after the failing one are skipped,
                // including resetting Manager.UpdateInProgress.
                Manager.WriteLog("Excp(MarkFilesForRestore) - " + exc.Message.ToString());
            }
        }
        /// <summary>
        /// Flags Status 2 CATALOG rows whose LPathID points to LONGPATHS256 rows that match the
        /// path and filename filters. The full path there is SourceFolder + '\' + SourceFile. The
        /// date and backup-location filters apply to the outer CATALOG update.
        /// </summary>
        private void update_LongPaths(bool bStatus, string sLPFilename)
        {
            Manager.WriteLog("CALLING update_LongPaths()..." + sLPFilename);
            try
            {
                string strUpdateQry = "";
                string strSetNameFilter = "";
                if(Manager.SetNameID > 0)
                    strSetNameFilter = " SetNameID = " + Manager.SetNameID;
                string strPathFilter = "";
                if(!string.IsNullOrEmpty(sLPFilename))
                {
                    // The leading WHERE is dropped, and [FileName] is mapped to the joined path. "
                    // WHERE ([FileName] LIKE N'C:\A\%') " becomes "((SourceFolder + '\' +
                    // SourceFile) LIKE N'C:\A\%')".
                    sLPFilename = sLPFilename.Trim();
                    if (sLPFilename.StartsWith("WHERE"))
                        sLPFilename = sLPFilename.Replace("WHERE", "");
                    sLPFilename = sLPFilename.Replace("[FileName]", "(SourceFolder + '\\' + SourceFile)");
                    strPathFilter = sLPFilename;
                }

                if(!string.IsNullOrEmpty(Manager.Filters_Filename))
                {
                    if (!string.IsNullOrEmpty(strPathFilter))
                    {
                        // The filename filter is ORed with the path clause. ToLower is needed so
                        // that "[filename]" can be found regardless of case, but it also
                        // lowercases the literal values.
                        strPathFilter = "(" + strPathFilter + " OR (" + Manager.Filters_Filename.ToLower().Replace("[filename]", "([SourceFolder] + '\\' + [SourceFile])") + "))";
                    }
                    else
                        strPathFilter = "(" + Manager.Filters_Filename.ToLower().Replace("[filename]", "([SourceFolder] + '\\' + [SourceFile])") + ")";
                }

                try
                {
                    // Restores the upper-case N prefix of Unicode literals that ToLower changed.
                    strPathFilter = strPathFilter.Replace(" like n'", " LIKE N'");
                }
                catch
                {
                    //Ignore error
                }

                // The set filter is followed by AND only when a path filter comes after it.
                if(!string.IsNullOrEmpty(strPathFilter))
                    if(!string.IsNullOrEmpty(strSetNameFilter))
                        strSetNameFilter = strSetNameFilter + " AND ";

                string strCatalogFilters = "";

                // The date and backup-location filters are combined into one " AND ..." suffix for
                // the outer CATALOG statement.
                if (!string.IsNullOrEmpty(Manager.Filters_Date))
                    strCatalogFilters = Manager.Filters_Date;

                if (!string.IsNullOrEmpty(Manager.Filters_BkupLoc))
                    if (!string.IsNullOrEmpty(strCatalogFilters))
                        strCatalogFilters = strCatalogFilters + " AND " + Manager.Filters_BkupLoc;
                    else
                        strCatalogFilters = Manager.Filters_BkupLoc;

                if (!string.IsNullOrEmpty(strCatalogFilters))
                    strCatalogFilters = " AND " + strCatalogFilters;

                string sStatus = "[Delete] = 0";
                if (bStatus)
                {
                    if (DBConn.DB_Type == (int)DBConn.enumDBType.TYPE_ACCESS)
                        sStatus = "[Delete] = -1";
                    else
                        sStatus = "[Delete] = 1";
                }


                string strCondition = "";

                // This WHERE applies to LONGPATHS256. With neither a set nor a path filter, the
                // subquery is unfiltered.
                if(!string.IsNullOrEmpty(strSetNameFilter) || !string.IsNullOrEmpty(strPathFilter))
                    strCondition = " WHERE " + strSetNameFilter + strPathFilter;

                string strSetNameID = "";

                // Restricts the outer update to the set in the all-but-latest query.
                if(Manager.SetNameID > 0)
                    strSetNameID = " AND SetNameID = " + Manager.SetNameID + " ";

                Manager.WriteLog("CatalogFilters - " + strCatalogFilters);

                if (DBConn.DB_Type == (int)DBConn.enumDBType.TYPE_SQL)
                {
                    // MAX(LPathID) per full path counts as the latest. If LPathIDs 3 and 8 share a
                    // path, only rows pointing to 8 are flagged.
                    if (chkLatest.Checked)
                        strUpdateQry = "UPDATE [CATALOG] SET " + sStatus + " WHERE ([Status] = 2) AND LPathID IN "
                        + " ( SELECT MAX(LPathID) FROM LONGPATHS256 " + strCondition + " GROUP BY (SourceFolder + '\\' + SourceFile)) "
                        + strCatalogFilters;
                    else if (chkExceptLatest.Checked)
                    {
                        // All-but-latest reuses strCondition inside the subquery and appends AND,
                        // or WHERE when strCondition is empty.
                        strUpdateQry = "UPDATE [CATALOG] SET " + sStatus + " WHERE ([Status] = 2) " + strSetNameID + " AND LPathID IN "
                    + " ( SELECT LPathID FROM LONGPATHS256 " + strCondition
                    + (string.IsNullOrEmpty(strCondition) ? " WHERE" : " AND") + " LPathID NOT IN ( SELECT MAX(LPathID) FROM LONGPATHS256 " + strCondition + " GROUP BY (SourceFolder + '\\' + SourceFile))) "
                    + strCatalogFilters;
                    }
                    else
                        strUpdateQry = "UPDATE [CATALOG] SET " + sStatus + " WHERE ([Status] = 2) AND LPathID IN "
                    + " ( SELECT LPathID FROM LONGPATHS256 " + strCondition + ") "
                    + strCatalogFilters;
                }
                else //MDB
                {
                    // Access uses Last, which takes the value from the last row of each group
                    // rather than the largest one.
                    if (chkLatest.Checked)
                        strUpdateQry = "UPDATE [CATALOG] SET " + sStatus + " WHERE ([Status] = 2) AND LPathID IN "
                        + " ( SELECT Last(LPathID) FROM LONGPATHS256 " + strCondition + " GROUP BY (SourceFolder + '\\' + SourceFile)) "
                        + strCatalogFilters;
                    else if (chkExceptLatest.Checked)
                    {
                        strUpdateQry = "UPDATE [CATALOG] SET " + sStatus + " WHERE ([Status] = 2) " + strSetNameID + " AND LPathID IN "
                    + " ( SELECT LPathID FROM LONGPATHS256 " + strCondition
                    + (string.IsNullOrEmpty(strCondition) ? " WHERE" : " AND") + " LPathID NOT IN ( SELECT Last(LPathID) FROM LONGPATHS256 " + strCondition + " GROUP BY (SourceFolder + '\\' + SourceFile))) "
                    + strCatalogFilters;
                    }
                    else
                        strUpdateQry = "UPDATE [CATALOG] SET " + sStatus + " WHERE ([Status] = 2) AND LPathID IN "
                    + " ( SELECT LPathID FROM LONGPATHS256 " + strCondition + ") "
                    + strCatalogFilters;
                }

                int intRowsAffected = set_Data(strUpdateQry);

                if (intRowsAffected > 0)
                {
                    if (bStatus)
                        Manager.WriteLog("LPFiles marked - " + intRowsAffected);
                    else
                        Manager.WriteLog("LPFiles unmarked - " + intRowsAffected);
                }
            }
            catch (Exception exc)
            {
                Manager.WriteLog("Excp(update_LongPaths) - " + exc.Message.ToString());
            }
        }

        /// <summary>
        /// Like update_LongPaths, except that the Status 2 test sits inside the LONGPATHS256
        /// subquery. All-but-latest picks MIN (First on Access) per path rather than excluding the
        /// latest. With LPathIDs 3, 5 and 8 on one path, latest flags 8 and all-but-latest flags 3.
        /// </summary>
        private void update_LongPaths_OLD(bool bStatus, string sLPFilename)
        {
            Manager.WriteLog("CALLING update_LongPaths()..." + sLPFilename);
            try
            {
                string strUpdateQry = "";
                string strSetNameFilter = "";
                if(Manager.SetNameID > 0)
                    strSetNameFilter = " SetNameID = " + Manager.SetNameID;

                string strPathFilter = "";
                if(!string.IsNullOrEmpty(sLPFilename))
                {
                    sLPFilename = sLPFilename.Trim();
                    if (sLPFilename.StartsWith("WHERE"))
                        sLPFilename = sLPFilename.Replace("WHERE", "");
                    sLPFilename = sLPFilename.Replace("[FileName]", "(SourceFolder + '\\' + SourceFile)");
                    strPathFilter = sLPFilename;
                }

                if(!string.IsNullOrEmpty(Manager.Filters_Filename))
                {
                    if (!string.IsNullOrEmpty(strPathFilter))
                    {
                        strPathFilter = "(" + strPathFilter + " OR (" + Manager.Filters_Filename.ToLower().Replace("[filename]", "([SourceFolder] + '\\' + [SourceFile])") + "))";
                    }
                    else
                        strPathFilter = "(" + Manager.Filters_Filename.ToLower().Replace("[filename]", "([SourceFolder] + '\\' + [SourceFile])") + ")";
                }

                try
                {
                    strPathFilter = strPathFilter.Replace(" like n'", " LIKE N'");
                }
                catch
                {
                    //Ignore error
                }

                if(!string.IsNullOrEmpty(strPathFilter))
                    if(!string.IsNullOrEmpty(strSetNameFilter))
                        strSetNameFilter = strSetNameFilter + " AND ";

                string strCatalogFilters = "";

                if (!string.IsNullOrEmpty(Manager.Filters_Date))
                    strCatalogFilters = Manager.Filters_Date;

                if (!string.IsNullOrEmpty(Manager.Filters_BkupLoc))
                    if (!string.IsNullOrEmpty(strCatalogFilters))
                        strCatalogFilters = strCatalogFilters + " AND " + Manager.Filters_BkupLoc;
                    else
                        strCatalogFilters = Manager.Filters_BkupLoc;

                if (!string.IsNullOrEmpty(strCatalogFilters))
                    strCatalogFilters = " AND " + strCatalogFilters;

                string sStatus = "[Delete] = 0";
                if (bStatus)
                {
                    if (DBConn.DB_Type == (int)DBConn.enumDBType.TYPE_ACCESS)
                        sStatus = "[Delete] = -1";
                    else
                        sStatus = "[Delete] = 1";
                }


                string strCondition = "";

                // Every branch filters LONGPATHS256 on Status 2, with the set and path conditions
                // added after it when present.
                if(!string.IsNullOrEmpty(strSetNameFilter) || !string.IsNullOrEmpty(strPathFilter))
                    strCondition = " WHERE ([Status] = 2) AND " + strSetNameFilter + strPathFilter;
                else
                    strCondition = " WHERE ([Status] = 2) ";
                
                if (DBConn.DB_Type == (int)DBConn.enumDBType.TYPE_SQL)
                {
                    if (chkLatest.Checked)
                        strUpdateQry = "UPDATE [CATALOG] SET " + sStatus + " WHERE LPathID IN "
                        + " ( SELECT MAX(LPathID) FROM LONGPATHS256 " + strCondition + " GROUP BY (SourceFolder + '\\' + SourceFile)) "
                        + strCatalogFilters;
                    else if (chkExceptLatest.Checked)
                        strUpdateQry = "UPDATE [CATALOG] SET " + sStatus + " WHERE LPathID IN "
                        + " ( SELECT MIN(LPathID) FROM LONGPATHS256 " + strCondition + " GROUP BY (SourceFolder + '\\' + SourceFile)) "
                    + strCatalogFilters;
                    else
                        strUpdateQry = "UPDATE [CATALOG] SET " + sStatus + " WHERE LPathID IN "
                    + " ( SELECT LPathID FROM LONGPATHS256 " + strCondition + ") "
                    + strCatalogFilters;
                }
                else //MDB
                {
                    if (chkLatest.Checked)
                        strUpdateQry = "UPDATE [CATALOG] SET " + sStatus + " WHERE LPathID IN "
                        + " ( SELECT Last(LPathID) FROM LONGPATHS256 " + strCondition + " GROUP BY (SourceFolder + '\\' + SourceFile)) "
                        + strCatalogFilters;
                    else if (chkExceptLatest.Checked)
                        strUpdateQry = "UPDATE [CATALOG] SET " + sStatus + " WHERE LPathID IN "
                        + " ( SELECT First(LPathID) FROM LONGPATHS256 " + strCondition + " GROUP BY (SourceFolder + '\\' + SourceFile)) "
                    + strCatalogFilters;
                    else
                        strUpdateQry = "UPDATE [CATALOG] SET " + sStatus + " WHERE LPathID IN "
                    + " ( SELECT LPathID FROM LONGPATHS256 " + strCondition + ") "
                    + strCatalogFilters;
                }

                int intRowsAffected = set_Data(strUpdateQry);

                if (intRowsAffected > 0)
                {
                    if (bStatus)
                        Manager.WriteLog("LPFiles marked - " + intRowsAffected);
                    else
                        Manager.WriteLog("LPFiles unmarked - " + intRowsAffected);
                }
            }
            catch (Exception exc)
            {
                Manager.WriteLog("Excp(update_LongPaths) - " + exc.Message.ToString());
            }
        }
        
        /// <summary>
        /// Flags Status 2 CATALOG rows whose BBCatID is in BBCatalog rows selected by sRSFilename,
        /// which the caller passes as Manager.Filters_Filename. With bPlugIn true, sPlugIn is the
        /// plugin WHERE clause and becomes a condition on CATALOG. Otherwise it is a path clause
        /// that is added to the BBCatalog filter.
        /// </summary>
        private void update_BBCatalog(bool bStatus, string sRSFilename, string sPlugIn = "",bool bPlugIn = false)
        {
            Manager.WriteLog("CALLING update_BBCatalog()..." + sRSFilename);
            try
            {
                string strUpdateQry = "";
                string strSetNameFilter = "";
                if(Manager.SetNameID > 0)
                    strSetNameFilter = " SetNameID = " + Manager.SetNameID;
                string strPathFilter = "";
                if(!string.IsNullOrEmpty(sRSFilename))
                {
                    sRSFilename = sRSFilename.Trim();
                    if (sRSFilename.StartsWith("WHERE"))
                        sRSFilename = sRSFilename.Replace("WHERE", "");
                    strPathFilter = sRSFilename;
                }

                try
                {
                    strPathFilter = strPathFilter.Replace(" like n'", " LIKE N'");
                }
                catch
                {

                }

                string strCatalogFilters = "";

                if (!string.IsNullOrEmpty(Manager.Filters_Date))
                    strCatalogFilters = Manager.Filters_Date;

                if (!string.IsNullOrEmpty(Manager.Filters_BkupLoc))
                    if (!string.IsNullOrEmpty(strCatalogFilters))
                        strCatalogFilters = strCatalogFilters + " AND " + Manager.Filters_BkupLoc;
                    else
                        strCatalogFilters = Manager.Filters_BkupLoc;

                if (!string.IsNullOrEmpty(strCatalogFilters))
                    strCatalogFilters = " AND " + strCatalogFilters;

                string sStatus = "[Delete] = 0";
                if (bStatus)
                {
                    if (DBConn.DB_Type == (int)DBConn.enumDBType.TYPE_ACCESS)
                        sStatus = "[Delete] = -1";
                    else
                        sStatus = "[Delete] = 1";
                }


                string strCondition = "";

                // Used only by the all-but-latest query. The set and path filters are joined with
                // AND only when both exist.
                if(!string.IsNullOrEmpty(strSetNameFilter) || !string.IsNullOrEmpty(strPathFilter))
                    strCondition = " WHERE ([Status] = 2) AND " + strSetNameFilter + ((!string.IsNullOrEmpty(strSetNameFilter) && !string.IsNullOrEmpty(strPathFilter)) ? " AND " : "") + strPathFilter;
                else
                    strCondition = " WHERE ([Status] = 2) ";

                Manager.WriteLog("sSetNameFilter    - " + strSetNameFilter);
                Manager.WriteLog("sFile             - " + strPathFilter);
                Manager.WriteLog("sFile             - " + strPathFilter);
                Manager.WriteLog("sCatalogFilters   - " + strCatalogFilters);

                // From here the filters are reshaped for the other queries: the set filter gets a
                // trailing AND and the path filter a leading WHERE.
                if (!string.IsNullOrEmpty(strSetNameFilter))
                    strSetNameFilter = strSetNameFilter + " AND ";

                if(!string.IsNullOrEmpty(strPathFilter))
                    strPathFilter = " WHERE " + strPathFilter;


                string strWhereClause_Plugin = "";
                if (!string.IsNullOrEmpty(sPlugIn))
                {
                    try
                    {
                        if (bPlugIn)
                        {
                            // A clause such as " WHERE [Plugin] LIKE 'SQL Server%' AND " becomes
                            // "[Plugin] LIKE 'SQL Server%' AND ". It must end with AND because "
                            // BBCatID IN" follows it directly.
                            sPlugIn = sPlugIn.Replace("WHERE", "").Trim();
                            if (sPlugIn.ToLower().EndsWith("and"))
                                sPlugIn = sPlugIn.Substring(0, sPlugIn.Length - 4) + " AND ";
                            else
                                sPlugIn = sPlugIn + " AND ";
                        }
                        else
                        {
                            // The path clause is merged into the BBCatalog filter, with its WHERE
                            // turned into AND. sPlugIn is then cleared so it adds nothing to the
                            // CATALOG conditions.
                            strWhereClause_Plugin = sPlugIn;

                            if (!string.IsNullOrEmpty(strPathFilter))
                            {
                                if (strPathFilter.Contains("WHERE"))
                                {
                                    if (strWhereClause_Plugin.Contains("WHERE"))
                                        strPathFilter += strWhereClause_Plugin.Replace("WHERE", "AND");
                                }
                            }
                            else
                                strPathFilter = strWhereClause_Plugin;

                            sPlugIn = "";
                        }
                    }
                    catch
                    { }
                }

                string strSetNameID = "";

                // Restricts the outer update to the set in the all-but-latest query.
                if (Manager.SetNameID > 0)
                    strSetNameID = " AND SetNameID = " + Manager.SetNameID + " ";

                Manager.WriteLog("WhereClause - " + strCondition);

                if (DBConn.DB_Type == (int)DBConn.enumDBType.TYPE_SQL)
                {
                    // Rows are matched by DATESTAMP value. For the latest version they must also
                    // belong to a chosen BBCatalog; all-but-latest marks any Status 2 row with the
                    // same timestamp as a chosen row, even if it is in another BBCatalog.
                    if (chkLatest.Checked)
                        strUpdateQry = "UPDATE [CATALOG] SET " + sStatus + " WHERE ([Status] = 2) AND [DATESTAMP] IN "
                        + " ( SELECT MAX([DATESTAMP]) FROM [Catalog] WHERE " + strSetNameFilter + sPlugIn + " BBCatID IN "
                        + " ( SELECT BBCatID FROM BBCatalog " + strPathFilter + ") " + strCatalogFilters + " GROUP BY [BBCatID])"
                        + " AND " + strSetNameFilter + sPlugIn + " BBCatID IN ( SELECT BBCatID FROM BBCatalog " + strPathFilter + ") " + strCatalogFilters;
                    else if (chkExceptLatest.Checked)
                        strUpdateQry = "UPDATE [CATALOG] SET " + sStatus + " WHERE ([Status] = 2) " + strSetNameID + " AND [DATESTAMP] IN "
                        + " ( SELECT [DATESTAMP] FROM [Catalog] " + strCondition + " AND BBCatID > 0 AND [DATESTAMP] NOT IN "
                        + " ( SELECT MAX([DATESTAMP]) FROM [Catalog] WHERE " + strSetNameFilter + sPlugIn + " BBCatID IN "
                        + " ( SELECT BBCatID FROM BBCatalog " + strPathFilter + ") " + strCatalogFilters + " GROUP BY [BBCatID]))";
                    else
                        strUpdateQry = "UPDATE [CATALOG] SET " + sStatus + " WHERE ([Status] = 2) AND " + strSetNameFilter + sPlugIn
                    + " BBCatID IN ( SELECT BBCatID FROM BBCatalog " + strPathFilter + ") " + strCatalogFilters;
                }
                else //MDB
                {
                    // On Access, Last([DATESTAMP]) per BBCatID takes the value from each group's
                    // last row in place of MAX.
                    if (chkLatest.Checked)
                        strUpdateQry = "UPDATE [CATALOG] SET " + sStatus + " WHERE ([Status] = 2) AND [DATESTAMP] IN "
                        + " ( SELECT Last([DATESTAMP]) FROM [Catalog] WHERE " + strSetNameFilter + sPlugIn + " BBCatID IN "
                        + " ( SELECT BBCatID FROM BBCatalog " + strPathFilter + ") " + strCatalogFilters + " GROUP BY [BBCatID])"
                        + " AND " + strSetNameFilter + sPlugIn + " BBCatID IN ( SELECT BBCatID FROM BBCatalog " + strPathFilter + ") " + strCatalogFilters;
                    else if (chkExceptLatest.Checked)
                        strUpdateQry = "UPDATE [CATALOG] SET " + sStatus + " WHERE ([Status] = 2) " + strSetNameID + " AND [DATESTAMP] IN "
                        + " ( SELECT [DATESTAMP] FROM [Catalog] " + strCondition + " AND BBCatID > 0 AND [DATESTAMP] NOT IN "
                        + " ( SELECT Last([DATESTAMP]) FROM [Catalog] WHERE " + strSetNameFilter + sPlugIn + " BBCatID IN "
                        + " ( SELECT BBCatID FROM BBCatalog " + strPathFilter + ") " + strCatalogFilters + " GROUP BY [BBCatID]))";
                    else
                        strUpdateQry = "UPDATE [CATALOG] SET " + sStatus + " WHERE ([Status] = 2) AND " + strSetNameFilter + sPlugIn
                    + " BBCatID IN ( SELECT BBCatID FROM BBCatalog " + strPathFilter + ") " + strCatalogFilters;
                }

                // The row count is used only for the log lines.
                int intRowsAffected = set_Data(strUpdateQry);

                if (intRowsAffected > 0)
                {
                    if (bStatus)
                        Manager.WriteLog("RSFiles marked - " + intRowsAffected);
                    else
                        Manager.WriteLog("RSFiles unmarked - " + intRowsAffected);
                }
            }
            catch (Exception exc)
            {
                Manager.WriteLog("Excp(update_BBCatalog) - " + exc.Message.ToString());
            }
        }
	}
}
