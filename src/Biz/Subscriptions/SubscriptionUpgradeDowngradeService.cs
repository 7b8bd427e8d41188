/*
 * Changes a merchant's subscription to a dearer or cheaper tier by recording a change request and
 * then either applying it at once or leaving it pending for a later batch run. Both request
 * methods load the subscription and check the tier's price against the current amount. They then
 * look up the tier's product and monthly price, compute a proration, and save a Pending request
 * before anything is applied. Immediate requests are applied in the same call. End-of-period
 * requests carry the period end as their scheduled date and are picked up by
 * ProcessPendingChangeRequestsAsync or ProcessScheduledChangesAsync, which both ask the repository
 * for due pending requests. Every apply path writes the subscription first and only then marks the
 * request Applied.
 */
using TorroZo.Common.Biz.Subscriptions;
using TorroZo.Common.Core.Accounts;
using TorroZo.Data.Repositories.Biz.Subscriptions;
using TorroZo.Services.Core.Accounts;
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace TorroZo.Services.Biz.Subscriptions;

public class SubscriptionUpgradeDowngradeService : IOEliteService
{
    /// <summary>
    /// Every subscription read in this class passes both the subscription id and the owning
    /// merchant id.
    /// </summary>
    private readonly SubscriptionRepository _subscriptionRepository;
    /// <summary>
    /// Stores change requests; it is queried for due pending requests by both batch methods and
    /// written on every status change.
    /// </summary>
    private readonly SubscriptionChangeRequestRepository _changeRequestRepository;
    /// <summary>
    /// Resolves the subscription product for a tier; a null result makes both request methods throw
    /// before anything is saved.
    /// </summary>
    private readonly TorroZoSubscriptionBootstrapService _bootstrapService;

    public SubscriptionUpgradeDowngradeService(
        SubscriptionRepository subscriptionRepository,
        SubscriptionChangeRequestRepository changeRequestRepository,
        TorroZoSubscriptionBootstrapService bootstrapService,
        SubscriptionService subscriptionService)
    {
        _subscriptionRepository = subscriptionRepository;
        _changeRequestRepository = changeRequestRepository;
        _bootstrapService = bootstrapService;
    }

    /// <summary>
    /// Request an upgrade to a higher tier
    /// </summary>
    public async Task<SubscriptionChangeRequest> RequestUpgradeAsync(
        DbObjectId subscriptionId,
        DbObjectId merchantId,
        MerchantTier newTier,
        UpgradeDowngradeTimingOption timing = UpgradeDowngradeTimingOption.Immediate)
    {
        // A subscription that is not found for this merchant ends the call with NotFoundException
        // before any validation or saving.
        var subscription = await _subscriptionRepository.GetByIdAsync(subscriptionId, merchantId)
            ?? throw new NotFoundException($"Subscription {subscriptionId} not found");

        // Validate new tier
        ValidateUpgrade(subscription, newTier);

        // Get new product
        var newProduct = await _bootstrapService.GetSubscriptionProductForTierAsync(newTier)
            ?? throw new NotFoundException($"Subscription product for tier {newTier} not found");

        // Calculate new recurring amount
        var tierConfig = MerchantTierConfig.GetTierConfig(newTier);
        // The new amount comes from the tier's monthly price excluding VAT, not from the product,
        // so the stored NewRecurringAmount and the proration both use this figure.
        var newRecurringAmount = tierConfig.MonthlyPriceExclVat;

        // Calculate proration
        var proration = CalculateProration(subscription, newRecurringAmount, true);

        // Create change request
        var changeRequest = new SubscriptionChangeRequest
        {
            Id = DbObjectId.NewId(),
            SubscriptionId = subscriptionId,
            OwnerMerchantId = merchantId,
            ChangeType = SubscriptionChangeType.Upgrade,
            CurrentProductId = subscription.ProductId,
            CurrentRecurringAmount = subscription.RecurringAmount,
            NewProductId = newProduct.Id,
            NewRecurringAmount = newRecurringAmount,
            EffectiveDate = timing == UpgradeDowngradeTimingOption.Immediate ? SubscriptionChangeEffectiveDate.Immediate : SubscriptionChangeEffectiveDate.EndOfPeriod,
            ScheduledEffectiveDateUtc = timing == UpgradeDowngradeTimingOption.Immediate ? null : subscription.CurrentPeriodEndUtc,
            ProrationAmount = timing == UpgradeDowngradeTimingOption.Immediate ? proration.ProratedAmount : null,
            RequestedOnUtc = DateTime.UtcNow,
            Status = SubscriptionChangeStatus.Pending,
            RequiresProration = timing == UpgradeDowngradeTimingOption.Immediate,
            ProrationDirection = ProrationDirection.Charge,
            ProrationCalculationDetails = $"{proration.DaysRemaining} days remaining at £{proration.ProratedAmount:N2}"
        };

        // The request is stored as Pending first; the apply step below is what moves it to
        // Applied.
        var created = await _changeRequestRepository.CreateAsync(changeRequest)
            ?? throw new Exception("Failed to create change request");

        // If immediate, apply the change
        if (timing == UpgradeDowngradeTimingOption.Immediate)
        {
            // ApplyUpgradeAsync reloads the subscription and sets this same object to Applied, so
            // the returned request already shows Applied with its completion times.
            await ApplyUpgradeAsync(created);
        }

        // For end-of-period timing the request comes back still Pending, with
        // ScheduledEffectiveDateUtc set to the current period end and no ProrationAmount.
        return created;
    }

