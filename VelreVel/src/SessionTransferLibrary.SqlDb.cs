/*
 * Keeps the logging, path-string helpers and SQL Server access for the session-transfer class.
 * WriteLogFile appends lines to a per-file, backup or main log depending on its arguments. The
 * SQLDB_* helpers share one connection (DB_SQL_Connection) and one transaction field
 * (mySQLtransaction): SQLDB_Open must run before any Execute helper, and SQLDB_Close ends the
 * sequence. InsertRecordstoSQLDB and DeleteRecordstoSQLDB follow that open–execute–close path,
 * while UpdateRecordstoSQLDB uses its own local connection. The strNpLog setting picks between
 * step-by-step tracing ("True"/"Trans", main log) and timed tracing ("DB"/"DB-Trans", backup log
 * via swTransDB).
 */
using System;
using System.Linq;
using System.Text;
using System.Data;
using System.Data.SqlClient;
using System.Globalization;
using System.IO;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using Xceed.Compression;
using Xceed.Zip;
using Dart.PowerTCP.Ftp;

namespace VelreVel
{
    public partial class SessionTransferLibrary
    {
        public bool IsSPInsert
        {
            get { return bIsSPInsert; }
            set { bIsSPInsert = value; }
        }

		/// <summary>
		/// Central log writer that every overload and every helper here calls. It is static, so the
		/// fields it reads (intLogLevel, strVersion, strFileLog, strBackupLog, strLog) are static
		/// and shared by all instances. Any exception, including failure to open or create the
		/// file, is caught and discarded, so logging never interrupts the caller.
		/// </summary>
		public static void WriteLogFile(string strmessage, int nLevel, int LogType, int FileID = 0, string sSubFolder = "")
        {
            try
            {
                // Read once, so both message formats below carry the same timestamp.
                DateTime logDate = DateTime.Now; 
                // A message is written only when its level is at or below the configured level.
                // For example, with intLogLevel 2, levels 0–2 are written and level 3 is dropped.
                if (intLogLevel >= nLevel)
                {
                    // Nothing is written while strVersion is null or empty, so calls made before
                    // it is set are lost.
                    if (!string.IsNullOrEmpty(strVersion))
                    {
						// The per-file and backup logs get the short form. The main log also gets
						// the version and the " : ST : " marker.
						string strmessageTrans = " " + logDate.ToShortDateString() + " " + logDate.ToLongTimeString() + " " + strmessage ;
						string strmessageOut = logDate.ToShortDateString() + " " + logDate.ToLongTimeString() + " " + strVersion + " : ST : " + strmessage;

                        // A non-zero FileID takes priority over LogType: the line goes to
                        // "<FileID>.log" under strFileLog, and LogType is ignored.
                        if (FileID != 0)
                        {
                            string strFileLogFolder = "";
                            try
                            {
                                // With sSubFolder "Run", the folder becomes strFileLog plus a
                                // backslash plus "Run". The folder is created on first use.
                                if (string.IsNullOrEmpty(sSubFolder)) strFileLogFolder = strFileLog; else strFileLogFolder = AppendBS(strFileLog) + sSubFolder;
                                if (!System.IO.Directory.Exists(strFileLogFolder)) System.IO.Directory.CreateDirectory(strFileLogFolder);
                            }
                            catch { }
                            // If the folder could not be created, the inner catch hides that
                            // error, and this constructor then throws into the outer catch, so the
                            // message is dropped. The file is appended to in UTF-8.
                            StreamWriter oop = new StreamWriter(AppendBS(strFileLogFolder) + FileID + ".log", true, Encoding.UTF8);
                            oop.WriteLine(strmessageTrans);
                            oop.Close();
                            // Split_Logfile is given the path only after the writer is closed, so
                            // the file is not held open while it runs.
                            Split_Logfile(AppendBS(strFileLogFolder) + FileID + ".log");
                        }
                        else if (LogType == 0)
                        {
                            // LogType 0 goes to the backup log. The DB/DB-Trans timing traces use
                            // this log type.
                            StreamWriter oop1 = new StreamWriter(strBackupLog, true, Encoding.UTF8);
                            oop1.WriteLine(strmessageTrans);
                            oop1.Close();
                            Split_Logfile(strBackupLog);
                        }
                        else if (LogType == 1)
                        {
                            // LogType 1 goes to the main log with the versioned format. Any other
                            // LogType writes nothing unless FileID is set.
                            StreamWriter oop = new StreamWriter(strLog, true, Encoding.UTF8);
                            oop.WriteLine(strmessageOut);
                            oop.Close();
                            Split_Logfile(strLog);
                        }
                    }
                }
            }
            catch (Exception)
            {

            }
        }

		/// <summary>
		/// Level 0 means the message is written whenever intLogLevel is zero or more. The log type
		/// comes from the DEBUG_LOG constant.
		/// </summary>
		public static void WriteLogFile(string strmessage)
		{
			WriteLogFile(strmessage, 0, DEBUG_LOG);
		}

		public static void WriteLogFile(string strmessage, int nLevel)
		{
			WriteLogFile(strmessage, nLevel, DEBUG_LOG);
		}

		/// <summary>
		/// The DebugLevel value is passed on as its underlying integer, so it is compared to
		/// intLogLevel the same way as the int overload.
		/// </summary>
		public static void WriteLogFile(string strmessage, DebugLevel nLevel)
		{
			WriteLogFile(strmessage, (int)nLevel, DEBUG_LOG);
		}

		/// <summary>
		/// Makes sure the result ends with exactly one added backslash: "C:\Logs" becomes
		/// "C:\Logs\", and "C:\Logs\" is returned unchanged. strA must not be null.
		/// </summary>
		private static string AppendBS(string strA)
		{
			string strB;
			if (strA.EndsWith("\\"))
				strB = strA;
			else
				strB = strA + "\\";
			return strB;
		}

