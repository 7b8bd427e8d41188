/*
 * Scans stored or raw email text with a SpamAssassin daemon over TCP and sends it Bayes training,
 * returning results in the shape the anti-spam interface expects. A stored EmailMessage is first
 * rebuilt into plain header-and-body text by PrepareEmailContentAsync. That text is sent as a
 * spamc-style REPORT or TELL request, on a new connection for every call. The REPORT reply is
 * parsed into a score and rule names, and the spam verdict comes from comparing that score with
 * the configured SpamThreshold. Most public methods catch errors and return neutral values (not
 * spam, score 0, false) rather than throwing. Every network call uses the host and port from the
 * options captured at construction.
 */
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using TorroZo.Common.Obelisk.AntiSpam;
using TorroZo.Common.Obelisk.Configuration;
using TorroZo.Common.Obelisk.Email;
using TorroZo.Data.Repositories.Obelisk.Email;
using System.Net.Sockets;
using System.Text;

namespace TorroZo.Services.Obelisk.AntiSpam;

/// <summary>
/// Implements the classic anti-spam interface on top of the daemon. It keeps no per-call state
/// beyond the injected options, repository and logger, so each request stands on its own.
/// </summary>
public class SpamAssassinService : IClassicAntiSpamService
{
    /// <summary>
    /// Only the Classic section of AntiSpamOptions, read once in the constructor; every enable
    /// switch, threshold, host, port and timeout used below comes from it.
    /// </summary>
    private readonly ClassicAntiSpamOptions _options;
    private readonly EmailMessageRepository _emailRepository;
    private readonly ILogger<SpamAssassinService> _logger;

    public SpamAssassinService(
        IOptions<AntiSpamOptions> options,
        EmailMessageRepository emailRepository,
        ILogger<SpamAssassinService> logger)
    {
        _options = options.Value.Classic;
        _emailRepository = emailRepository;
        _logger = logger;
    }

    /// <summary>
    /// Full scan path for a stored message: build the text, send REPORT, parse, judge against
    /// SpamThreshold, then log. When the daemon cannot be reached, SendToSpamAssassinAsync returns
    /// score 0 with an 'Error:' report instead of throwing, so IsSpam is then false unless
    /// SpamThreshold is 0 or lower.
    /// </summary>
    public async Task<SpamScanResult> ScanEmailAsync(EmailMessage email, CancellationToken cancellationToken = default)
    {
        try
        {
            var result = new SpamScanResult
            {
                EmailMessageId = email.Id,
                Engine = "SpamAssassin",
                ScanDate = DateTime.UtcNow,
                IsSpam = false,
                SpamScore = 0,
                RulesMatched = new List<string>(),
                ReportDetails = string.Empty
            };

            // When disabled, nothing is sent or saved and ReportDetails says so; callers see
            // not-spam with score 0.
            if (!_options.Enabled)
            {
                result.IsSpam = false;
                result.SpamScore = 0;
                result.ReportDetails = "SpamAssassin disabled";
                return result;
            }

            // Prepare email content for SpamAssassin
            var emailContent = await PrepareEmailContentAsync(email, cancellationToken);
            
            // Send to SpamAssassin daemon
            var scanResult = await SendToSpamAssassinAsync(emailContent, cancellationToken);
            
            result.SpamScore = scanResult.Score;
            // The verdict uses the local SpamThreshold, not the daemon's own required score. For
            // example, a parsed score of 6.1 with SpamThreshold 5.0 gives IsSpam true, and 4.9
            // gives false.
            result.IsSpam = scanResult.Score >= _options.SpamThreshold;
            result.RulesMatched = scanResult.RulesMatched;
            result.ReportDetails = scanResult.Report;

            // Save spam report
            await SaveSpamReportAsync(result, cancellationToken);

            _logger.LogInformation("SpamAssassin scan completed for email {EmailId}: Score={Score}, IsSpam={IsSpam}", 
                email.Id, result.SpamScore, result.IsSpam);

            return result;
        }
        catch (Exception ex)
        {
            // Any failure, including while building content or logging, becomes a not-spam result
            // carrying the exception message, so a scan does not surface an exception to its
            // caller.
            _logger.LogError(ex, "Failed to scan email {EmailId} with SpamAssassin", email.Id);
            return new SpamScanResult
            {
                EmailMessageId = email.Id,
                Engine = "SpamAssassin",
                ScanDate = DateTime.UtcNow,
                IsSpam = false,
                SpamScore = 0,
                RulesMatched = new List<string>(),
                ReportDetails = $"Error: {ex.Message}"
            };
        }
    }

