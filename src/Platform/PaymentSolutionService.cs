/*
 * Passes the query straight to the payment solution repository and returns its collection, with no
 * filtering or shaping of its own.
 */
using TorroZo.Common.Payments;
using TorroZo.Data.Repositories.Payments;

namespace TorroZo.Services.Platform;

/// <summary>
/// The payment solutions a site offers
/// </summary>
public class PaymentSolutionService : IOEliteService
{
    private readonly PaymentSolutionRepository _paymentSolutionRepository;

    public PaymentSolutionService(PaymentSolutionRepository paymentSolutionRepository)
    {
        _paymentSolutionRepository = paymentSolutionRepository;
    }

    /// <summary>
    /// The repository's task is returned without awaiting, so its results and exceptions reach the
    /// caller unchanged.
    /// </summary>
    public Task<PaymentSolutionCollection> GetPaymentSolutionsAsync(PaymentSolutionQuery query) =>
        _paymentSolutionRepository.GetPaymentSolutionsAsync(query);
}
