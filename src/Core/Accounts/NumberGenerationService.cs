/*
 * Builds per-merchant document numbers for sales orders, invoices, payment transactions, quotes
 * and credit notes by filling a text template with date parts, a prefix, a merchant code and a
 * sequence number. Each public Generate method goes through GenerateNumberAsync. That method loads
 * the merchant and uses the merchant's enabled pattern for the type, or a built-in default. The
 * sequence comes from a counter the merchant repository keeps per merchant, type and reset period,
 * and the result then gets a "-NN" suffix if it is already taken. A separate deterministic path
 * fills the template from a fixed base date and a hash of a source entity ID, so the same source,
 * merchant and pattern give the same number. NumberPatternExamples holds ready-made pattern sets,
 * and EnsureDefaultPatternsAsync saves its e-commerce set on a merchant that has none.
 */
using Microsoft.Extensions.Caching.Memory;
using Microsoft.Extensions.Logging;
using TorroZo.Common.Core.Accounts;
using TorroZo.Data.Repositories.Biz.Sales;
using TorroZo.Data.Repositories.Core.Accounts;

namespace TorroZo.Services.Core.Accounts;

public class NumberGenerationService : IOEliteService
{
    private readonly MerchantRepository _merchantRepository;
    private readonly SalesOrderRepository _salesOrderRepository;
    private readonly IMemoryCache _cache;
    /// <summary>
    /// Start of every sequence key built in GetSequenceCacheKey; changing it makes the repository
    /// counters start afresh under new keys.
    /// </summary>
    private const string SequenceCachePrefix = "number_sequence_";
    private const int CacheExpirationMinutes = 30;
    private readonly ILogger<NumberGenerationService> _logger;

    public NumberGenerationService(
        MerchantRepository merchantRepository,
        SalesOrderRepository salesOrderRepository,
        IMemoryCache cache,
        ILogger<NumberGenerationService> logger)
    {
        _merchantRepository = merchantRepository;
        _salesOrderRepository = salesOrderRepository;
        _cache = cache;
        _logger = logger;
    }

    /// <summary>
    /// The five public generators differ only in the DocumentType they pass, which selects the
    /// merchant pattern, the default pattern, the default prefix and the counter key.
    /// </summary>
    public async Task<string> GenerateSalesOrderNumberAsync(DbObjectId merchantId)
    {
        return await GenerateNumberAsync(merchantId, DocumentType.SalesOrder);
    }

    public async Task<string> GenerateInvoiceNumberAsync(DbObjectId merchantId)
    {
        return await GenerateNumberAsync(merchantId, DocumentType.Invoice);
    }

    public async Task<string> GeneratePaymentTransactionNumberAsync(DbObjectId merchantId)
    {
        return await GenerateNumberAsync(merchantId, DocumentType.PaymentTransaction);
    }

    public async Task<string> GenerateQuoteNumberAsync(DbObjectId merchantId)
    {
        return await GenerateNumberAsync(merchantId, DocumentType.Quote);
    }

    public async Task<string> GenerateCreditNoteNumberAsync(DbObjectId merchantId)
    {
        return await GenerateNumberAsync(merchantId, DocumentType.CreditNote);
    }

    /// <summary>
    /// Ensures merchant has default number generation patterns configured
    /// </summary>
    public async Task EnsureDefaultPatternsAsync(DbObjectId merchantId)
    {
        try
        {
            var merchant = await _merchantRepository.GetMerchantAccountAsync(merchantId);
            if (merchant == null)
            {
                throw new InvalidOperationException($"Merchant not found: {merchantId}");
            }

            // Only a wholly missing pattern set is replaced; a merchant whose set lacks one
            // document type keeps it, and GenerateNumberAsync then uses GetDefaultPattern for that
            // type.
            if (merchant.NumberGenerationPatterns == null)
            {
                merchant.NumberGenerationPatterns = NumberPatternExamples.GetEcommercePatterns();
                await _merchantRepository.SaveAsync(merchant);
                _logger.LogInformation("Set up default number generation patterns for merchant {MerchantId}", merchantId);
            }

        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error ensuring default patterns for merchant {MerchantId}", merchantId);
            // Rethrows the same exception after logging, so callers see its original type,
            // including the merchant-not-found InvalidOperationException.
            throw;
        }
    }