		/// <summary>
		/// Turns a URL-style path into a Windows-style one: "a/b/c" becomes "a\b\c".
		/// </summary>
		private static string ReverseFS(string strA)
		{
			string strB;
			strB = strA.Replace("/", "\\");
			return strB;
		}

		/// <summary>
		/// Joins a base and a sub-path with forward slashes and always ends with "/". For example,
		/// ("/root", "/sub") gives "/root/sub/", and ("/root/", "") gives "/root/".
		/// </summary>
		private static string AppendFS(string strA, string sSub)
		{
			string strB;
			if (strA.EndsWith("/"))
				strB = strA;
			else
				strB = strA + "/";
			// Only one leading slash is removed from sSub, so "//x" keeps one. sSub must not be
			// null, because StartsWith would be called on it.
			if (sSub != "")
			{
				if (sSub.StartsWith("/"))
					strB = strB + sSub.Substring(1, sSub.Length - 1);
				else
					strB = strB + sSub;

				if (!sSub.EndsWith("/"))
					strB = strB + "/";
			}
			return strB;
		}

		/// <summary>
		/// Returns the text after the last backslash. For "C:\dir\a.txt", the scan finds
		/// backslashes at 2 and 6, outx ends at 7, and the result is "a.txt". Empty input returns
		/// "".
		/// </summary>
		private static string FileNameOnly(string sIn)
		{
			int inx;
			int outx = 0;
			string sOut = "";
			inx = 1;
			if (sIn.Length > 0)
			{

				// The search starts at index 1 and restarts just past each hit, so a backslash at
				// index 0 is never counted. "\a.txt" comes back whole. A trailing backslash gives
				// "".
				while (inx > 0)
				{
					inx = sIn.IndexOf("\\", inx);
					if (inx > 0)
					{
						inx = inx + 1;
						outx = inx;
					}
				}
			}
			if (outx > 0)
				sOut = sIn.Substring(outx, sIn.Length - outx);
			else
				sOut = sIn;
			return sOut;
		}

		/// <summary>
		/// Same scan as FileNameOnly but for "/". "/a/b.txt" gives "b.txt", but "/b.txt" is
		/// returned unchanged, because its only slash is at index 0.
		/// </summary>
		private static string FileNameOnlyFS(string sIn)
		{
			int inx;
			int outx = 0;
			string sOut = "";
			inx = 1;
			if (sIn.Length > 0)
			{
				while (inx > 0)
				{
					inx = sIn.IndexOf("/", inx);
					if (inx>0)
					{
						inx = inx + 1;
						outx = inx;
					}
				}
			}
			if (outx > 0)
				sOut = sIn.Substring(outx, sIn.Length - outx);
			else
				sOut = sIn;
			return sOut;
		}

		/// <summary>
		/// Returns everything up to and including the last backslash: "C:\dir\a.txt" gives
		/// "C:\dir\". With no backslash after index 0, the whole input comes back.
		/// </summary>
		private static string FilePath(string sIn)
		{
			int inx;
			int outx = 0;
			string sOut="";
			inx = 1;
			// This has no length check like the two helpers above, so it expects a non-empty
			// string. IndexOf with start index 1 on "" throws ArgumentOutOfRangeException.
			while (inx>0)
			{
				inx = sIn.IndexOf("\\", inx);
				if (inx > 0)
				{
					inx = inx + 1;
					outx = inx;
				}
			}

			if (outx > 0)
				sOut = sIn.Substring(0, outx);
			else
				sOut = sIn;
			return sOut;
		}

		/// <summary>
		/// Removes the last extension: "a.b.txt" gives "a.b", and a name with no dot is returned
		/// unchanged.
		/// </summary>
		private static string OnlyFileName(string sIn)
		{
			int inx;
			string sOut = "";
			sOut = sIn;
			string macrosValue = sOut;

			// The loop stops before index 0, so a dot in first place is kept: ".cfg" stays ".cfg".
			for (inx = macrosValue.Length - 1; inx >= 1; inx--)
			{
				if (macrosValue.Substring(inx, 1) == ".")
				{
					sOut = macrosValue.Substring(0, inx);
					break;
				}
			}
			return sOut;
		}

		/// <summary>
		/// Returns the text between the first character and the last "/" found after index 0,
		/// without either of them. "/dir/sub/f.txt" has its last slash at 8, so Substring(1, 7)
		/// gives "dir/sub".
		/// </summary>
		private static string GetFilePathFS(string strIn)
		{
			int inx;
			string strOut = "";
			for (inx = strIn.Length - 1; inx > 0; inx--)
			{
				if (strIn.Substring(inx, 1) == "/")
				{
					// The first character is dropped whether or not it is a slash: "a/b" gives "".
					// With no slash after index 0, the result is "".
					strOut = strIn.Substring(1, inx - 1);
					break;
				}
			}
			return strOut;
		}

		/// <summary>
		/// Returns the three characters just before the last dot, not the ones after it. For
		/// "report123.txt", the dot is at 9, so Substring(6, 3) gives "123". Null, empty or dotless
		/// input gives "".
		/// </summary>
		private static string extFromNewFileName(string sIn)
		{
			int LastIndex=-1;
			string StrOut = "";
			if (sIn != "" && sIn != null)
			{
				LastIndex = sIn.LastIndexOf('.');
				if (LastIndex >= 0)
				{
					// If the last dot is at index 0, 1 or 2, the start index is negative and
					// Substring throws to the caller.
					StrOut = sIn.Substring(LastIndex - 3, 3);
				}
			}
			return StrOut;
		}

