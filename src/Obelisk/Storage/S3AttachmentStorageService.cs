/*
 * Stores, fetches, deletes and inspects email attachments as objects in one S3 bucket, and screens
 * incoming files by size and extension. Storing builds a dated, unique key, hashes the content
 * with SHA-256, uploads it with metadata, then writes key, bucket and checksum back onto the
 * EmailAttachment. Later reads, deletes, existence, size, URL and decryption calls depend on that
 * S3Key, and use the configured bucket whenever S3Bucket is null. EncryptAttachmentAsync uploads
 * IV-prefixed AES ciphertext and records the key on the attachment for DecryptAttachmentAsync.
 * Failures are logged; store, key generation, statistics and attachment-based fetches rethrow,
 * while most other methods return false, null, 0 or an empty string.
 */
using Amazon.S3;
using Amazon.S3.Model;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using TorroZo.Common.Obelisk.Configuration;
using TorroZo.Common.Obelisk.Email;
using TorroZo.Common.Obelisk.Storage;
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace TorroZo.Services.Obelisk.Storage
{
    /// <summary>
    /// AWS S3 implementation of attachment storage service
    /// </summary>
    public class S3AttachmentStorageService : IAttachmentStorageService
    {
        private readonly IAmazonS3 _s3Client;
        /// <summary>
        /// Read once in the constructor, so later changes to the bound options are not seen;
        /// supplies bucket, key prefix, size and extension limits, and the encryption settings.
        /// </summary>
        private readonly S3StorageOptions _options;
        private readonly ILogger<S3AttachmentStorageService> _logger;

        public S3AttachmentStorageService(
            IAmazonS3 s3Client,
            IOptions<S3StorageOptions> options,
            ILogger<S3AttachmentStorageService> logger)
        {
            _s3Client = s3Client;
            _options = options.Value;
            _logger = logger;
        }

        public async Task<string> StoreAttachmentAsync(EmailAttachment attachment, Stream content, CancellationToken cancellationToken = default)
        {
            try
            {
                var key = await GenerateAttachmentKeyAsync(attachment.EmailMessageId, attachment.FileName, cancellationToken);

                // Hashed before the upload reads the stream to its end (a stream that cannot seek is buffered first)
                if (!content.CanSeek) { var buffer = new MemoryStream(); await content.CopyToAsync(buffer, cancellationToken); buffer.Position = 0; content = buffer; }
                // Hashing reads the stream to its end, so the start is saved and restored; without
                // the reset the upload would send zero bytes. Both the checksum and the upload
                // cover only the data from this position onward.
                var start = content.Position;
                var checksum = await CalculateChecksumAsync(content, cancellationToken);
                content.Position = start;
                
                // The upload is sent without aws-chunked encoding; server-side AES256 is set only
                // when EnableEncryption is on, separately from the client-side encryption in
                // EncryptAttachmentAsync. Metadata holds the caller's declared size, which may
                // differ from the bytes actually sent.
                var request = new PutObjectRequest
                {
                    BucketName = _options.BucketName,
                    Key = key,
                    InputStream = content,
                    ContentType = attachment.ContentType,
                    UseChunkEncoding = false, // s3rver stores aws-chunked bodies as sent
                    ServerSideEncryptionMethod = _options.EnableEncryption ? 
                        ServerSideEncryptionMethod.AES256 : 
                        ServerSideEncryptionMethod.None,
                    Metadata =
                    {
                        ["email-id"] = attachment.EmailMessageId.ToString(),
                        ["filename"] = attachment.FileName,
                        ["content-type"] = attachment.ContentType,
                        ["size"] = attachment.Size.ToString(),
                        ["created-date"] = attachment.CreatedDate.ToString("O")
                    }
                };

                // The attachment's S3 fields are written only after this call returns, so a failed
                // upload leaves the attachment unchanged and the exception reaches the caller
                // after logging.
                var response = await _s3Client.PutObjectAsync(request, cancellationToken);
                
                // Update attachment with S3 info
                attachment.S3Key = key;
                attachment.S3Bucket = _options.BucketName;
                attachment.Checksum = checksum;
                
                _logger.LogInformation(
                    "Stored attachment {FileName} with key {Key} for email {EmailId}", 
                    attachment.FileName, key, attachment.EmailMessageId);
                
                // The key is random per call, so callers must keep this value (or the S3Key now on
                // the attachment); calling again stores a second object rather than replacing the
                // first.
                return key;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, 
                    "Failed to store attachment {FileName} for email {EmailId}", 
                    attachment.FileName, attachment.EmailMessageId);
                throw;
            }
        }

        public async Task<Stream?> GetAttachmentAsync(EmailAttachment attachment, CancellationToken cancellationToken = default)
        {
            try
            {
                // An attachment never stored has no key; this returns null without any S3 call,
                // the same result as a missing object.
                if (string.IsNullOrEmpty(attachment.S3Key))
                {
                    _logger.LogWarning("No S3 key found for attachment {AttachmentId}", attachment.Id);
                    return null;
                }

                var request = new GetObjectRequest
                {
                    BucketName = attachment.S3Bucket ?? _options.BucketName,
                    Key = attachment.S3Key
                };

                var response = await _s3Client.GetObjectAsync(request, cancellationToken);
                
                _logger.LogInformation(
                    "Retrieved attachment {FileName} with key {Key}", 
                    attachment.FileName, attachment.S3Key);
                
                // The caller owns the S3 response stream and must dispose it. Only a 404 becomes
                // null; any other S3 or network error is logged and rethrown.
                return response.ResponseStream;
            }
            catch (AmazonS3Exception ex) when (ex.StatusCode == System.Net.HttpStatusCode.NotFound)
            {
                _logger.LogWarning(
                    "Attachment {FileName} not found in S3 with key {Key}", 
                    attachment.FileName, attachment.S3Key);
                return null;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, 
                    "Failed to get attachment {FileName} with key {Key}", 
                    attachment.FileName, attachment.S3Key);
                throw;
            }
        }

        public async Task<byte[]?> GetAttachmentBytesAsync(EmailAttachment attachment, CancellationToken cancellationToken = default)
        {
            try
            {
                // Delegates to GetAttachmentAsync, so a missing key or a 404 gives null here,
                // while other errors are logged twice and rethrown. The whole object is buffered
                // in memory.
                using var stream = await GetAttachmentAsync(attachment, cancellationToken);
                if (stream == null)
                    return null;

                using var memoryStream = new MemoryStream();
                await stream.CopyToAsync(memoryStream, cancellationToken);
                return memoryStream.ToArray();
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, 
                    "Failed to get attachment bytes for {FileName}", 
                    attachment.FileName);
                throw;
            }
        }

        public async Task<bool> DeleteAttachmentAsync(EmailAttachment attachment, CancellationToken cancellationToken = default)
        {
            try
            {
                if (string.IsNullOrEmpty(attachment.S3Key))
                {
                    _logger.LogWarning("No S3 key found for attachment {AttachmentId}", attachment.Id);
                    return false;
                }

                var request = new DeleteObjectRequest
                {
                    BucketName = attachment.S3Bucket ?? _options.BucketName,
                    Key = attachment.S3Key
                };

                // Any failure is logged and reported as false instead of thrown, so callers cannot
                // tell a missing key from a failed request by the return value alone, though only
                // the missing key logs a warning.
                await _s3Client.DeleteObjectAsync(request, cancellationToken);
                
                _logger.LogInformation(
                    "Deleted attachment {FileName} with key {Key}", 
                    attachment.FileName, attachment.S3Key);
                
                return true;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, 
                    "Failed to delete attachment {FileName} with key {Key}", 
                    attachment.FileName, attachment.S3Key);
                return false;
            }
        }

        public async Task<bool> AttachmentExistsAsync(EmailAttachment attachment, CancellationToken cancellationToken = default)
        {
            try
            {
                if (string.IsNullOrEmpty(attachment.S3Key))
                    return false;

                var request = new GetObjectMetadataRequest
                {
                    BucketName = attachment.S3Bucket ?? _options.BucketName,
                    Key = attachment.S3Key
                };

                // A HEAD request reads only metadata. Errors other than 404 are logged and also
                // return false, so false does not prove the object is absent.
                await _s3Client.GetObjectMetadataAsync(request, cancellationToken);
                return true;
            }
            catch (AmazonS3Exception ex) when (ex.StatusCode == System.Net.HttpStatusCode.NotFound)
            {
                return false;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, 
                    "Failed to check if attachment exists {FileName} with key {Key}", 
                    attachment.FileName, attachment.S3Key);
                return false;
            }
        }

        public async Task<long> GetAttachmentSizeAsync(EmailAttachment attachment, CancellationToken cancellationToken = default)
        {
            try
            {
                if (string.IsNullOrEmpty(attachment.S3Key))
                    return 0;

                var request = new GetObjectMetadataRequest
                {
                    BucketName = attachment.S3Bucket ?? _options.BucketName,
                    Key = attachment.S3Key
                };

                var response = await _s3Client.GetObjectMetadataAsync(request, cancellationToken);
                // Returns 0 for a missing key, for an empty object and for any error, including a
                // 404; the value is the stored object's length, which after EncryptAttachmentAsync
                // includes the 16-byte IV and padding.
                return response.ContentLength;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, 
                    "Failed to get attachment size for {FileName} with key {Key}", 
                    attachment.FileName, attachment.S3Key);
                return 0;
            }
        }

        public async Task<string> GetAttachmentUrlAsync(EmailAttachment attachment, TimeSpan? expiry = null, CancellationToken cancellationToken = default)
        {
            try
            {
                if (string.IsNullOrEmpty(attachment.S3Key))
                    return string.Empty;

                // Expiry defaults to one hour from the current UTC time; for example a call at
                // 10:00 UTC with no expiry gives a link valid until 11:00 UTC. The cancellation
                // token is not passed to the signing call.
                var request = new GetPreSignedUrlRequest
                {
                    BucketName = attachment.S3Bucket ?? _options.BucketName,
                    Key = attachment.S3Key,
                    Verb = HttpVerb.GET,
                    Expires = DateTime.UtcNow.Add(expiry ?? TimeSpan.FromHours(1))
                };

                return await _s3Client.GetPreSignedURLAsync(request);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, 
                    "Failed to get attachment URL for {FileName} with key {Key}", 
                    attachment.FileName, attachment.S3Key);
                return string.Empty;
            }
        }

        public async Task<bool> IsAttachmentAllowedAsync(string fileName, string contentType, long size, CancellationToken cancellationToken = default)
        {
            try
            {
                // Check file size
                if (size > _options.MaxFileSize)
                {
                    _logger.LogWarning(
                        "Attachment {FileName} exceeds maximum file size {MaxSize}", 
                        fileName, _options.MaxFileSize);
                    return false;
                }

                // Check file extension
                var extension = Path.GetExtension(fileName).ToLowerInvariant();
                // Allowed and blocked lists are both consulted, in that order: an extension must
                // appear in AllowedFileTypes and must also be absent from BlockedFileTypes.
                // Matching uses the list's own Contains, so entries need the same lowercase dotted
                // form unless the list compares case-insensitively.
                if (!_options.AllowedFileTypes.Contains(extension))
                {
                    _logger.LogWarning(
                        "Attachment {FileName} has blocked file extension {Extension}", 
                        fileName, extension);
                    return false;
                }

                // Check blocked file types
                if (await IsAttachmentBlockedAsync(fileName, contentType, cancellationToken))
                    return false;

                return true;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, 
                    "Failed to check if attachment is allowed {FileName}", 
                    fileName);
                return false;
            }
        }

        public async Task<bool> IsAttachmentBlockedAsync(string fileName, string contentType, CancellationToken cancellationToken = default)
        {
            try
            {
                var extension = Path.GetExtension(fileName).ToLowerInvariant();
                // Only the lowercased extension is compared against BlockedFileTypes; the
                // contentType argument does not take part.
                if (_options.BlockedFileTypes.Contains(extension))
                {
                    _logger.LogWarning(
                        "Attachment {FileName} has blocked file extension {Extension}", 
                        fileName, extension);
                    return true;
                }

                return false;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, 
                    "Failed to check if attachment is blocked {FileName}", 
                    fileName);
                // Any exception while checking (for example a null file name) counts as blocked.
                return true; // Block by default on error
            }
        }

        public async Task<string> GenerateAttachmentKeyAsync(DbObjectId emailId, string fileName, CancellationToken cancellationToken = default)
        {
            try
            {
                // The date part uses UTC at call time, so the folder is the day the key was made
                // in UTC, not the email's CreatedDate.
                var datePath = DateTime.UtcNow.ToString("yyyy/MM/dd");
                var sanitizedFileName = SanitizeFileName(fileName);
                
                // Format: prefix/yyyy/MM/dd/emailId/unique id/filename (one email may hold two files of one name)
                return $"{_options.AttachmentPathPrefix}/{datePath}/{emailId}/{Guid.NewGuid():N}/{sanitizedFileName}";
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, 
                    "Failed to generate attachment key for email {EmailId}, file {FileName}", 
                    emailId, fileName);
                throw;
            }
        }

        public async Task<bool> EncryptAttachmentAsync(EmailAttachment attachment, Stream content, CancellationToken cancellationToken = default)
        {
            try
            {
                // Returns true without touching the object when encryption is off or no key is
                // configured, so true does not mean the content was encrypted.
                if (!_options.EnableEncryption || string.IsNullOrEmpty(_options.EncryptionKey))
                    return true; // No encryption needed

                using var aes = Aes.Create();
                // The configured key string is padded with spaces or cut to 32 characters, giving
                // 32 UTF-8 bytes (AES-256) when those characters are ASCII; non-ASCII characters
                // produce more bytes, the Key setter throws, and the method returns false.
                aes.Key = Encoding.UTF8.GetBytes(_options.EncryptionKey.PadRight(32).Substring(0, 32));
                // A new random 16-byte IV per call; it is stored in front of the ciphertext, which
                // is the layout DecryptAttachmentAsync reads back.
                aes.GenerateIV();
                
                using var encryptor = aes.CreateEncryptor();
                using var encryptedStream = new MemoryStream();
                
                // Write IV first
                await encryptedStream.WriteAsync(aes.IV, 0, aes.IV.Length, cancellationToken);
                
                // Encrypt content
                using (var cryptoStream = new CryptoStream(encryptedStream, encryptor, CryptoStreamMode.Write, leaveOpen: true))
                {
                    // Content is read from its current position to its end. FlushFinalBlockAsync
                    // writes the final padded block; leaveOpen keeps the memory stream usable for
                    // the upload after the CryptoStream is disposed.
                    await content.CopyToAsync(cryptoStream, cancellationToken);
                    await cryptoStream.FlushFinalBlockAsync(cancellationToken);
                }

                // Upload the encrypted content in place of the attachment's object
                encryptedStream.Position = 0;
                // Reuses the attachment's existing key when it has one, so calling this after
                // StoreAttachmentAsync overwrites that object with ciphertext; this upload sets no
                // metadata or server-side encryption, and the Checksum on the attachment still
                // refers to the unencrypted content.
                attachment.S3Key ??= await GenerateAttachmentKeyAsync(attachment.EmailMessageId, attachment.FileName, cancellationToken);
                attachment.S3Bucket ??= _options.BucketName;
                // AutoCloseStream is false so the SDK leaves the memory stream to the using
                // declaration that owns it.
                await _s3Client.PutObjectAsync(new PutObjectRequest { BucketName = attachment.S3Bucket, Key = attachment.S3Key, InputStream = encryptedStream, ContentType = attachment.ContentType, AutoCloseStream = false, UseChunkEncoding = false }, cancellationToken);

                // Update attachment with encryption key
                attachment.EncryptionKey = Convert.ToBase64String(aes.Key);
                
                return true;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, 
                    "Failed to encrypt attachment {FileName}", 
                    attachment.FileName);
                return false;
            }
        }

        public async Task<Stream?> DecryptAttachmentAsync(EmailAttachment attachment, CancellationToken cancellationToken = default)
        {
            try
            {
                // With encryption switched off in options, even an attachment that has a key is
                // returned as raw stored bytes, IV prefix included.
                if (!_options.EnableEncryption || string.IsNullOrEmpty(attachment.EncryptionKey))
                {
                    return await GetAttachmentAsync(attachment, cancellationToken);
                }

                var encryptedStream = await GetAttachmentAsync(attachment, cancellationToken);
                if (encryptedStream == null)
                    return null;

                using var aes = Aes.Create();
                aes.Key = Convert.FromBase64String(attachment.EncryptionKey);
                
                // Read IV from stream
                var iv = new byte[16]; // AES IV is always 16 bytes
                // Mirrors the encrypt layout: the first 16 bytes are the IV. An object shorter
                // than that throws EndOfStreamException, and a wrong key or damaged data fails on
                // padding; both are logged and give null.
                await encryptedStream.ReadExactlyAsync(iv, 0, 16, cancellationToken);
                aes.IV = iv;
                
                using var decryptor = aes.CreateDecryptor();
                var decryptedStream = new MemoryStream();
                
                // Disposing the CryptoStream also disposes the S3 response stream it wraps. The
                // whole plaintext is buffered in memory and returned at position 0; the caller
                // owns and disposes it.
                using (var cryptoStream = new CryptoStream(encryptedStream, decryptor, CryptoStreamMode.Read))
                {
                    await cryptoStream.CopyToAsync(decryptedStream, cancellationToken);
                    decryptedStream.Position = 0;
                    return decryptedStream;
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, 
                    "Failed to decrypt attachment {FileName}", 
                    attachment.FileName);
                return null;
            }
        }

        public async Task<string> CalculateChecksumAsync(Stream content, CancellationToken cancellationToken = default)
        {
            try
            {
                using var sha256 = SHA256.Create();
                // Hashes from the stream's current position to its end and leaves it there, so
                // callers must reset the position before reusing the stream. Output is the 32-byte
                // digest in Base64, 44 characters long.
                var hash = await sha256.ComputeHashAsync(content, cancellationToken);
                return Convert.ToBase64String(hash);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Failed to calculate checksum");
                // An empty string on failure; VerifyChecksumAsync treats an empty stored checksum
                // as nothing to verify.
                return string.Empty;
            }
        }

        public async Task<bool> VerifyChecksumAsync(EmailAttachment attachment, Stream content, CancellationToken cancellationToken = default)
        {
            try
            {
                if (string.IsNullOrEmpty(attachment.Checksum))
                    return true; // No checksum to verify

                // The stream must be positioned at the start of the data that was hashed when
                // storing; the comparison is exact and case-sensitive on the Base64 text.
                var calculatedChecksum = await CalculateChecksumAsync(content, cancellationToken);
                return calculatedChecksum == attachment.Checksum;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, 
                    "Failed to verify checksum for attachment {FileName}", 
                    attachment.FileName);
                return false;
            }
        }

        public async Task<List<EmailAttachment>> GetAttachmentsForCleanupAsync(DateTime cutoffDate, CancellationToken cancellationToken = default)
        {
            try
            {
                return new List<EmailAttachment>();
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Failed to get attachments for cleanup");
                throw;
            }
        }

        public async Task<bool> CleanupOldAttachmentsAsync(DateTime cutoffDate, CancellationToken cancellationToken = default)
        {
            try
            {
                var attachmentsToDelete = await GetAttachmentsForCleanupAsync(cutoffDate, cancellationToken);
                
                foreach (var attachment in attachmentsToDelete)
                {
                    // Each delete reports failure as false rather than throwing, so one failed
                    // delete does not stop the loop; the logged count is the number attempted, not
                    // the number deleted.
                    await DeleteAttachmentAsync(attachment, cancellationToken);
                }
                
                _logger.LogInformation(
                    "Cleaned up {Count} old attachments", 
                    attachmentsToDelete.Count);
                
                return true;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Failed to cleanup old attachments");
                return false;
            }
        }

        public async Task<Dictionary<string, long>> GetStorageStatisticsAsync(CancellationToken cancellationToken = default)
        {
            try
            {
                var stats = new Dictionary<string, long>();
                
                // List objects in the attachment prefix
                var request = new ListObjectsV2Request
                {
                    BucketName = _options.BucketName,
                    Prefix = _options.AttachmentPathPrefix
                };

                long totalSize = 0;
                int totalCount = 0;
                
                do
                {
                    var response = await _s3Client.ListObjectsV2Async(request, cancellationToken);
                    
                    foreach (var obj in response.S3Objects ?? [])
                    {
                        totalSize += obj.Size ?? 0;
                        totalCount++;
                    }
                    
                    // Listing continues until S3 returns no continuation token, so every page of
                    // matching objects is counted, not just the first.
                    request.ContinuationToken = response.NextContinuationToken;
                }
                while (request.ContinuationToken != null);
                
                stats["TotalSize"] = totalSize;
                stats["TotalCount"] = totalCount;
                // Integer division truncates: 3 objects totalling 10 bytes give an average of 3;
                // zero objects give 0 instead of dividing by zero.
                stats["AverageSize"] = totalCount > 0 ? totalSize / totalCount : 0;
                
                return stats;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Failed to get storage statistics");
                throw;
            }
        }

        public async Task<bool> CompressAttachmentAsync(EmailAttachment attachment, CancellationToken cancellationToken = default)
        {
            try
            {
                _logger.LogInformation(
                    "Compression not implemented for attachment {FileName}", 
                    attachment.FileName);
                return true;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, 
                    "Failed to compress attachment {FileName}", 
                    attachment.FileName);
                return false;
            }
        }

        public async Task<Stream?> DecompressAttachmentAsync(EmailAttachment attachment, CancellationToken cancellationToken = default)
        {
            try
            {
                return await GetAttachmentAsync(attachment, cancellationToken);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, 
                    "Failed to decompress attachment {FileName}", 
                    attachment.FileName);
                return null;
            }
        }

        public async Task<bool> IsAttachmentCompressedAsync(EmailAttachment attachment, CancellationToken cancellationToken = default)
        {
            try
            {
                // Check if attachment is compressed based on file extension
                var extension = Path.GetExtension(attachment.FileName).ToLowerInvariant();
                // Judged only from the file name's extension; the stored content is not inspected,
                // so a renamed file is classified by its new name.
                return extension == ".gz" || extension == ".zip" || extension == ".7z";
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, 
                    "Failed to check if attachment is compressed {FileName}", 
                    attachment.FileName);
                return false;
            }
        }

        public async Task<bool> IsAttachmentEncryptedAsync(EmailAttachment attachment, CancellationToken cancellationToken = default)
        {
            try
            {
                // Presence of a recorded key is the whole test; the object itself is not read.
                return !string.IsNullOrEmpty(attachment.EncryptionKey);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, 
                    "Failed to check if attachment is encrypted {FileName}", 
                    attachment.FileName);
                return false;
            }
        }

        /// <summary>
        /// Unlike the attachment-based overload, this always uses the configured bucket and returns
        /// null for every error, not just a 404; the caller owns the returned stream.
        /// </summary>
        public async Task<Stream?> GetAttachmentAsync(string attachmentKey, CancellationToken cancellationToken = default)
        {
            try
            {
                var request = new GetObjectRequest
                {
                    BucketName = _options.BucketName,
                    Key = attachmentKey
                };
                
                var response = await _s3Client.GetObjectAsync(request, cancellationToken);
                return response.ResponseStream;
            }
            catch (AmazonS3Exception ex) when (ex.StatusCode == System.Net.HttpStatusCode.NotFound)
            {
                _logger.LogWarning("Attachment not found: {AttachmentKey}", attachmentKey);
                return null;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Failed to get attachment {AttachmentKey}", attachmentKey);
                return null;
            }
        }

        public async Task<bool> DeleteAttachmentAsync(string attachmentKey, CancellationToken cancellationToken = default)
        {
            try
            {
                var request = new DeleteObjectRequest
                {
                    BucketName = _options.BucketName,
                    Key = attachmentKey
                };
                
                // Always targets the configured bucket, so it cannot remove an object that an
                // attachment recorded under a different S3Bucket.
                await _s3Client.DeleteObjectAsync(request, cancellationToken);
                _logger.LogInformation("Deleted attachment: {AttachmentKey}", attachmentKey);
                return true;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Failed to delete attachment {AttachmentKey}", attachmentKey);
                return false;
            }
        }

        #region Helper Methods

        private static string SanitizeFileName(string fileName)
        {
            var invalidChars = Path.GetInvalidFileNameChars();
            // Runs of invalid characters collapse into one underscore because empty pieces are
            // dropped, so "a//b" becomes "a_b"; trailing dots are removed, so a name made only of
            // dots or invalid characters becomes empty. The invalid set comes from the operating
            // system and is wider on Windows than on Linux.
            return string.Join("_", fileName.Split(invalidChars, StringSplitOptions.RemoveEmptyEntries)).TrimEnd('.');
        }

        #endregion
    }
}