    /// <summary>
    /// Generates a deterministic order number based on the source entity ID
    /// Used for subscriptions to ensure each billing cycle has a predictable order number
    /// </summary>
    /// <param name="merchantId">Merchant ID (TorroZo Admin for subscriptions)</param>
    /// <param name="sourceEntityId">Source entity ID (subscription ID)</param>
    /// <returns>Deterministic order number</returns>
    public async Task<string> GenerateDeterministicSalesOrderNumberAsync(DbObjectId merchantId, string sourceEntityId)
    {
        try
        {
            var merchant = await _merchantRepository.GetMerchantAccountAsync(merchantId);
            if (merchant == null)
            {
                throw new InvalidOperationException($"Merchant not found: {merchantId}");
            }

            // Same pattern choice as GenerateNumberAsync, but the repository counter is never
            // touched here, so deterministic numbers use no sequence values.
            var pattern = GetPatternForDocumentType(merchant.NumberGenerationPatterns, DocumentType.SalesOrder);
            if (pattern == null || !pattern.IsEnabled)
            {
                pattern = GetDefaultPattern(DocumentType.SalesOrder);
            }

            // Generate deterministic number based on source entity
            var deterministicNumber = GenerateDeterministicNumberFromPattern(pattern, sourceEntityId, merchantId);
            
            // Ensure uniqueness
            if (await _salesOrderRepository.GetByOrderNumberAsync(deterministicNumber, merchantId) != null)
            {
                // A clash is handled once by appending "-" and the last four characters of
                // sourceEntityId (the whole ID if it is shorter), e.g. source "sub_9a7f3c" gives
                // the suffix "-7f3c".
                _logger.LogWarning("Deterministic order number {OrderNumber} already exists for merchant {MerchantId}. This should not happen.", 
                    deterministicNumber, merchantId);
                
                // Fallback: append the last characters of the source entity ID
                deterministicNumber += $"-{sourceEntityId.Substring(Math.Max(0, sourceEntityId.Length - 4))}";
            }

            return deterministicNumber;
        }
        catch (Exception ex)
        {
            // Every failure, including a missing merchant or a null sourceEntityId, reaches the
            // caller wrapped as InvalidOperationException with the cause as inner exception.
            throw new InvalidOperationException($"Failed to generate deterministic sales order number for merchant {merchantId} and source {sourceEntityId}", ex);
        }
    }

    private async Task<string> GenerateNumberAsync(DbObjectId merchantId, DocumentType documentType)
    {
        try
        {
            var merchant = await _merchantRepository.GetMerchantAccountAsync(merchantId);
            if (merchant == null)
            {
                throw new InvalidOperationException($"Merchant not found: {merchantId}");
            }

            // Returns null when the merchant has no pattern set at all, which the check below
            // treats like a disabled pattern.
            var pattern = GetPatternForDocumentType(merchant.NumberGenerationPatterns, documentType);
            
            // If no pattern exists or pattern is disabled, use default
            if (pattern == null || !pattern.IsEnabled)
            {
                pattern = GetDefaultPattern(documentType);
                _logger.LogDebug("Using default pattern for {DocumentType} for merchant {MerchantId}: {Pattern}", 
                    documentType, merchantId, pattern.Template);
            }

            // The template is filled first and checked for duplicates afterwards; a counter value
            // used here stays consumed even if a suffix is added later.
            var generatedNumber = await GenerateNumberFromPatternAsync(merchantId, pattern, documentType);
            
            // Ensure uniqueness
            return await EnsureUniquenessAsync(merchantId, generatedNumber, documentType);
        }
        catch (Exception ex)
        {
            // Wraps every failure, including the merchant-not-found exception above, so callers
            // catch a single exception type with the cause in InnerException.
            throw new InvalidOperationException($"Failed to generate {documentType} number for merchant {merchantId}", ex);
        }
    }

