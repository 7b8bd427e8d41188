/*
 * Defines payment enums, a list type for payment solutions, and the account and site filter used
 * to query them.
 */
namespace TorroZo.Common.Payments;

public enum PaymentMethod
{
    Card,
    BankTransfer,
    Cash,
    Other
}

public enum PaymentStatus
{
    Pending,
    Paid,
    Failed,
    Refunded
}

public class PaymentSolutionCollection : List<PaymentSolution>
{
}

/// <summary>A site's enabled payment solutions (0 means no filter)</summary>
public class PaymentSolutionQuery
{
    public long AccountId { get; set; }
    public long SiteId { get; set; }
}