    /// <summary>
    /// Request a downgrade to a lower tier
    /// </summary>
    public async Task<SubscriptionChangeRequest> RequestDowngradeAsync(
        DbObjectId subscriptionId,
        DbObjectId merchantId,
        MerchantTier newTier,
        UpgradeDowngradeTimingOption timing = UpgradeDowngradeTimingOption.EndOfPeriod)
    {
        var subscription = await _subscriptionRepository.GetByIdAsync(subscriptionId, merchantId)
            ?? throw new NotFoundException($"Subscription {subscriptionId} not found");

        // Validate new tier
        ValidateDowngrade(subscription, newTier);

        // Get new product
        var newProduct = await _bootstrapService.GetSubscriptionProductForTierAsync(newTier)
            ?? throw new NotFoundException($"Subscription product for tier {newTier} not found");

        // Calculate new recurring amount
        var tierConfig = MerchantTierConfig.GetTierConfig(newTier);
        // ValidateDowngrade has already ensured this price is below the current RecurringAmount,
        // so the credit computed next is positive whenever days remain in the period.
        var newRecurringAmount = tierConfig.MonthlyPriceExclVat;

        // Calculate proration
        var proration = CalculateProration(subscription, newRecurringAmount, false);

        // Create change request
        var changeRequest = new SubscriptionChangeRequest
        {
            Id = DbObjectId.NewId(),
            SubscriptionId = subscriptionId,
            OwnerMerchantId = merchantId,
            ChangeType = SubscriptionChangeType.Downgrade,
            CurrentProductId = subscription.ProductId,
            CurrentRecurringAmount = subscription.RecurringAmount,
            NewProductId = newProduct.Id,
            NewRecurringAmount = newRecurringAmount,
            EffectiveDate = timing == UpgradeDowngradeTimingOption.Immediate ? SubscriptionChangeEffectiveDate.Immediate : SubscriptionChangeEffectiveDate.EndOfPeriod,
            ScheduledEffectiveDateUtc = timing == UpgradeDowngradeTimingOption.Immediate ? null : subscription.CurrentPeriodEndUtc,
            ProrationAmount = timing == UpgradeDowngradeTimingOption.Immediate ? proration.ProratedAmount : null,
            RequestedOnUtc = DateTime.UtcNow,
            Status = SubscriptionChangeStatus.Pending,
            RequiresProration = timing == UpgradeDowngradeTimingOption.Immediate,
            ProrationDirection = timing == UpgradeDowngradeTimingOption.Immediate ? ProrationDirection.Credit : ProrationDirection.NoImpact,
            ProrationCalculationDetails = timing == UpgradeDowngradeTimingOption.Immediate ? 
                $"{proration.DaysRemaining} days remaining, credit £{proration.ProratedAmount:N2}" : 
                "No proration - change at period end"
        };

        // An end-of-period downgrade is saved with NoImpact and a fixed details text rather than
        // the computed days and credit, unlike an end-of-period upgrade, which still records them.
        var created = await _changeRequestRepository.CreateAsync(changeRequest)
            ?? throw new Exception("Failed to create change request");

        // If immediate, apply the change
        if (timing == UpgradeDowngradeTimingOption.Immediate)
        {
            // Downgrades default to end-of-period timing, whereas upgrades default to immediate.
            await ApplyDowngradeAsync(created);
        }

        return created;
    }