    private async Task<string> GenerateNumberFromPatternAsync(DbObjectId merchantId, NumberPattern pattern, DocumentType documentType)
    {
        // One UTC timestamp feeds all date placeholders and the reset-period key, so the date text
        // and the counter period always agree.
        var now = DateTime.UtcNow;
        var result = pattern.Template;

        // Replace date patterns and merchant info
        result = result.Replace("{YYYY}", now.Year.ToString());
        // Each placeholder includes its braces, so "{YY}" cannot match inside "{YYYY}" or
        // "{YYMMDD}" and the order of these replacements does not change the result. Substring(2)
        // keeps the last two digits of a four-digit year.
        result = result.Replace("{YY}", now.Year.ToString().Substring(2));
        result = result.Replace("{MM}", now.Month.ToString("D2"));
        // Month names use the current culture, so "{MMM}" and "{MMMM}" can read differently on
        // servers with different cultures.
        result = result.Replace("{MMM}", now.ToString("MMM"));
        result = result.Replace("{MMMM}", now.ToString("MMMM"));
        result = result.Replace("{DD}", now.Day.ToString("D2"));
        result = result.Replace("{YYYYMMDD}", now.ToString("yyyyMMdd"));
        result = result.Replace("{YYYYMM}", now.ToString("yyyyMM"));
        result = result.Replace("{YYMMDD}", now.ToString("yyMMdd"));
        // The default prefix is used only when Prefix is null; an empty Prefix stays empty.
        result = result.Replace("{PREFIX}", pattern.Prefix ?? GetDefaultPrefix(documentType));
        result = result.Replace("{MERCHANT_CODE}", await GetMerchantCodeAsync(merchantId));

        // Generate sequence number
        var sequenceNumber = await GetNextSequenceNumberAsync(merchantId, pattern, documentType, now);
        // The counter is advanced on every call, even when the template has neither "{####}" nor
        // "{#}". Padding never truncates: sequence 7 with SequenceDigits 4 gives "0007", but 12345
        // stays "12345".
        result = result.Replace("{####}", sequenceNumber.ToString($"D{pattern.SequenceDigits}"));
        result = result.Replace("{#}", sequenceNumber.ToString());

        // Replace random number if present
        if (result.Contains("{RANDOM}"))
        {
            // The upper bound of Random.Next is exclusive, so the value is 1000 to 9998. It does
            // not affect the counter and is not part of the uniqueness key.
            var randomNumber = new Random().Next(1000, 9999);
            result = result.Replace("{RANDOM}", randomNumber.ToString());
        }

        return result;
    }

    /// <summary>
    /// Maps the repository's per-period count to the visible sequence, offset so the first number
    /// of a period is the pattern's StartNumber.
    /// </summary>
    private async Task<int> GetNextSequenceNumberAsync(DbObjectId merchantId, NumberPattern pattern, DocumentType documentType, DateTime now)
    {
        // Sequence key that accounts for reset periods
        var sequenceKey = GetSequenceCacheKey(merchantId, pattern, documentType, now);

        // Count this number in the database (atomic, survives restarts); the first of a period is StartNumber (at least 1)
        var issued = await _merchantRepository.IncrementNumberSequenceAsync(merchantId, sequenceKey);
        // StartNumber 100 with issued 3 gives 99 + 3 = 102. StartNumber 0 or lower gives an offset
        // of 0, so numbering begins at 1.
        return Math.Max(pattern.StartNumber - 1, 0) + issued;
    }

    /// <summary>
    /// Returns the number unchanged if it is free; otherwise it tries "-01" through "-99" in order
    /// and throws after 99 misses.
    /// </summary>
    private async Task<string> EnsureUniquenessAsync(DbObjectId merchantId, string generatedNumber, DocumentType documentType)
    {
        var isUnique = await CheckUniquenessAsync(merchantId, generatedNumber, documentType);
        if (isUnique)
        {
            return generatedNumber;
        }

        // If not unique, append a numeric suffix
        var counter = 1;
        string uniqueNumber;
        
        do
        {
            // For example, if "ORD-20250115-0003" exists, the first try is "ORD-20250115-0003-01",
            // then "-02", and so on.
            uniqueNumber = $"{generatedNumber}-{counter:D2}";
            isUnique = await CheckUniquenessAsync(merchantId, uniqueNumber, documentType);
            // The counter rises after each check, so the loop ends after the "-99" attempt when
            // counter reaches 100.
            counter++;
        } while (!isUnique && counter < 100); // Prevent infinite loop

        if (!isUnique)
        {
            throw new InvalidOperationException($"Unable to generate unique {documentType} number for merchant {merchantId}");
        }

        return uniqueNumber;
    }

