/*
 * Loads the folder list for a backup set into dtFolders and turns it into the selection tree on
 * tvwSelection. Try_Binding_Tree runs the bind query, appends long-path and reverse-split folders,
 * and rewrites plug-in rows (SQL Server, Full Image Backup, Hyper-V, VMBackup, Exchange Server)
 * into the form Try_New expects. It then projects the table into lstFolders. Bind_Folders hands
 * lstFolders to Try_New, which makes plug-in rows their own root nodes and nests plain paths,
 * split on backslashes, under the strTopNode root. Try_Binding_Tree must run before Bind_Folders,
 * because Bind_Folders reads dtFolders and lstFolders and does not reload them. Checking a node
 * runs Folders_Check through tvwSelection_AfterCheck, and UpdateFiles passes child node names to
 * MarkFilesForDelete.
 */
#pragma warning disable 1587

#region Using Directives
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Data;
using System.Drawing;
using System.Windows.Forms;
using Delimon.Win32.IO;
#endregion

namespace FenneFen
{
    public partial class DeleteUI : Form
    {
        #region Try_Binding_Tree
        /// <summary>
        /// Method to Bind Folders
        /// </summary>
        public void Try_Binding_Tree()
        {
            // The outer catch logs under "Excp(Try_Binding_Tree)" and returns. An exception at any
            // later step leaves dtFolders and lstFolders as far as they got, and SubStatus is not
            // moved to "Bind Folders".
            try
            {
                Manager.SubStatus = "Load Folders Started";
                Manager.WriteLog("Calling Try_Binding_Tree()...");

                try
                {
                    // The bind query runs once. If it returns null or no rows,
                    // Update_FileIndex_BMR is called and the same query runs one more time, with
                    // no further retry. Exceptions here are swallowed.
                    dtFolders = get_Data(sQuery_BindTree);
                    if (dtFolders == null)
                    {
                        Update_FileIndex_BMR();
                        dtFolders = get_Data(sQuery_BindTree);
                    }
                    else if (dtFolders.Rows.Count == 0)
                    {
                        Update_FileIndex_BMR();
                        dtFolders = get_Data(sQuery_BindTree);
                    }
                }
                catch (Exception)
                {
                }

                Manager.WriteLog("Folders count - " + dtFolders.Rows.Count);

                try
                {
                    // Long-path folders are appended before the plug-in rows are rewritten below.
                    // Each helper has its own empty catch, so a failure in one does not stop the
                    // other from running.
                    get_LongPathFolders(Manager.SetNameID);
                }
                catch { }

                try
                {
                    // Reverse-split folders are added only when Filters.REVERSE_SPLIT is set.
                    if (Filters.REVERSE_SPLIT)
                        get_RSplitFolders(Manager.SetNameID);
                }
                catch { }

                // Folders_Count is taken after the long-path and reverse-split rows are added but
                // before plug-in rows are collapsed, so it can differ from the final lstFolders
                // count. Try_New shows it as the "of #m" total in its binding status.
                Manager.Folders_Count = dtFolders.Rows.Count;
                Manager.WriteLog("Qry executed - " + Manager.Folders_Count);

                if (dtFolders != null && dtFolders.Rows.Count > 0)
                {
                    try
                    {
                        // Every row typed 'SQL Server' is deleted and replaced by one row with
                        // "SQL Server" in columns 0 and 1, which the rest of this code treats as
                        // folder name and plug-in type. For example, three SQL Server database
                        // rows become one, so the tree shows a single SQL Server node.
                        DataRow[] drSQL = dtFolders.Select("IsPlugIn='SQL Server'");

                        if (drSQL.Length != 0)
                        {
                            foreach (DataRow dr in drSQL)
                            {
                                dr.Delete();
                            }

                            DataRow drNew = dtFolders.NewRow();
                            drNew[0] = "SQL Server";
                            drNew[1] = "SQL Server";
                            dtFolders.Rows.Add(drNew);
                            // AcceptChanges commits both the deletions and the added row, so the
                            // deleted rows drop out of Rows and out of the Select calls that
                            // follow.
                            dtFolders.AcceptChanges();
                        }
                    }
                    catch (Exception exx)
                    {
                        Manager.WriteLog("Excp(FIB) " + exx.Message.ToString());
                    }

                    try
                    {
                        // Full Image Backup rows are collapsed into one row in the same way as the
                        // SQL Server rows.
                        DataRow[] drFIB = dtFolders.Select("IsPlugIn='Full Image Backup'");

                        if (drFIB.Length != 0)
                        {
                            foreach (DataRow dr in drFIB)
                            {
                                dr.Delete();
                            }

                            DataRow drNew = dtFolders.NewRow();
                            drNew[0] = "Full Image Backup";
                            drNew[1] = "Full Image Backup";
                            dtFolders.Rows.Add(drNew);
                            dtFolders.AcceptChanges();
                        }
                    }
                    catch (Exception ex)
                    {
                        Manager.WriteLog("Excp(FIB) " + ex.Message.ToString());
                    }

                    try
                    {
                        string sNewFN = "";
                        // Hyper-V rows depend on the backup set combo text. When it reads
                        // "hyper-v" (trimmed, any case), the rows stay and their type is
                        // rewritten. Otherwise they are deleted and rebuilt from the file names
                        // returned by get_Filename_For_Plugin("Hyperv").
                        DataRow[] drHPV = dtFolders.Select("IsPlugIn='Hyperv'");

                        if (drHPV.Length != 0)
                        {
                            if (cmbBackupset.Text.Trim().ToLower() == "hyper-v")
                            {
                                foreach (DataRow dr in drHPV)
                                {
                                    sNewFN = dr[0].ToString();

                                    dr[0] = sNewFN;
                                    // The type changes from 'Hyperv' to 'Hyper-V', which is the
                                    // exact string Try_New matches to group these rows under one
                                    // shared Hyper-V root.
                                    dr[1] = "Hyper-V";
                                }
                            }
                            else
                            {
                                foreach (DataRow dr in drHPV)
                                {
                                    dr.Delete();
                                }

                                // When bLoadCustom is set, the status text comes from langfile
                                // through getcultureText, with the English text passed as its
                                // fallback argument.
                                if (bLoadCustom)
                                    AddStatus(getcultureText(langfile, "GarleVik", "statusMSG37", "Loading Hyper-V files") + "...");
                                else AddStatus("Loading Hyper-V files...");
                                // Each row of the returned table adds one folder row, taken from
                                // its first column and typed "Hyper-V".
                                DataTable dtFN = get_Filename_For_Plugin("Hyperv");

                                if (dtFN != null)
                                {
                                    if (dtFN.Rows.Count > 0)
                                    {
                                        for (int I = 0; I < dtFN.Rows.Count; I++)
                                        {
                                            sNewFN = dtFN.Rows[I].ItemArray[0].ToString();
                                            DataRow drNew = dtFolders.NewRow();
                                            drNew[0] = sNewFN;
                                            drNew[1] = "Hyper-V";
                                            dtFolders.Rows.Add(drNew);
                                            // AcceptChanges runs after each added row. On the
                                            // first pass it also commits the deletions made above.
                                            dtFolders.AcceptChanges();
                                        }
                                    }
                                }
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        Manager.WriteLog("Excp(Hyper-V) " + ex.Message.ToString());
                    }

                    try
                    {
                        string sNewFN = "";
                        // VMBackup rows follow the same rule as Hyper-V, keyed on the combo text
                        // "vmware". Either way, names get the "VMware - " prefix; for example
                        // "vm01" becomes "VMware - vm01".
                        DataRow[] drVMB = dtFolders.Select("IsPlugIn='VMBackup'");

                        if (drVMB.Length != 0)
                        {
                            if (cmbBackupset.Text.Trim().ToLower() == "vmware")
                            {
                                foreach (DataRow dr in drVMB)
                                {
                                    sNewFN = dr[0].ToString();
                                    // Try_New uses FolderName as the node text for VMBackup rows,
                                    // so this prefixed name is what the tree shows as a root.
                                    dr[0] = "VMware - " + sNewFN;
                                    dr[1] = "VMBackup";
                                }
                            }
                            else
                            {
                                foreach (DataRow dr in drVMB)
                                {
                                    dr.Delete();
                                }
                                if(bLoadCustom)
                                    AddStatus(getcultureText(langfile, "GarleVik", "statusMSG38", "Loading VMWare files") + "...");
                                else AddStatus("Loading VMWare files...");
                                // The replacement rows come from
                                // get_Filename_For_Plugin("VMBackup"). Each name in its first
                                // column gets the same prefix and the type "VMBackup".
                                DataTable dtFN = get_Filename_For_Plugin("VMBackup");

                                if (dtFN != null)
                                {
                                    if (dtFN.Rows.Count > 0)
                                    {
                                        for (int I = 0; I < dtFN.Rows.Count; I++)
                                        {
                                            sNewFN = dtFN.Rows[I].ItemArray[0].ToString();
                                            DataRow drNew = dtFolders.NewRow();
                                            drNew[0] = "VMware - " + sNewFN;
                                            drNew[1] = "VMBackup";
                                            dtFolders.Rows.Add(drNew);
                                            dtFolders.AcceptChanges();
                                        }
                                    }
                                }
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        Manager.WriteLog("Excp(VMBackup) " + ex.Message.ToString());
                    }

                    try
                    {
                        // Exchange rows are reduced to distinct paths of the form "Exchange
                        // Server\MailBoxes\<rest>". For example, "C:\x\Exchange
                        // Server\MailBoxes\DB1" is cut at "Exchange Server", stripped to "DB1" and
                        // stored again as "Exchange Server\MailBoxes\DB1". A name without
                        // "Exchange Server" makes IndexOf return -1, Substring throws, and the
                        // catch below logs it.
                        DataRow[] drExchange = dtFolders.Select("IsPlugIn='Exchange Server'");

                        List<string> lstValue = new List<string>();
                        string DBName = "";

                        if (drExchange.Length != 0)
                        {
                            foreach (DataRow dr in drExchange)
                            {
                                if (dr["IsPlugIn"].ToString() == "Exchange Server")
                                {
                                    DBName = dr["FolderName"].ToString();
                                    DBName = DBName.Substring(DBName.IndexOf("Exchange Server"));
                                    DBName = DBName.Replace("Exchange Server\\MailBoxes\\", "");
                                    // The Contains check removes duplicates, so two rows for the
                                    // same database produce a single list entry. Each source row
                                    // is deleted once its path is recorded.
                                    if (!lstValue.Contains(@"Exchange Server\MailBoxes\" + DBName)) lstValue.Add(@"Exchange Server\MailBoxes\" + DBName);
                                    dr.Delete();
                                }
                            }

                            if (lstValue.Count > 0)
                            {
                                foreach (string str in lstValue)
                                {
                                    // Each distinct path becomes a new row typed "Exchange
                                    // Server". Try_New later splits it on backslashes under one
                                    // shared Exchange root.
                                    DataRow drNew = dtFolders.NewRow();
                                    drNew[0] = str;
                                    drNew[1] = "Exchange Server";
                                    dtFolders.Rows.Add(drNew);
                                    dtFolders.AcceptChanges();
                                }
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        Manager.WriteLog("Excp(VMBackup) " + ex.Message.ToString());
                    }

                    // When more than 100000 rows remain, Shrink_DB is called before the list is
                    // built.
                    if (dtFolders.Rows.Count > 100000)
                        Shrink_DB();

                    Manager.WriteLog("dtFolders - " + dtFolders.Rows.Count);
                    // Each row becomes a Folders item, read by the column names FolderName and
                    // IsPlugIn. Field<string> returns null for DBNull values.
                    lstFolders = dtFolders.AsEnumerable().Select(r => new Folders { FolderName = r.Field<string>("FolderName"), PlugInType = r.Field<string>("IsPlugIn") }).ToList();
                    Manager.WriteLog("lstFolders1 - " + lstFolders.Count);
                    // Only items whose name and type are both empty strings are removed. Items
                    // holding null do not match == "" and so they stay in the list.
                    if (lstFolders.Count > 0)
                        lstFolders.RemoveAll(item => item.FolderName == "" && item.PlugInType == "");
                    Manager.WriteLog("lstFolders2 - " + lstFolders.Count);
                }
                else
                {
                    // With no rows, the no-data message is logged and shown in the status bar.
                    // lstFolders is not rebuilt on this path.
                    Manager.WriteLog(sGridSearch_NoData_Msg);
                    AddStatus(sGridSearch_NoData_Msg);
                }
                // "Bind Folders" is set on both branches as the marker for the next stage.
                Manager.SubStatus = "Bind Folders";
            }
            catch (Exception ex)
            {
                Manager.WriteLog("Excp(Try_Binding_Tree) - " + ex.Message.ToString());
            }
        }

        /// <summary>
        /// Reads distinct SourceFolder values from LongPaths256, limited to the set when its ID is
        /// positive. It strips a single trailing backslash from each value and appends it to
        /// dtFolders as a one-value row.
        /// </summary>
        void get_LongPathFolders(long lngSetNameID)
        {
            string strFold = string.Empty;
            string strTst = string.Empty;
            try
            {
                string sQuery = "";

                Manager.WriteLog("Calling get_LongPathFolders()..");

                if (lngSetNameID > 0)
                    sQuery = "Select DISTINCT [SourceFolder] as [FolderName] From [LongPaths256] where [SetnameID]= " + lngSetNameID;
                else
                    sQuery = "Select DISTINCT [SourceFolder] as [FolderName] From [LongPaths256]";

                if (Filters.Resume_Delete)
                {
                    // sJoin is AND when the set-ID WHERE clause is already present, and WHERE
                    // otherwise. The Access query accepts both 1 and -1 because Access stores a
                    // true Yes/No value as -1.
                    string sJoin = (lngSetNameID > 0) ? " AND" : " WHERE";
                    if (DBConn.DB_Type == (int)DBConn.enumDBType.TYPE_ACCESS)
                        sQuery = sQuery + sJoin + " [LPathID] IN (SELECT LPathID FROM [CATALOG] WHERE (([Delete] = 1) OR ([Delete] = -1)))";
                    else
                        sQuery = sQuery + sJoin + " [LPathID] IN (SELECT LPathID FROM [CATALOG] WHERE ([Delete] = 1))";
                }

                Manager.WriteLog("sQuery - " + sQuery);

                DataTable dtLP = get_Data(sQuery);

                if (dtLP != null && dtLP.Rows.Count > 0)
                {
                    Manager.WriteLog("LPFolders count - " + dtLP.Rows.Count);
                    for (int i = 0; i < dtLP.Rows.Count; i++)
                    {
                        // A DBNull value makes this cast throw. The outer catch then ends the
                        // loop, and rows added before it stay in dtFolders.
                        strFold = (string)dtLP.Rows[i]["FolderName"];

                        if (!string.IsNullOrEmpty(strFold))
                        {
                            // Only the last character is tested. "D:\Data\" is stored as
                            // "D:\Data", while "D:\Data" is added unchanged. Rows.Add with one
                            // value fills only the first column, so these rows have no plug-in
                            // type.
                            strTst = strFold.Substring(strFold.Length - 1);
                            if (!string.IsNullOrEmpty(strTst) && strTst.Contains("\\"))
                            {
                                strFold = strFold.Substring(0, strFold.Length - 1);
                                dtFolders.Rows.Add(strFold);
                            }
                            else
                            {
                                dtFolders.Rows.Add(dtLP.Rows[i]["FolderName"]);
                            }
                        }
                    }
                }

            }
            catch (Exception ex)
            {
                Manager.WriteLog("Excp(get_LongPathFolders) - " + ex.Message.ToString());
            }
        }

        /// <summary>
        /// Reads distinct file names from BBCatalog, limited to the set when its ID is positive,
        /// and reduces each to its directory. One file is kept per directory, and each directory is
        /// appended to dtFolders as a one-value row.
        /// </summary>
        void get_RSplitFolders(long lngSetNameID)
        {
            try
            {
                string sQuery = "";

                Manager.WriteLog("Calling get_RSplitFolders()..");

                if (lngSetNameID > 0)
                    sQuery = "Select DISTINCT [Filename] as [FolderName] From [BBCatalog] WHERE [SetnameID]= " + lngSetNameID;
                else
                    sQuery = "Select DISTINCT [Filename] as [FolderName] From [BBCatalog]";

                // The same restriction to rows marked for delete as in get_LongPathFolders. It is
                // written out as two branches because the base query may or may not already end in
                // a WHERE clause.
                if (Filters.Resume_Delete)
                {
                    if (lngSetNameID > 0)
                    {
                        if (DBConn.DB_Type == (int)DBConn.enumDBType.TYPE_ACCESS)
                            sQuery = sQuery + " AND [BBCatID] IN (SELECT BBCatID FROM [CATALOG] WHERE (([Delete] = 1) OR ([Delete] = -1)))";
                        else
                            sQuery = sQuery + " AND [BBCatID] IN (SELECT BBCatID FROM [CATALOG] WHERE ([Delete] = 1))";
                    }
                    else
                    {
                        if (DBConn.DB_Type == (int)DBConn.enumDBType.TYPE_ACCESS)
                            sQuery = sQuery + " WHERE [BBCatID] IN (SELECT BBCatID FROM [CATALOG] WHERE (([Delete] = 1) OR ([Delete] = -1)))";
                        else
                            sQuery = sQuery + " WHERE [BBCatID] IN (SELECT BBCatID FROM [CATALOG] WHERE ([Delete] = 1))";
                    }
                }

                DataTable dtLP = get_Data(sQuery);

                List<Filepaths> lstFilepath = new List<Filepaths>();

                if (dtLP != null)
                {
                    if (dtLP.Rows.Count > 0)
                    {
                        for (int i = 0; i < dtLP.Rows.Count; i++)
                        {
                            // A DBNull file name becomes an empty string, and the check below then
                            // skips it.
                            string strFilepath = Convert.ToString(dtLP.Rows[i]["FolderName"] == DBNull.Value ? "" : Convert.ToString(dtLP.Rows[i]["FolderName"]));

                            if (!string.IsNullOrEmpty(strFilepath))
                            {
                                string sFolderpath = "";
                                try
                                {
                                    // Path resolves to the Delimon.Win32.IO type, since System.IO
                                    // is not imported. If the call throws, sFolderpath stays empty
                                    // and the entry is skipped. For example, "C:\a\b\f.txt" gives
                                    // "C:\a\b".
                                    sFolderpath = Path.GetDirectoryName(strFilepath);
                                }
                                catch { }

                                if (!string.IsNullOrEmpty(sFolderpath))
                                {
                                    // Any scans the whole list for each file, and the first file
                                    // seen for a directory is the one kept.
                                    if (!lstFilepath.Any(x => x.Folderpath == sFolderpath))
                                        lstFilepath.Add(new Filepaths(strFilepath, sFolderpath));
                                }
                            }
                        }

                        if (lstFilepath != null && lstFilepath.Count > 0)
                        {
                            Manager.WriteLog("lstFilepath count - " + lstFilepath.Count);
                            foreach (var dbPath in lstFilepath)
                            {
                                // Only the directory is added. The stored file path is not used
                                // beyond this point.
                                dtFolders.Rows.Add(dbPath.Folderpath);
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Manager.WriteLog("Excp(get_RSplitFolders) - " + ex.Message.ToString());
            }
        }
        #endregion




        #region Bind_Folders
        /// <summary>
        /// Method to populate TreeView with Folder structure
        /// </summary>
        public void Bind_Folders()
        {
            // Exceptions are logged under "Excp(Bind_Folders)". If one is thrown before the end,
            // the tree can stay disabled and SubStatus is not advanced.
            try
            {
                // The search text acts as the mask. Resume_Delete replaces it with "-1", which
                // Try_New treats as "check the top node".
                string _mask = txtSearchString.Text;
                if (Filters.Resume_Delete)
                    _mask = "-1";

                tvwSelection.PathSeparator = @"\";
                Manager.WriteLog("Start...");

                tvwSelection.Enabled = false;
                // The tree is built only when dtFolders has rows. Try_New reads lstFolders, not
                // the table.
                if (dtFolders != null && dtFolders.Rows.Count > 0)
                {
                    Try_New(tvwSelection, lstFolders, _mask, false);

                    // Any mask other than empty or "*.*" checks TopNode. Setting Checked raises
                    // tvwSelection_AfterCheck, unless bOTHER_EVENT_IN_PROGRESS is set.
                    if (!string.IsNullOrEmpty(_mask) && _mask != "*.*")
                        tvwSelection.TopNode.Checked = true;
                }

                Manager.WriteLog("End...");

                AddStatus("");

                tvwSelection.Enabled = true;
                // Without Resume_Delete, the stage ends at "BIND-TREE-End". With it, Status moves
                // straight on to grid binding.
                if (!Filters.Resume_Delete)
                    Manager.SubStatus = "BIND-TREE-End";
                else
                {
                    Manager.Status = "BIND-GRID";
                    Manager.SubStatus = "BindGrid";
                }
            }
            catch (Exception ex)
            {
                Manager.WriteLog("Excp(Bind_Folders) - " + ex.Message.ToString());
            }
        }

        /// <summary>
        /// Adds one node path per Folders item to treeView and updates the status text for each
        /// item. Plug-in items become their own root nodes. Plain paths are nested, one segment per
        /// level, under a root whose text is strTopNode.
        /// </summary>
        private void Try_New(TreeView treeView, List<Folders> folders, string strMask, bool bGridEvents)
        {
            try
            {
                // topNode is created for this call. It is added to the tree only when a plain
                // folder arrives and no root with the strTopNode text exists yet.
                TreeNode topNode = new TreeNode();
                TreeNode treeNode = topNode;
                treeNode.Text = strTopNode;
                int iCnt = 0;
                foreach (var folder in folders)
                {
                    try
                    {
                        tvwSelection.Enabled = false;
                        try
                        {

                            // bGridEvents picks the status message: a generic "Updating Folders"
                            // message, or a numbered "Binding (#n of #m)" message that counts
                            // items against Manager.Folders_Count.
                            if (bGridEvents)
                            {
                                if (bLoadCustom)
                                    AddStatus(getcultureText(langfile, "GarleVik", "statusMSG39", "Updating Folders, Please wait") + "...");
                                else AddStatus("Updating Folders, Please wait...");
                            }
                            else
                            {
                                iCnt++;
                                if (bLoadCustom)
                                    AddStatus(getcultureText(langfile, "GarleVik", "statusMSG29", "Binding") + " (#" + iCnt.ToString() + " of #" + Manager.Folders_Count.ToString() + ") " + getcultureText(langfile, "GarleVik", "statusMSG30", "folders, Please wait") + "...");
                                else AddStatus("Binding (#" + iCnt.ToString() + " of #" + Manager.Folders_Count.ToString() + ") folders, Please wait...");
                            }
                        }
                        catch (Exception exx)
                        {
                            Manager.WriteLog("Excp(Try_New) - " + exx.Message.ToString());
                        }

                        // A non-blank plug-in type sends the item to the plug-in branches. Items
                        // with no type go to the folder-path branch further down.
                        if (!string.IsNullOrEmpty(folder.PlugInType) && folder.PlugInType.Trim() != "")
                        {
                            if (folders.Count == 1)
                                treeView.Nodes.Remove(topNode);

                            // SQL Server, PostgreSQL and MySQL items each add a new root at image
                            // index 5. Repeated items would add repeated roots, which is why
                            // Try_Binding_Tree collapses SQL Server rows to one beforehand.
                            if (folder.PlugInType == "SQL Server")
                            {
                                TreeNode treeNode1 = new TreeNode();
                                TreeNode treeNode2 = treeNode1;
                                treeNode2.Text = folder.PlugInType;
                                treeNode2.Tag = folder.PlugInType;
                                treeView.Nodes.Add(treeNode1);
                                treeNode2.ImageIndex = 5;
                                if (!string.IsNullOrEmpty(strMask) && strMask != "*.*")
                                    treeNode2.Checked = true;
                            }
                            else if (folder.PlugInType == "PostgreSQL")
                            {
                                TreeNode treeNode1 = new TreeNode();
                                TreeNode treeNode2 = treeNode1;
                                treeNode2.Text = folder.PlugInType;
                                treeNode2.Tag = folder.PlugInType;
                                treeView.Nodes.Add(treeNode1);
                                treeNode2.ImageIndex = 5;
                                if (!string.IsNullOrEmpty(strMask) && strMask != "*.*")
                                    treeNode2.Checked = true;
                            }
                            else if (folder.PlugInType == "MySQL")
                            {
                                TreeNode treeNode1 = new TreeNode();
                                TreeNode treeNode2 = treeNode1;
                                treeNode2.Text = folder.PlugInType;
                                treeNode2.Tag = folder.PlugInType;
                                treeView.Nodes.Add(treeNode1);
                                treeNode2.ImageIndex = 5;
                                if (!string.IsNullOrEmpty(strMask) && strMask != "*.*")
                                    treeNode2.Checked = true;
                            }
                            else if (folder.PlugInType == "Full Image Backup")
                            {
                                TreeNode treeNode1 = new TreeNode();
                                TreeNode treeNode2 = treeNode1;
                                treeNode2.Text = folder.PlugInType;
                                treeNode2.Tag = folder.PlugInType;
                                treeView.Nodes.Add(treeNode1);

                                if (!string.IsNullOrEmpty(strMask) && strMask != "*.*")
                                    treeNode2.Checked = true;
                            }
                            else if (folder.PlugInType == "Hyper-V")
                            {
                                // Hyper-V items reuse any root whose text is "Hyper-V", so all
                                // Hyper-V files share one parent. Each file name is attached
                                // through AddNode, and the node it returns is the one tagged and
                                // checked.
                                TreeNode treeNode1 = new TreeNode();
                                TreeNode treeNode2 = treeNode1;
                                treeNode2.Text = "Hyper-V";
                                treeNode2.Tag = folder.PlugInType;
                                bool bFlag1 = false;
                                foreach (TreeNode tv1 in treeView.Nodes)
                                {
                                    if (tv1.Text == "Hyper-V")
                                    {
                                        treeNode2 = tv1;
                                        bFlag1 = true;
                                        break;
                                    }
                                }
                                if (!bFlag1) treeView.Nodes.Add(treeNode2);

                                treeNode2 = AddNode(treeNode2, folder.FolderName);
                                treeNode2.Tag = folder.PlugInType;
                                if (!string.IsNullOrEmpty(strMask) && strMask != "*.*")
                                    treeNode2.Checked = true;
                            }
                            else if (folder.PlugInType == "Exchange Server-Database Level")
                            {
                                TreeNode treeNode1 = new TreeNode();
                                TreeNode treeNode2 = treeNode1;
                                treeNode2.Text = folder.PlugInType;
                                treeNode2.Tag = folder.PlugInType;
                                treeView.Nodes.Add(treeNode1);

                                if (!string.IsNullOrEmpty(strMask) && strMask != "*.*")
                                    treeNode2.Checked = true;
                            }
                            else if (folder.PlugInType == "System State")
                            {
                                // System State adds its own root at image index 3.
                                TreeNode treeNode1 = new TreeNode();
                                TreeNode treeNode2 = treeNode1;
                                treeNode2.Text = folder.PlugInType;
                                treeNode2.Tag = folder.PlugInType;
                                treeView.Nodes.Add(treeNode1);
                                treeNode2.ImageIndex = 3;
                                if (!string.IsNullOrEmpty(strMask) && strMask != "*.*")
                                    treeNode2.Checked = true;
                            }
                            else if (folder.PlugInType == "VMBackup")
                            {
                                // The VMBackup root text is the folder name, such as "VMware -
                                // vm01". Each VM therefore gets its own root rather than a shared
                                // parent.
                                TreeNode treeNode1 = new TreeNode();
                                TreeNode treeNode2 = treeNode1;
                                treeNode2.Text = folder.FolderName;
                                treeNode2.Tag = folder.PlugInType;
                                treeView.Nodes.Add(treeNode1);
                                if (!string.IsNullOrEmpty(strMask) && strMask != "*.*")
                                    treeNode2.Checked = true;
                            }
                            else if (folder.PlugInType.Contains("Active Directory"))
                            {
                                TreeNode treeNode1 = new TreeNode();
                                TreeNode treeNode2 = treeNode1;
                                treeNode2.Text = folder.PlugInType;
                                treeNode2.Tag = folder.PlugInType;
                                treeView.Nodes.Add(treeNode1);
                                treeNode2.ImageIndex = 4;
                                if (!string.IsNullOrEmpty(strMask) && strMask != "*.*")
                                    treeNode2.Checked = true;
                            }
                            else if (folder.PlugInType == "Exchange Server")
                            {
                                // Exchange items find or add one "Exchange Server" root. Each
                                // backslash segment is then added beneath it through AddNode.
                                TreeNode treeNode1 = new TreeNode();
                                TreeNode treeNode2 = treeNode1;
                                treeNode2.Text = folder.PlugInType;
                                treeNode1.Tag = folder.PlugInType;
                                bool bFlag1 = false;
                                foreach (TreeNode treeNode3 in treeView.Nodes)
                                {
                                    if (treeNode3.Text == folder.PlugInType)
                                    {
                                        treeNode2 = treeNode3;
                                        bFlag1 = true;
                                        break;
                                    }
                                }
                                if (!bFlag1)
                                    treeView.Nodes.Add(treeNode1);
                                // DoEvents lets the form process pending messages during a long
                                // build. Other event handlers can therefore run before the tree is
                                // finished.
                                System.Windows.Forms.Application.DoEvents();
                                treeNode2.ImageIndex = 6;
                                string sFolder = folder.FolderName;
                                bMailbox_SubItems = true;

                                // The depth decides the mailbox mode. "Exchange
                                // Server\MailBoxes\DB1" has two backslashes, so bMailbox_SubItems
                                // becomes false: segments other than "mailboxes" pass through
                                // FirstLetterToUpper, and every node is tagged "Exchange Server".
                                // Deeper paths keep their case, and their non-mailbox nodes are
                                // tagged "Exchange Server-Folders".
                                if ((sFolder.Split('\\').Length - 1) == 2)
                                    bMailbox_SubItems = false;

                                foreach (string substring in sFolder.Split('\\'))
                                {
                                    System.Windows.Forms.Application.DoEvents();
                                    // Empty segments and the root segment itself are skipped, so
                                    // the path continues from the shared Exchange root.
                                    if (!string.IsNullOrEmpty(substring) && substring != folder.PlugInType)
                                    {
                                        if (substring != folder.PlugInType)
                                        {
                                            string sNodeText = substring;
                                            if (!bMailbox_SubItems)
                                            {
                                                if (substring.Trim().ToLower() != "mailboxes")
                                                    sNodeText = FirstLetterToUpper(substring);
                                            }
                                            treeNode2 = AddNode(treeNode2, sNodeText);

                                            if (!bMailbox_SubItems)
                                                treeNode2.Tag = folder.PlugInType;
                                            else
                                            {
                                                if (substring.Trim().ToLower() != "mailboxes")
                                                    treeNode2.Tag = folder.PlugInType + "-Folders";
                                                else
                                                    treeNode2.Tag = folder.PlugInType;
                                            }

                                            // Mailboxes nodes get image index 10, and every other
                                            // Exchange node gets 11.
                                            if (treeNode2.Text.Trim().ToLower() == "mailboxes")
                                                treeNode2.ImageIndex = 10;
                                            else
                                                treeNode2.ImageIndex = 11;
                                        }
                                    }
                                }
                            }
                        }
                        else
                        {

                            // Plain paths look for an existing root with the strTopNode text and
                            // add topNode only when none exists.
                            bool bFlag = false;
                            foreach (TreeNode tv in treeView.Nodes)
                            {
                                if (tv.Text == strTopNode)
                                {
                                    treeNode = tv;
                                    bFlag = true;
                                    break;
                                }
                            }
                            if (!bFlag)
                                treeView.Nodes.Add(topNode);
                            System.Windows.Forms.Application.DoEvents();
                            treeNode = topNode;
                            treeNode.ImageIndex = 0;
                            string sFolder = folder.FolderName;
                            // Each backslash segment goes one level deeper through AddNode. For
                            // example, "C:\Data\Docs" yields C:, then Data, then Docs, each tagged
                            // strTopNode.
                            foreach (string substring in sFolder.Split('\\'))
                            {
                                System.Windows.Forms.Application.DoEvents();
                                treeNode = AddNode(treeNode, substring);

                                treeNode.Tag = strTopNode;
                                // Segments that contain ':' (such as drive letters) or the top
                                // node text keep the default image. All other segments get image
                                // index 1.
                                if (!treeNode.Text.Contains(":") && !treeNode.Text.Contains(strTopNode))
                                {
                                    treeNode.ImageIndex = 1;
                                }
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        Manager.WriteLog("Excp(Try_New) - " + ex.Message.ToString());
                    }
                }
                // The "-1" mask set in Bind_Folders for Resume_Delete checks TopNode, which raises
                // AfterCheck on it.
                if (strMask.Contains("-1"))
                {
                    treeView.TopNode.Checked = true;
                }
            }
            catch (Exception ex)
            {
                Manager.WriteLog("Excp(Try_New) - " + ex.Message.ToString());
            }
            // This line runs after the outer try and catch, so the tree is re-enabled even when
            // the build fails.
            tvwSelection.Enabled = true;
        }

        /// <summary>
        /// Responds to a check change by starting Folders_Check for the changed node. While
        /// bOTHER_EVENT_IN_PROGRESS is true, a check change does nothing here.
        /// </summary>
        private void tvwSelection_AfterCheck(object sender, TreeViewEventArgs e)
        {
            try
            {

                if (!bOTHER_EVENT_IN_PROGRESS)
                {
                    Manager.WriteLog("Calling tvwSelection_AfterCheck()...");
                    tsProgressBar.Enabled = true;

                    // Stopwatch.Start resumes without resetting, so swElapsed keeps adding to its
                    // earlier total.
                    swElapsed.Stop();
                    swElapsed.Start();

                    // Marquee style animates on its own, so Value here does not track real
                    // progress.
                    tsProgressBar.Style = ProgressBarStyle.Marquee;
                    tsProgressBar.Minimum = 0;
                    tsProgressBar.Maximum = 100;
                    tsProgressBar.Value = 5;
                    // make the background process do its thing
                    if (!Manager.RUN_Via_SourceCode)
                    {
                        thMain = new Thread(() => Folders_Check(e));
                        thMain.Start();
                    }
                    else
                        Folders_Check(e);

                    Application.DoEvents();
                }
            }
            catch (Exception ex)
            {
                Manager.WriteLog(ex.Message.ToString(), RBException.ErrorType.InfoError);
            }
        }
        #endregion

        #region UpdateFiles
        /// <summary>
        /// Method to Update datagrid with marked for restore files
        /// </summary>
        /// <param name="tn">Selected Treeview node</param>
        /// <param name="bStatus">Checked value</param>
        public void UpdateFiles(TreeNode tn, bool bStatus, string sPlugIn)
        {
            // Collects the child node names of tn, joined by ';', and passes them to
            // MarkFilesForDelete. The names are collected only when tn is the top node and no
            // search mask is set. With a search mask an empty path is passed instead.
            try
            {
                Manager.WriteLog("Calling UpdateFiles()..");
                string selectedFolder = txtSearchString.Text.Trim();
                // UpdateInProgress is set to true before marking starts. This method does not set
                // it back.
                Manager.UpdateInProgress = true;

                if (string.IsNullOrEmpty(selectedFolder) || selectedFolder == "*.*")
                {
                    string sName = "";
                    string sFilPath = "";

                    foreach (TreeNode tr in tn.Nodes)
                    {
                        try
                        {
                            Application.DoEvents();

                            sName = tr.Text;
                            // Any "TreeNode: " text in a child name is replaced with the top node
                            // text followed by a backslash.
                            sName = sName.Replace("TreeNode: ", strTopNode + "\\");

                            // For any node other than the top node, sFilPath stays empty.
                            // MarkFilesForDelete then receives "" with the check state.
                            if (tn.Text == strTopNode)
                            {
                                sFilPath = sFilPath + sName + ";";
                            }
                        }
                        catch (Exception ex)
                        {
                            Manager.WriteLog("Excp(UpdateFiles) - " + ex.Message.ToString());
                        }
                    }

                    // Only the trailing separator is removed. For example, children "C:" and "D:"
                    // give "C:;D:;", which becomes "C:;D:". A node with no children passes "".
                    sFilPath = sFilPath.TrimEnd(';');
                    MarkFilesForDelete(sFilPath, bStatus, sPlugIn);
                }
                else
                {
                    try
                    {
                        Manager.WriteLog("SearchString is not empty - " + selectedFolder);
                        MarkFilesForDelete("", bStatus, sPlugIn);
                    }
                    catch (Exception ex)
                    {
                        Manager.WriteLog("Excp(UpdateFiles) - " + ex.Message.ToString());
                    }
                }
            }
            catch (Exception ex)
            {
                Manager.WriteLog("Excp(UpdateFiles) - " + ex.Message.ToString());
            }
        }
        #endregion

    }
}
