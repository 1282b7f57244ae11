/*
 * Looks up the catalog record for a file being restored and copies its storage, encryption, cloud
 * and patch details onto a RestoreList item. Each lookup builds a SELECT for the active database
 * type (Access or SQL Server), runs it through get_Data, and reads only the first returned row,
 * substituting defaults for NULL columns. After the fields are filled, it derives two key values
 * from the decrypted Attributes and computes base and patch file paths under a configured
 * reference folder. get_BaseFile_Info matches rows by FullPFolder, while get_SQLBaseFile_Info
 * matches by DependentFolder and accepts only rows whose DependentFolder is 'Full'. A null or
 * empty result sets bsDOWNLOAD_FAILED on the item, and exceptions are only logged.
 */
using System;
using System.Data;
using System.Drawing;
using System.Windows.Forms;
using RBSysLibNet82;
using Delimon.Win32.IO;
using Microsoft.VisualBasic;
using Npgsql;
using MySql.Data.MySqlClient;
using Microsoft.VisualBasic.CompilerServices;
using System.Runtime.InteropServices;
using System.Linq;
using VelreVel;
using System.Data.SqlClient;

namespace GarleVik
{
    public partial class RestoreProgress : Form
    {
        /// <summary>
        /// Native entry point exported as "Restore" from rdll.dll; it takes a backup path and
        /// returns success as a bool, with the string marshalled by the default P/Invoke rules.
        /// </summary>
        [DllImport("rdll.dll", EntryPoint = "Restore")]
        public static extern bool Restore(string BackupPath);