    /// <summary>
    /// Only sales order numbers are looked up in storage; every other document type is reported
    /// unique without any lookup.
    /// </summary>
    private async Task<bool> CheckUniquenessAsync(DbObjectId merchantId, string number, DocumentType documentType)
    {
        switch (documentType)
        {
            case DocumentType.SalesOrder:
                var existingOrder = await _salesOrderRepository.GetByOrderNumberAsync(number, merchantId);
                return existingOrder == null;

            default:
                return true;
        }
    }

    /// <summary>
    /// Mirrors GenerateNumberFromPatternAsync, but with a fixed base date and hash-based values in
    /// place of the clock, the counter and Random. That makes the output depend only on the
    /// template, prefix, merchant ID and sourceEntityId.
    /// </summary>
    private string GenerateDeterministicNumberFromPattern(NumberPattern pattern, string sourceEntityId, DbObjectId merchantId)
    {
        // Use a fixed date (e.g., 2025-01-01) for deterministic generation to ensure same format
        var baseDate = new DateTime(2025, 1, 1);
        var result = pattern.Template;

        // Replace date patterns with fixed base date to ensure deterministic format
        result = result.Replace("{YYYY}", baseDate.Year.ToString());
        result = result.Replace("{YY}", baseDate.Year.ToString().Substring(2));
        result = result.Replace("{MM}", baseDate.Month.ToString("D2"));
        result = result.Replace("{MMM}", baseDate.ToString("MMM"));
        result = result.Replace("{MMMM}", baseDate.ToString("MMMM"));
        result = result.Replace("{DD}", baseDate.Day.ToString("D2"));
        result = result.Replace("{YYYYMMDD}", baseDate.ToString("yyyyMMdd"));
        result = result.Replace("{YYYYMM}", baseDate.ToString("yyyyMM"));
        result = result.Replace("{YYMMDD}", baseDate.ToString("yyMMdd"));
        result = result.Replace("{PREFIX}", pattern.Prefix ?? GetDefaultPrefix(DocumentType.SalesOrder));
        // Same last-three-characters rule as GetMerchantCodeAsync, computed inline because this
        // method is synchronous.
        result = result.Replace("{MERCHANT_CODE}", merchantId.ToString().Substring(Math.Max(0, merchantId.ToString().Length - 3)).ToUpper());

        // Generate deterministic sequence based on source entity ID hash
        var sequenceHash = GenerateDeterministicSequence(sourceEntityId, pattern.SequenceDigits);
        result = result.Replace("{####}", sequenceHash);
        // The hash sequence is at least 1, so trimming leading zeros never leaves an empty string,
        // e.g. "0003" becomes "3".
        result = result.Replace("{#}", sequenceHash.TrimStart('0'));

        // For random numbers, use a deterministic seed based on source entity
        if (result.Contains("{RANDOM}"))
        {
            var deterministicRandom = GenerateDeterministicRandom(sourceEntityId);
            result = result.Replace("{RANDOM}", deterministicRandom);
        }

        return result;
    }

    private string GenerateDeterministicSequence(string sourceEntityId, int sequenceDigits)
    {
        // Create a deterministic but unique sequence number based on source entity ID
        var hash = GetStableHash(sourceEntityId);
        // Gives 1 to 9999. For example, a hash of 20000 gives 20000 % 9999 = 2, plus 1 = 3, shown
        // as "0003" with four digits. Two source IDs can land on the same value.
        var sequence = (hash % 9999) + 1; // Ensure it's never 0000
        // With SequenceDigits below 4 the value is not shortened, so 9999 stays "9999" even with
        // two digits configured.
        return sequence.ToString($"D{sequenceDigits}");
    }

