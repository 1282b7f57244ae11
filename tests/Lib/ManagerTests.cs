/*
 * Checks Manager's static path and size helpers and the level filter in WriteLog. PathRules
 * reaches each helper by name through reflection, so each must be a public static method taking a
 * single string. The log test changes Manager's static LogFile, LogLevel and DLog settings and
 * puts them back in finally, because they are shared across the whole process.
 */
using System;
using System.IO;
using FenneFen;
using GarleVik;
using Xunit;

namespace Tests.Lib
{
    /// <summary>Manager's path helpers and its levelled log.</summary>
    public class ManagerTests
    {
        [Theory]
        [InlineData("AppendBS", @"C:\Data", @"C:\Data\")]
        [InlineData("AppendBS", @"C:\Data\", @"C:\Data\")]
        [InlineData("UnAppendBS", @"C:\Data\\", @"C:\Data\")]
        [InlineData("FileNameOnly", @"C:\x\y.txt", "y.txt")]
        [InlineData("FileNameOnly", "y.txt", "y.txt")]
        [InlineData("FilePath", @"C:\x\y.txt", @"C:\x\")]
        [InlineData("OnlyFileName", "a.b.txt", "a.b")]
        [InlineData("OnlyFileName", ".log", ".log")]
        [InlineData("GetUpOneFolderLevel", @"C:\x\y\", "y")]
        [InlineData("FileNameOnlyFS", "a/b/c.zip", "c.zip")]
        public void PathRules(string sMethod, string sIn, string sExpected)
        {
            // GetMethod looks up the name alone and the call passes a null target with one
            // argument; an overloaded name would make GetMethod throw AmbiguousMatchException.
            Assert.Equal(sExpected, typeof(Manager).GetMethod(sMethod).Invoke(null, new object[] { sIn }));
        }

        [Fact]
        public void AppendFSJoinsWithOneSlash()
        {
            // The leading slash of "/b" is not doubled, and a trailing slash is added.
            Assert.Equal("a/b/", Manager.AppendFS("a", "/b"));
            Assert.Equal("a/", Manager.AppendFS("a/", ""));
        }

        [Fact]
        public void FileSizePicksTheLargestUnit()
        {
            // 1536 / 1024 = 1.5, so KB is used; formatting with N2 makes the expected text follow
            // the current culture's decimal separator.
            Assert.Equal(1.5.ToString("N2") + " KB", Manager.FileSize(1536));
            Assert.Equal(5.0.ToString("N2") + " MB", Manager.FileSize(5242880));
            // Zero comes back as "0" with no unit.
            Assert.Equal("0", Manager.FileSize(0));
        }

        [Fact]
        public void WriteLogKeepsOnlyLevelsAtOrBelowLogLevel()
        {
            string sLog = Path.Combine(Path.GetTempPath(), "lib_mgr_" + Guid.NewGuid().ToString("N") + ".log");
            // Saved here so that finally can restore them whatever happens.
            string sOldLog = Manager.LogFile; int iOldLevel = Manager.LogLevel; bool bOldDLog = Manager.DLog;
            try
            {
                Manager.LogFile = sLog;
                Manager.LogLevel = (int)Manager.Log_Level.Log_Detailed;
                Manager.DLog = false;

                // With the level at Log_Detailed, int 0, LOG_TERSE, DetailedLog and
                // FILE_AND_DEBUG_LOG are written, while 3, LOG_VERBOSE, AlertAndCompleteLog and
                // DEBUG_LOG are not.
                Manager.WriteLog("standard", 0);
                Manager.WriteLog("trace", 3);
                Manager.WriteLog("terse", Manager.LOGLEVEL.LOG_TERSE);
                Manager.WriteLog("verbose", Manager.LOGLEVEL.LOG_VERBOSE);
                Manager.WriteLog("detailed", Manager.Mode.DetailedLog);
                Manager.WriteLog("complete", Manager.Mode.AlertAndCompleteLog);
                Manager.WriteLog("file", Filters.LogType.FILE_AND_DEBUG_LOG);
                Manager.WriteLog("debug", Filters.LogType.DEBUG_LOG);
                // The overload without a level writes only when DLog is true, and it adds the
                // "[DEVLOG] " prefix.
                Manager.WriteLog("dev-off");
                Manager.DLog = true;
                Manager.WriteLog("dev-on");

                string sText = File.ReadAllText(sLog);
                foreach (string s in new[] { "standard", "terse", "detailed", "file", "[DEVLOG] dev-on" })
                    Assert.Contains(s, sText);
                foreach (string s in new[] { "trace", "verbose", "complete", "debug", "dev-off" })
                    Assert.DoesNotContain(s, sText);
            }
            finally
            {
                Manager.LogFile = sOldLog; Manager.LogLevel = iOldLevel; Manager.DLog = bOldDLog;
                File.Delete(sLog);
            }
        }
    }
}
