/*
 * Reads and changes rows in one of two databases: an Access file through OleDb or a SQL Server
 * database through SqlClient. For most methods the choice is made on each call from
 * DBConn.DB_Type, and the connection comes from DBConn.ConnectionString. Each method that touches
 * the database opens its own connection, runs one query built by the caller, copies the result
 * into a DataTable, a list of row objects or an int, and closes the connection, so no connection
 * is shared between calls. The readers turn null or empty columns into defaults, and most methods
 * swallow errors, returning null, an empty or partial list, or 0. get_FileVersions rethrows
 * instead, and delete_Entry and get_Count write errors to a shared LogWriter. The two _TempDB
 * methods ignore DBConn and always use OleDb with a connection string passed in, and the enums at
 * the end name the backup, encryption, log-level, database and file-selection codes.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.OleDb;
using System.Data.SqlClient;

namespace CalreNor
{
    /// <summary>
    /// Every method is static and creates and releases its own connection, so the only shared state
    /// is the log field. Calls can therefore be made in any order without one depending on another.
    /// </summary>
    public class CalreNorDAL
    {
        /// <summary>
        /// Used by delete_Entry and get_Count to record errors. It was never assigned, so those
        /// catch blocks threw a NullReferenceException to the purge instead of returning 0.
        /// </summary>
        private static LogWriter log = new LogWriter();

        /*
         * Function :   get_Data()
         * Parameter :  string sQuery       - Table Query
         *              srcTableName        - source table name
         * Purpose :    To get data from query as DataTable
         * Return :     Data as DataTable.
         */

        public static DataTable get_Data(string sQuery, string srcTableName)
        {
            // The DataSet is created before the try so that the table lookup and the Dispose
            // further down always have an object to work on, even when the connection never opens.
            DataSet newDataSet = new DataSet();
            DataTable rettable = null;
            try
            {

                // Only the two DBType values are handled here. For any other DB_Type neither
                // branch runs, nothing is filled and the method returns null.
                if (DBConn.DB_Type == (int)DBType.MS_Access)
                {
                    OleDbConnection oledbConnection = new OleDbConnection();
                    oledbConnection.ConnectionString = DBConn.ConnectionString;
                    oledbConnection.Open();

                    OleDbCommand oleDbCommand = new OleDbCommand(sQuery, oledbConnection);
                    // A CommandTimeout of 0 removes the time limit, so a slow query blocks the
                    // caller rather than failing after the provider's default timeout.
                    oleDbCommand.CommandTimeout = 0;

                    // Errors from Fill are swallowed here so that the connection is still closed
                    // below. The caller learns of them only through a null result.
                    try
                    {
                        OleDbDataAdapter odda = new OleDbDataAdapter(oleDbCommand);
                        // Fill names the new table srcTableName. The DataSet starts empty, so that
                        // table becomes Tables[0], which is what the method returns.
                        odda.Fill(newDataSet, srcTableName);
                    }
                    catch
                    {

                    }
                    oleDbCommand.Dispose();
                    oledbConnection.Close();
                    oledbConnection.Dispose();
                }
                else if (DBConn.DB_Type == (int)DBType.MS_SQL)
                {

                    // Same steps as the Access branch, using the SqlClient types against the same
                    // connection string.
                    SqlConnection sqlConnection = new SqlConnection();
                    sqlConnection.ConnectionString = DBConn.ConnectionString;
                    sqlConnection.Open();

                    SqlCommand sqlCommand = new SqlCommand(sQuery, sqlConnection);
                    sqlCommand.CommandTimeout = 0;

                    try
                    {

                        SqlDataAdapter sda = new SqlDataAdapter(sqlCommand);
                        sda.Fill(newDataSet, srcTableName);

                    }
                    catch
                    {

                    }
                    sqlCommand.Dispose();
                    sqlConnection.Close();
                    sqlConnection.Dispose();
                }
            }
            catch (Exception Ex) //Error while Connecting DB or Executing Query
            {
            }

            // Choosing the result sits in its own try, so whatever happened while querying, the
            // method still reaches the return with rettable either set or null.
            try
            {

                if ((newDataSet != null) && (newDataSet.Tables != null))
                {
                    // Count is 0 when no branch ran or Fill did not add a table. rettable then
                    // stays null, and callers must test for that.
                    if (newDataSet.Tables.Count > 0)
                    {
                        rettable = newDataSet.Tables[0];
                    }
                }
            }
            catch(Exception Ex)
            {
                rettable = null;
            }

            try
            {
                // Dispose is guarded on its own so a failure there cannot change the table already
                // chosen.
                newDataSet.Dispose();
            }
            catch (Exception)
            {

            }

            return rettable;
        }

        /*
         * Function :   get_List()
         * Parameter :  string sQuery          - Files_List Query
         * Purpose :    To get data as Filename and LPFilename
         * Return :     Data as List.
         */

        public static List<Files_List> get_List(string sQuery)
        {
            // The list is created before anything can fail and is returned as it stands. Callers
            // therefore get an empty or partly filled list on error, not null.
            List<Files_List> rs = new List<Files_List>();
            try
            {
                if (DBConn.DB_Type == (int)DBType.MS_Access)
                {

                    OleDbConnection oledbConnection = new OleDbConnection();
                    oledbConnection.ConnectionString = DBConn.ConnectionString;
                    oledbConnection.Open();

                    OleDbCommand oleDbCommand = new OleDbCommand(sQuery, oledbConnection);
                    oleDbCommand.CommandTimeout = 0;

                    try
                    {
                        // The query must return columns named Filename and LPFilename. Any other
                        // columns it returns are ignored.
                        OleDbDataReader dr = oleDbCommand.ExecuteReader();

                        while (dr.Read())
                        {
                            string fname;
                            string lfname;
                            // Each row is converted inside its own try, so a row that throws is
                            // skipped and reading continues. If a named column is absent from the
                            // result, every row throws and the list comes back empty.
                            try
                            {
                                fname = "";
                                lfname = "";

                                // A DBNull or empty value keeps the default "", so a database null
                                // reaches Files_List as an empty string rather than null.
                                if (!dr["Filename"].Equals(DBNull.Value) && Convert.ToString(dr["Filename"]) != "")
                                    fname = Convert.ToString(dr["Filename"]);

                                if (!dr["LPFilename"].Equals(DBNull.Value) && Convert.ToString(dr["LPFilename"]) != "")
                                    lfname = Convert.ToString(dr["LPFilename"]);

                                rs.Add(new Files_List(fname, lfname));
                            }
                            catch {

                            }

                        }
                    }
                    catch
                    {

                    }
                    // If the reader fails partway through, the rows already added stay in rs and
                    // the connection is still closed here before returning.
                    oleDbCommand.Dispose();
                    oledbConnection.Close();
                    oledbConnection.Dispose();
                }
                else if (DBConn.DB_Type == (int)DBType.MS_SQL)
                {

                    SqlConnection sqlConnection = new SqlConnection();
                    sqlConnection.ConnectionString = DBConn.ConnectionString;
                    sqlConnection.Open();

                    SqlCommand sqlCommand = new SqlCommand(sQuery, sqlConnection);
                    sqlCommand.CommandTimeout = 0;

                    try
                    {

                        // Same row loop as the Access branch. A change to the column handling in
                        // one branch has to be copied to the other.
                        SqlDataReader dr = sqlCommand.ExecuteReader();

                        while (dr.Read())
                        {
                            string fname;
                            string lfname;
                            try
                            {
                                fname = "";
                                lfname = "";

                                if (!dr["Filename"].Equals(DBNull.Value) && Convert.ToString(dr["Filename"]) != "")
                                    fname = Convert.ToString(dr["Filename"]);

                                if (!dr["LPFilename"].Equals(DBNull.Value) && Convert.ToString(dr["LPFilename"]) != "")
                                    lfname = Convert.ToString(dr["LPFilename"]);

                                rs.Add(new Files_List(fname, lfname));
                            }
                            catch
                            {

                            }

                        }
                    }
                    catch
                    {

                    }
                    sqlCommand.Dispose();
                    sqlConnection.Close();
                    sqlConnection.Dispose();
                }
            }
            catch (Exception Ex) //Error while Connecting DB or Executing Query
            {

            }
            return rs;
        }


        /*
         * Function :   get_Files()
         * Parameter :  string sQuery          - Files_Collection Query
         * Purpose :    To get data as Filename,LPFilename and CatID
         * Return :     Data as List.
         */

        public static List<Files_Collection> get_Files(string sQuery)
        {
            // Same pattern as get_List, with five columns per row. Rows that fail to convert are
            // dropped without notice, and reader or connection errors return whatever was
            // collected so far.
            List<Files_Collection> rs = new List<Files_Collection>();
            try
            {
                if (DBConn.DB_Type == (int)DBType.MS_Access)
                {

                    OleDbConnection oledbConnection = new OleDbConnection();
                    oledbConnection.ConnectionString = DBConn.ConnectionString;
                    oledbConnection.Open();

                    OleDbCommand oleDbCommand = new OleDbCommand(sQuery, oledbConnection);
                    oleDbCommand.CommandTimeout = 0;

                    try
                    {
                        // The result must contain CatID, Filename, Extension, LPFilename and
                        // LPathID. If any of them is absent, every row throws and is skipped.
                        OleDbDataReader dr = oleDbCommand.ExecuteReader();

                        while (dr.Read())
                        {
                            long catid;
                            string fname;
                            string ext;
                            string lfname;
                            long lpathid;
                            try
                            {
                                catid = 0;
                                fname = "";
                                ext = "";
                                lfname = "";
                                lpathid = 0;

                                // CatID passes through Convert.ToInt32 before widening to long. A
                                // value outside the Int32 range, such as 3000000000, throws
                                // OverflowException, and non-numeric text throws FormatException;
                                // either way the row is dropped.
                                if (!dr["CatID"].Equals(DBNull.Value) && Convert.ToString(dr["CatID"]) != "")
                                    catid = Convert.ToInt32(dr["CatID"]);

                                if (!dr["Filename"].Equals(DBNull.Value) && Convert.ToString(dr["Filename"]) != "")
                                    fname = Convert.ToString(dr["Filename"]);

                                if (!dr["Extension"].Equals(DBNull.Value) && Convert.ToString(dr["Extension"]) != "")
                                    ext = Convert.ToString(dr["Extension"]);

                                if (!dr["LPFilename"].Equals(DBNull.Value) && Convert.ToString(dr["LPFilename"]) != "")
                                    lfname = Convert.ToString(dr["LPFilename"]);

                                // LPathID follows the same Int32 conversion rule as CatID, so an
                                // out-of-range value also drops the row.
                                if (!dr["LPathID"].Equals(DBNull.Value) && Convert.ToString(dr["LPathID"]) != "")
                                    lpathid = Convert.ToInt32(dr["LPathID"]);

                                // The constructor takes lpathid before lfname, which is not the
                                // order the columns are read above.
                                rs.Add(new Files_Collection(catid, fname, ext, lpathid, lfname));
                            }
                            catch
                            {

                            }

                        }
                    }
                    catch
                    {

                    }
                    oleDbCommand.Dispose();
                    oledbConnection.Close();
                    oledbConnection.Dispose();
                }
                else if (DBConn.DB_Type == (int)DBType.MS_SQL)
                {
                    
                    SqlConnection sqlConnection = new SqlConnection();
                    sqlConnection.ConnectionString = DBConn.ConnectionString;
                    sqlConnection.Open();

                    SqlCommand sqlCommand = new SqlCommand(sQuery, sqlConnection);
                    sqlCommand.CommandTimeout = 0;

                    try
                    {

                        // The SQL Server branch mirrors the Access branch field for field,
                        // including the Int32 conversions for CatID and LPathID.
                        SqlDataReader dr = sqlCommand.ExecuteReader();

                        while (dr.Read())
                        {
                            long catid;
                            string fname;
                            string ext;
                            string lfname;
                            long lpathid;
                            try
                            {
                                catid = 0;
                                fname = "";
                                ext = "";
                                lfname = "";
                                lpathid = 0;

                                if (!dr["CatID"].Equals(DBNull.Value) && Convert.ToString(dr["CatID"]) != "")
                                    catid = Convert.ToInt32(dr["CatID"]);

                                if (!dr["Filename"].Equals(DBNull.Value) && Convert.ToString(dr["Filename"]) != "")
                                    fname = Convert.ToString(dr["Filename"]);

                                if (!dr["Extension"].Equals(DBNull.Value) && Convert.ToString(dr["Extension"]) != "")
                                    ext = Convert.ToString(dr["Extension"]);

                                if (!dr["LPFilename"].Equals(DBNull.Value) && Convert.ToString(dr["LPFilename"]) != "")
                                    lfname = Convert.ToString(dr["LPFilename"]);

                                if (!dr["LPathID"].Equals(DBNull.Value) && Convert.ToString(dr["LPathID"]) != "")
                                    lpathid = Convert.ToInt32(dr["LPathID"]);

                                rs.Add(new Files_Collection(catid, fname, ext, lpathid, lfname));
                            }
                            catch
                            {

                            }

                        }
                    }
                    catch
                    {

                    }
                    sqlCommand.Dispose();
                    sqlConnection.Close();
                    sqlConnection.Dispose();
                }
            }
            catch (Exception Ex) //Error while Connecting DB or Executing Query
            {

            }
            return rs;
        }


        /*
         * Function :   get_FileVersions()
         * Parameter :  string sQuery          - File_Versions Query
         * Purpose :    To get data as Filename,LPFilename and CatID and BackupLocation
         * Return :     Data as List.
         */

        public static List<File_Versions> get_FileVersions(string sQuery)
        {
            // Unlike the other readers, this method lets errors escape, so the caller gets either
            // a list holding every row or an exception.
            List<File_Versions> rs = new List<File_Versions>();
            try
            {
                if (DBConn.DB_Type == (int)DBType.MS_Access)
                {

                    OleDbConnection oledbConnection = new OleDbConnection();
                    oledbConnection.ConnectionString = DBConn.ConnectionString;
                    oledbConnection.Open();

                    OleDbCommand oleDbCommand = new OleDbCommand(sQuery, oledbConnection);
                    oleDbCommand.CommandTimeout = 0;

                    try
                    {
                        // The result must contain fourteen columns: CatID, Filename, Extension,
                        // LPFilename, LPathID, Storename, PrepSize, SubFolder, BackupLocation,
                        // DateStamp, Patch, PatchName, FullPFolder and BasePatchName. If any is
                        // absent, the read stops with an exception.
                        OleDbDataReader dr = oleDbCommand.ExecuteReader();

                        while (dr.Read())
                        {
                            long catid;
                            string fname;
                            string ext;
                            string lfname;
                            long lpathid;
                            string storename;
                            long prepsize;
                            string subfolder;
                            string backuploc;
                            DateTime datestamp;
                            string patch;
                            string patchname;
                            string fullpfolder;
                            string basepatchname;
                            try
                            {
                                catid = 0;
                                fname = "";
                                ext = "";
                                lfname = "";
                                lpathid = 0;
                                storename = "";
                                prepsize = 0;
                                subfolder = "";
                                backuploc = "";
                                // Patch defaults to the string "0" rather than "". A row whose
                                // Patch is null or empty is therefore passed on exactly like one
                                // that holds "0".
                                patch = "0";
                                patchname = "";
                                fullpfolder = "";
                                basepatchname = "";
                                // A row with no DateStamp gets the moment it was read, in UTC. Two
                                // reads of that same row can therefore produce different stamps.
                                datestamp = System.DateTime.UtcNow;

                                // CatID and LPathID still go through Convert.ToInt32, but here an
                                // overflow or format error aborts the whole read instead of
                                // skipping one row.
                                if (!dr["CatID"].Equals(DBNull.Value) && Convert.ToString(dr["CatID"]) != "")
                                    catid = Convert.ToInt32(dr["CatID"]);

                                if (!dr["Filename"].Equals(DBNull.Value) && Convert.ToString(dr["Filename"]) != "")
                                    fname = Convert.ToString(dr["Filename"]);

                                if (!dr["Extension"].Equals(DBNull.Value) && Convert.ToString(dr["Extension"]) != "")
                                    ext = Convert.ToString(dr["Extension"]);

                                if (!dr["LPFilename"].Equals(DBNull.Value) && Convert.ToString(dr["LPFilename"]) != "")
                                    lfname = Convert.ToString(dr["LPFilename"]);

                                if (!dr["LPathID"].Equals(DBNull.Value) && Convert.ToString(dr["LPathID"]) != "")
                                    lpathid = Convert.ToInt32(dr["LPathID"]);

                                if (!dr["Storename"].Equals(DBNull.Value) && Convert.ToString(dr["Storename"]) != "")
                                    storename = Convert.ToString(dr["Storename"]);

                                // PrepSize goes through Convert.ToInt64, so sizes above
                                // Int32.MaxValue (about 2 GB) are read in full. Because this method
                                // rethrows, one unreadable row aborts the whole read.
                                if (!dr["PrepSize"].Equals(DBNull.Value) && Convert.ToString(dr["PrepSize"]) != "")
                                    prepsize = Convert.ToInt64(dr["PrepSize"]);

                                if (!dr["SubFolder"].Equals(DBNull.Value) && Convert.ToString(dr["SubFolder"]) != "")
                                    subfolder = Convert.ToString(dr["SubFolder"]);

                                if (!dr["BackupLocation"].Equals(DBNull.Value) && Convert.ToString(dr["BackupLocation"]) != "")
                                    backuploc = Convert.ToString(dr["BackupLocation"]);

                                // ToUniversalTime treats a DateTime of Unspecified Kind as local
                                // time. For example, a stored 10:00 read on a machine set to UTC+2
                                // becomes 08:00 UTC, so the machine's time zone affects every
                                // stamp read.
                                if (!dr["DateStamp"].Equals(DBNull.Value) && Convert.ToString(dr["DateStamp"]) != "")
                                    datestamp = Convert.ToDateTime(dr["DateStamp"]).ToUniversalTime();

                                if (!dr["Patch"].Equals(DBNull.Value) && Convert.ToString(dr["Patch"]) != "")
                                    patch = Convert.ToString(dr["Patch"]);

                                if (!dr["PatchName"].Equals(DBNull.Value) && Convert.ToString(dr["PatchName"]) != "")
                                    patchname = Convert.ToString(dr["PatchName"]);

                                if (!dr["FullPFolder"].Equals(DBNull.Value) && Convert.ToString(dr["FullPFolder"]) != "")
                                    fullpfolder = Convert.ToString(dr["FullPFolder"]);

                                if (!dr["BasePatchName"].Equals(DBNull.Value) && Convert.ToString(dr["BasePatchName"]) != "")
                                    basepatchname = Convert.ToString(dr["BasePatchName"]);

                                rs.Add(new File_Versions(catid, fname, ext, 
                                    lpathid, lfname, 
                                    storename, prepsize, subfolder, 
                                    backuploc, datestamp, patch,
                                    patchname, fullpfolder, basepatchname));
                            }
                            catch(Exception ex)
                            {
                                // Any conversion error ends the read: the partly built list is
                                // discarded and the exception goes up to the caller.
                                throw ex;
                            }

                        }
                    }
                    catch(Exception ex)
                    {
                        // Reader errors are passed on as well, so unlike get_List and get_Files
                        // this method never returns a partial list.
                        throw ex;
                    }
                    oleDbCommand.Dispose();
                    oledbConnection.Close();
                    oledbConnection.Dispose();
                }
                else if (DBConn.DB_Type == (int)DBType.MS_SQL)
                {

                    SqlConnection sqlConnection = new SqlConnection();
                    sqlConnection.ConnectionString = DBConn.ConnectionString;
                    sqlConnection.Open();

                    SqlCommand sqlCommand = new SqlCommand(sQuery, sqlConnection);
                    sqlCommand.CommandTimeout = 0;

                    try
                    {

                        // The SQL Server branch repeats the same fourteen columns, defaults and
                        // conversions as the Access branch, and rethrows the same way.
                        SqlDataReader dr = sqlCommand.ExecuteReader();

                        while (dr.Read())
                        {
                            long catid;
                            string fname;
                            string ext;
                            string lfname;
                            long lpathid;
                            string storename;
                            long prepsize;
                            string subfolder;
                            string backuploc;
                            DateTime datestamp;
                            string patch;
                            string patchname;
                            string fullpfolder;
                            string basepatchname;
                            try
                            {
                                catid = 0;
                                fname = "";
                                ext = "";
                                lfname = "";
                                lpathid = 0;
                                storename = "";
                                prepsize = 0;
                                subfolder = "";
                                backuploc = "";
                                patch = "0";
                                patchname = "";
                                fullpfolder = "";
                                basepatchname = "";
                                datestamp = System.DateTime.UtcNow;

                                if (!dr["CatID"].Equals(DBNull.Value) && Convert.ToString(dr["CatID"]) != "")
                                    catid = Convert.ToInt32(dr["CatID"]);

                                if (!dr["Filename"].Equals(DBNull.Value) && Convert.ToString(dr["Filename"]) != "")
                                    fname = Convert.ToString(dr["Filename"]);

                                if (!dr["Extension"].Equals(DBNull.Value) && Convert.ToString(dr["Extension"]) != "")
                                    ext = Convert.ToString(dr["Extension"]);

                                if (!dr["LPFilename"].Equals(DBNull.Value) && Convert.ToString(dr["LPFilename"]) != "")
                                    lfname = Convert.ToString(dr["LPFilename"]);

                                if (!dr["LPathID"].Equals(DBNull.Value) && Convert.ToString(dr["LPathID"]) != "")
                                    lpathid = Convert.ToInt32(dr["LPathID"]);

                                if (!dr["Storename"].Equals(DBNull.Value) && Convert.ToString(dr["Storename"]) != "")
                                    storename = Convert.ToString(dr["Storename"]);

                                if (!dr["PrepSize"].Equals(DBNull.Value) && Convert.ToString(dr["PrepSize"]) != "")
                                    prepsize = Convert.ToInt64(dr["PrepSize"]);

                                if (!dr["SubFolder"].Equals(DBNull.Value) && Convert.ToString(dr["SubFolder"]) != "")
                                    subfolder = Convert.ToString(dr["SubFolder"]);

                                if (!dr["BackupLocation"].Equals(DBNull.Value) && Convert.ToString(dr["BackupLocation"]) != "")
                                    backuploc = Convert.ToString(dr["BackupLocation"]);

                                if (!dr["DateStamp"].Equals(DBNull.Value) && Convert.ToString(dr["DateStamp"]) != "")
                                    datestamp = Convert.ToDateTime(dr["DateStamp"]).ToUniversalTime();

                                if (!dr["Patch"].Equals(DBNull.Value) && Convert.ToString(dr["Patch"]) != "")
                                    patch = Convert.ToString(dr["Patch"]);

                                if (!dr["PatchName"].Equals(DBNull.Value) && Convert.ToString(dr["PatchName"]) != "")
                                    patchname = Convert.ToString(dr["PatchName"]);

                                if (!dr["FullPFolder"].Equals(DBNull.Value) && Convert.ToString(dr["FullPFolder"]) != "")
                                    fullpfolder = Convert.ToString(dr["FullPFolder"]);

                                if (!dr["BasePatchName"].Equals(DBNull.Value) && Convert.ToString(dr["BasePatchName"]) != "")
                                    basepatchname = Convert.ToString(dr["BasePatchName"]);

                                rs.Add(new File_Versions(catid, fname, ext,
                                    lpathid, lfname,
                                    storename, prepsize, subfolder,
                                    backuploc, datestamp, patch,
                                    patchname, fullpfolder, basepatchname));
                            }
                            catch(Exception ex)
                            {
                                throw ex;
                            }

                        }
                    }
                    catch(Exception ex)
                    {
                        throw ex;
                    }
                    sqlCommand.Dispose();
                    sqlConnection.Close();
                    sqlConnection.Dispose();
                }
            }
            catch (Exception Ex) //Error while Connecting DB or Executing Query
            {
                // The outermost catch also rethrows, so a failure to connect reaches the caller
                // instead of producing an empty list.
                throw Ex;
            }
            return rs;
        }



        /// <summary>
        /// Adds one column to a table with ALTER TABLE, using the Access type string or the SQL
        /// Server type string depending on DB_Type. A failed ALTER is swallowed and leaves 0. A
        /// failure outside it, such as the connection not opening, returns 1 when the exception has
        /// a message. A return of 0 therefore does not on its own mean the column was added.
        /// </summary>
        public static int AddFieldsWithDefault(string TableName, string FieldName, 
            string MDBType, string SQLType,  string DefValue)
        {
            int retVal = 0;
            string updsql = "";
            string updsqlMDB = "";
            try
            {
                // The names are concatenated into the statement, with only TableName bracketed.
                // For example, TableName "Files", FieldName "Size" and SQLType "bigint" give ALTER
                // TABLE [Files] ADD Size bigint, so a field name containing spaces must arrive
                // already bracketed.
                updsql = "ALTER TABLE [" + TableName + "] ADD " + FieldName + " " + SQLType;
                updsqlMDB = "ALTER TABLE [" + TableName + "] ADD " + FieldName + " " + MDBType;


                // Any DB_Type other than MS_Access falls through to the SQL Server branch.
                // get_Data, by contrast, does nothing for values it does not recognise.
                if (DBConn.DB_Type == (int)DBType.MS_Access)
                {

                    OleDbConnection oledbConnection = new OleDbConnection();
                    oledbConnection.ConnectionString = DBConn.ConnectionString;
                    oledbConnection.Open();

                    OleDbCommand oleDbCommand = new OleDbCommand();
                    oleDbCommand = new OleDbCommand(updsqlMDB, oledbConnection);
                    try
                    {
                        retVal = oleDbCommand.ExecuteNonQuery();
                    }
                    catch
                    {

                    }
                    oleDbCommand.Dispose();
                    oledbConnection.Close();
                    oledbConnection.Dispose();
                }
                else
                {

                    SqlConnection sqlConnection = new SqlConnection();
                    sqlConnection.ConnectionString = DBConn.ConnectionString;
                    sqlConnection.Open();

                    SqlCommand sqlCommand = new SqlCommand();
                    sqlCommand = new SqlCommand(updsql, sqlConnection);

                    try
                    {

                        retVal = sqlCommand.ExecuteNonQuery();

                    }
                    catch
                    {

                    }
                    sqlCommand.Dispose();
                    sqlConnection.Close();
                    sqlConnection.Dispose();
                }
            }
            catch (Exception Ex) //Error while Connecting DB or Executing Query
            {
                // Because an exception message is practically never empty, a failure caught here
                // returns 1.
                if (Ex.Message == "")
                {
                    retVal = 0;
                }
                else
                {
                    retVal = 1;
                }
            }

            return retVal;
        }

        /// <summary>
        /// Sets FieldName to Value in every row of TableName, because the UPDATE has no WHERE
        /// clause. Returns the number of rows changed, or 0 when any step fails, since every error
        /// is swallowed.
        /// </summary>
        public static int UpdateFieldsWithDefault(string TableName, string FieldName,  string Value)
        {
            int retVal = 0;
            string sqlquery = "";
            try
            {
                // Value is sent as a parameter while the table and column names are spliced into
                // the text. For example, TableName "Files", FieldName "Patch" and Value "1" set
                // Patch to "1" on every row.
                sqlquery = "UPDATE [" + TableName + "] SET [" + FieldName + "] = @Value";


                if (DBConn.DB_Type == (int)DBType.MS_Access)
                {

                    OleDbConnection oledbConnection = new OleDbConnection();
                    oledbConnection.ConnectionString = DBConn.ConnectionString;
                    oledbConnection.Open();

                    OleDbCommand oleDbCommand = new OleDbCommand();
                    oleDbCommand = new OleDbCommand(sqlquery, oledbConnection);
                    // A null Value is sent as an empty string. OleDb matches parameters by
                    // position rather than by name, which works here because the statement has
                    // exactly one placeholder.
                    oleDbCommand.Parameters.AddWithValue("@Value", Value ?? "");
                    try
                    {
                        retVal = oleDbCommand.ExecuteNonQuery();
                    }
                    catch
                    {

                    }
                    oleDbCommand.Dispose();
                    oledbConnection.Close();
                    oledbConnection.Dispose();
                }
                else
                {

                    SqlConnection sqlConnection = new SqlConnection();
                    sqlConnection.ConnectionString = DBConn.ConnectionString;
                    sqlConnection.Open();

                    SqlCommand sqlCommand = new SqlCommand();
                    sqlCommand = new SqlCommand(sqlquery, sqlConnection);
                    // Value always goes to SQL Server as a string parameter. If the column cannot
                    // take the converted value, the error is swallowed and 0 comes back.
                    sqlCommand.Parameters.AddWithValue("@Value", Value ?? "");

                    try
                    {

                        retVal = sqlCommand.ExecuteNonQuery();

                    }
                    catch
                    {

                    }
                    sqlCommand.Dispose();
                    sqlConnection.Close();
                    sqlConnection.Dispose();
                }
            }
            catch (Exception Ex) //Error while Connecting DB or Executing Query
            {
            }

            return retVal;
        }

        /// <summary>
        /// Looks only at the in-memory DataTable and never at the database. Returns "Exists" when a
        /// column name equals colName exactly, and null otherwise; a null dTable also gives null
        /// through the catch.
        /// </summary>
        public static string CheckColumnExists(DataTable dTable, string colName)
        {
            string result = null;
            int flagcheck = 0;

            try
            {

                // Rows.Count cannot be negative, so this test holds for every table, empty ones
                // included; only the columns decide the result.
                if (dTable.Rows.Count >= 0)
                {
                    foreach (DataColumn dc in dTable.Columns)
                    {
                        // String == compares ordinally and is case-sensitive, so colName "patch"
                        // does not match a column named "Patch" and the method returns null.
                        if (dc.ColumnName == colName)
                        {
                            result = "Exists";
                            // The loop does not stop at a match. flagcheck records that one was
                            // found so that the reset below leaves result as "Exists".
                            flagcheck = 1;
                        }

                    }
                }

                if (flagcheck == 0)
                {
                    result = null;
                }

            }
            catch(Exception ex)
            {
                result = null;
            }

            return result;
        }

        /// <summary>
        /// Uses the same ALTER TABLE text and the same 0/1 return rule as AddFieldsWithDefault. It
        /// always goes through OleDb with the connection string passed in, so it can target a
        /// database other than the one DBConn points to.
        /// </summary>
        public static int AddFieldsWithDefault_TempDB(string TableName, string FieldName,
            string MDBType, string sConnString = "")
        {
            int retVal = 0;
            string updsqlMDB;
            try
            {
                updsqlMDB = "ALTER TABLE [" + TableName + "] ADD " + FieldName + " " + MDBType;

                // The using blocks dispose the command and the connection even when Open or
                // ExecuteNonQuery throws. A failure to open is still caught by the outer catch and
                // turned into 1.
                using (var connection = new OleDbConnection(sConnString))
                {
                    connection.Open();
                    using (var command = new OleDbCommand(updsqlMDB, connection))
                    {
                        try
                        {
                            retVal = command.ExecuteNonQuery();
                        }
                        catch(Exception Ex)
                        {
                        }
                    }
                    connection.Close();
                }
            }
            catch (Exception Ex) //Error while Connecting DB or Executing Query
            {
                if (Ex.Message == "")
                {
                    retVal = 0;
                }
                else
                {
                    retVal = 1;
                }
            }

            return retVal;
        }

        /// <summary>
        /// Returns the first table filled by sQuery, or null, exactly as get_Data does. It always
        /// uses OleDb with the supplied connection string, and DBConn.DB_Type is not consulted.
        /// </summary>
        public static DataTable get_Data_TempDB(string sQuery, string srcTableName, string sConnString = "")
        {
            DataSet newDataSet = new DataSet();
            DataTable rettable = null;
            try
            {

                using (var connection = new OleDbConnection(sConnString))
                {
                    connection.Open();
                    using (var command = new OleDbCommand(sQuery, connection))
                    {
                        command.CommandTimeout = 0;
                        try
                        {
                            OleDbDataAdapter odda = new OleDbDataAdapter(command);
                            odda.Fill(newDataSet, srcTableName);
                            // The adapter is disposed only after a successful Fill. After a failed
                            // Fill, the DataSet simply has no table and the method returns null.
                            odda.Dispose();
                        }
                        catch(Exception Ex)
                        {
                        }
                        
                    }
                    connection.Close();
                    connection.Dispose();

                }
            }
            catch (Exception Ex) //Error while Connecting DB or Executing Query
            {
            }

            try
            {

                if ((newDataSet != null) && (newDataSet.Tables != null))
                {
                    if (newDataSet.Tables.Count > 0)
                    {
                        rettable = newDataSet.Tables[0];
                    }
                }

            }
            catch (Exception Ex)
            {
                rettable = null;
            }

            try
            {
                newDataSet.Dispose();
            }
            catch(Exception)
            {

            }
            

            return rettable;

        }


        /// <summary>
        /// Runs any non-query statement, not only DELETE, and returns the number of rows it
        /// affected. On any error, the message is logged at STANDARD level with the tag "SP" and 0
        /// is returned.
        /// </summary>
        public static int delete_Entry(string sQuery)
        {
            int retVal = 0;
            try
            {
                // As with the writers above, every DB_Type other than MS_Access is handled by the
                // SqlClient branch.
                if (DBConn.DB_Type == (int)DBType.MS_Access)
                {
                    using (var connection = new OleDbConnection(DBConn.ConnectionString))
                    {
                        connection.Open();

                        // The inner catch logs errors from running the command and the outer one
                        // logs errors from creating it. The finally closes the connection in both
                        // cases before the method returns.
                        try
                        {
                            using (var command = new OleDbCommand(sQuery, connection))
                            {
                                try
                                {
                                    retVal = command.ExecuteNonQuery();
                                }
                                catch (Exception Ex)
                                {
                                    log.WriteLog(Ex.Message.ToString(), 0, (int)LOG_LEVEL.STANDARD,"SP");
                                }
                                command.Dispose();
                            }
                        }
                        catch (Exception Ex)
                        {
                            log.WriteLog(Ex.Message.ToString(), 0, (int)LOG_LEVEL.STANDARD, "SP");
                        }
                        finally
                        {
                            connection.Close();
                            connection.Dispose();
                        }
                    }

                }
                else
                {
                    using (var connection = new SqlConnection(DBConn.ConnectionString))
                    {
                        connection.Open();
                        try
                        {
                            using (var command = new SqlCommand(sQuery, connection))
                            {
                                try
                                {
                                    retVal = command.ExecuteNonQuery();
                                }
                                catch (Exception Ex)
                                {
                                    log.WriteLog(Ex.Message.ToString(), 0, (int)LOG_LEVEL.STANDARD, "SP");
                                }
                                command.Dispose();
                            }
                        }
                        catch (Exception Ex)
                        {
                            log.WriteLog(Ex.Message.ToString(), 0, (int)LOG_LEVEL.STANDARD, "SP");
                        }
                        finally
                        {
                            connection.Close();
                            connection.Dispose();
                        }
                    }

                }
            }
            catch (Exception Ex)
            {
                log.WriteLog(Ex.Message.ToString(), 0, (int)LOG_LEVEL.STANDARD, "SP");
            }

            return retVal;

        }

        /// <summary>
        /// Returns the first column of the first row produced by sQuery, which is meant to be a
        /// count.
        /// </summary>
        public static int get_Count(string sQuery)
        {
            int result = 0;
            try
            {
                if (DBConn.DB_Type == (int)DBType.MS_Access)
                {
                    using (OleDbConnection connection = new OleDbConnection(DBConn.ConnectionString))
                    {
                        connection.Open();

                        try
                        {
                            using (OleDbCommand command = new OleDbCommand(sQuery, connection))
                            {

                                try
                                {
                                    // ExecuteScalar's result is unboxed straight to int. A result
                                    // of another type throws InvalidCastException, and so does a
                                    // DBNull; an empty result set gives null and throws
                                    // NullReferenceException. In each case the error is logged and
                                    // the method returns 0.
                                    result = (int)command.ExecuteScalar();
                                }
                                catch (Exception Ex)
                                {
                                    log.WriteLog(Ex.Message.ToString(), 0, (int)LOG_LEVEL.STANDARD, "SP");
                                }

                                command.Dispose();
                            }
                        }
                        catch (Exception Ex)
                        {
                            log.WriteLog(Ex.Message.ToString(), 0, (int)LOG_LEVEL.STANDARD, "SP");
                        }
                        finally
                        {
                            connection.Close();
                            connection.Dispose();
                        }
                    }
                }
                else
                {
                    using (SqlConnection connection = new SqlConnection(DBConn.ConnectionString))
                    {
                        connection.Open();
                      
                        try
                        {
                            using (SqlCommand command = new SqlCommand(sQuery, connection))
                            {
                               
                                try
                                {
                                    // Same unboxing rule as the Access branch, so a count returned
                                    // as a 64-bit value also ends with a logged error and 0.
                                    result = (int)command.ExecuteScalar();
                                }
                                catch (Exception Ex)
                                {
                                    log.WriteLog(Ex.Message.ToString(), 0, (int)LOG_LEVEL.STANDARD, "SP");
                                }

                                command.Dispose();
                            }
                        }
                        catch (Exception Ex)
                        {
                            log.WriteLog(Ex.Message.ToString(), 0, (int)LOG_LEVEL.STANDARD, "SP");
                        }
                        finally
                        {
                            connection.Close();
                            connection.Dispose();
                        }
                    }
                }
            }
            catch (Exception Ex)
            {
                log.WriteLog(Ex.Message.ToString(), 0, (int)LOG_LEVEL.STANDARD, "SP");
            }

            return result;

        }

    }

    /// <summary>
    /// The values start at 1, so default(BackupType), which is 0, matches none of the named
    /// members.
    /// </summary>
    public enum BackupType
    {
        INCREMENTAL = 1,
        DIFFERENTIAL = 2, 
        FULL = 3,
        BACKUP_PATCH = 4
    };

    /// <summary>
    /// Declared without an access modifier, so it is internal to the assembly, unlike the public
    /// enums around it. Its values run from 1 to 7 in the order listed.
    /// </summary>
    enum EncryptionMethod 
    {
        BLOWFISH = 1,
        DESI = 2,
        DESII = 3,
        TDES = 4,
        AES128 = 5,
        AES192 = 6,
        AES256 = 7

    };

    /// <summary>
    /// The values rise from 0 to 3 in the order listed. delete_Entry and get_Count pass STANDARD,
    /// cast to int, to WriteLog.
    /// </summary>
    public enum LOG_LEVEL
    {
        STANDARD = 0,
        DETAILED = 1,
        VERBOSE = 2,
        TRACE = 3,
    }

    /// <summary>
    /// DBConn.DB_Type is compared against these members cast to int. get_Data, get_List, get_Files
    /// and get_FileVersions act only on these two values, while AddFieldsWithDefault,
    /// UpdateFieldsWithDefault, delete_Entry and get_Count treat anything except MS_Access as
    /// MS_SQL.
    /// </summary>
    public enum DBType
    {
        MS_Access = 0,
        MS_SQL = 1
    }

    /// <summary>
    /// ARCHIVE_BIT is 0 even though it is listed second, so it is also the value of any
    /// FileSelection that was never assigned.
    /// </summary>
    public enum FileSelection
    {
        MODIFIED_DATETIME = 1,
        ARCHIVE_BIT = 0,
        FAST_PICK = 2
    }
}