		/// <summary>
		/// Reads a stamp from the twelve characters just before the last dot. Four characters at
		/// dot-12 form the year part, dot-8 and dot-6 give two pairs, and dot-4 and dot-2 give two
		/// more pairs. The text is rebuilt as pair/pair/year, a space, then pair:pair.
		/// If the conversion fails, the fixed fallback value is returned, as it is for an empty,
		/// null or dotless name.
		/// </summary>
		private static DateTime timeStampfromFilename(string sIn)
		{
			int LastIndex = -1;
			string StrOut = "";
			string StrDate = "";
			// The fallback holds only day 1 and month 1, so its parse does not depend on the
			// current culture's day/month order.
			DateTime dtStrOut = Convert.ToDateTime("1/1/2000 1:00:00 PM");
			if (sIn != "" && sIn != null)
			{
				LastIndex = sIn.LastIndexOf('.');
				if (LastIndex >= 0)
				{
					// These Substring calls are outside the try. A name whose last dot is fewer
					// than 12 characters in makes them throw to the caller instead of returning
					// the fallback. With InvariantCulture, the dot-8 pair is read as the month and
					// the dot-6 pair as the day.
					StrOut = sIn.Substring(LastIndex - 8, 2) + "/" + sIn.Substring(LastIndex - 6, 2) + "/" + sIn.Substring(LastIndex - 12, 4);
					StrDate = sIn.Substring(LastIndex - 4, 2) + ":" + sIn.Substring(LastIndex - 2, 2);
					try { dtStrOut = Convert.ToDateTime(StrOut + " " + StrDate, CultureInfo.InvariantCulture); }
					catch (Exception) { dtStrOut = Convert.ToDateTime("1/1/2000 1:00:00 PM"); }
				}
			}
			return dtStrOut;
		}

		/// <summary>
		/// Masks the value after "pwd=" up to the next semicolon, ignoring case:
		/// "uid=u;pwd=abc;x=1" becomes "uid=u;pwd=*****;x=1". It matches only the pwd key, which is
		/// the form SQLDB_Open and UpdateRecordstoSQLDB build. Null or empty input is returned as
		/// is.
		/// </summary>
		private static string HidePassword(string strConn)
		{
			if (string.IsNullOrEmpty(strConn))
				return strConn;
			return Regex.Replace(strConn, "pwd=[^;]*", "pwd=*****", RegexOptions.IgnoreCase);
		}

		#region FUNCTION PROPERTIES

		/// <summary>
		/// Static, like strLog, so it changes the main log path for every instance.
		/// </summary>
		private static string LogFile
		{
            set { strLog = value; }
            get { return strLog; }
        }

        /// <summary>
        /// intLogLevel is read by the static WriteLogFile, so it is static too: setting this on any
        /// instance changes the threshold for all logging.
        /// </summary>
        public int LogLevel
        {
            set { intLogLevel = value; }
            get { return intLogLevel ; }
        }
        
        /// <summary>
        /// Holds the last database message that the Insert/Update error handlers matched against
        /// their fixed list of fragments. Other failures leave it unchanged.
        /// </summary>
        public string Trans_DBError
        {
            get { return sTrans_DBError; }
            set { sTrans_DBError = value; }
        }

        #endregion FUNCTION PROPERTIES

        #region DATABASE FUNCTIONS

        /// <summary>
		/// Open SQL Database Connection
		/// </summary>
		private bool SQLDB_Open(string DB_Error_String, string strDBName, string strSerName, string strUserName, string strPassword)
		{
			try
			{
                // Integrated (SSPI) authentication is used unless both user name and password are
                // non-empty, in which case a SQL login string with "pwd=" is built instead.
                // Conn_Timeout is appended as is. The result is kept in the shared
                // gSQLConnectionString.
                gSQLConnectionString = "Server=" + strSerName + ";Integrated security=SSPI;database=" + strDBName + Conn_Timeout;
				if(!String.IsNullOrEmpty(strUserName) && !string.IsNullOrEmpty(strPassword))
					gSQLConnectionString = "Server=" + strSerName + ";database=" + strDBName + ";uid=" + strUserName + ";pwd=" + strPassword + ";Trusted_Connection=False" + Conn_Timeout;
                // The name is compared case-insensitively. When it is "rbbackup" and
                // IsSQLTempDatabase is set, the same string is also stored in SQLBTempConnString.
                if (strDBName.ToLower() == "rbbackup")
                {
                    if (IsSQLTempDatabase)
                        SQLBTempConnString = gSQLConnectionString;
                }
				if ((strNpLog == "True") || (strNpLog == "Trans"))
				{
					WriteLogFile("gSQLConnectionString : " + HidePassword(gSQLConnectionString), 0, 1);
				}
				// SqlConnection does not allow ConnectionString to be changed while it is open, so
				// a connection left open by an earlier call is closed and disposed first.
				if (DB_SQL_Connection.State == ConnectionState.Open)
				{
					if ((strNpLog == "True") || (strNpLog == "Trans"))
					{
						WriteLogFile("State Opened.", 0, 1);
					}
                    SQLDB_Close();
					if ((strNpLog == "True") || (strNpLog == "Trans"))
					{
						WriteLogFile("State Closed.", 0, 1);
					}
				}		
				
					// The shared connection is reused, pointed at the new string and opened. The
					// Execute helpers then run on it until SQLDB_Close.
					DB_SQL_Connection.ConnectionString = gSQLConnectionString;
					DB_SQL_Connection.Open();
					if ((strNpLog == "True") || (strNpLog == "Trans"))
					{
						WriteLogFile("State Opened.", 0, 1);
					}

				return true;
			}
			catch (SqlException SQLDB_ERROR)
			{
				Int32 exc_counter;

				// DB_Error_String is passed by value, so the error text built here stays local to
				// the method. Only the log and the false return reach the caller. Only
				// SqlException is caught; other exceptions go up to the caller.
				DB_Error_String = string.Empty;

				exc_counter = 0;
				for (exc_counter = 0; exc_counter < SQLDB_ERROR.Errors.Count; exc_counter++)
				{
					DB_Error_String = DB_Error_String + "Index #" + exc_counter + "\\nSQLException: " + SQLDB_ERROR.Errors[exc_counter].ToString() + "\\n";
				}

				string strmessage;
				strmessage = "Excp(SQLDB_Open()). Ex. : " + SQLDB_ERROR.Message.ToString();
				WriteLogFile(strmessage, 0, 1);
				WriteLogFile("SQLDB_Open() --> SQLConnectionString : " + HidePassword(gSQLConnectionString), 0, 1);
				return false;
			}
		}