    /// <summary>
    /// Scans raw message text exactly as given, without PrepareEmailContentAsync. The result has no
    /// EmailMessageId and is only logged; it is not passed to SaveSpamReportAsync.
    /// </summary>
    public async Task<SpamScanResult> ScanEmailAsync(string emailContent, CancellationToken cancellationToken = default)
    {
        try
        {
            var result = new SpamScanResult
            {
                Engine = "SpamAssassin",
                ScanDate = DateTime.UtcNow,
                IsSpam = false,
                SpamScore = 0,
                RulesMatched = new List<string>(),
                ReportDetails = string.Empty
            };

            if (!_options.Enabled)
            {
                result.IsSpam = false;
                result.SpamScore = 0;
                result.ReportDetails = "SpamAssassin disabled";
                return result;
            }

            var scanResult = await SendToSpamAssassinAsync(emailContent, cancellationToken);
            
            result.SpamScore = scanResult.Score;
            result.IsSpam = scanResult.Score >= _options.SpamThreshold;
            result.RulesMatched = scanResult.RulesMatched;
            result.ReportDetails = scanResult.Report;

            _logger.LogInformation("SpamAssassin content scan completed: Score={Score}, IsSpam={IsSpam}", 
                result.SpamScore, result.IsSpam);

            return result;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to scan email content with SpamAssassin");
            return new SpamScanResult
            {
                Engine = "SpamAssassin",
                ScanDate = DateTime.UtcNow,
                IsSpam = false,
                SpamScore = 0,
                RulesMatched = new List<string>(),
                ReportDetails = $"Error: {ex.Message}"
            };
        }
    }

    /// <summary>
    /// Bayes training gated by EnableBayes alone, while the bool overload further down is gated by
    /// Enabled and EnableLearning instead. Returns true only when the daemon answers with 0 EX_OK;
    /// a refusal or connection error is logged and becomes false.
    /// </summary>
    public async Task<bool> LearnSpamAsync(EmailMessage email, CancellationToken cancellationToken = default)
    {
        try
        {
            if (!_options.EnableBayes)
            {
                _logger.LogInformation("Bayes learning is disabled");
                return false;
            }

            var emailContent = await PrepareEmailContentAsync(email, cancellationToken);
            
            // Send to SpamAssassin for Bayes learning
            await SendLearnCommandAsync(emailContent, "spam", cancellationToken);

            _logger.LogInformation("Learned email {EmailId} as spam", email.Id);
            return true;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to learn email {EmailId} as spam", email.Id);
            return false;
        }
    }

    /// <summary>
    /// Same flow as LearnSpamAsync, sending the message class 'ham'.
    /// </summary>
    public async Task<bool> LearnHamAsync(EmailMessage email, CancellationToken cancellationToken = default)
    {
        try
        {
            if (!_options.EnableBayes)
            {
                _logger.LogInformation("Bayes learning is disabled");
                return false;
            }

            var emailContent = await PrepareEmailContentAsync(email, cancellationToken);
            
            // Send to SpamAssassin for Bayes learning
            await SendLearnCommandAsync(emailContent, "ham", cancellationToken);

            _logger.LogInformation("Learned email {EmailId} as ham", email.Id);
            return true;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to learn email {EmailId} as ham", email.Id);
            return false;
        }
    }