    /// <summary>
    /// Cancel a pending change request
    /// </summary>
    public async Task<SubscriptionChangeRequest> CancelChangeRequestAsync(DbObjectId changeRequestId, DbObjectId merchantId)
    {
        // A request not found for this merchant id surfaces as NotFoundException.
        var request = await _changeRequestRepository.GetByIdAsync(changeRequestId, merchantId)
            ?? throw new NotFoundException($"Change request {changeRequestId} not found");

        // Any status other than Pending is rejected, so applied or failed requests cannot be
        // cancelled and cancelling twice throws.
        if (request.Status != SubscriptionChangeStatus.Pending)
            throw new InvalidOperationException("Can only cancel pending change requests");

        request.Status = SubscriptionChangeStatus.Cancelled;
        // Only the request is written; the subscription itself is neither read nor changed here.
        return await _changeRequestRepository.UpdateAsync(request) 
            ?? throw new Exception("Failed to cancel change request");
    }

    /// <summary>
    /// Process pending change requests (called by scheduled job)
    /// </summary>
    public async Task<int> ProcessPendingChangeRequestsAsync()
    {
        // One timestamp is taken so the due-date query uses a single cut-off for the whole run.
        var now = DateTime.UtcNow;
        var pendingRequests = await _changeRequestRepository.GetPendingChangeRequestsDueAsync(now);
        var processedCount = 0;

        // Requests are applied one at a time in the order the repository returns them; a failure
        // in one does not stop the others.
        foreach (var request in pendingRequests)
        {
            try
            {
                // The change type picks the apply path; a request of any other type goes through
                // neither branch but is still counted below.
                if (request.ChangeType == SubscriptionChangeType.Upgrade)
                {
                    await ApplyUpgradeAsync(request);
                }
                else if (request.ChangeType == SubscriptionChangeType.Downgrade)
                {
                    await ApplyDowngradeAsync(request);
                }
                processedCount++;
            }
            catch (Exception)
            {
                // A request whose apply step threw is marked Failed; if this update itself throws,
                // the exception leaves the loop and the remaining requests are not processed.
                request.Status = SubscriptionChangeStatus.Failed;
                await _changeRequestRepository.UpdateAsync(request);
            }
        }

        // Requests marked Failed are not included in the returned count.
        return processedCount;
    }

    // ============== Helpers ==============

