using System;
using System.IO;
using Microsoft.Win32;
using ScanLibrary;
using Xunit;

namespace Tests.ScanLibrary
{
    /// <summary>
    /// The README's example: the host's part (its settings, then the timer's calls), which runs
    /// here as far as the catalog (Jet / SQLOLEDB, no OLE DB under Mono) lets it, and the
    /// compress, encrypt and split of one file through rbCompress.xzip, which runs for real.
    /// </summary>
    public class HostExampleTests
    {
        [Fact]
        public void HostTimer_RunsAPassAndXzipPreparesAFile()
        {
            string work = Path.Combine(Path.GetTempPath(), "slhost" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(work);
            // The client's settings (HKLM, kept under $MONO_REGISTRY_PATH here).
            using (var key = Registry.LocalMachine.CreateSubKey("SOFTWARE\\FennoVik, Inc.\\Remote Backup\\Settings"))
            {
                key.SetValue("LogFolder", work);
                key.SetValue("LogSize", "50");
                key.SetValue("ClientDB", work);
            }
            using (var key = Registry.LocalMachine.CreateSubKey("SOFTWARE\\Quantum Tech, Inc.\\Remote Backup\\Settings"))
            {
                key.SetValue("DBType", 1);
                key.SetValue("DBServer", "127.0.0.1");
                key.SetValue("DBName", "RemoteBackup");
            }

            // --- README example: the host's part ---
            var engine = new ScanEngine
            {
                PreprationStatus = "Ready",
                DBPath_MDB = work, DBName_MDB = "Trans1.mdb", Active_TransDB_Name = "Trans1.mdb",
                IsScanCompleted = true, bIsServerTrans = true,
            };
            engine.SetID = 1;
            engine.EncryptMethod = 9;
            engine.UnsecureKey = "ENCRYPTION_KEY_PLACEHOLDER";
            engine.TempPathLocation = work;
            engine.StartPreprationBatch();   // one tick of the host's prep timer: Catalog -> Catalog_Temp (Jet) fails here
            string afterTick = engine.PreprationStatus;  // "Ready" again, and bPrepTmr re-arms the timer
            try { engine.StartPreparation(); }  // the pass over pending rows: reads the settings, stops at the catalog
            catch (NullReferenceException) { }  // (its finally closes catalog connections that OLE DB can't make here)

            // The compress, encrypt and split that a pending row gets, through xzip:
            string file = Path.Combine(work, "report.doc");
            var data = new byte[200000];
            new Random(1).NextBytes(data);
            File.WriteAllBytes(file, data);
            rbCompress.xzip.bSplit = true;
            rbCompress.xzip.ChunkSize = 65536;
            var zip = new rbCompress.xzip
            {
                Source = file, FileCount = 1, EncryptMethod = 9, CompPassword = "ENCRYPTION_KEY_PLACEHOLDER",
                SplitTemp = Path.Combine(work, "split"), Destination = Path.Combine(work, "split", "report.doc.rbx"),
                TempPathLocation = Path.Combine(work, "Cache"),
            };
            long prepared = 0;
            zip.encComplete += (name, store, size, cbytes, moddate, n, gd, od) => prepared = cbytes;
            bool done = zip.ProcessZip();
            // --- end of example ---

            Assert.Equal("Ready", afterTick);
            Assert.True(engine.bPrepTmr);
            Assert.Contains("StartPreparation", File.ReadAllText(Path.Combine(work, "rbPrep.log")));
            Assert.True(done);
            Assert.Equal(4, Directory.GetFiles(Path.Combine(work, "Cache"), "report.doc.rbx.z*.zip").Length);
            Assert.True(prepared > data.Length);
            rbCompress.xzip.bSplit = false;
            Directory.Delete(work, true);
        }
    }
}
