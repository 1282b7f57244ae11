namespace SQLBackupAgent
{
	/// <summary>
	/// The property _SQLBackup.GetBackupFileProperty reads from a backup file (an enum of the
	/// SQLBackupAgent type library). No caller names a member, so none is listed; a value goes to
	/// the component as it is.
	/// </summary>
	public enum BackupFileProperties
	{
	}
}