    private string GenerateDeterministicRandom(string sourceEntityId)
    {
        // Generate a deterministic random number based on source entity
        var hash = GetStableHash(sourceEntityId);
        // Hash % 9000 lies in 0 to 8999, so adding 1000 always gives exactly four digits.
        var deterministicRandom = (hash % 9000) + 1000; // 4-digit number between 1000-9999
        return deterministicRandom.ToString();
    }

    /// <summary>
    /// string.GetHashCode can differ between processes in .NET, so this hash is used to keep
    /// deterministic numbers the same across restarts and servers.
    /// </summary>
    private static int GetStableHash(string value)
    {
        // Process-independent, non-negative hash (FNV-1a)
        uint hash = 2166136261;
        foreach (var ch in value)
        {
            // Each UTF-16 char is mixed in whole rather than byte by byte; unchecked lets the
            // multiply wrap modulo 2^32.
            hash = unchecked((hash ^ ch) * 16777619);
        }
        // Clearing the top bit keeps the result in 0 to int.MaxValue, so the modulo steps above
        // never produce negative numbers.
        return (int)(hash & 0x7FFFFFFF);
    }

    private NumberPattern GetPatternForDocumentType(NumberGenerationPatterns patterns, DocumentType documentType)
    {
        // The null-conditional access returns null for a merchant with no pattern set, and any
        // unlisted type also gets null; both lead the callers to the default pattern.
        return documentType switch
        {
            DocumentType.SalesOrder => patterns?.SalesOrderPattern,
            DocumentType.Invoice => patterns?.InvoicePattern,
            DocumentType.PaymentTransaction => patterns?.PaymentTransactionPattern,
            DocumentType.Quote => patterns?.QuotePattern,
            DocumentType.CreditNote => patterns?.CreditNotePattern,
            _ => null
        };
    }

    /// <summary>
    /// Builds a new enabled pattern on every call. The sales order, invoice and payment patterns
    /// match the e-commerce samples, and unknown types fall back to "DOC" with a daily reset.
    /// </summary>
    private NumberPattern GetDefaultPattern(DocumentType documentType)
    {
        return documentType switch
        {
            DocumentType.SalesOrder => new NumberPattern
            {
                Template = "ORD-{YYYYMMDD}-{####}",
                StartNumber = 1,
                SequenceDigits = 4,
                ResetDaily = true,
                IsEnabled = true
            },
            DocumentType.Invoice => new NumberPattern
            {
                Template = "INV-{YYYY}-{####}",
                StartNumber = 1,
                SequenceDigits = 4,
                ResetAnnually = true,
                IsEnabled = true
            },
            DocumentType.PaymentTransaction => new NumberPattern
            {
                Template = "PAY-{YYYYMMDD}-{####}",
                StartNumber = 1,
                SequenceDigits = 4,
                ResetDaily = true,
                IsEnabled = true
            },
            DocumentType.Quote => new NumberPattern
            {
                Template = "QUO-{YYYY}-{####}",
                StartNumber = 1,
                SequenceDigits = 4,
                ResetAnnually = true,
                IsEnabled = true
            },
            DocumentType.CreditNote => new NumberPattern
            {
                Template = "CRN-{YYYY}-{####}",
                StartNumber = 1,
                SequenceDigits = 4,
                ResetAnnually = true,
                IsEnabled = true
            },
            _ => new NumberPattern
            {
                Template = "DOC-{YYYYMMDD}-{####}",
                StartNumber = 1,
                SequenceDigits = 4,
                ResetDaily = true,
                IsEnabled = true
            }
        };
    }

    private string GetDefaultPrefix(DocumentType documentType)
    {
        return documentType switch
        {
            DocumentType.SalesOrder => "ORD",
            DocumentType.Invoice => "INV",
            DocumentType.PaymentTransaction => "PAY",
            DocumentType.Quote => "QUO",
            DocumentType.CreditNote => "CRN",
            _ => "DOC"
        };
    }