		/// <summary>
		/// Close SQL Database Connection
		/// </summary>
        private void SQLDB_Close()
        {
            try
            {
                // Closes and disposes the shared connection. A failure is logged, not thrown, so
                // callers carry on.
                DB_SQL_Connection.Close();
                DB_SQL_Connection.Dispose();
            }
            catch (Exception SQLDB_ERROR)
            {
                string strmessage;
                strmessage = "Excp(SQLDB_Close()). Ex. : " + SQLDB_ERROR.Message.ToString();
                WriteLogFile(strmessage, 0, 1);
            }
        }


		/// <summary>
		/// SQL Database Begin Transaction
		/// </summary>
        private void SQLDB_Begin_Transaction()
        {
            try
            {
                // Stores the transaction in mySQLtransaction, which SQLDB_Execute_Non_Query
                // attaches to its command. If this fails, the field keeps its previous value.
                mySQLtransaction = DB_SQL_Connection.BeginTransaction(IsolationLevel.ReadCommitted);
            }
            catch (Exception SQLDB_ERROR)
            {
                string strmessage;
                strmessage = "Excp(SQLDB_Begin_Transaction()). Ex. : " + SQLDB_ERROR.Message.ToString();
                WriteLogFile(strmessage, 0, 1);
            }
        }



		/// <summary>
		/// SQL Database Commit 
		/// </summary>
        private void SQLDB_Commit()
        {
            try
            {
                // Unlike the other helpers, a failed commit is logged and then rethrown, so the
                // caller must handle it.
                mySQLtransaction.Commit();
            }
            catch (Exception SQLDB_ERROR)
            {
                string strmessage;
                strmessage = "Excp(SQLDB_Commit()). Ex. : " + SQLDB_ERROR.Message.ToString();
                WriteLogFile(strmessage, 0, 1);
                throw;
            }
        }


		/// <summary>
		/// SQL Database RollBack 
		/// </summary>
        private void SQLDB_RollBack()
        {
            try
            {
                // A failed rollback is only logged.
                mySQLtransaction.Rollback();
            }
            catch (Exception SQLDB_ERROR)
            {
                string strmessage;
                strmessage = "Excp(SQLDB_RollBack()). Ex. : " + SQLDB_ERROR.Message.ToString();
                WriteLogFile(strmessage, 0, 1);
            }
        }


        /// <summary>
        /// SQL Database Execute Insert, Update queries 
        /// </summary>
        private int SQLDB_Execute_Non_Query(string DB_SP_Name, int DB_Total_Parameters, string DB_Error_String, SqlParameter[] DB_Param_Array)
        {

            // Runs SQL text (CommandType.Text, despite the parameter name) on the shared
            // connection, inside mySQLtransaction when one is set. It returns the row count, or -1
            // after a SqlException. Other exception types go to the caller after the finally
            // disposes the command.
            Int32 intCounter = 0;
            Int32 return_value = 0;
            SqlCommand cmd = new SqlCommand();

            cmd.Connection = DB_SQL_Connection;
            cmd.CommandTimeout = intCommandTimeOut;
            cmd.Transaction = mySQLtransaction;
            cmd.CommandType = CommandType.Text;
            cmd.CommandText = DB_SP_Name;

            cmd.Parameters.Clear();

            if (DB_Total_Parameters > 0)
            {
                intCounter = 0;
                // Only the first DB_Total_Parameters entries are added. Callers here pass 0 with a
                // one-slot array, so no parameters are added.
                for (intCounter = 0; intCounter < DB_Total_Parameters; intCounter++)
                {
                    cmd.Parameters.Add(DB_Param_Array[intCounter]);
                }
            }

            try
            {
                // ExecuteNonQuery can itself return -1, for example when row counting is off. A -1
                // therefore does not always mean an error.
                return_value = cmd.ExecuteNonQuery();
                cmd.Dispose();

                DB_Error_String = string.Empty;
                return return_value;
            }
            catch (SqlException SQLDB_ERROR)
            {
                Int32 exc_counter;

                DB_Error_String = string.Empty;

                exc_counter = 0;
                for (exc_counter = 0; exc_counter < SQLDB_ERROR.Errors.Count; exc_counter++)
                {
                    DB_Error_String = DB_Error_String + "Index #" + exc_counter + "\\nSQLException: " + SQLDB_ERROR.Errors[exc_counter].ToString() + "\\n";
                }

                // The error text stays local and is not returned. Callers see -1 and the log
                // entry.
                return_value = -1;

                string strmessage;
                strmessage = "Excp(DB_Execute_Non_Query()). Ex. : " + SQLDB_ERROR.Message.ToString();
                WriteLogFile(strmessage, 0, 1);

                return return_value;
            }
            finally
            {
                cmd.Dispose();
            }

        }