        /// <summary>
        /// Fills the bs* fields of item from the catalog row matching its OrigName, SetNameID and
        /// FullPFolder. The caller learns the outcome only through the item: bsDOWNLOAD_FAILED is
        /// set when no row comes back, and bsStage is reset to 0 on success. Exceptions are logged
        /// and swallowed, so a throw partway through leaves the fields already assigned in place
        /// without setting the failure flag.
        /// </summary>
        private void get_BaseFile_Info(RestoreList item)
        {
            //check data in SQL and set values to item

            try
            {
                Manager.WriteLog("CALLING get_BaseFile_Info() => (" + item.CatID + ") => " + item.OrigName);
                Manager.WriteLog(item.CatID + "-" + item.FullPFolder);

                int iBitBackupModule = item.BitBackupModule;
                // get_Data may return null, and that case is handled below the same way as an
                // empty result.
                DataTable ds = this.get_Data(getBaseInfo_Query(item.OrigName, item.SetNameID, item.FullPFolder));
                
                if (ds != null)
                {
                    // The row count is logged before the emptiness check, so a zero count appears
                    // in the log just ahead of the failure line.
                    Manager.WriteLog("BaseCount => " + ds.Rows.Count);

                    if (ds.Rows.Count > 0)
                    {
                        // Only row 0 is read. If the SubFolder prefix match returns several rows,
                        // the rest are ignored, and the query has no ORDER BY to decide which row
                        // comes first. Each column is compared with DBNull before conversion, so a
                        // NULL becomes 0, false or an empty string instead of making Convert
                        // throw.
                        item.bsCatID = Convert.ToInt32((ds.Rows[0]["ID"] == System.DBNull.Value ? 0 : Convert.ToInt32(ds.Rows[0]["ID"])));
                        item.bsSplit = (ds.Rows[0]["Split"] == System.DBNull.Value ? false : Convert.ToBoolean(ds.Rows[0]["Split"]));
                        item.bsExt = Convert.ToString((ds.Rows[0]["Extension"] == System.DBNull.Value ? "" : Convert.ToString(ds.Rows[0]["Extension"])));
                        item.bsSubFolder = Convert.ToString((ds.Rows[0]["SubFolder"] == System.DBNull.Value ? "" : Convert.ToString(ds.Rows[0]["SubFolder"])));
                        item.bsStoreName = Convert.ToString((ds.Rows[0]["StoreName"] == System.DBNull.Value ? "" : Convert.ToString(ds.Rows[0]["StoreName"])));
                        item.bsEncryptMethod = Convert.ToInt32((ds.Rows[0]["EncryptMethod"] == System.DBNull.Value ? 0 : Convert.ToInt32(ds.Rows[0]["EncryptMethod"])));

                        // Attributes is stored encrypted, and the decrypted text is what the UKEY
                        // and HKEY values below are derived from.
                        item.bsAttributes = DecryptString(Convert.ToString((ds.Rows[0]["Attributes"] == System.DBNull.Value ? "" : Convert.ToString(ds.Rows[0]["Attributes"]))));

                        item.bsBasePatchName = Convert.ToString((ds.Rows[0]["BasePatchName"] == System.DBNull.Value ? "" : Convert.ToString(ds.Rows[0]["BasePatchName"])));
                        // A NULL BackupLocation becomes the literal string "1111" rather than an
                        // empty string, unlike the other text columns.
                        item.bsBackupLocation = Convert.ToString((ds.Rows[0]["BackupLocation"] == System.DBNull.Value ? "1111" : Convert.ToString(ds.Rows[0]["BackupLocation"])));
                        item.bsOrigSize = Convert.ToDouble((ds.Rows[0]["OrigSize"] == System.DBNull.Value ? 0 : Convert.ToDouble(ds.Rows[0]["OrigSize"])));
                        item.bsPrepSize = Convert.ToDouble((ds.Rows[0]["PrepSize"] == System.DBNull.Value ? 0 : Convert.ToDouble(ds.Rows[0]["PrepSize"])));
                        item.bsSplitCount = Convert.ToInt32((ds.Rows[0]["SplitCount"] == System.DBNull.Value ? 0 : Convert.ToInt32(ds.Rows[0]["SplitCount"])));
                        item.bsCloudBackupLocation = Convert.ToString((ds.Rows[0]["CloudBackupLocation"] == System.DBNull.Value ? "" : Convert.ToString(ds.Rows[0]["CloudBackupLocation"])));
                        item.bsGoogleDriveFileID = Convert.ToString((ds.Rows[0]["GoogleDriveFileID"] == DBNull.Value ? "" : Convert.ToString(ds.Rows[0]["GoogleDriveFileID"])));
                        item.bsOneDriveFileID = Convert.ToString((ds.Rows[0]["OneDriveFileID"] == DBNull.Value ? "" : Convert.ToString(ds.Rows[0]["OneDriveFileID"])));
                        item.bsS3ID = Convert.ToInt32((ds.Rows[0]["S3ID"] == DBNull.Value ? 0 : Convert.ToInt32(ds.Rows[0]["S3ID"])));
                        item.bsDBXID = Convert.ToInt32((ds.Rows[0]["DBXID"] == DBNull.Value ? 0 : Convert.ToInt32(ds.Rows[0]["DBXID"])));

                        //get UKEY and HKEY values
                        try
                        {
                            cCryptoSys cs = new cCryptoSys();
                            // UKEY comes from the decrypted attributes directly and HKEY from
                            // their hex form. Any failure in this block is swallowed, so the file
                            // paths are still computed and the key fields keep their previous
                            // values.
                            item.bsUKEY_VALUE = EncryptAndCheck(item.bsAttributes);
                            cs = new cCryptoSys();
                            // StringToHex takes its argument by ref, and a property such as
                            // bsAttributes cannot be passed by ref, so the value is copied into a
                            // local first.
                            string strKey = item.bsAttributes;
                            item.bsHKEY_VALUE = EncryptAndCheck(cs.StringToHex(ref strKey));
                        }
                        catch { }
                        
                        // Only Full Image Backup items with a positive BBCatID use
                        // FIBPatchRefPath; every other case uses PatchRefPath. The base file is
                        // the BasePatchName from the Patch join, and the patch file is StoreName
                        // under a Restore subfolder. Because Patch is LEFT JOINed, a missing patch
                        // row leaves bsBasePatchName empty, and the base path is then just the
                        // folder.
                        if (item.Plugin == "Full Image Backup")
                        {
                            if (item.BBCatID > 0)
                            {
                                item.bsBASE_FILE = (AppendBS(Preferences.FIBPatchRefPath) + item.bsBasePatchName);
                                item.bsPATCH_FILE = (AppendBS(Preferences.FIBPatchRefPath) + "Restore\\" + item.StoreName);
                            }
                            else
                            {
                                item.bsBASE_FILE = (AppendBS(Preferences.PatchRefPath) + item.bsBasePatchName);
                                item.bsPATCH_FILE = (AppendBS(Preferences.PatchRefPath) + "Restore\\" + item.StoreName);
                            }
                        }
                        else
                        {
                            item.bsBASE_FILE = (AppendBS(Preferences.PatchRefPath) + item.bsBasePatchName);
                            item.bsPATCH_FILE = (AppendBS(Preferences.PatchRefPath) + "Restore\\" + item.StoreName);
                        }
                        // Replace acts on the whole path, so every ".rbx" occurrence changes. For
                        // example, StoreName "a1.rbx" under reference folder "D:\Ref\" gives
                        // "D:\Ref\Restore\a1.rbp".
                        item.bsPATCH_FILE = item.bsPATCH_FILE.Replace(".rbx", ".rbp");

                        Manager.WriteLog("(" + item.CatID + ")(B)(" + item.bsCatID + ") => " + item.bsBASE_FILE + "; (P) => " + item.bsPATCH_FILE,3);
                        // Resetting bsStage to 0 happens only on the success path, after both file
                        // paths are set.
                        item.bsStage = 0;
                        // DoEvents lets this form process pending window messages, so the progress
                        // window keeps repainting while items are looked up one after another.
                        Application.DoEvents();

                    }
                    else
                    {
                        // The failure is recorded on the item rather than thrown, so code that
                        // runs later must check bsDOWNLOAD_FAILED before using the bs* fields.
                        item.bsDOWNLOAD_FAILED = true;
                        Manager.WriteLog("=> FAILED(Basefile info not found) => " + item.OrigName);
                    }   
                }
                else
                {
                    item.bsDOWNLOAD_FAILED = true;
                    Manager.WriteLog("=> FAILED(Basefile info not found) => " + item.OrigName);
                }
                
            }
            catch (Exception ex)
            {
                Manager.WriteLog("Excp(get_BaseFile_Info) - " + ex.Message.ToString());
            }
            
        }
        /// <summary>
        /// Builds the lookup SELECT for the active database; any DB_Type other than Access or SQL,
        /// or an exception, yields an empty string. Single quotes are doubled, so "it's.txt"
        /// becomes 'it''s.txt', while % and _ are not escaped and keep their LIKE meaning.
        /// SubFolder is matched as a prefix, so folder "C:\Docs" matches rows under "C:\Docs" and
        /// also under "C:\Docs2".
        /// </summary>
        private string getBaseInfo_Query(string sOrigName, int iSetID, string sFullPFolder)
        {
            string funcReturnValue = "";
            try
            {
                // A null folder becomes "", which turns the prefix pattern into '%' and matches
                // any subfolder.
                string sSafeFolder = (sFullPFolder ?? "").Replace("'", "''");
                if (DBConn.DB_Type == (int)DB_TYPE.Access)
                {
                    // Access reads FULLCATALOG, which has its own OrigName column. iSetID is an
                    // int, so it is concatenated without quotes.
                    funcReturnValue = "SELECT FC.[ID], FC.[Extension], FC.[StoreName], FC.[Attributes], FC.OrigSize, FC.PrepSize, FC.EncryptMethod, FC.[BackupLocation], " + " FC.[SubFolder], FC.BitBackupModule, P.BasePatchName, FC.[Split], FC.[SplitCount], " + " FC.CloudBackupLocation, FC.S3ID, FC.DBXID, FC.ODID, FC.GDID, FC.OneDriveFileID, FC.GoogleDriveFileID " + " FROM FULLCATALOG FC " + " LEFT JOIN [Patch] P ON FC.SetNameID = P.SetNameID AND P.CatalogID = FC.[ID] " + " WHERE FC.SetNameID = " + iSetID + " AND FC.OrigName LIKE '" + (sOrigName ?? "").Replace("'", "''") + "'"  + " AND [SubFolder] LIKE '" + sSafeFolder + "%'";
                }
                else if (DBConn.DB_Type == (int)DB_TYPE.SQL)
                {
                    // SQL Server builds the compared name itself. When LPathID > 0 and the
                    // long-path row belongs to the same set, it uses SourceFolder + "\" +
                    // SourceFile from LongPaths256; otherwise it uses Filename. The N prefix makes
                    // the name a Unicode literal. sOrigName is not null-guarded in this branch, so
                    // a null name throws, is logged, and yields "".
                    funcReturnValue = "SELECT [ID], FC.[Extension], [SubFolder], BitBackupModule, P.BasePatchName, " + " CASE WHEN FC.LPathID > 0 AND FC.SetNameID = L.SetNameID THEN " + " (L.SourceFolder + '' + L.SourceFile) ELSE FC.Filename END AS [OrigName], " + " FC.[Filename], [StoreName], [Attributes], OrigSize, PrepSize, EncryptMethod, BackupLocation, BitBackupModule, [Split], " + " FC.[SplitCount], FC.CloudBackupLocation, FC.S3ID, FC.DBXID, FC.ODID, FC.GDID, FC.OneDriveFileID, FC.GoogleDriveFileID " + " FROM [RBBACKUP].DBO.[CATALOG] FC " + " LEFT OUTER JOIN [RBBACKUP].DBO.LongPaths256 L ON FC.LPathID = L.LPathID " + " LEFT OUTER JOIN [RBBACKUP].DBO.[Patch] P ON FC.SetNameID = P.SetNameID AND FC.[Filename] = P.[Filename] AND P.CatalogID = FC.[ID] " + " WHERE FC.SetNameID = " + iSetID + " AND CASE WHEN FC.LPathID > 0 AND FC.SetNameID = L.SetNameID THEN " + " (L.SourceFolder + '\\' + L.SourceFile) ELSE FC.Filename END LIKE N'" + sOrigName.Replace("'", "''") + "'" + " AND [SubFolder] LIKE '" + sSafeFolder + "%'";
                    
                }

            }
            catch (Exception ex)
            {
                // The exception is only logged, and the empty string is returned to the caller,
                // which passes it on to get_Data.
                Manager.WriteLog("Excp(getBaseInfo_Query) - " + ex.Message.ToString());
            }
            return funcReturnValue;
        }