    /// <summary>
    /// A short ID keeps its whole text, e.g. an ID of "ab" gives "AB". The method completes
    /// synchronously despite its async signature.
    /// </summary>
    private async Task<string> GetMerchantCodeAsync(DbObjectId merchantId)
    {
        // Generate a short merchant code from the last 3 chars of the ID (the first ones are its creation time, shared by most merchants)
        return merchantId.ToString().Substring(Math.Max(0, merchantId.ToString().Length - 3)).ToUpper();
    }

    private string GetPatternPrefix(NumberPattern pattern, DateTime now)
    {
        // Extract the static part of the pattern for searching
        var prefix = pattern.Template;
        prefix = prefix.Replace("{YYYY}", now.Year.ToString());
        prefix = prefix.Replace("{YY}", now.Year.ToString().Substring(2));
        prefix = prefix.Replace("{MM}", now.Month.ToString("D2"));
        prefix = prefix.Replace("{DD}", now.Day.ToString("D2"));
        prefix = prefix.Replace("{YYYYMMDD}", now.ToString("yyyyMMdd"));
        prefix = prefix.Replace("{YYMMDD}", now.ToString("yyMMdd"));
        
        // Remove all placeholder patterns
        prefix = prefix.Replace("{####}", "");
        prefix = prefix.Replace("{#}", "");
        prefix = prefix.Replace("{RANDOM}", "");
        
        return prefix.TrimEnd('-', '_', ' ');
    }

    private string GetSequenceCacheKey(DbObjectId merchantId, NumberPattern pattern, DocumentType documentType, DateTime now)
    {
        // Daily takes precedence over monthly, and monthly over annual. With no reset flag the
        // period is "never", so one counter runs for the life of the merchant and type.
        var resetPeriod = pattern.ResetDaily ? now.ToString("yyyyMMdd") :
                         pattern.ResetMonthly ? now.ToString("yyyyMM") :
                         pattern.ResetAnnually ? now.Year.ToString() : "never";
        
        // For example, "number_sequence_<merchantId>_Invoice_2025". When the period text changes,
        // the repository sees a new key, which is how the sequence restarts.
        return $"{SequenceCachePrefix}{merchantId}_{documentType}_{resetPeriod}";
    }
}

/// <summary>
/// Examples and utilities for configuring number generation patterns
/// </summary>
public static class NumberPatternExamples
{
    /// <summary>
    /// Sample ecommerce patterns
    /// </summary>
    public static NumberGenerationPatterns GetEcommercePatterns()
    {
        // Only three types are set here, so quotes and credit notes for merchants given this set
        // still use GetDefaultPattern.
        return new NumberGenerationPatterns
        {
            SalesOrderPattern = new NumberPattern
            {
                Template = "ORD-{YYYYMMDD}-{####}",   // e.g., ORD-20250115-0001
                StartNumber = 1,
                SequenceDigits = 4,
                ResetDaily = true,
                IsEnabled = true
            },
            InvoicePattern = new NumberPattern
            {
                Template = "INV-{YYYY}-{####}",        // e.g., INV-2025-0001
                StartNumber = 1,
                SequenceDigits = 4,
                ResetAnnually = true,
                IsEnabled = true
            },
            PaymentTransactionPattern = new NumberPattern
            {
                Template = "PAY-{YYYYMMDD}-{####}",    // e.g., PAY-20250115-0001
                StartNumber = 1,
                SequenceDigits = 4,
                ResetDaily = true,
                IsEnabled = true
            }
        };
    }

    /// <summary>
    /// Sample patterns for B2B service provider
    /// </summary>
    public static NumberGenerationPatterns GetB2BPatterns()
    {
        // With five sequence digits, "{####}" is padded to five places, e.g. sequence 1 becomes
        // "00001", despite the four hash marks in the template.
        return new NumberGenerationPatterns
        {
            SalesOrderPattern = new NumberPattern
            {
                Template = "SO-{YYYY}-{####}",         // e.g., SO-2025-00001
                StartNumber = 1,
                SequenceDigits = 5,
                ResetAnnually = true,
                IsEnabled = true
            },
            InvoicePattern = new NumberPattern
            {
                Template = "INV-{YYYY}-{####}",        // e.g., INV-2025-00001
                StartNumber = 1,
                SequenceDigits = 5,
                ResetAnnually = true,
                IsEnabled = true
            },
            QuotePattern = new NumberPattern
            {
                Template = "QUO-{YYYY}-{####}",        // e.g., QUO-2025-0001
                StartNumber = 1,
                SequenceDigits = 4,
                ResetAnnually = true,
                IsEnabled = true
            }
        };
    }