    private async Task ApplyUpgradeAsync(SubscriptionChangeRequest changeRequest)
    {
        // The subscription is re-read rather than taken from the caller, so the change applies to
        // its stored state at the moment of applying.
        var subscription = await _subscriptionRepository.GetByIdAsync(
            changeRequest.SubscriptionId,
            changeRequest.OwnerMerchantId) ?? throw new NotFoundException($"Subscription {changeRequest.SubscriptionId} not found");

        // Update subscription
        subscription.ProductId = changeRequest.NewProductId;
        // Both RegularRecurringAmount and RecurringAmount are overwritten with the tier price,
        // whatever they held before.
        subscription.RegularRecurringAmount = changeRequest.NewRecurringAmount;
        subscription.RecurringAmount = changeRequest.NewRecurringAmount;
        subscription.UpdatedOnUtc = DateTime.UtcNow;

        // Saving the subscription before marking the request means a request reaches Applied only
        // after its subscription write has returned.
        await _subscriptionRepository.UpdateAsync(subscription);

        // Mark request as applied
        changeRequest.Status = SubscriptionChangeStatus.Applied;
        changeRequest.CompletedOnUtc = DateTime.UtcNow;
        changeRequest.AppliedAtUtc = DateTime.UtcNow;
        await _changeRequestRepository.UpdateAsync(changeRequest);
    }

    /// <summary>
    /// Performs the same steps as ApplyUpgradeAsync; the two differ only in which request method or
    /// batch branch calls them.
    /// </summary>
    private async Task ApplyDowngradeAsync(SubscriptionChangeRequest changeRequest)
    {
        var subscription = await _subscriptionRepository.GetByIdAsync(
            changeRequest.SubscriptionId,
            changeRequest.OwnerMerchantId) ?? throw new NotFoundException($"Subscription {changeRequest.SubscriptionId} not found");

        // Update subscription
        subscription.ProductId = changeRequest.NewProductId;
        subscription.RegularRecurringAmount = changeRequest.NewRecurringAmount;
        subscription.RecurringAmount = changeRequest.NewRecurringAmount;
        subscription.UpdatedOnUtc = DateTime.UtcNow;

        await _subscriptionRepository.UpdateAsync(subscription);

        // Mark request as applied
        changeRequest.Status = SubscriptionChangeStatus.Applied;
        changeRequest.CompletedOnUtc = DateTime.UtcNow;
        changeRequest.AppliedAtUtc = DateTime.UtcNow;
        await _changeRequestRepository.UpdateAsync(changeRequest);
    }

    /// <summary>
    /// Multiplies the difference between the old and new daily rates by the days left in the
    /// current period. For example, a 30-day period with 10 days left, going from 30.00 to 60.00,
    /// gives daily rates of 1.00 and 2.00 and a charge of (2 − 1) × 10 = 10.00. The same figures in
    /// reverse give a credit of 10.00.
    /// </summary>
    private ProrationCalculation CalculateProration(Subscription subscription, decimal newRecurringAmount, bool isUpgrade)
    {
        var now = DateTime.UtcNow;
        // Lengths are fractional days from TimeSpan.TotalDays, so a change made mid-day prorates
        // part of that day.
        var periodLength = (subscription.CurrentPeriodEndUtc - subscription.CurrentPeriodStartUtc).TotalDays;
        var daysRemaining = (subscription.CurrentPeriodEndUtc - now).TotalDays;
        var daysUsed = periodLength - daysRemaining;

        // A period that has already ended, or one whose end is not after its start, yields a zero
        // amount; this guard also prevents division by a zero period length below.
        if (daysRemaining <= 0 || periodLength <= 0)
        {
            return new ProrationCalculation
            {
                DaysRemaining = 0,
                DaysUsed = (int)periodLength,
                ProratedAmount = 0
            };
        }

        decimal proratedAmount;

        if (isUpgrade)
        {
            // Upgrade: calculate charge for remaining period
            var oldDailyRate = subscription.RecurringAmount / (decimal)periodLength;
            var newDailyRate = newRecurringAmount / (decimal)periodLength;
            // The unrounded remaining days are used; rounding happens only once, on the final
            // amount.
            proratedAmount = (newDailyRate - oldDailyRate) * (decimal)daysRemaining;
        }
        else
        {
            // Downgrade: calculate credit for remaining period
            var oldDailyRate = subscription.RecurringAmount / (decimal)periodLength;
            var newDailyRate = newRecurringAmount / (decimal)periodLength;
            // Old rate minus new rate, so a cheaper tier produces a positive credit rather than a
            // negative charge.
            proratedAmount = (oldDailyRate - newDailyRate) * (decimal)daysRemaining;
        }

        // DaysRemaining rounds up and DaysUsed rounds down: with 9.4 of 30 days left they report
        // 10 and 20, while the amount is still based on 9.4.
        return new ProrationCalculation
        {
            DaysRemaining = (int)Math.Ceiling(daysRemaining),
            DaysUsed = (int)Math.Floor(daysUsed),
            ProratedAmount = Math.Round(proratedAmount, 2)
        };
    }

