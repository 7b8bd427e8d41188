#nullable enable
using TorroZo.Common.Obelisk.AntiVirus;
using TorroZo.Common.Obelisk.Email;

namespace TorroZo.Services.Obelisk.AntiVirus;

/// <summary>
/// Service interface for antivirus scanning operations
/// </summary>
public interface IAntiVirusService
{
    /// <summary>
    /// Scans an email message for viruses
    /// </summary>
    /// <param name="email">Email message to scan</param>
    /// <param name="cancellationToken">Cancellation token</param>
    /// <returns>Virus scan result</returns>
    Task<VirusScanResult> ScanEmailAsync(EmailMessage email, CancellationToken cancellationToken = default);
    
    /// <summary>
    /// Scans an email attachment for viruses
    /// </summary>
    /// <param name="attachment">Attachment to scan</param>
    /// <param name="content">Attachment content stream</param>
    /// <param name="cancellationToken">Cancellation token</param>
    /// <returns>Virus scan result</returns>
    Task<VirusScanResult> ScanAttachmentAsync(EmailAttachment attachment, Stream content, CancellationToken cancellationToken = default);
    
    /// <summary>
    /// Performs a comprehensive virus scan on a file
    /// </summary>
    /// <param name="filePath">Path to file to scan</param>
    /// <param name="cancellationToken">Cancellation token</param>
    /// <returns>Virus scan result</returns>
    Task<VirusScanResult> ScanFileAsync(string filePath, CancellationToken cancellationToken = default);
    
    /// <summary>
    /// Performs a comprehensive virus scan on a stream
    /// </summary>
    /// <param name="stream">Stream to scan</param>
    /// <param name="fileName">Original file name</param>
    /// <param name="cancellationToken">Cancellation token</param>
    /// <returns>Virus scan result</returns>
    Task<VirusScanResult> ScanStreamAsync(Stream stream, string fileName, CancellationToken cancellationToken = default);
    
    /// <summary>
    /// Checks if an email contains viruses
    /// </summary>
    /// <param name="email">Email message to check</param>
    /// <param name="cancellationToken">Cancellation token</param>
    /// <returns>True if email is infected, false otherwise</returns>
    Task<bool> IsInfectedAsync(EmailMessage email, CancellationToken cancellationToken = default);
    
    /// <summary>
    /// Checks if an attachment contains viruses
    /// </summary>
    /// <param name="attachment">Attachment to check</param>
    /// <param name="content">Attachment content stream</param>
    /// <param name="cancellationToken">Cancellation token</param>
    /// <returns>True if attachment is infected, false otherwise</returns>
    Task<bool> IsInfectedAsync(EmailAttachment attachment, Stream content, CancellationToken cancellationToken = default);
    
    /// <summary>
    /// Gets a list of viruses detected in an email scan
    /// </summary>
    /// <param name="email">Email message to check</param>
    /// <param name="cancellationToken">Cancellation token</param>
    /// <returns>List of detected virus names</returns>
    Task<List<string>> GetDetectedVirusesAsync(EmailMessage email, CancellationToken cancellationToken = default);
    
    /// <summary>
    /// Gets a list of viruses detected in an attachment scan
    /// </summary>
    /// <param name="attachment">Attachment to check</param>
    /// <param name="content">Attachment content stream</param>
    /// <param name="cancellationToken">Cancellation token</param>
    /// <returns>List of detected virus names</returns>
    Task<List<string>> GetDetectedVirusesAsync(EmailAttachment attachment, Stream content, CancellationToken cancellationToken = default);
    
    /// <summary>
    /// Checks if the antivirus service is available
    /// </summary>
    /// <param name="cancellationToken">Cancellation token</param>
    /// <returns>True if service is available, false otherwise</returns>
    Task<bool> IsServiceAvailableAsync(CancellationToken cancellationToken = default);
    
    /// <summary>
    /// Updates virus definitions
    /// </summary>
    /// <param name="cancellationToken">Cancellation token</param>
    /// <returns>True if update successful, false otherwise</returns>
    Task<bool> UpdateVirusDefinitionsAsync(CancellationToken cancellationToken = default);
    
    /// <summary>
    /// Gets the current service status
    /// </summary>
    /// <param name="cancellationToken">Cancellation token</param>
    /// <returns>Dictionary containing status information</returns>
    Task<Dictionary<string, object>> GetServiceStatusAsync(CancellationToken cancellationToken = default);
    