		/// <summary>
		/// SQL Database Execute scalar query
		/// </summary>
		private string SQLDB_Execute_Query_Scalar(string DB_SP_Name, int DB_Total_Parameters, string DB_Error_String, SqlParameter[] DB_Param_Array)
        {
            // Runs SQL text and returns its first column of the first row as a string. It does not
            // attach mySQLtransaction.
            SqlCommand cmd = new SqlCommand();
            string return_value = "";

            try
            {
                Int32 intCounter = 0;

                cmd.Connection = DB_SQL_Connection;
                cmd.CommandTimeout = intCommandTimeOut;
                cmd.CommandType = CommandType.Text;
                cmd.CommandText = DB_SP_Name;

                if (DB_Total_Parameters > 0)
                {
                    intCounter = 0;
                    for (intCounter = 0; intCounter < DB_Total_Parameters; intCounter++)
                    {
                        cmd.Parameters.Add(DB_Param_Array[intCounter]);
                    }
                }

                // Convert.ToString turns a null or DBNull result into "", so "no row" and "empty
                // value" look the same.
                return_value = Convert.ToString(cmd.ExecuteScalar());

                DB_Error_String = string.Empty;

                return return_value;
            }
            catch (SqlException SQLDB_ERROR)
            {
                Int32 exc_counter;

                DB_Error_String = string.Empty;

                exc_counter = 0;
                for (exc_counter = 0; exc_counter < SQLDB_ERROR.Errors.Count; exc_counter++)
                {
                    DB_Error_String = DB_Error_String + "Index #" + exc_counter + "\\nSQLException: " + SQLDB_ERROR.Errors[exc_counter].ToString() + "\\n";
                }
                // A failure returns the literal "Error", which a real value of "Error" cannot be
                // told apart from.
                return_value = "Error";
                string strmessage;
                strmessage = "Excp(DB_Execute_Query_Scalar()). Ex. : " + SQLDB_ERROR.Message.ToString();
                WriteLogFile(strmessage, 0, 1);

                return return_value;
            }
            finally
            {
                cmd.Dispose();
            }
        }

		/// <summary>
		/// SQL Database Execute Delete queries
		/// </summary>
        private int SQLDB_Execute_Non_Query_Delete(string DB_SP_Name, int DB_Total_Parameters, string DB_Error_String, SqlParameter[] DB_Param_Array)
        {
            // Same flow as SQLDB_Execute_Non_Query, including -1 after a SqlException, but without
            // attaching mySQLtransaction.
            Int32 intCounter = 0;
            Int32 return_value = 0;
            SqlCommand cmd = new SqlCommand();

            cmd.Connection = DB_SQL_Connection;
            cmd.CommandTimeout = intCommandTimeOut;
            cmd.CommandType = CommandType.Text;
            cmd.CommandText = DB_SP_Name;

            if (DB_Total_Parameters > 0)
            {
                intCounter = 0;
                for (intCounter = 0; intCounter < DB_Total_Parameters; intCounter++)
                {
                    cmd.Parameters.Add(DB_Param_Array[intCounter]);
                }
            }

            try
            {
                return_value = cmd.ExecuteNonQuery();
                cmd.Dispose();

                DB_Error_String = string.Empty;
                return return_value;
            }
            catch (SqlException SQLDB_ERROR)
            {
                Int32 exc_counter;

                DB_Error_String = string.Empty;

                exc_counter = 0;
                for (exc_counter = 0; exc_counter < SQLDB_ERROR.Errors.Count; exc_counter++)
                {
                    DB_Error_String = DB_Error_String + "Index #" + exc_counter + "\\nSQLException: " + SQLDB_ERROR.Errors[exc_counter].ToString() + "\\n";
                }
                
                return_value = -1;
                // SQL Server error 547 is a constraint conflict, such as a row still referenced by
                // a foreign key. It gets a plain message in place of the server text.
                if (SQLDB_ERROR.Number == 547)
                {
                    string strmessage;
                    strmessage = "Excp(DB_Execute_Non_Query_Delete()). Ex. : " + "Cannot delete this record." + Environment.NewLine + " First remove dependencies...";
                    WriteLogFile(strmessage, 0, 1);
                }
                else
                {
                    string strmessage;
                    strmessage = "Excp(DB_Execute_Non_Query_Delete()). Ex. : " + SQLDB_ERROR.Message.ToString();
                    WriteLogFile(strmessage, 0, 1);
                }

                return return_value;
            }
            finally
            {
                cmd.Dispose();
            }

        }


		/// <summary>
		/// SQL Database Execute Select queries 
		/// </summary>
        private SqlDataReader SQLDB_Execute_Query_Reader(string DB_SP_Name, int DB_Total_Parameters, string DB_Error_String, SqlParameter[] DB_Param_Array)
        {

            // Unlike the other helpers, this one runs a stored procedure, and returns null after a
            // SqlException.
            SqlCommand cmd = new SqlCommand();
            SqlDataReader return_rs = null;

            try
            {

                int intCounter = 0;

                cmd.Connection = DB_SQL_Connection;
                cmd.CommandTimeout = intCommandTimeOut;
                // DB_SP_Name must name a stored procedure here, not hold SQL text.
                cmd.CommandType = CommandType.StoredProcedure;
                cmd.CommandText = DB_SP_Name;

                if (DB_Total_Parameters > 0)
                {
                    intCounter = 0;
                    for (intCounter = 0; intCounter < DB_Total_Parameters; intCounter++)
                    {
                        cmd.Parameters.Add(DB_Param_Array[intCounter]);
                    }
                }

                // The caller owns the returned reader and must close it. The shared connection
                // cannot run another command while the reader is open unless the connection string
                // enables multiple active result sets.
                return_rs = cmd.ExecuteReader(CommandBehavior.Default); //Execute SQL Command [Stored Procedure]

                DB_Error_String = string.Empty;

                return return_rs;
            }
            catch (SqlException SQLDB_ERROR)
            {
                Int32 exc_counter;

                DB_Error_String = string.Empty;

                exc_counter = 0;
                for (exc_counter = 0; exc_counter < SQLDB_ERROR.Errors.Count; exc_counter++)
                {
                    DB_Error_String = DB_Error_String + "Index #" + exc_counter + "\\nError: " + SQLDB_ERROR.Errors[exc_counter].ToString() + "\\n";
                }

                return_rs = null;

                string strmessage;
                strmessage = "Excp(DB_Execute_Query_Reader()). Ex. : " + DB_Error_String.ToString();
                WriteLogFile(strmessage, 0, 1);

                return return_rs;
            }
            finally
            {
                // Disposing the command does not close the reader already handed back.
                cmd.Dispose();
            }

        }


