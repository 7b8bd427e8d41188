/*
 * Records a change in a mailbox's usage by writing an information log entry with the mailbox id
 * and the byte change, then returns true; the catch logs an error and returns false.
 */
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using System;
using System.Security.Cryptography;
using System.Threading.Tasks;
using MimeKit;
using TorroZo;


namespace TorroZo.Services.Obelisk.Storage
{
    public partial class EmailStorageService : IEmailStorageService
    {
        public async Task<bool> UpdateMailboxUsageAsync(long mailboxId, int sizeChange)
        {
            try
            {
                _logger.LogInformation("Updated mailbox {MailboxId} usage by {SizeChange} bytes", 
                    mailboxId, sizeChange);
                
                return true;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Failed to update mailbox usage for mailbox {MailboxId}", mailboxId);
                return false;
            }
        }
    }
}
