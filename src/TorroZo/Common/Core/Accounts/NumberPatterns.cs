namespace TorroZo.Common.Core.Accounts;

/// <summary>How one kind of document is numbered: a template of tokens, a prefix, a sequence and when it restarts</summary>
public class NumberPattern
{
    public string Template { get; set; } = string.Empty;
    public string? Prefix { get; set; }
    public int StartNumber { get; set; }
    public int SequenceDigits { get; set; }
    public bool ResetDaily { get; set; }
    public bool ResetMonthly { get; set; }
    public bool ResetAnnually { get; set; }
    public bool IsEnabled { get; set; }
}

/// <summary>A merchant's numbering of each kind of document</summary>
public class NumberGenerationPatterns
{
    public NumberPattern? SalesOrderPattern { get; set; }
    public NumberPattern? InvoicePattern { get; set; }
    public NumberPattern? PaymentTransactionPattern { get; set; }
    public NumberPattern? QuotePattern { get; set; }
    public NumberPattern? CreditNotePattern { get; set; }
}