		/// <summary>
		/// SQL Database Execute dataset
		/// </summary>
        private DataSet SQLDB_Execute_Dataset(string DB_SP_Name, int DB_Total_Parameters, string DB_Error_String, SqlParameter[] DB_Param_Array)
        {

            // Runs SQL text into a DataSet. This helper has no try/catch, so any error from Fill
            // goes straight to the caller.
            SqlCommand cmd = new SqlCommand();

            int intCounter = 0;

            cmd.Connection = DB_SQL_Connection;
            cmd.CommandTimeout = intCommandTimeOut;
            cmd.CommandType = CommandType.Text;
            cmd.CommandText = DB_SP_Name;

            if (DB_Total_Parameters > 0)
            {
                intCounter = 0;
                for (intCounter = 0; intCounter < DB_Total_Parameters; intCounter++)
                {
                    cmd.Parameters.Add(DB_Param_Array[intCounter]);
                }
            }


            // This is cleared before the query runs, and only in the local copy.
            DB_Error_String = string.Empty;

            // Create the DataAdapter & DataSet
            SqlDataAdapter da = new SqlDataAdapter(cmd);
            // SqlDataAdapter.Fill opens the shared connection if it is closed and restores its
            // state afterwards. It works after SQLDB_Close as long as the connection string is
            // still set.
            DataSet ds = new DataSet();

            // Fill the DataSet.
            da.Fill(ds);
            return ds;
        }

        /// <summary>
        /// Insert/Update record into SQl Database
        /// </summary>
        int InsertRecordstoSQLDB(string strQuery, string strDBName, string strSerName, string strUserName, string strPassword)
        {


            // "DB"/"DB-Trans" mode writes timed traces to the backup log (type 0). "True"/"Trans"
            // mode writes step traces to the main log (type 1). The full query text is logged in
            // both modes.
            if (strNpLog == "DB" || strNpLog == "DB-Trans")
            {
                WriteLogFile("Calling InsertRecordstoSQLDB() => Begin.", 0, 0);
                WriteLogFile("InsertRecordstoSQLDB() => strQuery : " + strQuery, 0, 0);
                swTransDB.Start();
            }

            if ((strNpLog == "True") || (strNpLog == "Trans"))
            {
                WriteLogFile("Calling InsertRecordstoSQLDB().", 0, 1);
            }

            // Reset first, so a failed open returns 0 without running anything.
            SQLAffectedRows = 0;

            try
            {
                if ((strNpLog == "True") || (strNpLog == "Trans"))
				{
					WriteLogFile("InsertRecordstoSQLDB(). --> strQuery : " + strQuery, 0, 1);
				}

                // The "open" argument is discarded by SQLDB_Open. Only the bool result decides
                // whether the query runs.
                if (SQLDB_Open("open", strDBName, strSerName, strUserName, strPassword))
				{

					// This is a one-slot array with a null entry. The count of 0 passed alongside
					// it keeps it from being read.
					SqlParameter[] param_array = new SqlParameter[1];

					SQLAffectedRows = SQLDB_Execute_Non_Query(strQuery, 0, "", param_array);
					
					if ((strNpLog == "True") || (strNpLog == "Trans"))
					{
						WriteLogFile("InsertRecordstoSQLDB(). --> SQLAffectedRows : " + SQLAffectedRows.ToString(), 0, 1);
					}

					// This close is skipped if an exception escapes the execute step. The next
					// SQLDB_Open closes the connection that was left open.
					SQLDB_Close();
				}

                if (strNpLog == "DB" || strNpLog == "DB-Trans")
                {
                    swTransDB.Stop();
                    string strFormattedTimeDiff = FormattedTimeFromMilliSecond(swTransDB.Elapsed);
                    WriteLogFile("InsertRecordstoSQLDB() => swTransDB : " + strFormattedTimeDiff, 0, 0);
                    WriteLogFile("InsertRecordstoSQLDB() => End.", 0, 0);
                    WriteLogFile(" ", 0, 0);
                }

				return SQLAffectedRows;
			}
			catch (Exception ex)
			{
                // Exceptions whose message contains one of these three fragments are also stored
                // in sTrans_DBError and passed to WriteBackupErrorinSessioninfo. Every exception
                // is then logged with the query and connection details, with the password replaced
                // by asterisks.
                if (ex.Message.ToString().ToLower().Contains("system resource exceeded") || ex.Message.ToString().ToLower().Contains("unspecified error") || ex.Message.ToString().ToLower().Contains("could not update; currently locked"))
                {
                    sTrans_DBError = ex.Message.ToString();
                    WriteBackupErrorinSessioninfo(sTrans_DBError);
                }
			    WriteLogFile("Excp(InsertRecordstoSQLDB()). Ex -- " + ex.Message.ToString(), 0, 1);
				WriteLogFile("InsertRecordstoSQLDB(). --> Query : " + strQuery.ToString(), 0, 1);
				WriteLogFile("InsertRecordstoSQLDB(). --> Server Name : " + strSerName.ToString(), 0, 1);
				WriteLogFile("InsertRecordstoSQLDB(). --> DB Name : " + strDBName.ToString(), 0, 1);
				WriteLogFile("InsertRecordstoSQLDB(). --> User Name : " + strUserName.ToString(), 0, 1);
				WriteLogFile("InsertRecordstoSQLDB(). --> Password : *****", 0, 1);

                if (strNpLog == "DB" || strNpLog == "DB-Trans")
                {
                    swTransDB.Stop();
                    string strFormattedTimeDiff = FormattedTimeFromMilliSecond(swTransDB.Elapsed);
                    WriteLogFile("InsertRecordstoSQLDB() => swTransDB : " + strFormattedTimeDiff, 0, 0);
                    WriteLogFile("InsertRecordstoSQLDB() => End.", 0, 0);
                    WriteLogFile(" ", 0, 0);
                }

                return SQLAffectedRows;
            }

        }

