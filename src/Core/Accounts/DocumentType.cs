using TorroZo.Restme.Core.Models;

namespace TorroZo.Services.Core.Accounts;

/// <summary>
/// Type of business document for PDF generation
/// </summary>
public enum DocumentType
{
    /// <summary>
    /// Sales Order document
    /// </summary>
    SalesOrder = 0,

    /// <summary>
    /// Invoice document
    /// </summary>
    Invoice = 1,

    /// <summary>
    /// Payment Transaction document
    /// </summary>
    PaymentTransaction = 2,

    /// <summary>
    /// Quote document
    /// </summary>
    Quote = 3,

    /// <summary>
    /// Credit Note document
    /// </summary>
    CreditNote = 4
}
