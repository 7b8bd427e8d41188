/*
 * Manages the lifecycle of merchant-scoped subscriptions: creating them manually or from an order,
 * moving them between Pending, Trial, Active, Paused, PastDue, CancellationPending and Cancelled,
 * and rolling their billing periods forward. Each state-changing method loads the subscription
 * through the repository by subscription and merchant id, throws NotFoundException when nothing
 * comes back, checks the current status, mutates fields in memory and then persists with
 * UpdateAsync, turning a null result into a generic Exception. Period arithmetic is shared:
 * CalculateInitialPeriodDates sets the first period at creation, and CalculateNextPeriodEnd is
 * reused by reactivation, period advancement and trial conversion. ProcessExpiringTrialsAsync is a
 * batch pass that first converts or cancels ended trials and then logs warnings for trials ending
 * soon, collecting counts and ids into a TrialExpirationResult.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using TorroZo.Common.Biz.Subscriptions;
using TorroZo.Data.Repositories.Biz.Subscriptions;
using System.Threading;
using TorroZo.Common.Biz.Products;

namespace TorroZo.Services.Biz.Subscriptions;

/// <summary>
/// Service for managing subscriptions
/// </summary>
public class SubscriptionService : IOEliteService
{
    /// <summary>
    /// Single repository through which every read, write and subscription-number increment in this
    /// class goes; lookups pass both the subscription id and the merchant id.
    /// </summary>
    private readonly TorroZo.Data.Repositories.Biz.Subscriptions.SubscriptionRepository
        _subscriptionRepository;
    
    /// <summary>
    /// Keeps only the subscription repository; the billing record repository parameter is accepted
    /// but not stored.
    /// </summary>
    public SubscriptionService(
        TorroZo.Data.Repositories.Biz.Subscriptions.SubscriptionRepository repository,
        TorroZo.Data.Repositories.Biz.Subscriptions.SubscriptionBillingRecordRepository billingRepository)
    {
        _subscriptionRepository = repository;
    }
    
    /// <summary>
    /// Create a new subscription manually
    /// </summary>
    public async Task<Subscription> CreateSubscriptionAsync(
        DbObjectId productId,
        DbObjectId customerId,
        DbObjectId merchantId,
        DbObjectId priceId,
        BillingCyclePeriod billingCycle,
        DateTime startDate,
        DateTime? trialEndDate = null,
        DbObjectId? discountId = null,
        DbObjectId? offerId = null,
        Dictionary<string, string> metadata = null)
    {
        // Status starts as Pending here but is always replaced by Trial or Active in
        // CalculateInitialPeriodDates before saving. TrialPeriodDays truncates the fractional day
        // count, for example a start at midnight and a trial end 14.5 days later gives 14, so the
        // stored trial end lands half a day earlier than the date passed in; a trial end before
        // the start gives a negative count.
        var subscription = new Subscription()
        {
            SubscriptionNumber = await GenerateSubscriptionNumberAsync(merchantId),
            Status = SubscriptionStatus.Pending,
            OwnerMerchantId = merchantId,
            CustomerId = customerId,
            ProductId = productId,
            BillingPeriod = billingCycle,
            BillingInterval = 1,
            CurrencyCode = "GBP",
            RecurringAmount = 0m,
            RegularRecurringAmount = 0m,
            HasTrialPeriod = trialEndDate.HasValue,
            TrialPeriodDays = trialEndDate.HasValue
                ? (int)(trialEndDate.Value - startDate).TotalDays
                : null,
            BillingType = SubscriptionBillingType.InAdvance,
            AutoRenew = true,
            CreatedOnUtc = DateTime.UtcNow,
            UpdatedOnUtc = DateTime.UtcNow
        };
        
        // Must run after BillingPeriod, BillingInterval, HasTrialPeriod and TrialPeriodDays are
        // set, because it reads all four to choose trial or active dates.
        CalculateInitialPeriodDates(subscription, startDate);
        
        var result = await _subscriptionRepository.CreateAsync(subscription);
        // A null from the repository is reported as a plain Exception rather than
        // NotFoundException.
        return result ?? throw new Exception("Failed to create subscription");
    }

    /// <summary>
    /// Get subscription details by ID
    /// </summary>
    public async Task<Subscription> GetSubscriptionDetailsAsync(
        DbObjectId subscriptionId,
        DbObjectId merchantId)
    {
        // Returns the repository result as is, including null, without the not-found check used by
        // the mutating methods.
        var subscription = await _subscriptionRepository.GetByIdAsync(subscriptionId, merchantId);
        return subscription;
    }
    
    /// <summary>
    /// Update subscription metadata or notes
    /// </summary>
    public async Task<Subscription> UpdateSubscriptionAsync(
        DbObjectId subscriptionId,
        DbObjectId merchantId,
        Dictionary<string, string>? metadata,
        string? notes)
    {
        var subscription = await _subscriptionRepository.GetByIdAsync(subscriptionId, merchantId);
        
        if (subscription == null)
        {
            throw new NotFoundException($"Subscription {subscriptionId} not found");
        }
        
        // A null notes argument leaves the existing notes untouched, while an empty string
        // overwrites them.
        if (notes != null)
        {
            subscription.Notes = notes;
        }
        
        subscription.UpdatedOnUtc = DateTime.UtcNow;
        
        var result = await _subscriptionRepository.UpdateAsync(subscription);
        return result ?? throw new Exception("Failed to update subscription");
    }
    
    /// <summary>
    /// Reactivate a cancelled or past due subscription
    /// </summary>
    public async Task<Subscription> ReactivateSubscriptionAsync(
        DbObjectId subscriptionId,
        DbObjectId merchantId)
    {
        var subscription = await _subscriptionRepository.GetByIdAsync(subscriptionId, merchantId);
        
        if (subscription == null)
        {
            throw new NotFoundException($"Subscription {subscriptionId} not found");
        }
        
        // Only Cancelled and PastDue subscriptions can be reactivated; Trial, Paused and
        // CancellationPending are rejected here.
        if (subscription.Status != SubscriptionStatus.Cancelled && 
            subscription.Status != SubscriptionStatus.PastDue)
        {
            throw new InvalidOperationException(
                $"Cannot reactivate subscription with status {subscription.Status}");
        }
        
        // Reactivate the subscription
        subscription.Status = SubscriptionStatus.Active;
        // Clears the cancellation state set by CancelSubscriptionAsync so the subscription renews
        // again; AutoRenew had been turned off by end-of-period and scheduled cancellations.
        subscription.AutoRenew = true;
        subscription.CancelledOnUtc = null;
        subscription.CancellationType = null;
        subscription.CancellationReason = null;
        subscription.ScheduledCancellationDateUtc = null;
        
        // If there is no billing date or the period has expired, start a new period
        if (!subscription.NextBillingDateUtc.HasValue ||
            subscription.NextBillingDateUtc < DateTime.UtcNow)
        {
            // Starts a fresh period from the current instant when billing was cleared, as an
            // immediate cancellation does, or has already passed; for a monthly interval of 1
            // reactivated on the 10th, the period ends on the 10th of the next month. A future
            // billing date leaves the existing period in place.
            subscription.CurrentPeriodStartUtc = DateTime.UtcNow;
            subscription.CurrentPeriodEndUtc = CalculateNextPeriodEnd(
                subscription.CurrentPeriodStartUtc,
                subscription.BillingPeriod,
                subscription.BillingInterval);
            subscription.NextBillingDateUtc = subscription.CurrentPeriodEndUtc;
        }
        
        subscription.UpdatedOnUtc = DateTime.UtcNow;
        
        var result = await _subscriptionRepository.UpdateAsync(subscription);
        return result ?? throw new Exception("Failed to reactivate subscription");
    }
    
    /// <summary>
    /// Create a subscription from a product purchase
    /// </summary>
    public async Task<Subscription> CreateSubscriptionFromOrderAsync(
        DbObjectId orderId,
        DbObjectId customerId,
        DbObjectId productId,
        DbObjectId merchantId,
        Product product,
        Price price,
        DateTime orderDateUtc)
    {
        // Amounts come from the price's unit price and the currency falls back to GBP when the
        // price has no currency; a price marked as a trial gives a fixed 14-day trial. Creation
        // and update timestamps use the order date rather than the current clock.
        var subscription = new Subscription()
        {
            SubscriptionNumber = await GenerateSubscriptionNumberAsync(merchantId),
            Status = SubscriptionStatus.Pending,
            OwnerMerchantId = merchantId,
            CustomerId = customerId,
            ProductId = productId,
            OriginatingOrderId = orderId,
            BillingPeriod = GetBillingPeriodFromPrice(price),
            BillingInterval = 1,
            RegularRecurringAmount = price.UnitPrice,
            RecurringAmount = price.UnitPrice,
            CurrencyCode = price.Currency?.ThreeLetterCode ?? "GBP",
            HasTrialPeriod = price.PricePurpose == PricePurpose.Trial,
            TrialPeriodDays = price.PricePurpose == PricePurpose.Trial ? 14 : null,
            BillingType = SubscriptionBillingType.InAdvance,
            AutoRenew = true,
            CreatedOnUtc = orderDateUtc,
            UpdatedOnUtc = orderDateUtc
        };

        // Anchors the first period or trial to the order date, so a 14-day trial ordered on the
        // 1st ends on the 15th at the same time of day.
        CalculateInitialPeriodDates(subscription, orderDateUtc);

        var result = await _subscriptionRepository.CreateAsync(subscription);
        return result ?? throw new Exception("Failed to create subscription");
    }
    
    /// <summary>
    /// Activate a subscription
    /// </summary>
    public async Task<Subscription> ActivateSubscriptionAsync(
        DbObjectId subscriptionId,
        DbObjectId merchantId)
    {
        var subscription = await _subscriptionRepository.GetByIdAsync(subscriptionId, merchantId);
        
        if (subscription == null)
        {
            throw new NotFoundException($"Subscription {subscriptionId} not found");
        }
        
        // Accepts Pending or Trial only. Only the status changes, so a trial activated early keeps
        // its trial end as the current period end and next billing date.
        if (subscription.Status != SubscriptionStatus.Pending && 
            subscription.Status != SubscriptionStatus.Trial)
        {
            throw new InvalidOperationException(
                $"Cannot activate subscription with status {subscription.Status}");
        }
        
        subscription.Status = SubscriptionStatus.Active;
        subscription.UpdatedOnUtc = DateTime.UtcNow;
        
        var result = await _subscriptionRepository.UpdateAsync(subscription);
        return result ?? throw new Exception("Failed to update subscription");
    }
    
    /// <summary>
    /// Cancel a subscription
    /// </summary>
    public async Task<Subscription> CancelSubscriptionAsync(
        DbObjectId subscriptionId,
        DbObjectId merchantId,
        SubscriptionCancellationType cancellationType,
        string? reason = null,
        DateTime? scheduledCancellationDate = null)
    {
        var subscription = await _subscriptionRepository.GetByIdAsync(subscriptionId, merchantId);
        
        if (subscription == null)
        {
            throw new NotFoundException($"Subscription {subscriptionId} not found");
        }
        
        // Any status other than Cancelled may be cancelled, including CancellationPending, so a
        // pending end-of-period cancellation can be replaced by an immediate one.
        if (subscription.Status == SubscriptionStatus.Cancelled)
        {
            throw new InvalidOperationException("Subscription is already cancelled");
        }
        
        // These request fields are set before the switch; if the Scheduled branch throws, they
        // remain only on the in-memory object because UpdateAsync is never reached.
        subscription.CancellationRequestedOnUtc = DateTime.UtcNow;
        subscription.CancellationType = cancellationType;
        subscription.CancellationReason = reason;
        
        // A cancellation type not listed below records the request fields but leaves status and
        // dates unchanged.
        switch (cancellationType)
        {
            // Cancels at once and clears the next billing date; ReactivateSubscriptionAsync later
            // treats the missing date as a reason to start a new period.
            case SubscriptionCancellationType.Immediate:
                subscription.Status = SubscriptionStatus.Cancelled;
                subscription.CancelledOnUtc = DateTime.UtcNow;
                subscription.NextBillingDateUtc = null;
                break;
                
            // Keeps the current status benefits until the period end, which becomes the scheduled
            // cancellation date, and stops renewal.
            case SubscriptionCancellationType.EndOfPeriod:
                subscription.Status = SubscriptionStatus.CancellationPending;
                subscription.AutoRenew = false;
                subscription.ScheduledCancellationDateUtc = subscription.CurrentPeriodEndUtc;
                break;
                
            // Requires an explicit date; the date is stored as given with no check against the
            // current period.
            case SubscriptionCancellationType.Scheduled:
                if (!scheduledCancellationDate.HasValue)
                {
                    throw new ArgumentException("Scheduled cancellation date is required");
                }
                
                subscription.Status = SubscriptionStatus.CancellationPending;
                subscription.AutoRenew = false;
                subscription.ScheduledCancellationDateUtc = scheduledCancellationDate;
                break;
        }
        
        subscription.UpdatedOnUtc = DateTime.UtcNow;
        
        var result = await _subscriptionRepository.UpdateAsync(subscription);
        return result ?? throw new Exception("Failed to cancel subscription");
    }
    
    /// <summary>
    /// Pause a subscription
    /// </summary>
    public async Task<Subscription> PauseSubscriptionAsync(
        DbObjectId subscriptionId,
        DbObjectId merchantId,
        DateTime? pausedUntilUtc = null,
        string? reason = null)
    {
        var subscription = await _subscriptionRepository.GetByIdAsync(subscriptionId, merchantId);
        
        if (subscription == null)
        {
            throw new NotFoundException($"Subscription {subscriptionId} not found");
        }
        
        // Only Active subscriptions can be paused; trials and past-due subscriptions are rejected.
        if (subscription.Status != SubscriptionStatus.Active)
        {
            throw new InvalidOperationException(
                $"Cannot pause subscription with status {subscription.Status}");
        }
        
        subscription.Status = SubscriptionStatus.Paused;
        subscription.PausedOnUtc = DateTime.UtcNow;
        // A null pausedUntilUtc stores an open-ended pause.
        subscription.PausedUntilUtc = pausedUntilUtc;
        subscription.PauseReason = reason;
        subscription.UpdatedOnUtc = DateTime.UtcNow;
        
        var result = await _subscriptionRepository.UpdateAsync(subscription);
        return result ?? throw new Exception("Failed to pause subscription");
    }
    
    /// <summary>
    /// Resume a paused subscription
    /// </summary>
    public async Task<Subscription> ResumeSubscriptionAsync(
        DbObjectId subscriptionId,
        DbObjectId merchantId)
    {
        var subscription = await _subscriptionRepository.GetByIdAsync(subscriptionId, merchantId);
        
        if (subscription == null)
        {
            throw new NotFoundException($"Subscription {subscriptionId} not found");
        }
        
        if (subscription.Status != SubscriptionStatus.Paused)
        {
            throw new InvalidOperationException("Subscription is not paused");
        }
        
        // Clears all pause fields but leaves period and billing dates as they were before the
        // pause.
        subscription.Status = SubscriptionStatus.Active;
        subscription.PausedOnUtc = null;
        subscription.PausedUntilUtc = null;
        subscription.PauseReason = null;
        subscription.UpdatedOnUtc = DateTime.UtcNow;
        
        var result = await _subscriptionRepository.UpdateAsync(subscription);
        return result ?? throw new Exception("Failed to resume subscription");
    }
    
    /// <summary>
    /// Extend trial period
    /// </summary>
    public async Task<Subscription> ExtendTrialAsync(
        DbObjectId subscriptionId,
        DbObjectId merchantId,
        int additionalDays)
    {
        var subscription = await _subscriptionRepository.GetByIdAsync(subscriptionId, merchantId);
        
        if (subscription == null)
        {
            throw new NotFoundException($"Subscription {subscriptionId} not found");
        }
        
        if (subscription.Status != SubscriptionStatus.Trial)
        {
            throw new InvalidOperationException("Subscription is not in trial period");
        }
        
        // Extending needs an existing trial end date because the new end is computed from it.
        if (!subscription.TrialEndUtc.HasValue)
        {
            throw new InvalidOperationException("Subscription has no trial end date");
        }
        
        // Adds the days to the trial end, the day count, the period end and the next billing date
        // together; for a 14-day trial extended by 7, TrialPeriodDays becomes 21 and all three
        // dates move 7 days later. A null day count is treated as 0, and a negative argument
        // shortens the trial.
        subscription.TrialEndUtc = subscription.TrialEndUtc.Value.AddDays(additionalDays);
        subscription.TrialPeriodDays = (subscription.TrialPeriodDays ?? 0) + additionalDays;
        subscription.CurrentPeriodEndUtc = subscription.TrialEndUtc.Value;
        subscription.NextBillingDateUtc = subscription.TrialEndUtc;
        subscription.UpdatedOnUtc = DateTime.UtcNow;
        
        var result = await _subscriptionRepository.UpdateAsync(subscription);
        return result ?? throw new Exception("Failed to extend trial");
    }
    
    /// <summary>
    /// Update payment method for subscription
    /// </summary>
    public async Task<Subscription> UpdatePaymentMethodAsync(
        DbObjectId subscriptionId,
        DbObjectId merchantId,
        DbObjectId? paymentSolutionId,
        string paymentMethodToken)
    {
        var subscription = await _subscriptionRepository.GetByIdAsync(subscriptionId, merchantId);
        
        if (subscription == null)
        {
            throw new NotFoundException($"Subscription {subscriptionId} not found");
        }
        
        // Overwrites both values with no status check; a null payment solution id clears it.
        subscription.PaymentSolutionId = paymentSolutionId;
        subscription.PaymentMethodToken = paymentMethodToken;
        subscription.UpdatedOnUtc = DateTime.UtcNow;
        
        var result = await _subscriptionRepository.UpdateAsync(subscription);
        return result ?? throw new Exception("Failed to update payment method");
    }
    
    /// <summary>
    /// Move subscription to next billing period
    /// </summary>
    public async Task<Subscription> AdvanceToNextPeriodAsync(
        Subscription subscription)
    {
        // Works on the supplied entity without reloading or checking status or merchant. Each new
        // period starts where the previous one ended, so monthly dates chain: a period ending on
        // the 31st of March gives an end on the 30th of April, and the next advance gives the 30th
        // of May.
        subscription.CurrentPeriodStartUtc = subscription.CurrentPeriodEndUtc;
        subscription.CurrentPeriodEndUtc = CalculateNextPeriodEnd(
            subscription.CurrentPeriodStartUtc,
            subscription.BillingPeriod,
            subscription.BillingInterval);
        subscription.NextBillingDateUtc = subscription.CurrentPeriodEndUtc;
        // Counts one completed cycle per call, so calling twice for the same period counts two.
        subscription.TotalBillingCyclesCompleted++;
        subscription.UpdatedOnUtc = DateTime.UtcNow;
        
        var result = await _subscriptionRepository.UpdateAsync(subscription);
        return result ?? throw new Exception("Failed to advance subscription");
    }
    
    /// <summary>
    /// Handle failed payment and move to past due
    /// </summary>
    public async Task<Subscription> MarkAsPastDueAsync(
        DbObjectId subscriptionId,
        DbObjectId merchantId,
        string errorMessage)
    {
        var subscription = await _subscriptionRepository.GetByIdAsync(subscriptionId, merchantId);
        
        if (subscription == null)
        {
            throw new NotFoundException($"Subscription {subscriptionId} not found");
        }
        
        // No status check is made; every call sets PastDue and increments the failure counter, and
        // the error message replaces the previous one.
        subscription.Status = SubscriptionStatus.PastDue;
        subscription.FailedPaymentAttempts++;
        subscription.LastFailedPaymentAttemptUtc = DateTime.UtcNow;
        subscription.LastPaymentErrorMessage = errorMessage;
        subscription.UpdatedOnUtc = DateTime.UtcNow;
        
        var result = await _subscriptionRepository.UpdateAsync(subscription);
        return result ?? throw new Exception("Failed to mark as past due");
    }
    
    /// <summary>
    /// Get subscriptions due for billing
    /// </summary>
    public async Task<List<Subscription>> GetSubscriptionsDueForBillingAsync(
        DateTime? asOfDate = null)
    {
        // Defaults to the current UTC time when no date is given.
        var date = asOfDate ?? DateTime.UtcNow;
        return await _subscriptionRepository.GetSubscriptionsDueForBillingAsync(date);
    }
    
    /// <summary>
    /// Get subscription by ID
    /// </summary>
    public async Task<Subscription?> GetByIdAsync(
        DbObjectId subscriptionId,
        DbObjectId merchantId)
    {
        return await _subscriptionRepository.GetByIdAsync(subscriptionId, merchantId);
    }
    
    /// <summary>
    /// Get subscriptions by customer
    /// </summary>
    public async Task<List<Subscription>> GetByCustomerIdAsync(
        DbObjectId customerId,
        DbObjectId merchantId)
    {
        return await _subscriptionRepository.GetByCustomerIdAsync(customerId, merchantId);
    }

    /// <summary>
    /// Get subscription statistics for a merchant
    /// </summary>
    public async Task<SubscriptionStatistics> GetStatisticsAsync(
        DbObjectId merchantId)
    {
        return await _subscriptionRepository.GetStatisticsAsync(merchantId);
    }

    /// <summary>
    /// Get subscriptions by status
    /// </summary>
    public async Task<List<Subscription>> GetSubscriptionsByStatusAsync(
        SubscriptionStatus status)
    {
        // Queries across all merchants by status and caps the result at 1000 rows.
        return await _subscriptionRepository.GetByStatusAsync(status, limit: 1000);
    }

    /// <summary>
    /// Query subscriptions with filtering and pagination
    /// </summary>
    public async Task<(List<Subscription> Subscriptions, long TotalCount)> QuerySubscriptionsAsync(
        DbObjectId merchantId,
        DbObjectId? customerId = null,
        DbObjectId? productId = null,
        SubscriptionStatus? status = null,
        int page = 1,
        int pageSize = 50)
    {
        // Paging values are passed straight to the repository; page numbering starts at 1 by this
        // method's default.
        return await _subscriptionRepository.QuerySubscriptionsAsync(merchantId, customerId, productId, status, page, pageSize);
    }

    /// <summary>
    /// Process expiring trials and mark them as expired or convert to active
    /// </summary>
    /// <param name="warningDays">Number of days before expiration to send warnings</param>
    /// <param name="cancellationToken">Cancellation token for the operation</param>
    /// <returns>Result containing expired and warned subscription IDs</returns>
    public async Task<TrialExpirationResult> ProcessExpiringTrialsAsync(
        int warningDays,
        CancellationToken cancellationToken = default)
    {
        // StartedAtUtc is stamped before any repository call so the duration covers both steps.
        var result = new TrialExpirationResult
        {
            StartedAtUtc = DateTime.UtcNow
        };

        // Per-subscription failures are caught inside the loops; this outer handler catches errors
        // from the repository fetches, logs them and rethrows, so the result object is not
        // returned in that case.
        try
        {
            // Captured once so both steps compare trial ends against the same instant.
            var now = DateTime.UtcNow;
            
            // Step 1: Expire trials that have ended (trial end date <= now)
            var expiredTrials = await _subscriptionRepository.GetExpiringTrialsAsync(0);
            // Step 1 runs before step 2, so subscriptions converted or cancelled here are seen in
            // their new state if the second fetch returns them again.
            foreach (var subscription in expiredTrials)
            {
                // Cancellation is checked between subscriptions; breaking here still leads to the
                // second fetch, whose loop then stops on its first item, and the partial result is
                // returned.
                if (cancellationToken.IsCancellationRequested)
                    break;

                try
                {
                    // Rechecks the trial end against the captured time rather than relying on the
                    // repository filter alone; this step does not check that the status is still
                    // Trial.
                    if (subscription.TrialEndUtc.HasValue && 
                        subscription.TrialEndUtc.Value <= now)
                    {
                        await ExpireTrialSubscriptionAsync(subscription);
                        result.ExpiredCount++;
                        result.ExpiredSubscriptionIds.Add(subscription.Id.ToString());
                        Console.WriteLine($"[TrialExpiration] Expired trial for subscription {subscription.SubscriptionNumber}");
                    }
                }
                catch (Exception ex)
                {
                    // One failing subscription is counted and recorded, and the loop moves on to
                    // the next.
                    result.FailedCount++;
                    result.FailedSubscriptionIds.Add(subscription.Id.ToString());
                    Console.WriteLine($"[TrialExpiration] Error expiring trial {subscription.SubscriptionNumber}: {ex.Message}");
                }
            }

            // Step 2: Send warnings for trials expiring within warningDays
            var warningTrials = await _subscriptionRepository.GetExpiringTrialsAsync(warningDays);
            foreach (var subscription in warningTrials)
            {
                if (cancellationToken.IsCancellationRequested)
                    break;

                try
                {
                    // Warnings go only to trials still in Trial status whose end is after the
                    // captured time, so anything expired in step 1 or ended since is skipped.
                    if (subscription.TrialEndUtc.HasValue && 
                        subscription.TrialEndUtc.Value > now &&
                        subscription.Status == SubscriptionStatus.Trial)
                    {
                        // The cast truncates, so 2.9 days remaining reports 2 and less than a day
                        // reports 0.
                        var daysRemaining = (int)(subscription.TrialEndUtc.Value - now).TotalDays;
                        await SendTrialExpirationWarningAsync(subscription, daysRemaining);
                        result.WarnedCount++;
                        result.WarnedSubscriptionIds.Add(subscription.Id.ToString());
                        Console.WriteLine($"[TrialExpiration] Sent warning for subscription {subscription.SubscriptionNumber} ({daysRemaining} days remaining)");
                    }
                }
                catch (Exception ex)
                {
                    // Warning failures add to FailedCount but, unlike expiry failures, do not add
                    // the id to FailedSubscriptionIds.
                    result.FailedCount++;
                    Console.WriteLine($"[TrialExpiration] Error warning trial {subscription.SubscriptionNumber}: {ex.Message}");
                }
            }

            result.CompletedAtUtc = DateTime.UtcNow;
            return result;
        }
        catch (Exception ex)
        {
            Console.WriteLine($"[TrialExpiration] Fatal error: {ex.Message}");
            result.CompletedAtUtc = DateTime.UtcNow;
            throw;
        }
    }

    /// <summary>
    /// Expire a trial subscription and either convert to active or cancel
    /// </summary>
    private async Task ExpireTrialSubscriptionAsync(Subscription subscription)
    {
        // AutoRenew decides the outcome: true converts the trial to a paid period, false cancels
        // the subscription.
        if (subscription.AutoRenew)
        {
            // Convert to active subscription
            subscription.Status = SubscriptionStatus.Active;
            // The paid period begins at the trial end rather than now, so a trial processed a day
            // late still has its first period measured from the original trial end. The non-null
            // assertion relies on the caller having checked TrialEndUtc.
            subscription.CurrentPeriodStartUtc = subscription.TrialEndUtc!.Value;
            subscription.CurrentPeriodEndUtc = CalculateNextPeriodEnd(
                subscription.CurrentPeriodStartUtc,
                subscription.BillingPeriod,
                subscription.BillingInterval);
            subscription.NextBillingDateUtc = subscription.CurrentPeriodEndUtc;
            subscription.UpdatedOnUtc = DateTime.UtcNow;
            await _subscriptionRepository.UpdateAsync(subscription);
            Console.WriteLine($"[TrialExpiration] Converted trial to active subscription: {subscription.SubscriptionNumber}");
        }
        else
        {
            // Cancel subscription
            subscription.Status = SubscriptionStatus.Cancelled;
            // Cancels directly without the cancellation-type fields that CancelSubscriptionAsync
            // sets.
            subscription.CancelledOnUtc = DateTime.UtcNow;
            subscription.CancellationReason = "Trial ended without auto-renew";
            subscription.UpdatedOnUtc = DateTime.UtcNow;
            await _subscriptionRepository.UpdateAsync(subscription);
            Console.WriteLine($"[TrialExpiration] Cancelled subscription after trial: {subscription.SubscriptionNumber}");
        }
    }

    /// <summary>
    /// Log a notice about upcoming trial expiration
    /// </summary>
    private async Task SendTrialExpirationWarningAsync(Subscription subscription, int daysRemaining)
    {
        // Writes a console line only; no message is sent.
        Console.WriteLine($"[TrialExpiration] Would send email warning for {subscription.SubscriptionNumber} - {daysRemaining} days remaining");
        
        await Task.CompletedTask;
    }
    
    /// <summary>
    /// Numbers come from a per-merchant counter in the repository, and the year is taken from the
    /// current UTC clock, not the subscription start; counter 42 gives "SUB-" plus the year plus
    /// "-00042". D5 pads to at least five digits, so 123456 stays six digits.
    /// </summary>
    private async Task<string> GenerateSubscriptionNumberAsync(DbObjectId merchantId)
    {
        var number = await _subscriptionRepository.IncrementSubscriptionNumberAsync(merchantId);
        return $"SUB-{DateTime.UtcNow:yyyy}-{number:D5}";
    }
    
    /// <summary>
    /// Returns Months for every price, so subscriptions created from orders always bill monthly.
    /// </summary>
    private BillingCyclePeriod GetBillingPeriodFromPrice(Price price)
    {
        return BillingCyclePeriod.Months;
    }
    
    /// <summary>
    /// A trial needs both HasTrialPeriod and a TrialPeriodDays value; the trial then forms the
    /// first period and billing is due at its end. Otherwise the subscription is Active with one
    /// full billing cycle from the start date.
    /// </summary>
    private void CalculateInitialPeriodDates(
        Subscription subscription,
        DateTime startDateUtc)
    {
        if (subscription.HasTrialPeriod && subscription.TrialPeriodDays.HasValue)
        {
            subscription.Status = SubscriptionStatus.Trial;
            subscription.TrialStartUtc = startDateUtc;
            subscription.TrialEndUtc = startDateUtc.AddDays(subscription.TrialPeriodDays.Value);
            subscription.CurrentPeriodStartUtc = startDateUtc;
            subscription.CurrentPeriodEndUtc = subscription.TrialEndUtc.Value;
            subscription.NextBillingDateUtc = subscription.TrialEndUtc.Value;
        }
        else
        {
            subscription.Status = SubscriptionStatus.Active;
            subscription.CurrentPeriodStartUtc = startDateUtc;
            subscription.CurrentPeriodEndUtc = CalculateNextPeriodEnd(
                startDateUtc,
                subscription.BillingPeriod,
                subscription.BillingInterval);
            subscription.NextBillingDateUtc = subscription.CurrentPeriodEndUtc;
        }
    }

    /// <summary>
    /// Adds interval units of the period to the start. AddMonths clamps to the last day of the
    /// shorter month, so the 31st of January plus one month gives the last day of February. An
    /// unrecognised period throws ArgumentException, which propagates to the calling method.
    /// </summary>
    private DateTime CalculateNextPeriodEnd(
        DateTime currentPeriodStart,
        BillingCyclePeriod period,
        int interval)
    {
        return period switch
        {
            BillingCyclePeriod.Days => currentPeriodStart.AddDays(interval),
            BillingCyclePeriod.Weeks => currentPeriodStart.AddDays(7 * interval),
            BillingCyclePeriod.Months => currentPeriodStart.AddMonths(interval),
            BillingCyclePeriod.Years => currentPeriodStart.AddYears(interval),
            _ => throw new ArgumentException($"Invalid billing period: {period}")
        };
    }
}

/// <summary>
/// Thrown by the mutating methods when the repository finds no subscription for the given
/// subscription and merchant ids.
/// </summary>
public class NotFoundException(string message) : Exception(message);