    /// <summary>
    /// Passes 'forget', which SendLearnCommandAsync turns into a Remove: local header so the daemon
    /// drops what it learnt from this message.
    /// </summary>
    public async Task<bool> ForgetEmailAsync(EmailMessage email, CancellationToken cancellationToken = default)
    {
        try
        {
            if (!_options.EnableBayes)
            {
                _logger.LogInformation("Bayes learning is disabled");
                return false;
            }

            var emailContent = await PrepareEmailContentAsync(email, cancellationToken);
            
            // Send to SpamAssassin for Bayes forgetting
            await SendLearnCommandAsync(emailContent, "forget", cancellationToken);

            _logger.LogInformation("Forgot email {EmailId}", email.Id);
            return true;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to forget email {EmailId}", email.Id);
            return false;
        }
    }

    /// <summary>
    /// Checks only that a TCP connection opens within TimeoutSeconds; no daemon command is sent.
    /// The delay task also ends on cancellation and WhenAny then returns it, so a cancelled check
    /// reports false through the timeout branch.
    /// </summary>
    public async Task<bool> IsHealthyAsync(CancellationToken cancellationToken = default)
    {
        try
        {
            // Test connection to SpamAssassin daemon
            using var client = new TcpClient();
            var connectTask = client.ConnectAsync(_options.SpamAssassinHost, _options.SpamAssassinPort);
            var timeoutTask = Task.Delay(TimeSpan.FromSeconds(_options.TimeoutSeconds), cancellationToken);
            
            var completedTask = await Task.WhenAny(connectTask, timeoutTask);
            
            if (completedTask == timeoutTask)
            {
                _logger.LogWarning("SpamAssassin health check timed out");
                return false;
            }

            // WhenAny does not throw when the connect fails, so the fault has to be read from the
            // task here.
            if (connectTask.IsFaulted)
            {
                _logger.LogWarning("SpamAssassin health check failed: {Error}", 
                    connectTask.Exception?.GetBaseException().Message);
                return false;
            }

            client.Close();
            return true;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "SpamAssassin health check failed");
            return false;
        }
    }

    /// <summary>
    /// Returns configuration values plus fixed zeros and 'Unknown'; nothing is queried from the
    /// daemon or the repository.
    /// </summary>
    public async Task<Dictionary<string, object>> GetStatisticsAsync(CancellationToken cancellationToken = default)
    {
        try
        {
            // Get statistics from SpamAssassin
            var stats = new Dictionary<string, object>
            {
                ["Engine"] = "SpamAssassin",
                ["Version"] = "Unknown",
                ["IsEnabled"] = _options.Enabled,
                ["SpamThreshold"] = _options.SpamThreshold,
                ["HamThreshold"] = _options.HamThreshold,
                ["TotalScans"] = 0,
                ["SpamCount"] = 0,
                ["HamCount"] = 0,
                ["AverageScore"] = 0.0,
                ["SpamRate"] = 0.0
            };

            return stats;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to get SpamAssassin statistics");
            return new Dictionary<string, object>();
        }
    }

    // Interface implementation methods
    public async Task<bool> IsSpamAsync(EmailMessage email, CancellationToken cancellationToken = default)
    {
        // Each of these interface wrappers runs a full scan and keeps one field of the result.
        // Asking for both the verdict and the score therefore costs two daemon round trips;
        // ScanEmailAsync returns everything at once.
        var result = await ScanEmailAsync(email, cancellationToken);
        return result.IsSpam;
    }

    public async Task<bool> IsSpamAsync(string emailContent, CancellationToken cancellationToken = default)
    {
        var result = await ScanEmailAsync(emailContent, cancellationToken);
        return result.IsSpam;
    }

    public async Task<double> GetSpamScoreAsync(EmailMessage email, CancellationToken cancellationToken = default)
    {
        var result = await ScanEmailAsync(email, cancellationToken);
        return result.SpamScore;
    }

    public async Task<double> GetSpamScoreAsync(string emailContent, CancellationToken cancellationToken = default)
    {
        var result = await ScanEmailAsync(emailContent, cancellationToken);
        return result.SpamScore;
    }

    public async Task<List<string>> GetMatchedRulesAsync(EmailMessage email, CancellationToken cancellationToken = default)
    {
        var result = await ScanEmailAsync(email, cancellationToken);
        return result.RulesMatched;
    }

    public async Task<List<string>> GetMatchedRulesAsync(string emailContent, CancellationToken cancellationToken = default)
    {
        var result = await ScanEmailAsync(emailContent, cancellationToken);
        return result.RulesMatched;
    }

    public async Task<string> GetSpamReportAsync(EmailMessage email, CancellationToken cancellationToken = default)
    {
        var result = await ScanEmailAsync(email, cancellationToken);
        return result.ReportDetails;
    }

    public async Task<string> GetSpamReportAsync(string emailContent, CancellationToken cancellationToken = default)
    {
        var result = await ScanEmailAsync(emailContent, cancellationToken);
        return result.ReportDetails;
    }

    /// <summary>
    /// Bool-driven learning path: isSpam true sends class spam and false sends ham, through
    /// SendLearningToSpamAssassinAsync. Returns false without contacting the daemon when scanning
    /// or learning is switched off.
    /// </summary>
    public async Task<bool> LearnSpamAsync(EmailMessage email, bool isSpam, CancellationToken cancellationToken = default)
    {
        try
        {
            if (!_options.Enabled || !_options.EnableLearning)
            {
                return false;
            }

            // Prepare email content
            var emailContent = await PrepareEmailContentAsync(email, cancellationToken);
            
            // Send learning data to SpamAssassin
            await SendLearningToSpamAssassinAsync(emailContent, isSpam, cancellationToken);

            _logger.LogInformation("Learned email as {Type} for SpamAssassin", 
                isSpam ? "spam" : "ham");
            return true;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to learn email as spam for SpamAssassin");
            return false;
        }
    }

    /// <summary>
    /// isHam is inverted before delegating: LearnHamAsync(email, true) becomes
    /// LearnSpamAsync(email, false), which teaches ham.
    /// </summary>
    public async Task<bool> LearnHamAsync(EmailMessage email, bool isHam, CancellationToken cancellationToken = default)
    {
        // Inverse of LearnSpamAsync
        return await LearnSpamAsync(email, !isHam, cancellationToken);
    }

    /// <summary>
    /// Unlike IsHealthyAsync, this connect has no timeout of its own and is not given the token, so
    /// it waits for the socket's own connect result. It also returns false whenever Enabled is off,
    /// even if the daemon is up.
    /// </summary>
    public async Task<bool> IsServiceAvailableAsync(CancellationToken cancellationToken = default)
    {
        try
        {
            if (!_options.Enabled)
            {
                return false;
            }

            using var client = new TcpClient();
            await client.ConnectAsync(_options.SpamAssassinHost, _options.SpamAssassinPort);
            return client.Connected;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "SpamAssassin service is not available");
            return false;
        }
    }

    /// <summary>
    /// Contacts nothing; when enabled it logs the request and reports true.
    /// </summary>
    public async Task<bool> UpdateRulesAsync(CancellationToken cancellationToken = default)
    {
        try
        {
            if (!_options.Enabled)
            {
                return false;
            }

            _logger.LogInformation("SpamAssassin rules update requested");
            
            return true;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to update SpamAssassin rules");
            return false;
        }
    }

    /// <summary>
    /// Reports the Threshold and RejectThreshold options, which are separate from the SpamThreshold
    /// that ScanEmailAsync uses for IsSpam, and adds a live availability probe.
    /// </summary>
    public async Task<Dictionary<string, object>> GetServiceStatusAsync(CancellationToken cancellationToken = default)
    {
        var status = new Dictionary<string, object>
        {
            ["enabled"] = _options.Enabled,
            ["host"] = _options.SpamAssassinHost,
            ["port"] = _options.SpamAssassinPort,
            ["timeout"] = _options.TimeoutSeconds,
            ["threshold"] = _options.Threshold,
            ["reject_threshold"] = _options.RejectThreshold
        };

        var isAvailable = await IsServiceAvailableAsync(cancellationToken);
        status["available"] = isAvailable;

        return status;
    }

    /// <summary>
    /// Sends a TELL that sets the message class in the local Bayes store, then reads only the first
    /// reply line, which must contain ' 0 EX_OK'. Anything else, or null from a closed connection,
    /// throws; the exception is logged and rethrown to the caller.
    /// </summary>
    private async Task SendLearningToSpamAssassinAsync(string emailContent, bool isSpam, CancellationToken cancellationToken)
    {
        try
        {
            using var client = new TcpClient();
            await client.ConnectAsync(_options.SpamAssassinHost, _options.SpamAssassinPort);
            using var stream = client.GetStream();
            // UTF8Encoding(false) writes no byte order mark, so the bytes sent match the
            // Content-length computed below. Setting NewLine to CRLF ends each request header line
            // with the line ending the spamc protocol uses.
            using var writer = new StreamWriter(stream, new UTF8Encoding(false)) { NewLine = "\r\n" };
            using var reader = new StreamReader(stream);

            // Send learning command to SpamAssassin (TELL, learnt into the local bayes database)
            await writer.WriteLineAsync("TELL SPAMC/1.5");
            await writer.WriteLineAsync($"Message-class: {(isSpam ? "spam" : "ham")}");
            await writer.WriteLineAsync("Set: local");
            // Content-length counts UTF-8 bytes, not characters: 'café' is 4 characters but 5
            // bytes.
            await writer.WriteLineAsync($"Content-length: {Encoding.UTF8.GetByteCount(emailContent)}");
            await writer.WriteLineAsync("User: spamd");
            // The empty line ends the request headers; the message text follows it.
            await writer.WriteLineAsync();
            await writer.WriteAsync(emailContent);
            await writer.FlushAsync();

            // Read response
            var response = await reader.ReadLineAsync();
            _logger.LogDebug("SpamAssassin learning response: {Response}", response);
            if (response == null || !response.Contains(" 0 EX_OK"))
                throw new InvalidOperationException($"SpamAssassin refused the learning request: {response}");
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to send learning data to SpamAssassin");
            throw;
        }
    }
    /// <summary>
    /// Rebuilds message text from stored fields. It writes four built headers, then the stored
    /// header block if there is one, then a blank separator line. After that comes the plain-text
    /// body or, if that is empty, the HTML body. When both bodies are empty, only headers are sent.
    /// </summary>
    private async Task<string> PrepareEmailContentAsync(EmailMessage email, CancellationToken cancellationToken)
    {
        var content = new StringBuilder();
        
        // Headers
        content.AppendLine($"Message-ID: {email.MessageId}");
        content.AppendLine($"From: {email.FromName} <{email.FromAddress}>");
        content.AppendLine($"Subject: {email.Subject}");
        // The r format gives the RFC 1123 form: day name, date, time and GMT.
        content.AppendLine($"Date: {email.ReceivedDate:r}");
        
        if (!string.IsNullOrEmpty(email.Headers))
        {
            content.AppendLine(email.Headers);
        }
        
        // This blank line ends the message's header section, so what follows is read as body.
        content.AppendLine();
        
        // Body
        if (!string.IsNullOrEmpty(email.BodyText))
        {
            content.AppendLine(email.BodyText);
        }
        else if (!string.IsNullOrEmpty(email.BodyHtml))
        {
            content.AppendLine(email.BodyHtml);
        }

        return content.ToString();
    }

    /// <summary>
    /// Sends a REPORT request and parses the full reply. Errors are logged and returned as a
    /// score-0 result whose Report starts with 'Error:', so a failed scan can't be told apart from
    /// a clean message by score alone.
    /// </summary>
    private async Task<SpamAssassinResult> SendToSpamAssassinAsync(string emailContent, CancellationToken cancellationToken)
    {
        try
        {
            using var client = new TcpClient();
            await client.ConnectAsync(_options.SpamAssassinHost, _options.SpamAssassinPort, cancellationToken);
            
            using var stream = client.GetStream();
            // leaveOpen stops disposal of the writer and reader from closing the network stream;
            // the stream's own using disposes it.
            using var writer = new StreamWriter(stream, new UTF8Encoding(false), leaveOpen: true) { NewLine = "\r\n" };
            using var reader = new StreamReader(stream, Encoding.UTF8, leaveOpen: true);

            // Send REPORT command
            await writer.WriteLineAsync("REPORT SPAMC/1.2");
            await writer.WriteLineAsync($"Content-length: {Encoding.UTF8.GetByteCount(emailContent)}");
            await writer.WriteLineAsync("User: spamd");
            await writer.WriteLineAsync();
            await writer.WriteAsync(emailContent);
            await writer.FlushAsync();

            // Read response
            var response = await reader.ReadToEndAsync();
            
            // ReadToEndAsync finishes only when the daemon closes its side of the connection, so
            // the whole reply, status and report body together, is parsed at once.
            return ParseSpamAssassinResponse(response);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to send email to SpamAssassin");
            return new SpamAssassinResult
            {
                Score = 0,
                RulesMatched = new List<string>(),
                Report = $"Error: {ex.Message}"
            };
        }
    }

    /// <summary>
    /// command is 'spam', 'ham' or 'forget'. 'forget' sends Remove: local; any other value is sent
    /// as the Message-class together with Set: local. The reply must contain ' 0 EX_OK' or an
    /// exception is thrown. Errors are logged and rethrown so the public learn methods can return
    /// false.
    /// </summary>
    private async Task SendLearnCommandAsync(string emailContent, string command, CancellationToken cancellationToken)
    {
        try
        {
            using var client = new TcpClient();
            await client.ConnectAsync(_options.SpamAssassinHost, _options.SpamAssassinPort, cancellationToken);
            
            using var stream = client.GetStream();
            using var writer = new StreamWriter(stream, new UTF8Encoding(false), leaveOpen: true) { NewLine = "\r\n" };
            using var reader = new StreamReader(stream, Encoding.UTF8, leaveOpen: true);

            // Send learn command (TELL: spam or ham is learnt into the local bayes database, forget removes it)
            await writer.WriteLineAsync("TELL SPAMC/1.5");
            if (command == "forget")
            {
                await writer.WriteLineAsync("Remove: local");
            }
            else
            {
                await writer.WriteLineAsync($"Message-class: {command}");
                await writer.WriteLineAsync("Set: local");
            }
            await writer.WriteLineAsync($"Content-length: {Encoding.UTF8.GetByteCount(emailContent)}");
            await writer.WriteLineAsync("User: spamd");
            await writer.WriteLineAsync();
            await writer.WriteAsync(emailContent);
            await writer.FlushAsync();

            // Read response
            var response = await reader.ReadToEndAsync();
            
            if (!response.Contains(" 0 EX_OK"))
            {
                throw new InvalidOperationException($"SpamAssassin refused the learn command: {response}");
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to send learn command to SpamAssassin");
            throw;
        }
    }

    /// <summary>
    /// Parses the reply line by line. The score comes from the 'Spam:' header or from score= in
    /// X-Spam-Status, and whichever line appears later wins. Rule names come from tests= and from
    /// the table after a line starting '---- ', and are appended without de-duplication. The raw
    /// reply is always kept in Report, and a parse error leaves whatever was parsed so far.
    /// </summary>
    private SpamAssassinResult ParseSpamAssassinResponse(string response)
    {
        var result = new SpamAssassinResult
        {
            Score = 0,
            RulesMatched = new List<string>(),
            Report = response
        };

        try
        {
            // Splitting on the newline alone leaves a trailing carriage return on CRLF lines. The
            // patterns below stop before it, since \S excludes it and the rule pattern needs only
            // a following space.
            var lines = response.Split('\n', StringSplitOptions.RemoveEmptyEntries);
            var inRuleTable = false;
            
            foreach (var line in lines)
            {
                if (line.StartsWith("Spam: "))
                {
                    // Parse spam score
                    var scoreLine = line.Substring(6);
                    {
                        // Extract score from "True ; 6.1 / 5.0" or "False ; -0.3 / 5.0"
                        var scoreMatch = System.Text.RegularExpressions.Regex.Match(scoreLine, @"(-?\d+\.?\d*)\s*/\s*(-?\d+\.?\d*)");
                        // In 'True ; 6.1 / 5.0' the first group captures 6.1, the daemon's score;
                        // the number after the slash is its threshold and is ignored. Invariant
                        // culture makes '6.1' parse as six point one whatever the host locale.
                        if (scoreMatch.Success && double.TryParse(scoreMatch.Groups[1].Value, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var score))
                        {
                            result.Score = score;
                        }
                    }
                }
                else if (line.StartsWith("X-Spam-Status: "))
                {
                    // Parse detailed spam status
                    var statusLine = line.Substring(15);
                    
                    // Extract score
                    var scoreMatch = System.Text.RegularExpressions.Regex.Match(statusLine, @"score=(-?\d+\.?\d*)");
                    // From 'score=6.1 required=5.0 tests=RULE_A,RULE_B' this yields 6.1, and the
                    // step below adds RULE_A and RULE_B.
                    if (scoreMatch.Success && double.TryParse(scoreMatch.Groups[1].Value, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var score))
                    {
                        result.Score = score;
                    }
                    
                    // Extract matched rules
                    var rulesMatch = System.Text.RegularExpressions.Regex.Match(statusLine, @"tests=(\S+)");
                    if (rulesMatch.Success)
                    {
                        var rules = rulesMatch.Groups[1].Value.Split(',');
                        result.RulesMatched.AddRange(rules.Select(r => r.Trim()));
                    }
                }
                else if (line.StartsWith("---- "))
                {
                    // A REPORT body lists the matched rules in a table below this line: " 1.2 MISSING_HEADERS  Missing To: header"
                    inRuleTable = true;
                }
                else if (inRuleTable)
                {
                    // Matches rows like ' 1.2 MISSING_HEADERS  Missing To: header': an optional
                    // leading space, a signed points value, spaces, then an upper-case rule name
                    // followed by a space. Lines that don't fit, such as wrapped descriptions, are
                    // skipped.
                    var ruleMatch = System.Text.RegularExpressions.Regex.Match(line, @"^ ?-?\d+(\.\d+)? +([A-Z0-9_]+) ");
                    if (ruleMatch.Success)
                    {
                        result.RulesMatched.Add(ruleMatch.Groups[2].Value);
                    }
                }
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to parse SpamAssassin response");
        }

        return result;
    }

    /// <summary>
    /// Records the scan result in the log only; nothing is written through the repository here.
    /// </summary>
    private async Task SaveSpamReportAsync(SpamScanResult result, CancellationToken cancellationToken)
    {
        try
        {
            _logger.LogInformation("Spam scan result for email {EmailId}: Score={Score}, IsSpam={IsSpam}, Engine={Engine}", 
                result.EmailMessageId, result.SpamScore, result.IsSpam, result.Engine);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to save spam report for email {EmailId}", result.EmailMessageId);
        }
    }
}

/// <summary>
/// Carries the parsed daemon reply from SendToSpamAssassinAsync to ScanEmailAsync; the defaults are
/// score 0, an empty rule list and an empty report.
/// </summary>
public class SpamAssassinResult
{
    public double Score { get; set; }
    public List<string> RulesMatched { get; set; } = new();
    public string Report { get; set; } = string.Empty;
}
