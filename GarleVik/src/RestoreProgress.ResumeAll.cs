/*
 * Writes the restore run's counters from the shared Counters object to the log through
 * Manager.WriteLog, in two nearly identical summaries. log_Status sends its lines at one chosen
 * level, while log_counters uses the single-argument WriteLog for all lines except
 * RETRY_FAILED_ROUTINE. Both skip zero counters other than Batch_Count. Both wrap the byte
 * counters in their own inner try, so a failure there still lets the later lines be written.
 */
namespace GarleVik {
    using Delimon.Win32.IO;

    using System;

    public partial class RestoreProgress {
        private void Force_Resume() {
        }

        /// <summary>
        /// Writes the run's summary counters at level 3, skipping zero counters except Batch_Count,
        /// between fixed marker lines. Logging errors are swallowed so the summary can never stop
        /// the restore.
        /// </summary>
        private void log_Status() {
            // One variable sets the level for every line of this summary, the closing marker
            // included, so changing it moves the whole block. The RETRY_FAILED_ROUTINE line is the
            // exception: it passes 3 directly and does not follow this value.
            var lvl = 3;

            try {
                // The opening marker is a row of x characters, while the closing one is asterisks,
                // so the start and end of a summary can be told apart when reading the log.
                Manager.WriteLog("xxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxx", lvl);
                // Batch_Count is the only counter written even when it is zero, so every summary
                // has at least one counter line between its markers.
                Manager.WriteLog("Batch_Count                 - " + Counters.Batch_Count, lvl);
                if (Counters.BASE_COUNT > 0)
                    Manager.WriteLog("BASE_COUNT                  - " + Counters.BASE_COUNT, lvl);
                if (Counters.PATCH_COUNT > 0)
                    Manager.WriteLog("PATCH_COUNT                 - " + Counters.PATCH_COUNT, lvl);
                if (Counters.Download_Done_Count > 0)
                    Manager.WriteLog("Download_Done_Count         - " + Counters.Download_Done_Count, lvl);
                if (Counters.Download_Error_Count > 0)
                    Manager.WriteLog("Download_Error_Count        - " + Counters.Download_Error_Count, lvl);
                if (Counters.Restore_Done_Count > 0)
                    Manager.WriteLog("Restore_Done_Count          - " + Counters.Restore_Done_Count, lvl);
                if (Counters.Restore_Error_Count > 0)
                    Manager.WriteLog("Restore_Error_Count         - " + Counters.Restore_Error_Count, lvl);
                if (Counters.Download_Done_Count_Overall > 0)
                    Manager.WriteLog("Download_Done_Count_Overall - " + Counters.Download_Done_Count_Overall, lvl);
                if (Counters.Restore_Done_Count_Overall > 0)
                    Manager.WriteLog("Restore_Done_Count_Overall  - " + Counters.Restore_Done_Count_Overall, lvl);
                if (Counters.Restore_Error_Count_Overall > 0)
                    Manager.WriteLog("Restore_Error_Count_Overall  - " + Counters.Restore_Error_Count_Overall, lvl);
                if (Counters.RES_Restore_Done_Count > 0)
                    Manager.WriteLog("RES_Restore_Done_Count      - " + Counters.RES_Restore_Done_Count, lvl);

                // An exception from the byte counters is swallowed here rather than by the outer
                // catch, so the RETRY_FAILED_ROUTINE line below is still reached.
                try {
                    if (Counters.Bytes_Restored > 0)
                        Manager.WriteLog("Bytes_Restored              - " + Counters.Bytes_Restored, lvl);
                    // Bytes_Restored_Overall is gated on Restore_Done_Count_Overall, not on its
                    // own value, so a zero byte total is still logged once any file is restored.
                    if (Counters.Restore_Done_Count_Overall > 0)
                        Manager.WriteLog("Bytes_Restored_Overall      - " + Counters.Bytes_Restored_Overall, lvl);
                    if (Counters.RES_Bytes_Restored > 0)
                        Manager.WriteLog("RES_Bytes_Restored          - " + Counters.RES_Bytes_Restored, lvl);
                }
                catch {
                }

                // The flag is logged only when it is true, so this line, when present, always
                // shows True.
                if (Counters.RETRY_FAILED_ROUTINE)
                    Manager.WriteLog("RETRY_FAILED_ROUTINE : " + Counters.RETRY_FAILED_ROUTINE, 3);
            }
            catch (Exception) {
            }

            // The closing marker is written outside the try, so it appears even if the counter
            // block throws.
            Manager.WriteLog("**********************************************", lvl);
        }

