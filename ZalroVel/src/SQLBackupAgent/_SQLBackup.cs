/*
 * Declares a COM interface that holds an ADODB connection, backs up a named database to a file of
 * the chosen kind, checks or queries a backup file, and returns collected error text.
 */
using System;
using System.Runtime.InteropServices;
using System.Runtime.CompilerServices;
using ADODB;

namespace SQLBackupAgent
{
	[ComImport]
	[TypeIdentifier]
	[Guid("1D843377-65D3-4BCE-9D19-46BDE47FF572")]
	public interface _SQLBackup
	{
		/// <summary>
		/// Getter and setter share one dispatch id, so COM tells them apart by the kind of
		/// invocation, not by id.
		/// </summary>
		[DispId(1073938439)]
		ADODB.Connection ADO_SQLConnection
		{
			[MethodImpl(MethodImplOptions.InternalCall)]
			[DispId(1073938439)]
			[return: MarshalAs(UnmanagedType.Interface)]
			get;
			[MethodImpl(MethodImplOptions.InternalCall)]
			[DispId(1073938439)]
			[param: In]
			[param: MarshalAs(UnmanagedType.Interface)]
			set;
		}

		[MethodImpl(MethodImplOptions.InternalCall)]
		[DispId(1610809350)]
		bool BackupDatabase([In][MarshalAs(UnmanagedType.BStr)] string DatabaseName, [In][MarshalAs(UnmanagedType.BStr)] string BackupFileName, [In] BackupTypes BackupType);

		[MethodImpl(MethodImplOptions.InternalCall)]
		[DispId(1610809351)]
		bool VerifyBackup([In][MarshalAs(UnmanagedType.BStr)] string BackupFile);

		/// <summary>
		/// BackupFileProperty is passed by reference in both directions, so the callee can change
		/// the caller's value as well as read it.
		/// </summary>
		[MethodImpl(MethodImplOptions.InternalCall)]
		[DispId(1610809364)]
		[return: MarshalAs(UnmanagedType.BStr)]
		string GetBackupFileProperty([In][MarshalAs(UnmanagedType.BStr)] string BackupFile, [In][Out] ref BackupFileProperties BackupFileProperty);

		[MethodImpl(MethodImplOptions.InternalCall)]
		[DispId(1610809369)]
		[return: MarshalAs(UnmanagedType.BStr)]
		string GetErrors([In] bool Clear = true);
	}
}