        /// <summary>
        /// Insert/Update record into SQl Database
        /// </summary>
        int UpdateRecordstoSQLDB(string strQuery, string strDBName, string strSerName, string strUserName, string strPassword)
		{

            // Does the same job as InsertRecordstoSQLDB but on a local connection, without
            // mySQLtransaction and without SQLDB_Open. Any failure leaves the result at 0 instead
            // of -1.
            if (strNpLog == "DB" || strNpLog == "DB-Trans")
            {
                WriteLogFile("Calling UpdateRecordstoSQLDB() => Begin.", 0, 0);
                WriteLogFile("UpdateRecordstoSQLDB() => strQuery : " + strQuery, 0, 0);
                swTransDB.Start();
            }

            if ((strNpLog == "True") || (strNpLog == "Trans"))
            {
                WriteLogFile("Calling UpdateRecordstoSQLDB().", 0, 1);
            }

            SQLAffectedRows = 0;

			try
			{
                // Repeats SQLDB_Open's connection-string rules, including the rbbackup copy to
                // SQLBTempConnString, and overwrites the shared gSQLConnectionString.
                gSQLConnectionString = "Server=" + strSerName + ";Integrated security=SSPI;database=" + strDBName  +Conn_Timeout;
				if(!string.IsNullOrEmpty(strUserName) && !string.IsNullOrEmpty(strPassword))
					gSQLConnectionString = "Server=" + strSerName + ";database=" + strDBName + ";uid=" + strUserName + ";pwd=" + strPassword + ";Trusted_Connection=False" + Conn_Timeout;
                if (strDBName.ToLower() == "rbbackup")
                {
                    if (IsSQLTempDatabase)
                        SQLBTempConnString = gSQLConnectionString;
                }
				if ((strNpLog == "True") || (strNpLog == "Trans"))
				{
					WriteLogFile("UpdateRecordstoSQLDB(). --> gSQLConnectionString : " + HidePassword(gSQLConnectionString), 0, 1);
				}
                // The using blocks dispose the connection and command even if an error escapes.
                // The explicit Close/Dispose calls below are extra.
                using (SqlConnection con = new SqlConnection(gSQLConnectionString))
				{

					string consSql = strQuery;
					con.Open();

					using (SqlCommand cmd = new SqlCommand(consSql, con))
					{
						try
						{
							// An execution failure is caught just below and not rethrown.
							// SQLAffectedRows then stays 0, and the method still logs its timing
							// and returns normally.
							SQLAffectedRows = cmd.ExecuteNonQuery();
							
							if ((strNpLog == "True") || (strNpLog == "Trans"))
							{
								WriteLogFile("UpdateRecordstoSQLDB(). --> SQLAffectedRows : " + SQLAffectedRows.ToString(), 0, 1);
							}

						}
						catch (Exception ex)
						{
                            if (ex.Message.ToString().ToLower().Contains("system resource exceeded") || ex.Message.ToString().ToLower().Contains("unspecified error") || ex.Message.ToString().ToLower().Contains("could not update; currently locked"))
                            {
                                sTrans_DBError = ex.Message.ToString();
                                WriteBackupErrorinSessioninfo(sTrans_DBError);
                            }
                            WriteLogFile("Excp(UpdateRecordstoSQLDB(ExecuteNonQuery)). Ex -- " + ex.Message.ToString(), 0, 1);
							WriteLogFile("UpdateRecordstoSQLDB(). --> SQL ConnectionString : " + HidePassword(gSQLConnectionString), 0, 1);
							WriteLogFile("UpdateRecordstoSQLDB(). --> Query : " + strQuery.ToString(), 0, 1);
                        }

						cmd.Dispose();

					}

					// A close failure is checked against the same three message fragments and
					// logged, but does not change the result.
					try
					{
						con.Close();
						con.Dispose();
					}
                    catch (Exception ex)
					{
                        if (ex.Message.ToString().ToLower().Contains("system resource exceeded") || ex.Message.ToString().ToLower().Contains("unspecified error") || ex.Message.ToString().ToLower().Contains("could not update; currently locked"))
                        {
                            sTrans_DBError = ex.Message.ToString();
                            WriteBackupErrorinSessioninfo(sTrans_DBError);
                        }
						WriteLogFile("Excp(UpdateRecordstoSQLDB(con.Close)). Ex -- " + ex.Message.ToString(), 0, 1);
					}

				}

                if (strNpLog == "DB" || strNpLog == "DB-Trans")
                {
                    swTransDB.Stop();
                    string strFormattedTimeDiff = FormattedTimeFromMilliSecond(swTransDB.Elapsed);
                    WriteLogFile("UpdateRecordstoSQLDB() => swTransDB : " + strFormattedTimeDiff, 0, 0);
                    WriteLogFile("UpdateRecordstoSQLDB() => End.", 0, 0);
                    WriteLogFile(" ", 0, 0);
                }

                return SQLAffectedRows;
			}
			catch (Exception ex)
			{
                if (ex.Message.ToString().ToLower().Contains("system resource exceeded") || ex.Message.ToString().ToLower().Contains("unspecified error") || ex.Message.ToString().ToLower().Contains("could not update; currently locked"))
                {
                    sTrans_DBError = ex.Message.ToString();
                    WriteBackupErrorinSessioninfo(sTrans_DBError);
                }
				WriteLogFile("Excp(UpdateRecordstoSQLDB()). Ex -- " + ex.Message.ToString(), 0, 1);
				WriteLogFile("UpdateRecordstoSQLDB(). --> SQL ConnectionString : " + HidePassword(gSQLConnectionString), 0, 1);
                WriteLogFile("UpdateRecordstoSQLDB(). --> Query : " + strQuery.ToString(), 0, 1);
                
                if (strNpLog == "DB" || strNpLog == "DB-Trans")
                {
                    swTransDB.Stop();
                    string strFormattedTimeDiff = FormattedTimeFromMilliSecond(swTransDB.Elapsed);
                    WriteLogFile("UpdateRecordstoSQLDB() => swTransDB : " + strFormattedTimeDiff, 0, 0);
                    WriteLogFile("UpdateRecordstoSQLDB() => End.", 0, 0);
                    WriteLogFile(" ", 0, 0);
                }

                return SQLAffectedRows;
			}

		}