    /// <summary>
    /// Rejects any status other than Active or Trial, and any tier whose monthly price is not above
    /// the current RecurringAmount.
    /// </summary>
    private void ValidateUpgrade(Subscription subscription, MerchantTier newTier)
    {
        // Ensure subscription is active or in trial
        if (subscription.Status != SubscriptionStatus.Active && subscription.Status != SubscriptionStatus.Trial)
            throw new InvalidOperationException("Can only upgrade active or trial subscriptions");
        // An equal price fails here and also fails ValidateDowngrade, so a tier priced the same as
        // the current amount can be requested by neither method.
        if (MerchantTierConfig.GetTierConfig(newTier).MonthlyPriceExclVat <= subscription.RecurringAmount)
            throw new InvalidOperationException($"Tier {newTier} costs no more than the current amount");
    }

    private void ValidateDowngrade(Subscription subscription, MerchantTier newTier)
    {
        // Ensure subscription is active or in trial
        if (subscription.Status != SubscriptionStatus.Active && subscription.Status != SubscriptionStatus.Trial)
            throw new InvalidOperationException("Can only downgrade active or trial subscriptions");
        // This is the mirror test: the new price must be strictly below the current
        // RecurringAmount.
        if (MerchantTierConfig.GetTierConfig(newTier).MonthlyPriceExclVat >= subscription.RecurringAmount)
            throw new InvalidOperationException($"Tier {newTier} costs no less than the current amount");
    }

    /// <summary>
    /// Process all scheduled subscription changes (upgrades, downgrades)
    /// This method is called periodically by the background worker
    /// </summary>
    public async Task<ScheduledChangeResult> ProcessScheduledChangesAsync(CancellationToken cancellationToken = default)
    {
        // StartedAtUtc is set before the query, so the recorded span includes fetching the due
        // requests.
        var result = new ScheduledChangeResult
        {
            StartedAtUtc = DateTime.UtcNow
        };

        try
        {
            var now = DateTime.UtcNow;
            // Uses the same due-request query as ProcessPendingChangeRequestsAsync, but this path
            // rechecks status, honours cancellation and reports each outcome.
            var pendingChanges = await _changeRequestRepository.GetPendingChangeRequestsDueAsync(now);

            foreach (var changeRequest in pendingChanges)
            {
                // Cancellation is checked only between requests; a request already being applied
                // runs to completion, and the partial result is returned normally.
                if (cancellationToken.IsCancellationRequested)
                {
                    break;
                }

                try
                {
                    // Only apply changes that are still pending
                    if (changeRequest.Status == SubscriptionChangeStatus.Pending)
                    {
                        // Requests that are no longer Pending are skipped and counted as neither
                        // applied nor failed.
                        await ApplyScheduledChangeAsync(changeRequest);
                        result.AppliedCount++;
                        result.AppliedChanges.Add(new AppliedChangeInfo
                        {
                            ChangeRequestId = changeRequest.Id.ToString(),
                            SubscriptionId = changeRequest.SubscriptionId.ToString(),
                            ChangeType = changeRequest.ChangeType.ToString()
                        });

                        Console.WriteLine($"[ScheduledChange] Applied {changeRequest.ChangeType} for subscription {changeRequest.SubscriptionId}");
                    }
                }
                catch (Exception ex)
                {
                    // Any exception from applying, including an unsupported change type, is
                    // recorded here and the loop moves on.
                    result.FailedCount++;
                    result.FailedChangeIds.Add(changeRequest.Id.ToString());
                    Console.WriteLine($"[ScheduledChange] Error applying change {changeRequest.Id}: {ex.Message}");

                    // Mark as failed
                    changeRequest.Status = SubscriptionChangeStatus.Failed;
                    changeRequest.UpdatedOnUtc = DateTime.UtcNow;
                    // If this save throws, it escapes to the outer catch, which logs and rethrows,
                    // ending the run.
                    await _changeRequestRepository.UpdateAsync(changeRequest);
                }
            }

            result.CompletedAtUtc = DateTime.UtcNow;
            return result;
        }
        catch (Exception ex)
        {
            // On this path the stamped result is never returned; only the exception reaches the
            // caller.
            Console.WriteLine($"[ScheduledChange] Fatal error: {ex.Message}");
            result.CompletedAtUtc = DateTime.UtcNow;
            throw;
        }
    }