    /// <summary>
    /// Gets the list of available virus definitions
    /// </summary>
    /// <param name="cancellationToken">Cancellation token</param>
    /// <returns>List of available virus definitions</returns>
    Task<List<VirusDefinition>> GetVirusDefinitionsAsync(CancellationToken cancellationToken = default);
    
    /// <summary>
    /// Gets information about a specific virus definition
    /// </summary>
    /// <param name="virusName">Name of the virus</param>
    /// <param name="cancellationToken">Cancellation token</param>
    /// <returns>Virus definition information</returns>
    Task<VirusDefinition?> GetVirusDefinitionAsync(string virusName, CancellationToken cancellationToken = default);
    
    /// <summary>
    /// Quarantines an infected file
    /// </summary>
    /// <param name="filePath">Path to infected file</param>
    /// <param name="virusName">Name of detected virus</param>
    /// <param name="cancellationToken">Cancellation token</param>
    /// <returns>True if quarantine successful, false otherwise</returns>
    Task<bool> QuarantineInfectedFileAsync(string filePath, string virusName, CancellationToken cancellationToken = default);
    
    /// <summary>
    /// Deletes an infected file
    /// </summary>
    /// <param name="filePath">Path to infected file</param>
    /// <param name="virusName">Name of detected virus</param>
    /// <param name="cancellationToken">Cancellation token</param>
    /// <returns>True if deletion successful, false otherwise</returns>
    Task<bool> DeleteInfectedFileAsync(string filePath, string virusName, CancellationToken cancellationToken = default);
    
    /// <summary>
    /// Notifies the user about an infected attachment
    /// </summary>
    /// <param name="userEmail">User's email address</param>
    /// <param name="fileName">Name of infected file</param>
    /// <param name="virusName">Name of detected virus</param>
    /// <param name="cancellationToken">Cancellation token</param>
    /// <returns>True if notification sent successfully, false otherwise</returns>
    Task<bool> NotifyUserAsync(string userEmail, string fileName, string virusName, CancellationToken cancellationToken = default);
    
    /// <summary>
    /// Notifies the administrator about an infected file
    /// </summary>
    /// <param name="fileName">Name of infected file</param>
    /// <param name="virusName">Name of detected virus</param>
    /// <param name="cancellationToken">Cancellation token</param>
    /// <returns>True if notification sent successfully, false otherwise</returns>
    Task<bool> NotifyAdminAsync(string fileName, string virusName, CancellationToken cancellationToken = default);
    
    /// <summary>
    /// Gets the scan history for completed scans
    /// </summary>
    /// <param name="limit">Maximum number of scans to return</param>
    /// <param name="cancellationToken">Cancellation token</param>
    /// <returns>List of completed virus scan results</returns>
    Task<List<VirusScanResult>> GetScanHistoryAsync(int limit = 100, CancellationToken cancellationToken = default);
    
    /// <summary>
    /// Gets a specific scan result by ID
    /// </summary>
    /// <param name="scanId">Scan ID</param>
    /// <param name="cancellationToken">Cancellation token</param>
    /// <returns>Virus scan result or null if not found</returns>
    Task<VirusScanResult?> GetScanResultAsync(long scanId, CancellationToken cancellationToken = default);
    
    /// <summary>
    /// Schedules a background virus scan
    /// </summary>
    /// <param name="path">Path to scan</param>
    /// <param name="scheduledTime">Time to perform scan</param>
    /// <param name="cancellationToken">Cancellation token</param>
    /// <returns>True if scan was scheduled successfully</returns>
    Task<bool> ScheduleScanAsync(string path, DateTime scheduledTime, CancellationToken cancellationToken = default);
    
    /// <summary>
    /// Cancels a scheduled virus scan
    /// </summary>
    /// <param name="scanId">Scan ID</param>
    /// <param name="cancellationToken">Cancellation token</param>
    /// <returns>True if scan was cancelled successfully</returns>
    Task<bool> CancelScheduledScanAsync(long scanId, CancellationToken cancellationToken = default);
    
    /// <summary>
    /// Gets all scheduled scans
    /// </summary>
    /// <param name="cancellationToken">Cancellation token</param>
    /// <returns>List of scheduled scans</returns>
    Task<List<ScheduledScan>> GetScheduledScansAsync(CancellationToken cancellationToken = default);
}