		/// <summary>
        /// Delete record from SQl Database
        /// </summary>
        protected override int DeleteRecordstoSQLDB(string strQuery, string strDBName, string strSerName, string strUserName, string strPassword)
        {

            // Overrides the base member, and follows the same open–execute–close path as
            // InsertRecordstoSQLDB, but with the delete helper. It returns 0 if the open fails and
            // -1 after a SqlException while running the query.
            if (strNpLog == "DB" || strNpLog == "DB-Trans")
            {
                WriteLogFile("Calling DeleteRecordstoSQLDB() => Begin.", 0, 0);
                WriteLogFile("DeleteRecordstoSQLDB() => strQuery : " + strQuery, 0, 0);
                swTransDB.Start();
            }

            if ((strNpLog == "True") || (strNpLog == "Trans"))
            {
                WriteLogFile("Calling DeleteRecordstoSQLDB().", 0, 1);
            }
            SQLAffectedRows = 0;

            try
            {
                if (SQLDB_Open("open", strDBName, strSerName, strUserName, strPassword))
				{
					SqlParameter[] param_array = new SqlParameter[1];
					if ((strNpLog == "True") || (strNpLog == "Trans"))
					{
						WriteLogFile("DeleteRecordstoSQLDB(). --> strQuery : " + strQuery, 0, 1);
					}

					// Error 547 from a constraint conflict shows up here as -1, with the plain
					// message already logged.
					SQLAffectedRows = SQLDB_Execute_Non_Query_Delete(strQuery, 0, "", param_array);
					
					if ((strNpLog == "True") || (strNpLog == "Trans"))
					{
						WriteLogFile("DeleteRecordstoSQLDB(). --> SQLAffectedRows : " + SQLAffectedRows.ToString(), 0, 1);
					}
					SQLDB_Close();
				}

                if (strNpLog == "DB" || strNpLog == "DB-Trans")
                {
                    swTransDB.Stop();
                    string strFormattedTimeDiff = FormattedTimeFromMilliSecond(swTransDB.Elapsed);
                    WriteLogFile("DeleteRecordstoSQLDB() => swTransDB : " + strFormattedTimeDiff, 0, 0);
                    WriteLogFile("DeleteRecordstoSQLDB() => End.", 0, 0);
                    WriteLogFile(" ", 0, 0);
                }
                return SQLAffectedRows;
            }
            catch (Exception ex)
            {
				// Unlike the Insert and Update handlers, this one does not check the message
				// fragments or set sTrans_DBError. It only logs the details, with the password
				// masked.
				WriteLogFile("Excp(DeleteRecordstoSQLDB()). Ex -- " + ex.Message.ToString(), 0, 1);
				WriteLogFile("DeleteRecordstoSQLDB(). --> Query : " + strQuery.ToString(), 0, 1);
				WriteLogFile("DeleteRecordstoSQLDB(). --> DB Name : " + strDBName.ToString(), 0, 1);
				WriteLogFile("DeleteRecordstoSQLDB(). --> Server Name : " + strSerName.ToString(), 0, 1);
				WriteLogFile("DeleteRecordstoSQLDB(). --> User Name : " + strUserName.ToString(), 0, 1);
				WriteLogFile("DeleteRecordstoSQLDB(). --> Password : *****", 0, 1);

                if (strNpLog == "DB" || strNpLog == "DB-Trans")
                {
                    swTransDB.Stop();
                    string strFormattedTimeDiff = FormattedTimeFromMilliSecond(swTransDB.Elapsed);
                    WriteLogFile("DeleteRecordstoSQLDB() => swTransDB : " + strFormattedTimeDiff, 0, 0);
                    WriteLogFile("DeleteRecordstoSQLDB() => End.", 0, 0);
                    WriteLogFile(" ", 0, 0);
                }

                return SQLAffectedRows;
            }

        }

        #endregion DATABASE FUNCTIONS

    }
}