    /// <summary>
    /// Apply a scheduled change (upgrade or downgrade) to a subscription
    /// </summary>
    private async Task ApplyScheduledChangeAsync(SubscriptionChangeRequest changeRequest)
    {
        // Unlike the other apply helpers, a missing subscription raises InvalidOperationException;
        // the calling loop handles both the same way.
        var subscription = await _subscriptionRepository.GetByIdAsync(
            changeRequest.SubscriptionId,
            changeRequest.OwnerMerchantId);

        if (subscription == null)
        {
            throw new InvalidOperationException($"Subscription {changeRequest.SubscriptionId} not found");
        }

        // Apply based on change type
        switch (changeRequest.ChangeType)
        {
            case SubscriptionChangeType.Upgrade:
                await ApplyScheduledUpgradeAsync(subscription, changeRequest);
                break;

            case SubscriptionChangeType.Downgrade:
                await ApplyScheduledDowngradeAsync(subscription, changeRequest);
                break;

            // Any type other than Upgrade or Downgrade throws before the subscription is touched
            // or the request is marked Applied.
            default:
                throw new InvalidOperationException($"Change type {changeRequest.ChangeType} not supported by scheduled worker");
        }

        // Mark change request as applied
        changeRequest.Status = SubscriptionChangeStatus.Applied;
        // These are set only after the branch has saved the subscription, so a failed subscription
        // update leaves the request for the caller to mark Failed.
        changeRequest.CompletedOnUtc = DateTime.UtcNow;
        changeRequest.AppliedAtUtc = DateTime.UtcNow;
        changeRequest.UpdatedOnUtc = DateTime.UtcNow;

        await _changeRequestRepository.UpdateAsync(changeRequest);
    }

    /// <summary>
    /// Apply a scheduled upgrade to a subscription
    /// </summary>
    private async Task ApplyScheduledUpgradeAsync(Subscription subscription, SubscriptionChangeRequest changeRequest)
    {
        // Update subscription product and pricing
        subscription.ProductId = changeRequest.NewProductId;
        // Makes the same field changes as ApplyUpgradeAsync, but works on the subscription passed
        // in by ApplyScheduledChangeAsync instead of re-reading it.
        subscription.RecurringAmount = changeRequest.NewRecurringAmount;
        subscription.RegularRecurringAmount = changeRequest.NewRecurringAmount;

        // Update timestamp
        subscription.UpdatedOnUtc = DateTime.UtcNow;

        // Save changes
        await _subscriptionRepository.UpdateAsync(subscription);

        // Logs the amounts stored on the request, not values read from the subscription before the
        // change.
        Console.WriteLine($"[ScheduledChange] Applied upgrade to subscription {subscription.SubscriptionNumber}: " +
            $"£{changeRequest.CurrentRecurringAmount} → £{changeRequest.NewRecurringAmount}");
    }

