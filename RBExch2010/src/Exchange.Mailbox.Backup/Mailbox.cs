using System;

namespace Exchange.Mailbox.Backup
{
    /// <summary>A mailbox as Get-Mailbox lists it.</summary>
    public class Mailbox
    {
        public string Name { get; set; }
        public string Alias { get; set; }
    }

    /// <summary>A folder as Get-MailboxFolderStatistics lists it.</summary>
    public class MailboxFolder
    {
        public string Name { get; set; }
    }

    /// <summary>A mailbox export or import request: its status ("Queued", "InProgress", "Completed", "Failed" …), mailbox and guid.</summary>
    public class MailboxRequest
    {
        public string Status { get; set; }
        public string Mailbox { get; set; }
        public Guid RequestGuid { get; set; }
    }
}
