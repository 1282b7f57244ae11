/*
 * Named choices for syncing by backup sets or days, purge scope, and log kind.
 */
using Delimon.Win32.IO; 

namespace CalreNor
{
	public enum eSyncMethod
	{
	  BACKUPSETS=0,
	  DAYS=1
	}
	public enum SyncMethod
	{
	  BACKUPSETS=0,
	  DAYS=1
	}
	public enum PurgeLocation
	{
	  /// <summary>
	  /// Starts at 1, so a zeroed value names no member.
	  /// </summary>
	  OnlyServer =1,
	  All=2
	}
	public enum ePurgeLocation
	{
	  OnlyServer =1,
	  All=2
	}
	public enum LOG_TYPE
		{
				SESSION_LOG= 0,
				BACKUP_LOG = 1,
				DEBUG_LOG = 2
		}
}
