/*
 * Declares the callback delegates for zip and encrypt progress, completion and errors, a value
 * type with the fields of one file transfer, and small holder classes. The matcher classes compare
 * file names against DataTable rows, and TransferRowNameMatch reaches the owning library's
 * objDTtransfer table through its BitBackupRowMatch. ZipProgressHolder keeps one static
 * zip-progress handler on a single instance.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using System.Data.SqlTypes;
using System.Net.NetworkInformation;
using System.Security.Cryptography;
using System.Windows.Forms;
using Xceed.Compression;
using Xceed.Zip;

namespace VelreVel
{
	public partial class SessionTransferLibrary
	{
		/// <summary>
		/// Zip callbacks receive the file name and byte counts, and completion and exception
		/// callbacks also receive a file count.
		/// </summary>
		public delegate void ZipComplete(string filename, long bytesprocessed, long totalbytes, long fcount);
		public delegate void ZipProgess(string filename, long bytesprocessed, long totalbytes);
		public delegate void ZipFileException(string filename, string compname, DateTime lastmoddate, string excp, long fcount);

		public delegate void EncryptComplete(string filename, string storename, long totalbytes, long cbytes, DateTime lastmoddate, long fcount);
		public delegate void EncryptInProgess(string filename, string storename, long totalbytes);
		public delegate void EncryptError(string filename, string storename, string excpmessage, DateTime lastmoddate);

		/// <summary>
		/// Being a struct, a copy taken from a collection or passed to a method is independent, so
		/// edits to it do not change the original.
		/// </summary>
		private struct FtpTransfer
		{
			public int dtID;
			public string LocalPath;
			public string RemoteFileName;
			public long LocalFileSize;
			public string SubFolder;
			public string StoreName;
			public int ID;
			public long OrigSize;
			public long PrepSize;
			public string Filename;
			public string BBOrigName;
			public long BBCatID;
			public string OneDriveDownloadFileID;
			public string ProcessStage;
			public string Extension;
			public string BasePatchName;
			public int PatchCount;
			public int PatchStatus;
			public string LastBaseName;
			public string Plugin;
			public long LPathID;
			public int SetNameID;
			public bool Split;
			public long CatID;
		}

		private sealed partial class BitBackupRowMatch
		{
			internal SessionTransferLibrary owner;
			internal string sFilePathforBitBackup;
			/// <summary>
			/// Field&lt;string&gt; yields null for a DBNull cell, so a null sFilePathforBitBackup
			/// matches exactly those rows; otherwise the string comparison is ordinal and
			/// case-sensitive.
			/// </summary>
			internal bool en(DataRow myRow)
			{
				return myRow.Field<string>("FileName") == sFilePathforBitBackup;
			}
			internal bool eo(DataRow myRow)
			{
				return myRow.Field<string>("FileName") == sFilePathforBitBackup;
			}
			internal bool ep(DataRow myRow)
			{
				return myRow.Field<string>("FileName") == sFilePathforBitBackup;
			}
			internal bool eq(DataRow myRow)
			{
				return myRow.Field<string>("FileName") == sFilePathforBitBackup;
			}
		}
		/// <summary>
		/// i and rowMatch, with its owner, must be set before any of its comparison methods run, or
		/// they throw.
		/// </summary>
		private sealed class TransferRowNameMatch
		{
			public int i;
			public BitBackupRowMatch rowMatch;
			public Predicate<string> es;
			public Predicate<string> et;
			public Predicate<string> eu;
			public Predicate<string> ev;
			public Predicate<string> ew;
			public Predicate<string> ey;

			public TransferRowNameMatch()
			{
			}

			/// <summary>
			/// Reads row i afresh on each call; ToString turns a DBNull cell into an empty string,
			/// so an empty element matches it, and an i outside the row range throws.
			/// </summary>
			internal bool ez(string element)
			{
				return element == rowMatch.owner.objDTtransfer.Rows[i]["Filename"].ToString();
			}

			internal bool fa(string element)
			{
				return element == rowMatch.owner.objDTtransfer.Rows[i]["Filename"].ToString();
			}

			internal bool fb(string element)
			{
				return element == rowMatch.owner.objDTtransfer.Rows[i]["Filename"].ToString();
			}

			internal bool fc(string element)
			{
				return element == rowMatch.owner.objDTtransfer.Rows[i]["Filename"].ToString();
			}

			internal bool fd(string element)
			{
				return element == rowMatch.owner.objDTtransfer.Rows[i]["Filename"].ToString();
			}

			internal bool fe(string element)
			{
				return element == rowMatch.owner.objDTtransfer.Rows[i]["Filename"].ToString();
			}
		}
		[Serializable]
		private sealed class ZipProgressHolder
		{
			/// <summary>
			/// Static, so one handler is shared by every use of this type rather than held per
			/// instance.
			/// </summary>
			public static SessionTransferLibrary.ZipProgess OnZipProgress;
			public static readonly SessionTransferLibrary.ZipProgressHolder Instance;

			static ZipProgressHolder()
			{
				// Created once, when the type is first used, so Instance always holds the same single
				// instance.
				SessionTransferLibrary.ZipProgressHolder.Instance = new SessionTransferLibrary.ZipProgressHolder();
			}

			public ZipProgressHolder()
			{
			}
		}
	}
}