        /// <summary>
        /// Same counters as log_Status, but most lines go through WriteLogs with no level, and the
        /// marker lines use WriteLog at its default level. Only RETRY_FAILED_ROUTINE is written at
        /// level 3.
        /// </summary>
        private void log_counters() {
            try {
                // Here the opening marker is the same asterisk row as the closing one, unlike
                // log_Status, so the two summaries can be told apart in the log by their first
                // line.
                Manager.WriteLog("**********************************************");
                Manager.WriteLog("Batch_Count                 - " + Counters.Batch_Count);
                if (Counters.BASE_COUNT > 0)
                    Manager.WriteLog("BASE_COUNT                  - " + Counters.BASE_COUNT);
                if (Counters.PATCH_COUNT > 0)
                    Manager.WriteLog("PATCH_COUNT                 - " + Counters.PATCH_COUNT);
                if (Counters.Download_Done_Count > 0)
                    Manager.WriteLog("Download_Done_Count         - " + Counters.Download_Done_Count);
                if (Counters.Download_Error_Count > 0)
                    Manager.WriteLog("Download_Error_Count        - " + Counters.Download_Error_Count);
                if (Counters.Restore_Done_Count > 0)
                    Manager.WriteLog("Restore_Done_Count          - " + Counters.Restore_Done_Count);
                if (Counters.Restore_Error_Count > 0)
                    Manager.WriteLog("Restore_Error_Count         - " + Counters.Restore_Error_Count);
                if (Counters.Download_Done_Count_Overall > 0)
                    Manager.WriteLog("Download_Done_Count_Overall - " + Counters.Download_Done_Count_Overall);
                if (Counters.Restore_Done_Count_Overall > 0)
                    Manager.WriteLog("Restore_Done_Count_Overall  - " + Counters.Restore_Done_Count_Overall);
                if (Counters.Restore_Error_Count_Overall > 0)
                    Manager.WriteLog("Restore_Error_Count_Overall  - " + Counters.Restore_Error_Count_Overall);
                if (Counters.RES_Restore_Done_Count > 0)
                    Manager.WriteLog("RES_Restore_Done_Count      - " + Counters.RES_Restore_Done_Count);
                // Same inner guard as in log_Status: a failure among the byte counters skips only
                // the rest of this group, not the flag line that follows.
                try {
                    if (Counters.Bytes_Restored > 0)
                        Manager.WriteLog("Bytes_Restored              - " + Counters.Bytes_Restored);
                    // As in log_Status, the overall byte total depends on the overall restore
                    // count being above zero.
                    if (Counters.Restore_Done_Count_Overall > 0)
                        Manager.WriteLog("Bytes_Restored_Overall      - " + Counters.Bytes_Restored_Overall);
                    if (Counters.RES_Bytes_Restored > 0)
                        Manager.WriteLog("RES_Bytes_Restored          - " + Counters.RES_Bytes_Restored);
                }
                catch {
                }

                // Only this line passes an explicit level, 3. Every other line in log_counters
                // uses the single-argument WriteLog.
                if (Counters.RETRY_FAILED_ROUTINE)
                    Manager.WriteLog("RETRY_FAILED_ROUTINE : " + Counters.RETRY_FAILED_ROUTINE, 3);
            }
            catch (Exception) {
            }

            // Because this line sits outside the try, a summary cut short by an exception still
            // ends with its closing asterisk row.
            Manager.WriteLog("**********************************************");
        }
    }
}
