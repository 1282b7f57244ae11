/*
 * Marks Hyper-V catalog rows for restore and makes sure a differential backup's full backup is
 * marked along with it. CheckHypeVDependentFile sets or clears the Restore flag on every Hyperv
 * row that shares the HyperVCatID of each given catalog row. When lstHypeVCat lists that
 * HyperVCatID as differential, it applies the same value to the rows of its FullRefID.
 * UpdateHyperVFullFile reads the HyperVCatIDs already flagged for restore and sets the flag on the
 * full backup each differential one refers to. Both rely on lstHypeVCat being filled beforehand,
 * and both log errors instead of rethrowing them.
 */
using Delimon.Win32.IO;
using Dart.PowerTCP.Ftp;
using Microsoft.VisualBasic.PowerPacks;
using System;
using System.Data;
using System.Drawing.Imaging;
using System.Linq;
using System.Security;
using System.Security.Principal;
using System.Windows.Forms;
using Xceed.Zip;
using static FenneFen.Manager;

namespace GarleVik
{
    public partial class RestoreUI : Form
    {
        /// <summary>
        /// bStatus chooses between setting and clearing the flag. A positive lngCatID replaces
        /// sHypervIDs, so lngCatID 5 with sHypervIDs "3,7" processes only row 5. Otherwise
        /// sHypervIDs is read as a comma-separated list of catalog row IDs.
        /// </summary>
        private void CheckHypeVDependentFile(bool bStatus, string sName, long lngCatID, string sHypervIDs)
        {
            string sQuery = "";
            string sValue = "";
            int arrColStatus = 0;
            try
            {
                // A cleared flag is 0 on every database type, while a set flag is stored as -1 on
                // MSSQL and 1 elsewhere. UpdateHyperVFullFile accepts both forms when it reads
                // flagged rows.
                sValue = "[Restore] = 0";
                if (bStatus)
                {
                    if (DBConn.DB_Type == (short)SQL_TYPE.MSSQL)
                        sValue = "[Restore] = -1";
                    else
                        sValue = "[Restore] = 1";
                }
                WriteLog("Calling CheckHypeVDependentFile()...");

                if (lngCatID > 0)
                    sHypervIDs = lngCatID.ToString();

                if (!string.IsNullOrEmpty(sHypervIDs))
                {
                    string[] arrRows = sHypervIDs.Split(',');
                    foreach (string sRowIDs in arrRows)
                    {
                        try
                        {
                            long lngRowID;
                            // Entries that are not numbers are skipped, such as the empty piece in
                            // "3,,7".
                            if (!long.TryParse(sRowIDs, out lngRowID))
                                continue;
                            sQuery = "SELECT HyperVCatID FROM [Catalog] WHERE [ID] = " + lngRowID.ToString();
                            DataTable dtHyperVCatIDs = new DataTable();
                            dtHyperVCatIDs = get_Data(sQuery);

                            if (dtHyperVCatIDs != null)
                            {
                                WriteLog("Count: " + dtHyperVCatIDs.Rows.Count);
                                if (dtHyperVCatIDs.Rows.Count > 0)
                                {
                                    try
                                    {
                                        // A DBNull or out-of-range HyperVCatID throws here. The
                                        // catch below logs it, and the remaining IDs are still
                                        // processed.
                                        long lngHypCatID = Convert.ToInt32(dtHyperVCatIDs.Rows[0]["HyperVCatID"]);
                                        // Every Hyperv row of the same Hyper-V catalog gets the
                                        // same flag, so selecting one file marks the whole backup
                                        // set.
                                        sQuery = "UPDATE [CATALOG] SET " + sValue + " WHERE [PlugIn] LIKE 'Hyperv' AND HyperVCatID = " + lngHypCatID;
                                        arrColStatus = set_Data(sQuery);
                                        WriteLog("RowsAffected: " + arrColStatus);
                                        // With an empty lstHypeVCat, no full backup is updated, so
                                        // a differential restore proceeds without its base.
                                        if (lstHypeVCat.Count > 0)
                                        {
                                            try
                                            {
                                                HyperVCatalog objCat = lstHypeVCat.FirstOrDefault(x => x.HyperVCatID == lngHypCatID);
                                                if (objCat != null)
                                                {
                                                    if (objCat.IsDifferential)
                                                    {
                                                        // Unlike the update above, this one has no PlugIn
                                                        // filter and matches any row whose HyperVCatID
                                                        // equals the full reference. When bStatus is false,
                                                        // the full backup is also cleared.
                                                        sQuery = "UPDATE [CATALOG] SET " + sValue + " WHERE HyperVCatID  = " + objCat.FullRefID;
                                                        arrColStatus = set_Data(sQuery);
                                                    }
                                                }
                                            }
                                            catch (Exception exi)
                                            {
                                                WriteLog("Excp(LoadHyperVCatalogInfo) - " + exi.Message.ToString());
                                            }
                                        }
                                    }
                                    catch (Exception ex)
                                    {
                                        WriteLog("Excp(CheckHypeVDependentFile) - " + ex.Message.ToString());
                                    }
                                }
                            }
                        }
                        catch (Exception exr)
                        {
                            // This per-entry catch keeps one failing ID from stopping the rest of
                            // the list.
                            WriteLog("Excp(CheckHypeVDependentFile) - " + exr.Message.ToString());
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                WriteLog("Excp(CheckHypeVDependentFile) - " + ex.Message.ToString());
            }
        }
        /// <summary>
        /// Only sets the flag and never clears it, so it suits a pass after selection has finished.
        /// Each flagged differential pulls in its full backup.
        /// </summary>
        private void UpdateHyperVFullFile()
        {
            try
            {
                WriteLog("Calling CheckHypeVDependentFile()...");

                // The filter checks both 1 and -1 because either form may be stored. GROUP BY
                // returns each HyperVCatID once, in ascending order, and rows with no Hyper-V
                // catalog (0 or less) are excluded.
                string sQuery = "SELECT HyperVCatID FROM [Catalog] WHERE (([RESTORE] = 1) OR ([RESTORE] = -1)) AND HyperVCatID > 0 GROUP BY HyperVCatID ORDER BY HyperVCatID";
                DataTable dtHyperVCatIDs = get_Data(sQuery);

                if (dtHyperVCatIDs != null)
                {
                    if (dtHyperVCatIDs.Rows.Count > 0)
                    {
                        string sValue = "[RESTORE] = 1";
                        // Uses the same DB-dependent true value as CheckHypeVDependentFile, so
                        // rows set here match rows set there.
                        if (DBConn.DB_Type == (short)SQL_TYPE.MSSQL) sValue = "[RESTORE] = -1";

                        for (int idx = 0; idx < dtHyperVCatIDs.Rows.Count; idx++)
                        {
                            try
                            {
                                long lngHypCatID = Convert.ToInt32(dtHyperVCatIDs.Rows[idx]["HyperVCatID"]);
                                if (lngHypCatID > 0)
                                {
                                    if (lstHypeVCat.Count > 0)
                                    {
                                        try
                                        {
                                            HyperVCatalog objCat = lstHypeVCat.FirstOrDefault(x => x.HyperVCatID == lngHypCatID);
                                            if (objCat != null)
                                            {
                                                if (objCat.IsDifferential)
                                                {
                                                    // For example, a differential with HyperVCatID 12
                                                    // and FullRefID 8 sets the flag on all rows whose
                                                    // HyperVCatID is 8. Rows of 8 may already be
                                                    // flagged, and updating them again changes nothing.
                                                    sQuery = "UPDATE [CATALOG] SET " + sValue + " WHERE HyperVCatID  = " + objCat.FullRefID;
                                                    int arrColStatus = set_Data(sQuery);
                                                    WriteLog("HyperVCatID: " + lngHypCatID + "; Status " + arrColStatus);
                                                }
                                            }
                                        }
                                        catch (Exception exi)
                                        {
                                            WriteLog("Excp(LoadHyperVCatalogInfo) - " + exi.Message.ToString(), 0);
                                        }
                                    }
                                }
                            }
                            catch (Exception ex)
                            {
                                // A failure on one HyperVCatID is logged, and the loop continues
                                // with the next one.
                                WriteLog("Excp(UpdateHyperVFullFile) - " + ex.Message.ToString(), 0);
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                WriteLog("Excp(UpdateHyperVFullFile) - " + ex.Message.ToString(), 0);
            }
        }
    }
}
