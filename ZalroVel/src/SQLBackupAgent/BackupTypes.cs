/*
 * Lists the backup kinds passed to _SQLBackup.BackupDatabase; numbering starts at 1, so a zero
 * value matches no named member.
 */
using System;
using System.CodeDom.Compiler;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.Expando;
using System.Runtime.CompilerServices;

namespace SQLBackupAgent
{
	[TypeIdentifier("7c879a48-1337-4f16-a72a-6e8a3f84ef17", "SQLBackupAgent.BackupTypes")]
	[Guid("A75405FF-657E-4F72-AB82-5C1868276979")]
	public enum BackupTypes
	{
		sbkFullBackup = 1,
		sbkDiffBackup,
		sbkLogBackup
	}
}
