/*
 * Builds the folder list that the restore window shows in its selection tree, and reacts when the
 * user ticks nodes in that tree. Try_Binding_Tree loads dtFolders from the catalog, refreshing the
 * index and querying again if the first result is empty. It then appends long-path folders and,
 * when reverse split is on, folders taken from split file names, and rewrites the plug-in rows
 * before copying the table into lstFolders. Bind_Folders passes lstFolders to Try_New, which
 * builds the TreeView with one root for ordinary paths and separate top-level nodes for plug-in
 * types, so Try_Binding_Tree must run first. A check in the tree starts Folders_Check, and
 * UpdateFiles sends the checked paths to MarkFilesForRestore.
 */
using System;
using System.Collections.Generic;
using System.Data;
using Microsoft.VisualBasic;
using System.Drawing;
using System.Windows.Forms;
using ADODB;
using System.Threading;
using System.Linq;
using System.Security.AccessControl;
using System.Data.SqlClient;
using Svg;
using Npgsql;
using System.IO;
using GarleVik;

namespace GarleVik
{
	public partial class RestoreUI : System.Windows.Forms.Form
	{
		/// <summary>
		/// Each stage has its own try block, so a failure in one stage (long paths, say) is logged
		/// and the later stages still run. Progress goes out through Manager.SubStatus, from "Load
		/// Folders Started" to "Bind Folders".
		/// </summary>
		public void Try_Binding_Tree()
		{
			try
			{

				Manager.SubStatus = "Load Folders Started";
				bool _DtConnected = false;
				Manager.WriteLog("Calling Try_Binding_Tree()...");

				try
				{
					// When the query returns null or no rows, Update_FileIndex_BMR runs and the
					// query is repeated once. If that second result is still empty, the no-data
					// branch further down handles it.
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
				catch (Exception ex)
				{

				}
				
				Manager.WriteLog("Folders count - " + dtFolders.Rows.Count.ToString());

				try
				{
					// get_LongPathFolders sets Manager.SetNameID from cmbBackupset ("All" gives
					// 0), so get_RSplitFolders below receives the ID picked in the combo box. Rows
					// appended here go through the plug-in rewriting below before they reach
					// lstFolders.
					get_LongPathFolders(Manager.SetNameID);
				}
				catch (Exception ex)
				{
					Manager.WriteLog($"Excp- " + ex.Message.ToString(), 4);
				}

				try
				{
					if (Filters.REVERSE_SPLIT) get_RSplitFolders(Manager.SetNameID);
				}
				catch (Exception Ex)
				{
					Manager.WriteLog($"Excp- " + Ex.Message.ToString(), 4);
				}

				if (dtFolders == null) {
					Manager.WriteLog($"dtFolders no data.");
					return;
				}
				// Folders_Count feeds the "Binding (#j of #n)" text in Try_New. It is taken before
				// plug-in rows are collapsed or expanded, so it can differ from lstFolders.Count.
				Manager.Folders_Count = dtFolders.Rows.Count;
				Manager.WriteLog("Qry executed - " + Manager.Folders_Count);

				if ((dtFolders != null) && (dtFolders.Rows.Count > 0))
				{
					try
					{
						// Every SQL Server row is replaced by one row whose first two columns both
						// read "SQL Server", so the tree gets a single SQL Server entry however
						// many paths were cataloged. Delete only marks the rows; AcceptChanges
						// removes them and commits the new row.
						var apply = dtFolders.Select("IsPlugIn='SQL Server'");
						if (apply.Length != 0)
						{
							string sql_folder = "";
							foreach (DataRow ef in apply)
							{
								ef.Delete();
							}
							var dr = dtFolders.NewRow();
							dr[0] = "SQL Server";
							dr[1] = "SQL Server";
							dtFolders.Rows.Add(dr);
							dtFolders.AcceptChanges();
						}
					}
					catch (Exception ex)
					{
						Manager.WriteLog($"Excp(FIB) " + ex.Message.ToString());
					}

					try
					{
						// Full Image Backup rows are collapsed into one row in the same way.
						var apply = dtFolders.Select("IsPlugIn='Full Image Backup'");
						if (apply.Length != 0)
						{
							string sql_folder = "";
							foreach (DataRow ef in apply)
							{
								ef.Delete();
							}
							var dr = dtFolders.NewRow();
							dr[0] = "Full Image Backup";
							dr[1] = "Full Image Backup";
							dtFolders.Rows.Add(dr);
							dtFolders.AcceptChanges();
						}
					}
					catch (Exception ex)
					{
						Manager.WriteLog($"Excp(FIB) " + ex.Message.ToString());
					}

					try
					{
						string strFilter = "";
						// The catalog tags these rows "Hyperv", while Try_New matches "Hyper-V".
						// If the chosen backup set is itself hyper-v, the rows are kept and
						// relabelled. Otherwise they are replaced by one row for each file name
						// that get_Filename_For_Plugin returns, each labelled "Hyper-V".
						var apply = dtFolders.Select("IsPlugIn='Hyperv'");
						if (apply.Length != 0)
						{
							if (cmbBackupset.Text.Trim().ToLower() == "hyper-v")
							{
								foreach (DataRow ef in apply)
								{
									strFilter = ef[0].ToString();
									ef[0] = strFilter;
									ef[1] = "Hyper-V";
								}
							}
							else
							{
								foreach (DataRow ef in apply)
								{
									ef.Delete();
								}

								dtFolders.AcceptChanges();
								if (bLoadCustom) AddStatus(getcultureText(langfile, "GarleVik", "statusMSG37", "Loading Hyper-V files") + "...");
								else AddStatus("Loading Hyper-V files...");

								DataTable dtVMFiles = get_Filename_For_Plugin("Hyperv");
								if (dtVMFiles != null)
								{
									if (dtVMFiles.Rows.Count > 0)
									{
										for (int i = 0; i < dtVMFiles.Rows.Count; i++)
										{
											DataRow dr = dtFolders.NewRow();
											dr[0] = dtVMFiles.Rows[i].ItemArray[0].ToString();
											dr[1] = "Hyper-V";
											dtFolders.Rows.Add(dr);
											dtFolders.AcceptChanges();
										}
									}
								}
							}
						}
					}
					catch (Exception ex)
					{
						Manager.WriteLog($"Excp(Hyper-V) " + ex.Message.ToString());
					}


					try
					{
						string strFilter = "";
						// Same shape as Hyper-V, but the folder text gets a "VMware - " prefix,
						// for example "vm01" becomes "VMware - vm01". Try_New shows VMBackup rows
						// by FolderName, so this prefix is the visible node text.
						var apply = dtFolders.Select("IsPlugIn='VMBackup'");
						if (apply.Length != 0)
						{
							if (cmbBackupset.Text.Trim().ToLower() == "vmware")
							{
								foreach (DataRow ef in apply)
								{
									strFilter = ef[0].ToString();
									ef[0] = "VMware - " + strFilter;
									ef[1] = "VMBackup";
								}
							}
							else
							{
								foreach (DataRow ef in apply)
								{
									ef.Delete();
								}

								dtFolders.AcceptChanges();
								if (bLoadCustom) AddStatus(getcultureText(langfile, "GarleVik", "statusMSG38", "Loading VMWare files") + "...");
								else AddStatus("Loading VMWare files...");

								DataTable dtHyperVFiles = get_Filename_For_Plugin("VMBackup");
								if (dtHyperVFiles != null) {
									if (dtHyperVFiles.Rows.Count > 0)
									{
										for (int i = 0; i < dtHyperVFiles.Rows.Count; i++)
										{
											DataRow dr = dtFolders.NewRow();
											dr[0] = "VMware - " + dtHyperVFiles.Rows[i].ItemArray[0].ToString();
											dr[1] = "VMBackup";
											dtFolders.Rows.Add(dr);
											dtFolders.AcceptChanges();
										}
									}
								}
							}
						}
					}
					catch (Exception ex)
					{
						Manager.WriteLog($"Excp(VMBackup) " + ex.Message.ToString());
					}

					try
					{
						// Each Exchange path is cut to begin at "Exchange Server" and rebuilt
						// under "Exchange Server\MailBoxes\". For example, "D:\Exchange
						// Server\MailBoxes\box1" becomes "Exchange Server\MailBoxes\box1". A
						// FolderName without that text makes IndexOf return -1 and Substring
						// throw, so the catch below logs it and the remaining Exchange rows are
						// not rewritten.
						List<string> lstMailboxes = new List<string>();
						string strPath = "";
						var apply = dtFolders.Select("IsPlugIn='Exchange Server'");
						if (apply.Length != 0)
						{
							foreach (DataRow ef in apply)
							{
								if (ef["IsPlugIn"].ToString() == "Exchange Server")
								{
									strPath = ef["FolderName"].ToString();
									strPath = strPath.Substring(strPath.IndexOf("Exchange Server"));
									strPath = strPath.Replace("Exchange Server\\MailBoxes\\", "");
									lstMailboxes.Add("Exchange Server\\MailBoxes\\" + strPath);

									if (!lstMailboxes.Contains("Exchange Server\\MailBoxes\\" + strPath)) lstMailboxes.Add("Exchange Server\\MailBoxes\\" + strPath);

									ef.Delete();
								}
							}

							if (lstMailboxes.Count > 0)
							{
								foreach (string drow in lstMailboxes)
								{
									var dr = dtFolders.NewRow();
									dr[0] = drow;
									dr[1] = "Exchange Server";
									dtFolders.Rows.Add(dr);
									dtFolders.AcceptChanges();
								}
							}
						}
					}
					catch (Exception ex)
					{
						Manager.WriteLog($"Excp(VMBackup) " + ex.Message.ToString());
					}

					// Shrink_DB is called only when the table holds more than 100,000 rows.
					if (dtFolders.Rows.Count > 100000) Shrink_DB();
					
					Manager.WriteLog("dtFolders - " + dtFolders.Rows.Count);
					// Field<string> returns null for DBNull, so long-path rows, which set only
					// FolderName, carry a null PlugInType. Try_New treats a null PlugInType as an
					// ordinary path.
					lstFolders = dtFolders.AsEnumerable().Select(r => new Folders()
					{
						FolderName = r.Field<string>("FolderName"),
						PlugInType = r.Field<string>("IsPlugIn")
					}).ToList();

					Manager.WriteLog("lstFolders1 - " + lstFolders.Count);
					// Only entries where both fields are empty strings are dropped; entries
					// holding nulls stay in the list.
					if (lstFolders.Count > 0) lstFolders.RemoveAll(item => item.FolderName == "" && item.PlugInType == "");
					Manager.WriteLog("lstFolders2 - " + lstFolders.Count);
				}
				else
				{
					// With no rows, the set status is reset, bBindingGrid is cleared, and
					// SubStatus is marked complete only when the manager is in the BIND-GRID
					// state.
					Manager.WriteLog(sGridSearch_NoData_Msg);
					AddStatus(sGridSearch_NoData_Msg);
					try {
						Update_SetNames_Status(0, 0);
					}
					catch
					{
					}
					bBindingGrid = false;
					if (Manager.Status == "BIND-GRID") Manager.SubStatus = "BindGrid Complete";
				}
				Manager.SubStatus = "Bind Folders";
			}
			catch (Exception ex)
			{
				Manager.WriteLog($"Excp(Try_Binding_Tree) - " + ex.Message.ToString());
			}

		}

		/// <summary>
		/// Queries LongPaths256 for distinct source folders that match the search text, the chosen
		/// backup set and the date mode, and appends them to dtFolders. The lngSetNameID argument
		/// is ignored; the set is read from cmbBackupset instead.
		/// </summary>
		private void get_LongPathFolders(long lngSetNameID)
		{
		 
			string strFolderName = string.Empty, strExt = string.Empty;

			try
			{
				string sQuery = "";

				string sSetNameFilter = "";
				string sWhrStr = "";

				string sTemp = "";
				string sWhrDate = "";
				try
				{
					Manager.WriteLog("Calling get_LongPathFolders()..");
					string[] strSearch;
					string strCondition, strAExt = "";
					string sSearchstring = txtSearchString.Text.Trim();

					// The search text is split on ';'. Empty terms, "*.*" and "*" add nothing. A
					// term containing '*' becomes a LIKE pattern with '*' turned into '%'. Any
					// other term is matched as a substring. Terms are joined with OR and single
					// quotes are doubled. For example, "*.docx;report" gives LIKE N'%.docx' OR
					// LIKE N'%report%' against both columns.
					strSearch = sSearchstring.Split(';');
					strCondition = "";
					for (int i = 0; i < strSearch.Length; i++)
					{
						strCondition = strSearch[i];

						if ((strCondition == "") || (strCondition == "*.*") || (strCondition == "*"))
						{
						}
						else if ((!(strCondition.IndexOf('*') < 0)))
						{
							strAExt = strCondition.Replace("*", "");

							if (!string.IsNullOrEmpty(sWhrStr)) sWhrStr += " OR ";
							if (DBConn.DB_Type == (int)DB_TYPE.Access) sWhrStr += "(([SourceFolder] LIKE '" + (strCondition.Replace("'", "''")).Replace("*", "%") + "') OR ([SourceFile] LIKE '" + (strCondition.Replace("'", "''")).Replace("*", "%") + "'))";
							else sWhrStr += "(([SourceFolder] LIKE N'" + (strCondition.Replace("'", "''")).Replace("*", "%") + "') OR ([SourceFile] LIKE N'" + (strCondition.Replace("'", "''")).Replace("*", "%") + "'))";
						}
						else
						{
							if (!string.IsNullOrEmpty(sWhrStr)) sWhrStr += " OR ";
							if (DBConn.DB_Type == (int)DB_TYPE.Access) sWhrStr += "(([SourceFolder] LIKE '%" + (strCondition.Replace("'", "''")) + "%') OR ([SourceFile] LIKE '%" + strCondition.Replace("'", "''") + "%'))";
							else sWhrStr += "(([SourceFolder] LIKE N'%" + (strCondition.Replace("'", "''")) + "%') OR ([SourceFile] LIKE N'%" + strCondition.Replace("'", "''") + "%'))";
						}
					}

					// "All" stores 0, which adds no set filter. If Convert.ToInt16 throws here,
					// the catch below logs it and the query still runs with the clauses built so
					// far.
					if (cmbBackupset.Text.Trim() == "All") Manager.SetNameID = 0;
					else Manager.SetNameID = Convert.ToInt16(cmbBackupset.SelectedValue);

					if (Manager.SetNameID > 0) sSetNameFilter = " ([SetNameID] = " + Manager.SetNameID + ")";

					DateTime sDT;
					string sFromDate, sToDate, sCurrDate;

					// From is midnight of the From day, To is 23:59:59 of the To day, and Curr is
					// 23:59:59 of the From day. The SQL database type wraps them in quotes, and
					// every other type wraps them in # delimiters.
					sDT = dtpFrom.Value.Date;
					sFromDate = sDT.ToString(cEnglishCulture);
					sDT = dtpTo.Value.Date.AddHours(23).AddMinutes(59).AddSeconds(59);
					sToDate = sDT.ToString(cEnglishCulture);
					sDT = dtpFrom.Value.Date.AddHours(23).AddMinutes(59).AddSeconds(59);
					sCurrDate = sDT.ToString(cEnglishCulture);

					if (DBConn.DB_Type == (int)DB_TYPE.SQL) { sFromDate = "'" + sFromDate + "'"; sToDate = "'" + sToDate + "'"; sCurrDate = "'" + sCurrDate + "'"; }
					else { sFromDate = "#" + sFromDate + "#"; sToDate = "#" + sToDate + "#"; sCurrDate = "#" + sCurrDate + "#"; }

					// Index 1 keeps the From day only, 2 keeps entries on or before the end of the
					// From day, 3 keeps entries on or after the From day, and 4 keeps entries from
					// the From day to the end of the To day. Any other index adds no date filter.
					switch (cmbDate.SelectedIndex)
					{
						case 1:
							sTemp = " (([DateStamp] >= " + sFromDate + ")  AND ([DateStamp] <= " + sCurrDate + ")) ";
							break;
						case 2:
							sTemp = " ([DateStamp] <= " + sCurrDate + ") ";
							break;
						case 3:
							sTemp = " ([DateStamp] >=" + sFromDate + ") ";
							break;
						case 4:
							sTemp = " (([DateStamp] >=" + sFromDate + ") AND ([DateStamp] <= " + sToDate + "))";
							break;
						default:
							sTemp = "";
							break;
					}


					// sWhrDate, despite its name, collects the WHERE clause: the search terms
					// first, then the set filter. Filters_SetName ends up holding the set clause
					// when there is one, otherwise the search clause.
					if (!string.IsNullOrEmpty(sWhrStr))
					{
						Manager.Filters_SetName = sWhrStr;
						if (!string.IsNullOrEmpty(sWhrDate))
							sWhrDate = sWhrDate + " AND (" + sWhrStr + ")";
						else
							sWhrDate = " WHERE (" + sWhrStr + ")";
					}

					if (!string.IsNullOrEmpty(sSetNameFilter))
					{
						Manager.Filters_SetName = sSetNameFilter;
						if (!string.IsNullOrEmpty(sWhrDate))
							sWhrDate = sWhrDate + " AND " + sSetNameFilter;
						else
							sWhrDate = " WHERE " + sSetNameFilter;
					}

					// DateStamp is filtered through a CATALOG subquery on LPathID. The subquery
					// begins with WHERE or AND depending on whether earlier clauses exist.
					if (!string.IsNullOrEmpty(sTemp))
					{
						if ((!string.IsNullOrEmpty(sWhrDate))) sTemp = " AND [LPathID] IN (SELECT LPathID FROM [CATALOG] WHERE " + sTemp + ")";
						else sTemp = " WHERE [LPathID] IN (SELECT LPathID FROM [CATALOG] WHERE " + sTemp + ")";
					}

				}
				catch (Exception ex)
				{
					Manager.WriteLog($"Excp(get_LongPathFolders) - " + ex.Message.ToString());
				}

				// A typical result is "... From [LongPaths256] WHERE (terms) AND ([SetNameID] = 3)
				// AND [LPathID] IN (SELECT ...)". In resume mode the query is further limited to
				// catalog entries whose RESTORE flag is 1 or -1.
				sQuery = "Select DISTINCT [SourceFolder] as [FolderName] From [LongPaths256] " + sWhrDate + sTemp;
                if (Manager.ResumeRestore) sQuery += (string.IsNullOrEmpty(sWhrDate + sTemp) ? " WHERE" : " AND") + " [LPathID] IN (SELECT LPathID FROM [CATALOG] WHERE (([RESTORE] = 1) OR ([RESTORE] = -1)))";

                Manager.WriteLog("sQuery - " + sQuery);
				DataTable dt = null;
				dt = get_Data(sQuery);
				if ((dt != null))
				{
					if (dt.Rows.Count > 0)
					{
						Manager.WriteLog("LPFolders count - " + dt.Rows.Count.ToString());
						for (int i = 0; i < dt.Rows.Count; i++)
						{
							// A DBNull here makes the cast throw, and the outer catch then ends
							// the loop, so later rows are not added.
							strFolderName = ((string)(dt.Rows[i]["FolderName"]));
							if ((!string.IsNullOrEmpty(strFolderName)))
							{
								// One trailing backslash is removed, for example "C:\Data\Deep\"
								// becomes "C:\Data\Deep". Only the first column of the new row is
								// filled.
								strExt = strFolderName.Substring(strFolderName.Length - 1);
								if (((!string.IsNullOrEmpty(strExt)) && strExt.Contains("\\")))
								{
									strFolderName = strFolderName.Substring(0, strFolderName.Length - 1);

									dtFolders.Rows.Add(new object[] { strFolderName });
								}
								else
								{
									dtFolders.Rows.Add(new object[] { dt.Rows[i]["FolderName"] });
								}
							}
						}
					}
				}

			}
			catch (Exception ex)
			{
				Manager.WriteLog($"Excp(get_LongPathFolders) - " + ex.Message.ToString());
			}

		}

		/// <summary>
		/// Lists distinct file names from BBCatalog joined to CATALOG, filtered by set when the ID
		/// is above 0. Resume mode adds the RESTORE 1/-1 limit, starting with AND or WHERE
		/// depending on whether a WHERE already exists.
		/// </summary>
		private void get_RSplitFolders(long lngSetNameID)
		{
			try
			{

				string sQuery = "";

				Manager.WriteLog("Calling get_RSplitFolders()..");
				if (lngSetNameID > 0) sQuery = "Select DISTINCT BB.[Filename] as [FolderName], C.[PlugIn]  From [BBCatalog] BB  INNER JOIN [CATALOG] C ON BB.SetNameID = C.SetNameID AND BB.BBCatID = C.BBCatID  WHERE BB.[SetnameID]= " + lngSetNameID;
				else
				{

					sQuery = "Select DISTINCT BB.[Filename] as [FolderName], C.[PlugIn]  From [BBCatalog] BB  INNER JOIN [CATALOG] C ON BB.SetNameID = C.SetNameID  " +
								"AND BB.BBCatID = C.BBCatID ";
				}
				
                if (Manager.ResumeRestore) if (lngSetNameID > 0) sQuery += " AND BB.[BBCatID] IN (SELECT BBCatID FROM [CATALOG] WHERE (([RESTORE] = 1) OR ([RESTORE] = -1)))"; else sQuery += " WHERE BB.[BBCatID] IN (SELECT BBCatID FROM [CATALOG] WHERE (([RESTORE] = 1) OR ([RESTORE] = -1)))";

                DataTable dt = null;
				dt = get_Data(sQuery);
				List<Filepaths> lstFilepath = new List<Filepaths>();
				if ((dt != null))
				{
					if (dt.Rows.Count > 0)
					{

						for (int i = 0; i < dt.Rows.Count; i++)
						{

							// DBNull values become empty strings, so rows with no file name are
							// skipped below.
							string strFolderName = Convert.ToString(dt.Rows[i]["FolderName"] == DBNull.Value ? "" : Convert.ToString(dt.Rows[i]["FolderName"]));
							string strPlugIn = Convert.ToString(dt.Rows[i]["PlugIn"] == DBNull.Value ? "" : Convert.ToString(dt.Rows[i]["PlugIn"]));

							if (!string.IsNullOrEmpty(strFolderName))
							{
								string sFolderpath = "";
								try
								{
									// Only the directory part is kept. If GetDirectoryName throws,
									// the error is logged and sFolderpath stays empty, so the row
									// is skipped.
									sFolderpath = Delimon.Win32.IO.Path.GetDirectoryName(strFolderName);
								}
								catch (Exception ex)
								{
									Manager.WriteLog($"Excp- " + ex.Message.ToString(), 4);
								}

								if (!string.IsNullOrEmpty(sFolderpath))
								{
									// Only the first file seen in each directory is kept, and its
									// plug-in labels the row. For example, "C:\A\x.bak" and
									// "C:\A\y.bak" give one entry, "C:\A".
									if (!lstFilepath.Any(x => x.Folderpath == sFolderpath))
										lstFilepath.Add(new Filepaths(strFolderName, sFolderpath, strPlugIn));
								}
							}
						}

						if ((lstFilepath != null) && (lstFilepath.Count > 0))
						{
							Manager.WriteLog("lstFilepath count - " + lstFilepath.Count);
							DataRow dr = null;
							foreach (Filepaths eL in lstFilepath)
							{
								bool bExists = false;

								// This linear scan skips directories that dtFolders already holds.
								// New rows are left uncommitted until Try_Binding_Tree calls
								// AcceptChanges.
								for (int i = 0; i < dtFolders.Rows.Count; i++)
								{
									try
									{
										if (Convert.ToString(dtFolders.Rows[i]["FolderName"]) == eL.Folderpath.ToString())
										{
											bExists = true;
											break;
										}
									}
									catch
									{ }
								}
								if (!bExists)
								{
									dr = dtFolders.NewRow();
									dr["FolderName"] = eL.Folderpath;
									dr["IsPlugIn"] = eL.PlugIn;
									dtFolders.Rows.Add(dr);
								}
							}
						}
					}
				}

			}
			catch (Exception ex)
			{
				Manager.WriteLog($"Excp(get_RSplitFolders) - " + ex.Message.ToString());
			}

		}

		/// <summary>
		/// In resume mode the mask is "-1", which makes Try_New check the top node. Any mask other
		/// than empty or "*.*" also checks TopNode afterwards, and that check raises
		/// tvwSelection_AfterCheck.
		/// </summary>
		public void Bind_Folders()
		{
			try
			{
				string Mask = txtSearchString.Text;
				if (Manager.ResumeRestore) Mask = "-1";
				tvwSelection.PathSeparator = "\\";
				Manager.WriteLog("Start...");
				tvwSelection.Enabled = false;
				if ((dtFolders != null) && dtFolders.Rows.Count > 0)
				{
					Try_New(tvwSelection, lstFolders, Mask, false);
					if (!string.IsNullOrEmpty(Mask) && (Mask != "*.*"))
						tvwSelection.TopNode.Checked = true;
				}
				Manager.WriteLog("End...");
				AddStatus("");
				tvwSelection.Enabled = true;
				if (!Manager.ResumeRestore) Manager.SubStatus = "BIND-TREE-End";
			}
			catch (Exception ex)
			{
				Manager.WriteLog($"Excp(Bind_Folders) - " + ex.Message.ToString());
			}

		}

		/// <summary>
		/// nNode is the root for ordinary paths. It is added to the tree only when the first path
		/// row arrives and no node with the strTopNode text exists yet. Plug-in rows get their own
		/// top-level nodes, and any mask other than empty or "*.*" pre-checks them. Hyper-V and
		/// Exchange Server reuse an existing top node with the same text; the other plug-in types
		/// add a new node for each row.
		/// </summary>
		private void Try_New(TreeView treeView, List<Folders> folders, string strMask, bool bGridEvents)
		{
			try
			{
				TreeNode nNode = new TreeNode();
				TreeNode rNode = nNode;
				rNode.Text = strTopNode;
				int i = 0;
				int j = 0;

				foreach (Folders r in folders)
				{
					try
					{
						tvwSelection.Enabled = false;
						try
						{

							if (bGridEvents)
							{
								if (bLoadCustom) AddStatus(getcultureText(langfile, "GarleVik", "statusMSG39", "Updating Folders, Please wait") + "...");
								else AddStatus("Updating Folders, Please wait...");
							}
							else
							{
								j += 1;
								if (bLoadCustom) AddStatus(getcultureText(langfile, "GarleVik", "statusMSG29", "Binding") + " (#" + j.ToString() + " of #" + Manager.Folders_Count.ToString() + ") " + getcultureText(langfile, "GarleVik", "statusMSG30", "folders, Please wait") + "...");
								else AddStatus("Binding (#" + j.ToString() + " of #" + Manager.Folders_Count.ToString() + ") folders, Please wait...");
							}
						}
						catch (Exception ex)
						{
							Manager.WriteLog($"Excp(Try_New) - " + ex.Message.ToString());
						}

						if ((!string.IsNullOrEmpty(r.PlugInType)) && (r.PlugInType.Trim() != ""))
						{
							if (folders.Count == 1) treeView.Nodes.Remove(nNode);

							if (r.PlugInType == "SQL Server")
							{
								TreeNode hNode = new TreeNode();
								hNode.Text = r.PlugInType;
								hNode.Tag = r.PlugInType;
								treeView.Nodes.Add(hNode);
								hNode.ImageIndex = 5;
								if ((!string.IsNullOrEmpty(strMask)) && (strMask != "*.*"))
								{
									hNode.Checked = true;
								}
							}
							else if (r.PlugInType == "PostgreSQL")
							{
								TreeNode hNode1 = new TreeNode();
								hNode1.Text = r.PlugInType;
								hNode1.Tag = r.PlugInType;
								treeView.Nodes.Add(hNode1);
								hNode1.ImageIndex = 5;
								if ((!string.IsNullOrEmpty(strMask)) && (strMask != "*.*"))
								{
									hNode1.Checked = true;
								}
							}
							else if (r.PlugInType == "MySQL")
							{
								TreeNode hNode2 = new TreeNode();
								hNode2.Text = r.PlugInType;
								hNode2.Tag = r.PlugInType;
								treeView.Nodes.Add(hNode2);
								hNode2.ImageIndex = 5;
								if ((!string.IsNullOrEmpty(strMask)) && (strMask != "*.*"))
								{
									hNode2.Checked = true;
								}
							}
							else if (r.PlugInType == "Full Image Backup")
							{
								TreeNode hNode3 = new TreeNode();
								hNode3.Text = r.PlugInType;
								hNode3.Tag = r.PlugInType;
								treeView.Nodes.Add(hNode3);
								if ((!string.IsNullOrEmpty(strMask)) && (strMask != "*.*"))
								{
									hNode3.Checked = true;
								}
							}
							else if (r.PlugInType == "Hyper-V")
							{
								TreeNode hNode3 = new TreeNode(), tNode = hNode3;
								tNode.Text = "Hyper-V";
								tNode.Tag = r.PlugInType;

								bool bNodeSet = false;
								foreach (TreeNode vNode in treeView.Nodes)
								{
									if (vNode.Text == "Hyper-V")
									{
										tNode = vNode;
										bNodeSet = true;
										break;
									}
								}

								if (!bNodeSet) treeView.Nodes.Add(tNode);
								// Each Hyper-V row becomes a child, built by AddNode, under the
								// one shared Hyper-V node.
								tNode = AddNode(tNode, r.FolderName);
								tNode.Tag = r.PlugInType;
								if ((!string.IsNullOrEmpty(strMask)) && (strMask != "*.*"))
								{
									tNode.Checked = true;
								}

							}
							else if (r.PlugInType == "Exchange Server-Database Level")
							{
								TreeNode hNode4 = new TreeNode();
								hNode4.Text = r.PlugInType;
								hNode4.Tag = r.PlugInType;
								treeView.Nodes.Add(hNode4);
								if ((!string.IsNullOrEmpty(strMask)) && (strMask != "*.*"))
								{
									hNode4.Checked = true;
								}
							}
							else if (r.PlugInType == "System State")
							{
								TreeNode hNode5 = new TreeNode();
								hNode5.Text = r.PlugInType;
								hNode5.Tag = r.PlugInType;
								treeView.Nodes.Add(hNode5);
								hNode5.ImageIndex = 3;
								if ((!string.IsNullOrEmpty(strMask)) && (strMask != "*.*"))
								{
									hNode5.Checked = true;
								}
							}
							else if (r.PlugInType == "VMBackup")
							{
								TreeNode hNode5 = new TreeNode();
								hNode5.Text = r.FolderName;
								hNode5.Tag = r.PlugInType;
								treeView.Nodes.Add(hNode5);
								if ((!string.IsNullOrEmpty(strMask)) && (strMask != "*.*"))
								{
									hNode5.Checked = true;
								}
							}
							else if (r.PlugInType.Contains("Active Directory"))
							{
								TreeNode hNode5 = new TreeNode();
								hNode5.Text = r.PlugInType;
								hNode5.Tag = r.PlugInType;
								treeView.Nodes.Add(hNode5);
								hNode5.ImageIndex = 4;
								if ((!string.IsNullOrEmpty(strMask)) && (strMask != "*.*"))
								{
									hNode5.Checked = true;
								}
							}

							else if (r.PlugInType == "Exchange Server")
							{
								TreeNode hNode5 = new TreeNode(), tNode = hNode5;
								tNode.Text = r.PlugInType;

								tNode.Tag = r.PlugInType;

								bool bNodeSet = false;
								foreach (TreeNode vNode in treeView.Nodes)
								{
									if (vNode.Text == r.PlugInType)
									{
										tNode = vNode;
										bNodeSet = true;
										break;
									}
								}

								if (!bNodeSet) treeView.Nodes.Add(hNode5);
								Application.DoEvents();
								tNode.ImageIndex = 6;
								string[] folders2;
								// The path is split on '\'. A path of exactly three parts, such as
								// "Exchange Server\MailBoxes\box1", clears bMailbox_SubItems. In
								// that case mailbox names are capitalised by FirstLetterToUpper
								// and tagged "Exchange Server". Deeper paths keep their case, and
								// their non-"mailboxes" parts are tagged "Exchange
								// Server-Folders".
								folders2 = r.FolderName.Split('\\');
								bMailbox_SubItems = true;

								if (folders2.Length - 1 == 2) bMailbox_SubItems = false;

								foreach (string z in folders2)
								{
									Application.DoEvents();
									if ((!string.IsNullOrEmpty(z)) && (z != r.PlugInType))
									{
										if (z != r.PlugInType)
										{
											string sFirstLetterUpper = z;
											
											if (!bMailbox_SubItems && (z.Trim().ToLower() != "mailboxes")) sFirstLetterUpper = FirstLetterToUpper(z);

											tNode = AddNode(tNode, sFirstLetterUpper);

											if (!bMailbox_SubItems) tNode.Tag = r.PlugInType;
											else if (z.Trim().ToLower() != "mailboxes") tNode.Tag = r.PlugInType + "-Folders";
											else tNode.Tag = r.PlugInType;

											if (tNode.Text.Trim().ToLower() == "mailboxes") tNode.ImageIndex = 10;
											else tNode.ImageIndex = 11;
										}
									}
								}
							}
						}
						else
						{
							// An existing root with the strTopNode text is searched for, but rNode
							// is then reset to nNode. Each segment is then attached by AddNode
							// beneath the previous one. Segments containing ":" or the root text
							// keep their default image; the rest get FOLDER_CLOSE.
							bool bNodeSet = false;
							foreach (TreeNode hTreeNode in treeView.Nodes)
							{
								if (hTreeNode.Text == strTopNode)
								{
									rNode = hTreeNode;
									bNodeSet = true;
									break;
								}
							}

							if (!bNodeSet) treeView.Nodes.Add(nNode);

							i += 1;
							Application.DoEvents();
							rNode = nNode;
							rNode.ImageIndex = (int)TVIMG.ROOT_CLOSE;

							string[] sFolders;
							sFolders = r.FolderName.Split('\\');
							foreach (string y in sFolders)
							{
								Application.DoEvents();
								rNode = AddNode(rNode, y);
								rNode.Tag = strTopNode;
								if ((!rNode.Text.Contains(":")) && (!(rNode.Text.Contains(strTopNode))))
									rNode.ImageIndex = (int)TVIMG.FOLDER_CLOSE;
							}
						}

					}

					catch (Exception ex)
					{
						Manager.WriteLog($"Excp(Try_New) - " + ex.Message.ToString());
					}
				}

				// The "-1" mask comes from resume mode in Bind_Folders and checks the tree's top
				// node once all rows are bound.
				if (strMask.Contains("-1"))
				{
					treeView.TopNode.Checked = true;
				}
			}
			catch (Exception ex)
			{
				Manager.WriteLog($"Excp(Try_New) - " + ex.Message.ToString());
			}

			tvwSelection.Enabled = true;
		}

		/// <summary>
		/// Nothing happens while bOTHER_EVENT_IN_PROGRESS is set, so checks made under that flag do
		/// not start new work. Calling Stop and then Start on the stopwatch resumes it without
		/// resetting its elapsed time.
		/// </summary>
		private void tvwSelection_AfterCheck(object sender, TreeViewEventArgs e)
		{
			try
			{
				if (!bOTHER_EVENT_IN_PROGRESS) {

					Manager.WriteLog("Calling tvwSelection_AfterCheck()...");

					tsProgressBar.Enabled = true;

					swElapsed.Stop();
					swElapsed.Start();

					tsProgressBar.Style = ProgressBarStyle.Marquee;
					tsProgressBar.Minimum = 0;
					tsProgressBar.Maximum = 100;
					tsProgressBar.Value = 5;

					if (!Manager.RUN_Via_SourceCode)
					{
						// Folders_Check gets the event args through the lambda and runs on a new
						// thread stored in thMain. When RUN_Via_SourceCode is set, it runs on the
						// UI thread instead.
						thMain = new Thread(() => Folders_Check(e));
						thMain.Start();
					}
					else Folders_Check(e);

					Application.DoEvents();
				}
			}
			catch (Exception ex)
			{
				Manager.WriteLog(ex.Message.ToString(), 4);
			}
		}

		/// <summary>
		/// Sets UpdateInProgress, then passes either a list of paths or an empty path to
		/// MarkFilesForRestore.
		/// </summary>
		public void UpdateFiles(TreeNode tn, bool bStatus, string sPlugIn)
		{
			try
			{
				Manager.WriteLog("Calling UpdateFiles()..");

				string sSearchstring = txtSearchString.Text.Trim();


				Manager.UpdateInProgress = true;

				// With no search filter, the texts of tn's children are joined with ';', for
				// example "C:;D:". This happens only when tn is the root node; for any other node
				// the path stays empty. A search filter always sends an empty path.
				if ((string.IsNullOrEmpty(sSearchstring) || (sSearchstring == "*.*")))
				{
					string strEnum = "";
					string strFolderPath = "";
					foreach (TreeNode SubNode in tn.Nodes)
					{
						try
						{
							Application.DoEvents();
							strEnum = SubNode.Text;
							strEnum = strEnum.Replace("TreeNode: ", "Data Files\\");

							if ((tn.Text == strTopNode))
							{
								strFolderPath = strFolderPath + strEnum + ";";
							}
						}
						catch (Exception ex)
						{
							Manager.WriteLog($"Excp(UpdateFiles) - " + ex.Message.ToString());
						}
					}

					strFolderPath = strFolderPath.TrimEnd(';');

					MarkFilesForRestore(strFolderPath, bStatus, sPlugIn);
					
				}
				else
				{
					try
					{
						Manager.WriteLog("SearchString is not empty - " + sSearchstring);
						MarkFilesForRestore("", bStatus, sPlugIn);
					}
					catch (Exception ex)
					{
						Manager.WriteLog($"Excp(UpdateFiles) - " + ex.Message.ToString());
					}

				}
			}
			catch (Exception ex)
			{
				Manager.WriteLog($"Excp(UpdateFiles) - " + ex.Message.ToString());
			}
		}
	}

}
