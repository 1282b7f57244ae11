/*
 * Enumerations for backup, logging, locking and account settings, each member with an explicit
 * numeric value.
 */
namespace ZalroVel
{
    public enum AVGAction
    {
        Warn = 0,
        Skip = 1
    }

    public enum AVGReport
    {
        ByEmail = 0,
        Locked = 1
    }

    public enum BackupSetType
    {
        Default = 0,
        VMBackup = 1,
        HyperV = 2,
        FullImageBackup = 3
    }

    /// <summary>
    /// Members start at 1, so default(BackupType) is 0, which matches no named member.
    /// </summary>
    public enum BackupType
    {
        INCREMENTAL = 1,
        DIFFERENTIAL = 2,
        FULL = 3,
        BACKUP_PATCH = 4
    }

    public enum DBType
    {
        MS_Access = 0,
        MS_SQL = 1
    }

    /// <summary>
    /// Visible only within this assembly; 0 has no member here either.
    /// </summary>
    internal enum EncryptionMethod
    {
        BLOWFISH = 1,
        DESI = 2,
        DESII = 3,
        TDES = 4,
        AES128 = 5,
        AES192 = 6,
        AES256 = 7
    }

    /// <summary>
    /// Values are explicit, so listing order does not matter; the default, 0, is ARCHIVE_BIT.
    /// </summary>
    public enum FileSelection
    {
        MODIFIED_DATETIME = 1,
        ARCHIVE_BIT = 0,
        FAST_PICK = 2,
        MODIFIED_DATETIME_OPEN = 3
    }

    /// <summary>
    /// Values rise from 0 to 3; the default is STANDARD.
    /// </summary>
    public enum LOG_LEVEL
    {
        STANDARD = 0,
        DETAILED = 1,
        VERBOSE = 2,
        TRACE = 3
    }

    public enum LOG_TYPE
    {
        SESSION_LOG = 0,
        BACKUP_LOG = 1,
        DEBUG_LOG = 2
    }

    public enum LockStatus
    {
        UnLocked = 0,
        Locked = 1
    }

    public enum UserStatus
    {
        Active = 0,
        Suspended = 1,
        Deleted = 2
    }
}