        /// <summary>
        /// Same flow as get_BaseFile_Info, but it matches on item.DependentFolder, accepts only
        /// catalog rows whose DependentFolder is 'Full', and names the base and patch files after
        /// OrigName instead of BasePatchName and StoreName. Outcome reporting is the same:
        /// bsDOWNLOAD_FAILED when no row is found, bsStage 0 on success, exceptions logged only.
        /// </summary>
        private void get_SQLBaseFile_Info(RestoreList item)
        {
            //check data in SQL and set values to item
            
            try
            {
                Manager.WriteLog("CALLING get_SQLBaseFile_Info() => (" + item.CatID + ") => " + item.OrigName);
                Manager.WriteLog(item.CatID + "-" + item.DependentFolder);

                int iBitBackupModule = item.BitBackupModule;
                DataTable ds = this.get_Data(getSQLBaseInfo_Query(item.OrigName, item.SetNameID, item.DependentFolder));

                if (ds != null)
                {
                    Manager.WriteLog("BaseCount => " + ds.Rows.Count);

                    if (ds.Rows.Count > 0)
                    {
                        // Same NULL-to-default mapping as the other lookup, again reading only the
                        // first row; BackupLocation also defaults to "1111" here.
                        item.bsCatID = Convert.ToInt32((ds.Rows[0]["ID"] == System.DBNull.Value ? 0 : Convert.ToInt32(ds.Rows[0]["ID"])));
                        item.bsSplit = (ds.Rows[0]["Split"] == System.DBNull.Value ? false : Convert.ToBoolean(ds.Rows[0]["Split"]));
                        item.bsExt = Convert.ToString((ds.Rows[0]["Extension"] == System.DBNull.Value ? "" : Convert.ToString(ds.Rows[0]["Extension"])));
                        item.bsSubFolder = Convert.ToString((ds.Rows[0]["SubFolder"] == System.DBNull.Value ? "" : Convert.ToString(ds.Rows[0]["SubFolder"])));
                        item.bsStoreName = Convert.ToString((ds.Rows[0]["StoreName"] == System.DBNull.Value ? "" : Convert.ToString(ds.Rows[0]["StoreName"])));
                        item.bsEncryptMethod = Convert.ToInt32((ds.Rows[0]["EncryptMethod"] == System.DBNull.Value ? 0 : Convert.ToInt32(ds.Rows[0]["EncryptMethod"])));
                        item.bsAttributes = DecryptString(Convert.ToString((ds.Rows[0]["Attributes"] == System.DBNull.Value ? "" : Convert.ToString(ds.Rows[0]["Attributes"]))));

                        item.bsBasePatchName = Convert.ToString((ds.Rows[0]["BasePatchName"] == System.DBNull.Value ? "" : Convert.ToString(ds.Rows[0]["BasePatchName"])));
                        item.bsBackupLocation = Convert.ToString((ds.Rows[0]["BackupLocation"] == System.DBNull.Value ? "1111" : Convert.ToString(ds.Rows[0]["BackupLocation"])));

                        item.bsOrigSize = Convert.ToDouble((ds.Rows[0]["OrigSize"] == System.DBNull.Value ? 0 : Convert.ToDouble(ds.Rows[0]["OrigSize"])));
                        item.bsPrepSize = Convert.ToDouble((ds.Rows[0]["PrepSize"] == System.DBNull.Value ? 0 : Convert.ToDouble(ds.Rows[0]["PrepSize"])));
                        item.bsSplitCount = Convert.ToInt32((ds.Rows[0]["SplitCount"] == System.DBNull.Value ? 0 : Convert.ToInt32(ds.Rows[0]["SplitCount"])));
                        item.bsCloudBackupLocation = Convert.ToString((ds.Rows[0]["CloudBackupLocation"] == System.DBNull.Value ? "" : Convert.ToString(ds.Rows[0]["CloudBackupLocation"])));
                        item.bsGoogleDriveFileID = Convert.ToString((ds.Rows[0]["GoogleDriveFileID"] == DBNull.Value ? "" : Convert.ToString(ds.Rows[0]["GoogleDriveFileID"])));
                        item.bsOneDriveFileID = Convert.ToString((ds.Rows[0]["OneDriveFileID"] == DBNull.Value ? "" : Convert.ToString(ds.Rows[0]["OneDriveFileID"])));
                        item.bsS3ID = Convert.ToInt32((ds.Rows[0]["S3ID"] == DBNull.Value ? 0 : Convert.ToInt32(ds.Rows[0]["S3ID"])));
                        item.bsDBXID = Convert.ToInt32((ds.Rows[0]["DBXID"] == DBNull.Value ? 0 : Convert.ToInt32(ds.Rows[0]["DBXID"])));

                        //get UKEY and HKEY values
                        try
                        {
                            cCryptoSys cs = new cCryptoSys();
                            // Same key derivation as in get_BaseFile_Info, with failures swallowed
                            // so the path assignments below still run.
                            item.bsUKEY_VALUE = EncryptAndCheck(item.bsAttributes);
                            cs = new cCryptoSys();
                            string strKey = item.bsAttributes;
                            item.bsHKEY_VALUE = EncryptAndCheck(cs.StringToHex(ref strKey));
                        }
                        catch { }

                        // Both paths use only the file-name part of OrigName under PatchRefPath,
                        // with no Full Image branch and no .rbx-to-.rbp rename. For example,
                        // OrigName "C:\DB\sales.bak" gives base "...\sales.bak" and patch
                        // "...\Restore\sales.bak".
                        item.bsBASE_FILE = (AppendBS(Preferences.PatchRefPath) + Path.GetFileName(item.OrigName));
                        item.bsPATCH_FILE = (AppendBS(Preferences.PatchRefPath) + "Restore\\" + Path.GetFileName(item.OrigName));

                        Manager.WriteLog("(" + item.CatID + ")(SQL-B)(" + item.bsCatID + ") => " + item.bsBASE_FILE + "; (P) => " + item.bsPATCH_FILE,3);
                        item.bsStage = 0;
                        Application.DoEvents();

                    }
                    else
                    {
                        item.bsDOWNLOAD_FAILED = true;
                        Manager.WriteLog("=> FAILED(SQL-Basefile info not found) => " + item.OrigName);
                    }
                }
                else
                {
                    item.bsDOWNLOAD_FAILED = true;
                    Manager.WriteLog("=> FAILED(SQL-Basefile info not found) => " + item.OrigName);
                }

            }
            catch (Exception ex)
            {
                Manager.WriteLog("Excp(get_SQLBaseFile_Info) - " + ex.Message.ToString());
            }

        }
        /// <summary>
        /// Identical to getBaseInfo_Query except that the dependent folder supplies the SubFolder
        /// prefix and both branches add DependentFolder LIKE 'Full'. With no wildcard in the
        /// pattern, that condition acts as an equality test under the database's case rules.
        /// </summary>
        private string getSQLBaseInfo_Query(string sOrigName, int iSetID, string sDependentFolder)
        {
            string funcReturnValue = "";

            try
            {
                string sSafeFolder = (sDependentFolder ?? "").Replace("'", "''");
                if (DBConn.DB_Type == (int)DB_TYPE.Access)
                {
                    funcReturnValue = "SELECT FC.[ID], FC.[Extension], FC.[StoreName], FC.[Attributes], FC.OrigSize, FC.PrepSize, FC.EncryptMethod, FC.[BackupLocation], " + " FC.[SubFolder], FC.BitBackupModule, P.BasePatchName, FC.[Split], FC.[SplitCount], " + " FC.CloudBackupLocation, FC.S3ID, FC.DBXID, FC.ODID, FC.GDID, FC.OneDriveFileID, FC.GoogleDriveFileID " + " FROM FULLCATALOG FC " + " LEFT JOIN [Patch] P ON FC.SetNameID = P.SetNameID AND P.CatalogID = FC.[ID] " + " WHERE FC.SetNameID = " + iSetID + " AND FC.OrigName LIKE '" + (sOrigName ?? "").Replace("'", "''") + "'" + " AND [SubFolder] LIKE '" + sSafeFolder + "%' AND FC.DependentFolder LIKE 'Full'";
                }
                else if (DBConn.DB_Type == (int)DB_TYPE.SQL)
                {
                    // As in the other builder, a null sOrigName throws in this branch, is logged,
                    // and an empty query string is returned.
                    funcReturnValue = "SELECT [ID], FC.[Extension], [SubFolder], BitBackupModule, P.BasePatchName, " + " CASE WHEN FC.LPathID > 0 AND FC.SetNameID = L.SetNameID THEN " + " (L.SourceFolder + '' + L.SourceFile) ELSE FC.Filename END AS [OrigName], " + " FC.[Filename], [StoreName], [Attributes], OrigSize, PrepSize, EncryptMethod, BackupLocation, BitBackupModule, [Split], " + " FC.[SplitCount], FC.CloudBackupLocation, FC.S3ID, FC.DBXID, FC.ODID, FC.GDID, FC.OneDriveFileID, FC.GoogleDriveFileID " + " FROM [RBBACKUP].DBO.[CATALOG] FC " + " LEFT OUTER JOIN [RBBACKUP].DBO.LongPaths256 L ON FC.LPathID = L.LPathID " + " LEFT OUTER JOIN [RBBACKUP].DBO.[Patch] P ON FC.SetNameID = P.SetNameID AND FC.[Filename] = P.[Filename] AND P.CatalogID = FC.[ID] " + " WHERE FC.SetNameID = " + iSetID + " AND CASE WHEN FC.LPathID > 0 AND FC.SetNameID = L.SetNameID THEN " + " (L.SourceFolder + '\\' + L.SourceFile) ELSE FC.Filename END LIKE N'" + sOrigName.Replace("'", "''") + "'" + " AND [SubFolder] LIKE '" + sSafeFolder + "%' AND FC.DependentFolder LIKE 'Full'";
                }

            }
            catch (Exception ex)
            {
                Manager.WriteLog("Excp(getSQLBaseInfo_Query) - " + ex.Message.ToString());
            }
            return funcReturnValue;
        }
    }
}