    /// <summary>
    /// Sample patterns for service provider
    /// </summary>
    public static NumberGenerationPatterns GetServicePatterns()
    {
        // The monthly reset keys the counter by year and month, matching the "{YYYYMM}" date in
        // the template, so each month starts again at StartNumber.
        return new NumberGenerationPatterns
        {
            SalesOrderPattern = new NumberPattern
            {
                Template = "SVC-{YYYYMM}-{####}",      // e.g., SVC-202501-0001
                StartNumber = 1,
                SequenceDigits = 4,
                ResetMonthly = true,
                IsEnabled = true
            },
            InvoicePattern = new NumberPattern
            {
                Template = "INV-{YYYYMM}-{####}",      // e.g., INV-202501-0001
                StartNumber = 1,
                SequenceDigits = 4,
                ResetMonthly = true,
                IsEnabled = true
            }
        };
    }

    /// <summary>
    /// Sample patterns for retail business
    /// </summary>
    public static NumberGenerationPatterns GetRetailPatterns()
    {
        // "{PREFIX}" takes the Prefix value "RTL" here. Without it, GetDefaultPrefix would give
        // "ORD" for sales orders and "INV" for invoices.
        return new NumberGenerationPatterns
        {
            SalesOrderPattern = new NumberPattern
            {
                Template = "{PREFIX}-{YYYYMMDD}-{####}",  // e.g., RTL-20250115-0001
                Prefix = "RTL",
                StartNumber = 1,
                SequenceDigits = 4,
                ResetDaily = true,
                IsEnabled = true
            },
            InvoicePattern = new NumberPattern
            {
                Template = "INV-{YYYYMMDD}-{####}",      // e.g., INV-20250115-0001
                StartNumber = 1,
                SequenceDigits = 4,
                ResetDaily = true,
                IsEnabled = true
            }
        };
    }

    /// <summary>
    /// Sample patterns with merchant code
    /// </summary>
    public static NumberGenerationPatterns GetInternationalPatterns()
    {
        // "{MERCHANT_CODE}" becomes the upper-cased last three characters of the merchant ID, so
        // merchants whose IDs end alike get the same code.
        return new NumberGenerationPatterns
        {
            SalesOrderPattern = new NumberPattern
            {
                Template = "{MERCHANT_CODE}-ORD-{YYYY}-{####}", // e.g., ABC-ORD-2025-00001
                StartNumber = 1,
                SequenceDigits = 5,
                ResetAnnually = true,
                IsEnabled = true
            },
            InvoicePattern = new NumberPattern
            {
                Template = "{MERCHANT_CODE}-INV-{YYYY}-{####}", // e.g., ABC-INV-2025-00001
                StartNumber = 1,
                SequenceDigits = 5,
                ResetAnnually = true,
                IsEnabled = true
            }
        };
    }

    /// <summary>
    /// Simple sequential patterns
    /// </summary>
    public static NumberGenerationPatterns GetSimplePatterns()
    {
        // The sales order template has no date, so after the annual reset the new year's "0001"
        // matches any stored order numbered "0001" from before. EnsureUniquenessAsync then issues
        // "0001-01".
        return new NumberGenerationPatterns
        {
            SalesOrderPattern = new NumberPattern
            {
                Template = "{####}",                   // e.g., 0001
                StartNumber = 1,
                SequenceDigits = 4,
                ResetAnnually = true,
                IsEnabled = true
            },
            InvoicePattern = new NumberPattern
            {
                Template = "INV-{####}",               // e.g., INV-0001
                StartNumber = 1,
                SequenceDigits = 4,
                ResetAnnually = true,
                IsEnabled = true
            }
        };
    }
}