    /// <summary>
    /// Apply a scheduled downgrade to a subscription
    /// </summary>
    private async Task ApplyScheduledDowngradeAsync(Subscription subscription, SubscriptionChangeRequest changeRequest)
    {
        // Update subscription product and pricing
        subscription.ProductId = changeRequest.NewProductId;
        // Makes the same updates as the scheduled upgrade; only the log text differs.
        subscription.RecurringAmount = changeRequest.NewRecurringAmount;
        subscription.RegularRecurringAmount = changeRequest.NewRecurringAmount;

        // Update timestamp
        subscription.UpdatedOnUtc = DateTime.UtcNow;

        // Save changes
        await _subscriptionRepository.UpdateAsync(subscription);

        Console.WriteLine($"[ScheduledChange] Applied downgrade to subscription {subscription.SubscriptionNumber}: " +
            $"£{changeRequest.CurrentRecurringAmount} → £{changeRequest.NewRecurringAmount}");
    }

    /// <summary>
    /// Apply a scheduled cancellation to a subscription
    /// </summary>
    private async Task ApplyScheduledCancellationAsync(Subscription subscription, SubscriptionChangeRequest changeRequest)
    {
        // Mark subscription as cancelled
        subscription.Status = SubscriptionStatus.Cancelled;
        // Only status, cancellation fields and the timestamp change; product and amounts are left
        // as they are.
        subscription.CancelledOnUtc = DateTime.UtcNow;
        // Falls back to a fixed text when the request carries no Reason.
        subscription.CancellationReason = changeRequest.Reason ?? "Scheduled cancellation";

        // Update timestamp
        subscription.UpdatedOnUtc = DateTime.UtcNow;

        // Save changes
        await _subscriptionRepository.UpdateAsync(subscription);

        Console.WriteLine($"[ScheduledChange] Applied cancellation to subscription {subscription.SubscriptionNumber}");
    }
}


// ============== Supporting Classes ==============

/// <summary>
/// Proration calculation result
/// </summary>
public class ProrationCalculation
{
    /// <summary>
    /// DaysRemaining is rounded up and DaysUsed down from fractional days; ProratedAmount is
    /// rounded to two decimal places and is zero once the period has ended.
    /// </summary>
    public int DaysRemaining { get; set; }
    public int DaysUsed { get; set; }
    public decimal ProratedAmount { get; set; }
}

/// <summary>
/// Result of processing scheduled subscription changes
/// </summary>
public class ScheduledChangeResult
{
    /// <summary>
    /// When the processing started
    /// </summary>
    public DateTime StartedAtUtc { get; set; }

    /// <summary>
    /// When the processing completed
    /// </summary>
    public DateTime? CompletedAtUtc { get; set; }

    /// <summary>
    /// Number of changes successfully applied
    /// </summary>
    public int AppliedCount { get; set; }

    /// <summary>
    /// Number of changes that failed to apply
    /// </summary>
    public int FailedCount { get; set; }

    /// <summary>
    /// List of successfully applied changes
    /// </summary>
    public List<AppliedChangeInfo> AppliedChanges { get; set; } = new();

    /// <summary>
    /// List of failed change IDs
    /// </summary>
    public List<string> FailedChangeIds { get; set; } = new();
}

/// <summary>
/// Information about an applied change
/// </summary>
public class AppliedChangeInfo
{
    /// <summary>
    /// These are filled from ToString of the ids and the change-type enum in
    /// ProcessScheduledChangesAsync.
    /// </summary>
    public string ChangeRequestId { get; set; } = string.Empty;
    public string SubscriptionId { get; set; } = string.Empty;
    public string ChangeType { get; set; } = string.Empty;
}
