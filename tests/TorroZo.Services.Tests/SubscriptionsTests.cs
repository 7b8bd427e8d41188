/*
 * Tests subscription creation, reads, lifecycle changes, trial processing, billing support and
 * tier changes against MongoDB. InitializeAsync builds a host, drops the subscription and change
 * request collections, then runs the subscription bootstrap and keeps the Starter and Professional
 * tier product ids. Manual creates monthly subscriptions through the service, while Seed writes an
 * Active monthly subscription straight to the database so a test sets its amount and current
 * period exactly. Reload and StoredRequest read back through _merchant, so each check sees what
 * was saved rather than the object a call returned.
 */
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.DependencyInjection;
using TorroZo.Common.Biz.Products;
using TorroZo.Common.Biz.Subscriptions;
using TorroZo.Common.Core.Accounts;
using TorroZo.Common.Directory;
using TorroZo.Data.Repositories;
using TorroZo.Data.Repositories.Biz.Subscriptions;
using TorroZo.Restme.MongoDb;
using TorroZo.Restme.MongoDb.DataTypes;
using TorroZo.Services.Biz.Subscriptions;
using TorroZo.Services.Core.Accounts;
using Xunit;

namespace TorroZo.Services.Tests;

/// <summary>Biz subscriptions: lifecycle, trials, billing support, and tier upgrades/downgrades with proration</summary>
[Collection("db")]
public class SubscriptionsTests : IAsyncLifetime
{
    private WebApplication _app = null!;
    private DbCentre _db = null!;
    /// <summary>
    /// Two merchants let the tests show that reads, counts and subscription numbers are kept apart
    /// per merchant.
    /// </summary>
    private readonly DbObjectId _merchant = DbObjectId.NewId(), _otherMerchant = DbObjectId.NewId();
    private readonly DbObjectId _alice = DbObjectId.NewId(), _bob = DbObjectId.NewId();
    /// <summary>
    /// Fresh ids used as product ids for manual subscriptions; only _starter and _professional come
    /// from stored tier products.
    /// </summary>
    private readonly DbObjectId _plan = DbObjectId.NewId(), _otherPlan = DbObjectId.NewId();
    /// <summary>
    /// Set in InitializeAsync from the bootstrap, after the subscription system has been
    /// initialised.
    /// </summary>
    private DbObjectId _starter, _professional;
    /// <summary>
    /// Tolerance for dates that pass through MongoDB, which stores them to the millisecond, so
    /// ticks below that can be lost.
    /// </summary>
    private static readonly TimeSpan Ms = TimeSpan.FromMilliseconds(1);

    private T Get<T>() where T : notnull => _app.Services.GetRequiredService<T>();
    /// <summary>
    /// Resolved from the container on each use rather than stored in a field.
    /// </summary>
    private SubscriptionService Subs => Get<SubscriptionService>();
    private SubscriptionUpgradeDowngradeService Changes => Get<SubscriptionUpgradeDowngradeService>();

    public async Task InitializeAsync()
    {
        _app = TestHost.Build();
        _db = Get<DbCentre>();
        // Tier products are not dropped, so the bootstrap can find them again from an earlier run.
        foreach (var type in new[] { typeof(Subscription), typeof(SubscriptionChangeRequest) })
            await _db.Database.DropCollectionAsync(MongoDbCentre.GetCollectionName(type));
        var bootstrap = Get<TorroZoSubscriptionBootstrapService>();
        // Must run before the tier lookups below, which read the products it keeps.
        await bootstrap.InitializeSubscriptionSystemAsync();
        _starter = (await bootstrap.GetSubscriptionProductForTierAsync(MerchantTier.Starter)).Id;
        _professional = (await bootstrap.GetSubscriptionProductForTierAsync(MerchantTier.Professional)).Id;
    }

    public async Task DisposeAsync() => await _app.DisposeAsync();

    /// <summary>
    /// Each call uses a new id for the fourth argument; with no trialEnd the subscription starts
    /// Active, with one it starts in Trial.
    /// </summary>
    private Task<Subscription> Manual(DateTime start, DateTime? trialEnd = null, DbObjectId? customer = null, DbObjectId? product = null, DbObjectId? merchant = null) =>
        Subs.CreateSubscriptionAsync(product ?? _plan, customer ?? _alice, merchant ?? _merchant, DbObjectId.NewId(), BillingCyclePeriod.Months, start, trialEnd);

    /// <summary>An Active subscription stored as it stands, with the given amount and current period</summary>
    private async Task<Subscription> Seed(decimal amount, DateTime periodStart, DateTime periodEnd, DbObjectId? product = null) =>
        await _db.GetQuery<Subscription>().InsertOneAsync(new Subscription
        {
            Id = DbObjectId.NewId(), OwnerMerchantId = _merchant, CustomerId = _alice, ProductId = product ?? _starter,
            SubscriptionNumber = "SUB-SEED", Status = SubscriptionStatus.Active, BillingPeriod = BillingCyclePeriod.Months,
            BillingInterval = 1, CurrencyCode = "GBP", RecurringAmount = amount, RegularRecurringAmount = amount, AutoRenew = true,
            CurrentPeriodStartUtc = periodStart, CurrentPeriodEndUtc = periodEnd, NextBillingDateUtc = periodEnd, CreatedOnUtc = DateTime.UtcNow
        });

    /// <summary>
    /// Reads through the service with _merchant, so a subscription owned by another merchant would
    /// come back as null.
    /// </summary>
    private async Task<Subscription> Reload(Subscription subscription) => (await Subs.GetByIdAsync(subscription.Id, _merchant))!;

    /// <summary>
    /// Reads the saved request from its repository instead of trusting the object the service
    /// returned.
    /// </summary>
    private Task<SubscriptionChangeRequest?> StoredRequest(SubscriptionChangeRequest request) =>
        Get<SubscriptionChangeRequestRepository>().GetByIdAsync(request.Id, _merchant);

    // ---------- create and read ----------

    [Fact]
    public async Task ManualSubscriptionStartsActiveOrInTrial()
    {
        // A fixed start lets the one-month period be checked exactly.
        var start = new DateTime(2030, 1, 15, 9, 0, 0, DateTimeKind.Utc);

        var plain = await Manual(start);
        var trial = await Manual(start, trialEnd: start.AddDays(10));

        // Numbers use the year at creation time, not the start date's year, and count up from
        // 00001 within a merchant.
        var year = DateTime.UtcNow.Year;
        // A manual subscription has no price, so its amount is 0 and the currency falls back to
        // GBP.
        Assert.Equal(($"SUB-{year}-00001", SubscriptionStatus.Active, 0m, "GBP"), (plain.SubscriptionNumber, plain.Status, plain.RecurringAmount, plain.CurrencyCode));
        // With no trial the period is one month long and the next billing date is its end.
        Assert.Equal((start, start.AddMonths(1), start.AddMonths(1)), (plain.CurrentPeriodStartUtc, plain.CurrentPeriodEndUtc, plain.NextBillingDateUtc!.Value));
        Assert.False(plain.HasTrialPeriod);
        var stored = await Reload(trial);
        // TrialPeriodDays is the 10 days between start and trial end.
        Assert.Equal(($"SUB-{year}-00002", SubscriptionStatus.Trial, true, 10), (stored.SubscriptionNumber, stored.Status, stored.HasTrialPeriod, stored.TrialPeriodDays!.Value));
        // The trial stands in for the first period, so period end and next billing both sit at the
        // trial end.
        Assert.Equal((start, start.AddDays(10), start.AddDays(10), start.AddDays(10)),
            (stored.TrialStartUtc!.Value, stored.TrialEndUtc!.Value, stored.CurrentPeriodEndUtc, stored.NextBillingDateUtc!.Value));
    }

    [Fact]
    public async Task SubscriptionFromOrderTakesThePriceAndATrialPriceGivesFourteenDays()
    {
        var ordered = new DateTime(2030, 5, 1, 12, 0, 0, DateTimeKind.Utc);
        var order = DbObjectId.NewId();
        var product = new Product { Id = _plan, Name = "Coffee club" };

        // A Trial price gives a 14-day trial from the order time, and its 12.5 EUR becomes both
        // the recurring and regular amount.
        var trial = await Subs.CreateSubscriptionFromOrderAsync(order, _alice, _plan, _merchant, product,
            new Price { PricePurpose = PricePurpose.Trial, UnitPrice = 12.5m, Currency = new Currency { ThreeLetterCode = "EUR" } }, ordered);
        // This price names no currency, and the test expects GBP, the same fallback as manual
        // subscriptions.
        var selling = await Subs.CreateSubscriptionFromOrderAsync(DbObjectId.NewId(), _bob, _plan, _merchant, product,
            new Price { PricePurpose = PricePurpose.Selling, UnitPrice = 20m }, ordered);

        var stored = await Reload(trial);
        Assert.Equal((SubscriptionStatus.Trial, 14, ordered.AddDays(14), ordered.AddDays(14)),
            (stored.Status, stored.TrialPeriodDays!.Value, stored.TrialEndUtc!.Value, stored.NextBillingDateUtc!.Value));
        // CreatedOnUtc is the order time, not the time the test ran.
        Assert.Equal((12.5m, 12.5m, "EUR", order, ordered), (stored.RecurringAmount, stored.RegularRecurringAmount, stored.CurrencyCode, stored.OriginatingOrderId!.Value, stored.CreatedOnUtc));
        Assert.Equal((SubscriptionStatus.Active, false, 20m, "GBP", ordered.AddMonths(1)),
            (selling.Status, selling.HasTrialPeriod, selling.RecurringAmount, selling.CurrencyCode, selling.CurrentPeriodEndUtc));
    }

    [Fact]
    public async Task SubscriptionsAreReadQueriedAndNoted()
    {
        var now = DateTime.UtcNow;
        // a few milliseconds apart, so that "newest first" is well defined
        var first = await Manual(now.AddDays(-2));
        await Task.Delay(5);
        var second = await Manual(now, trialEnd: now.AddDays(7));
        await Task.Delay(5);
        var bobs = await Manual(now, customer: _bob, product: _otherPlan);
        // The other merchant's subscription must not show up in any _merchant query below.
        await Manual(now, merchant: _otherMerchant);

        Assert.Equal(first.Id, (await Subs.GetSubscriptionDetailsAsync(first.Id, _merchant)).Id);
        // Asking with the wrong merchant gives null rather than an exception.
        Assert.Null(await Subs.GetByIdAsync(first.Id, _otherMerchant));
        // Alice's subscriptions come back newest first, so second precedes first.
        Assert.Equal([second.Id, first.Id], (await Subs.GetByCustomerIdAsync(_alice, _merchant)).Select(s => s.Id));
        // This query takes no merchant id; second is the only trial stored.
        Assert.Equal([second.Id], (await Subs.GetSubscriptionsByStatusAsync(SubscriptionStatus.Trial)).Select(s => s.Id));

        // Second is in Trial, so the Active ones for _merchant are bobs and first, newest first.
        var (active, activeCount) = await Subs.QuerySubscriptionsAsync(_merchant, status: SubscriptionStatus.Active);
        Assert.Equal(2, activeCount);
        Assert.Equal([bobs.Id, first.Id], active.Select(s => s.Id));
        // Page 2 with page size 1 over Alice's [second, first] gives first; the count is the full
        // total of 2, not the page size.
        var (page2, alicesCount) = await Subs.QuerySubscriptionsAsync(_merchant, customerId: _alice, page: 2, pageSize: 1);
        Assert.Equal(2, alicesCount);
        Assert.Equal([first.Id], page2.Select(s => s.Id));
        Assert.Equal([bobs.Id], (await Subs.QuerySubscriptionsAsync(_merchant, productId: _otherPlan)).Subscriptions.Select(s => s.Id));

        // The unrecognised dictionary key is ignored, and the note is stored.
        await Subs.UpdateSubscriptionAsync(first.Id, _merchant, new Dictionary<string, string> { ["ignored"] = "x" }, "Called about delivery");
        Assert.Equal("Called about delivery", (await Reload(first)).Notes);
    }

    [Fact]
    public async Task StatisticsCountTheMerchantsSubscriptionsByStatus()
    {
        var now = DateTime.UtcNow;
        await Manual(now);
        await Manual(now);
        await Manual(now, trialEnd: now.AddDays(5));
        var cancelled = await Manual(now);
        await Subs.CancelSubscriptionAsync(cancelled.Id, _merchant, SubscriptionCancellationType.Immediate);
        await Manual(now, merchant: _otherMerchant);

        // Only _merchant's four subscriptions are counted; the other merchant's one is excluded.
        var statistics = await Subs.GetStatisticsAsync(_merchant);

        Assert.Equal(4, statistics.TotalCount);
        // The dictionary is compared by content, so statuses with no subscriptions must not appear
        // as zero entries.
        Assert.Equal(new Dictionary<SubscriptionStatus, long> { [SubscriptionStatus.Active] = 2, [SubscriptionStatus.Trial] = 1, [SubscriptionStatus.Cancelled] = 1 },
            statistics.CountByStatus);
    }

    // ---------- lifecycle ----------

    [Fact]
    public async Task ActivateMovesATrialToActiveOnce()
    {
        var trial = await Manual(DateTime.UtcNow, trialEnd: DateTime.UtcNow.AddDays(14));

        // The call returns the updated subscription, and the reload confirms the status was saved.
        Assert.Equal(SubscriptionStatus.Active, (await Subs.ActivateSubscriptionAsync(trial.Id, _merchant)).Status);
        Assert.Equal(SubscriptionStatus.Active, (await Reload(trial)).Status);
        // A subscription that is already Active cannot be activated again.
        await Assert.ThrowsAsync<InvalidOperationException>(() => Subs.ActivateSubscriptionAsync(trial.Id, _merchant));
        // Another merchant gets NotFoundException here, unlike the null returned by GetByIdAsync.
        await Assert.ThrowsAsync<NotFoundException>(() => Subs.ActivateSubscriptionAsync(trial.Id, _otherMerchant));
    }

    [Fact]
    public async Task CancelImmediatelyAtPeriodEndOrOnADate()
    {
        var now = DateTime.UtcNow;
        // The three awaits run left to right, so three separate subscriptions are created.
        var (immediate, endOfPeriod, scheduled) = (await Manual(now), await Manual(now), await Manual(now));
        var date = now.AddDays(9);

        await Subs.CancelSubscriptionAsync(immediate.Id, _merchant, SubscriptionCancellationType.Immediate, "Moved away");
        await Subs.CancelSubscriptionAsync(endOfPeriod.Id, _merchant, SubscriptionCancellationType.EndOfPeriod);
        await Subs.CancelSubscriptionAsync(scheduled.Id, _merchant, SubscriptionCancellationType.Scheduled, scheduledCancellationDate: date);

        var gone = await Reload(immediate);
        // Immediate cancellation stores the reason and clears the next billing date.
        Assert.Equal((SubscriptionStatus.Cancelled, "Moved away", (DateTime?)null), (gone.Status, gone.CancellationReason, gone.NextBillingDateUtc));
        Assert.Equal(DateTime.UtcNow, gone.CancelledOnUtc!.Value, TimeSpan.FromMinutes(1));
        var atEnd = await Reload(endOfPeriod);
        // End-of-period cancellation only marks the subscription pending and stops renewal; it is
        // not yet cancelled.
        Assert.Equal((SubscriptionStatus.CancellationPending, false, SubscriptionCancellationType.EndOfPeriod), (atEnd.Status, atEnd.AutoRenew, atEnd.CancellationType!.Value));
        // The scheduled cancellation date is taken from the current period end.
        Assert.Equal(atEnd.CurrentPeriodEndUtc, atEnd.ScheduledCancellationDateUtc!.Value);
        Assert.Null(atEnd.CancelledOnUtc);
        var onDate = await Reload(scheduled);
        // A scheduled cancellation is pending in the same way but uses the given date.
        Assert.Equal((SubscriptionStatus.CancellationPending, false), (onDate.Status, onDate.AutoRenew));
        Assert.Equal(date, onDate.ScheduledCancellationDateUtc!.Value, Ms);

        // A subscription that is already cancelled cannot be cancelled again.
        await Assert.ThrowsAsync<InvalidOperationException>(() => Subs.CancelSubscriptionAsync(immediate.Id, _merchant, SubscriptionCancellationType.Immediate));
        // A scheduled cancellation without a date is refused with ArgumentException.
        await Assert.ThrowsAsync<ArgumentException>(async () => await Subs.CancelSubscriptionAsync((await Manual(now)).Id, _merchant, SubscriptionCancellationType.Scheduled));
    }

    [Fact]
    public async Task PauseHoldsAnActiveSubscription()
    {
        var subscription = await Manual(DateTime.UtcNow);
        var until = DateTime.UtcNow.AddDays(30);

        await Subs.PauseSubscriptionAsync(subscription.Id, _merchant, until, "Holiday");

        var paused = await Reload(subscription);
        Assert.Equal((SubscriptionStatus.Paused, "Holiday"), (paused.Status, paused.PauseReason));
        // The pause end and reason are stored as given, and the pause time is recorded.
        Assert.Equal(until, paused.PausedUntilUtc!.Value, Ms);
        Assert.NotNull(paused.PausedOnUtc);
        // Pausing an already paused subscription throws; the end date and reason are optional.
        await Assert.ThrowsAsync<InvalidOperationException>(() => Subs.PauseSubscriptionAsync(subscription.Id, _merchant));
    }

    [Fact]
    public async Task ResumeReturnsAPausedSubscriptionToActive()
    {
        var subscription = await Manual(DateTime.UtcNow);
        await Subs.PauseSubscriptionAsync(subscription.Id, _merchant, DateTime.UtcNow.AddDays(30), "Holiday");

        await Subs.ResumeSubscriptionAsync(subscription.Id, _merchant);

        var resumed = await Reload(subscription);
        // Resuming clears all three pause fields.
        Assert.Equal((SubscriptionStatus.Active, (DateTime?)null, (DateTime?)null, (string?)null), (resumed.Status, resumed.PausedOnUtc, resumed.PausedUntilUtc, resumed.PauseReason));
        // Resuming a subscription that is not paused throws.
        await Assert.ThrowsAsync<InvalidOperationException>(() => Subs.ResumeSubscriptionAsync(subscription.Id, _merchant));
    }

    [Fact]
    public async Task ReactivateRestartsACancelledSubscriptionWithANewPeriod()
    {
        // Started three months back, so its old period lies wholly in the past.
        var subscription = await Manual(DateTime.UtcNow.AddMonths(-3));
        await Subs.CancelSubscriptionAsync(subscription.Id, _merchant, SubscriptionCancellationType.Immediate, "Too dear");

        await Subs.ReactivateSubscriptionAsync(subscription.Id, _merchant);

        var back = await Reload(subscription);
        Assert.Equal((SubscriptionStatus.Active, true, (DateTime?)null, (SubscriptionCancellationType?)null, (string?)null), (back.Status, back.AutoRenew, back.CancelledOnUtc, back.CancellationType, back.CancellationReason));
        // The new period starts at reactivation time, not at the old start.
        Assert.Equal(DateTime.UtcNow, back.CurrentPeriodStartUtc, TimeSpan.FromMinutes(1));
        Assert.Equal((back.CurrentPeriodStartUtc.AddMonths(1), back.CurrentPeriodEndUtc), (back.CurrentPeriodEndUtc, back.NextBillingDateUtc!.Value));
        // Reactivating an Active subscription throws.
        await Assert.ThrowsAsync<InvalidOperationException>(() => Subs.ReactivateSubscriptionAsync(subscription.Id, _merchant));
    }

    // ---------- trials ----------

    [Fact]
    public async Task ExtendTrialMovesTheTrialEndAndTheBillingDate()
    {
        var start = DateTime.UtcNow;
        var trial = await Manual(start, trialEnd: start.AddDays(14));

        // Seven more days on a 14-day trial make 21, and trial end, period end and next billing
        // all move together.
        await Subs.ExtendTrialAsync(trial.Id, _merchant, 7);

        var extended = await Reload(trial);
        Assert.Equal(21, extended.TrialPeriodDays);
        Assert.Equal(start.AddDays(21), extended.TrialEndUtc!.Value, Ms);
        Assert.Equal(start.AddDays(21), extended.CurrentPeriodEndUtc, Ms);
        Assert.Equal(start.AddDays(21), extended.NextBillingDateUtc!.Value, Ms);
        // A subscription without a trial cannot have one extended.
        await Assert.ThrowsAsync<InvalidOperationException>(async () => await Subs.ExtendTrialAsync((await Manual(start)).Id, _merchant, 7));
    }

    [Fact]
    public async Task ExpiringTrialsAreConvertedOrCancelledAndTheNearOnesWarned()
    {
        var now = DateTime.UtcNow;
        // This trial ended six days ago with auto-renew on, so processing makes it Active.
        var renewing = await Manual(now.AddDays(-20), trialEnd: now.AddDays(-6));
        var lapsing = await Manual(now.AddDays(-20), trialEnd: now.AddDays(-6));
        // Auto-renew is turned off directly in the database, so the same lapsed trial should be
        // cancelled instead.
        await _db.GetQuery<Subscription>().Where(s => s.Id == lapsing.Id).Set(s => s.AutoRenew, false).UpdateAsync();
        // Ending in two days falls inside the three-day warning window, so it is warned but stays
        // in Trial.
        var endingSoon = await Manual(now.AddDays(-12), trialEnd: now.AddDays(2));
        // Ending in ten days is outside the window, and the next subscription has no trial, so
        // neither is counted.
        await Manual(now, trialEnd: now.AddDays(10));
        await Manual(now.AddMonths(-2));

        var result = await Subs.ProcessExpiringTrialsAsync(warningDays: 3);

        Assert.Equal((2, 1, 0), (result.ExpiredCount, result.WarnedCount, result.FailedCount));
        // Ids come back as strings, and both sides are sorted because their order is not part of
        // the check.
        Assert.Equal(new[] { renewing.Id.ToString(), lapsing.Id.ToString() }.Order(), result.ExpiredSubscriptionIds.Order());
        Assert.Equal([endingSoon.Id.ToString()], result.WarnedSubscriptionIds);
        Assert.NotNull(result.CompletedAtUtc);
        Assert.Equal(SubscriptionStatus.Active, (await Reload(renewing)).Status);
        var cancelled = await Reload(lapsing);
        Assert.Equal((SubscriptionStatus.Cancelled, "Trial ended without auto-renew"), (cancelled.Status, cancelled.CancellationReason));
        Assert.NotNull(cancelled.CancelledOnUtc);
        Assert.Equal(SubscriptionStatus.Trial, (await Reload(endingSoon)).Status);
    }

    // ---------- billing support ----------

    [Fact]
    public async Task PaymentMethodIsStored()
    {
        var subscription = await Manual(DateTime.UtcNow);
        var solution = DbObjectId.NewId();

        // The payment solution id and token are stored as given.
        await Subs.UpdatePaymentMethodAsync(subscription.Id, _merchant, solution, "tok_visa_4242");

        var stored = await Reload(subscription);
        Assert.Equal((solution, "tok_visa_4242"), (stored.PaymentSolutionId!.Value, stored.PaymentMethodToken));
    }

    [Fact]
    public async Task DueForBillingListsActiveSubscriptionsWhoseBillingDateHasCome()
    {
        var now = DateTime.UtcNow;
        // Started two months back, so its billing date a month ago has passed.
        var overdue = await Manual(now.AddMonths(-2));
        // Billed a month from now, so not yet due.
        var current = await Manual(now);
        var cancelled = await Manual(now.AddMonths(-2));
        // An end-of-period cancellation leaves it pending, and only Active subscriptions are
        // listed.
        await Subs.CancelSubscriptionAsync(cancelled.Id, _merchant, SubscriptionCancellationType.EndOfPeriod);
        var pastDue = await Manual(now.AddMonths(-2));
        // A past-due subscription is left out as well.
        await Subs.MarkAsPastDueAsync(pastDue.Id, _merchant, "Card declined");
        // A trial whose end has passed is not Active, so it is not listed.
        await Manual(now.AddDays(-20), trialEnd: now.AddDays(-6));

        Assert.Equal([overdue.Id], (await Subs.GetSubscriptionsDueForBillingAsync()).Select(s => s.Id));
        // With a cutoff a month and a day ahead, current is due too, and the test expects overdue
        // first, the earlier billing date.
        Assert.Equal([overdue.Id, current.Id], (await Subs.GetSubscriptionsDueForBillingAsync(now.AddMonths(1).AddDays(1))).Select(s => s.Id));
    }

    [Fact]
    public async Task AdvanceMovesToTheNextPeriodAndCountsTheCycle()
    {
        var start = new DateTime(2030, 1, 15, 0, 0, 0, DateTimeKind.Utc);
        var subscription = await Manual(start);

        // Takes the subscription object rather than an id and merchant.
        await Subs.AdvanceToNextPeriodAsync(subscription);

        var advanced = await Reload(subscription);
        // Start, end and next billing each move forward one month, and the completed cycle count
        // goes from 0 to 1.
        Assert.Equal((start.AddMonths(1), start.AddMonths(2), start.AddMonths(2), 1),
            (advanced.CurrentPeriodStartUtc, advanced.CurrentPeriodEndUtc, advanced.NextBillingDateUtc!.Value, advanced.TotalBillingCyclesCompleted));
    }

    [Fact]
    public async Task PastDueRecordsEachFailedPayment()
    {
        var subscription = await Manual(DateTime.UtcNow);

        await Subs.MarkAsPastDueAsync(subscription.Id, _merchant, "Insufficient funds");
        await Subs.MarkAsPastDueAsync(subscription.Id, _merchant, "Card expired");

        var stored = await Reload(subscription);
        // Each failure adds one attempt, and only the latest error message is kept.
        Assert.Equal((SubscriptionStatus.PastDue, 2, "Card expired"), (stored.Status, stored.FailedPaymentAttempts, stored.LastPaymentErrorMessage));
        Assert.Equal(DateTime.UtcNow, stored.LastFailedPaymentAttemptUtc!.Value, TimeSpan.FromMinutes(1));
    }

    // ---------- tier changes ----------

    [Fact]
    public async Task ImmediateUpgradeChargesTheRemainingDaysAndSwitchesTheProduct()
    {
        var now = DateTime.UtcNow;
        // A 30-day period with 10 days gone and 20 left, at a current amount of 30.
        var subscription = await Seed(30m, now.AddDays(-10), now.AddDays(20));

        // Immediate is the default timing for an upgrade; 49 × 20 / 30 = 32.666…, rounded to 32.67
        // and charged.
        var request = await Changes.RequestUpgradeAsync(subscription.Id, _merchant, MerchantTier.Professional);

        // (79 - 30) / 30 days x 20 days left
        Assert.Equal((32.67m, true, ProrationDirection.Charge, "20 days remaining at £32.67"),
            (request.ProrationAmount!.Value, request.RequiresProration, request.ProrationDirection, request.ProrationCalculationDetails));
        // The current side comes from the subscription, while the new product and its 79 come from
        // the Professional tier.
        Assert.Equal((_starter, 30m, _professional, 79m), (request.CurrentProductId, request.CurrentRecurringAmount, request.NewProductId, request.NewRecurringAmount));
        var stored = (await StoredRequest(request))!;
        // An immediate change is applied at once and recorded with its applied time.
        Assert.Equal((SubscriptionChangeStatus.Applied, SubscriptionChangeEffectiveDate.Immediate), (stored.Status, stored.EffectiveDate));
        Assert.NotNull(stored.AppliedAtUtc);
        var upgraded = await Reload(subscription);
        // Both the recurring and the regular amount take the new tier price.
        Assert.Equal((_professional, 79m, 79m), (upgraded.ProductId, upgraded.RecurringAmount, upgraded.RegularRecurringAmount));
    }

    [Fact]
    public async Task DowngradeWaitsForThePeriodEndOrCreditsWhenImmediate()
    {
        var now = DateTime.UtcNow;
        var atEnd = await Seed(79m, now.AddDays(-10), now.AddDays(20), _professional);
        var now2 = await Seed(79m, now.AddDays(-10), now.AddDays(20), _professional);

        // A downgrade defaults to the end of the period, so it waits as Pending with no proration.
        var pending = await Changes.RequestDowngradeAsync(atEnd.Id, _merchant, MerchantTier.Starter);
        // Immediate timing applies the downgrade now and credits 50 × 20 / 30 = 33.333…, rounded
        // to 33.33.
        var immediate = await Changes.RequestDowngradeAsync(now2.Id, _merchant, MerchantTier.Starter, UpgradeDowngradeTimingOption.Immediate);

        Assert.Equal((SubscriptionChangeStatus.Pending, SubscriptionChangeEffectiveDate.EndOfPeriod, (decimal?)null, false, ProrationDirection.NoImpact),
            (pending.Status, pending.EffectiveDate, pending.ProrationAmount, pending.RequiresProration, pending.ProrationDirection));
        // The waiting request is due at the subscription's current period end.
        Assert.Equal(atEnd.CurrentPeriodEndUtc, pending.ScheduledEffectiveDateUtc!.Value, Ms);
        // Until the request is applied, the subscription keeps the Professional product and price.
        Assert.Equal((_professional, 79m), ((await Reload(atEnd)).ProductId, (await Reload(atEnd)).RecurringAmount));
        // (79 - 29) / 30 days x 20 days left
        Assert.Equal((SubscriptionChangeStatus.Applied, 33.33m, ProrationDirection.Credit, "20 days remaining, credit £33.33"),
            (immediate.Status, immediate.ProrationAmount!.Value, immediate.ProrationDirection, immediate.ProrationCalculationDetails));
        // The Starter tier's price is 29, which is what the credit above was worked out from.
        Assert.Equal((_starter, 29m), ((await Reload(now2)).ProductId, (await Reload(now2)).RecurringAmount));
    }

    [Fact]
    public async Task APendingChangeRequestCanBeCancelledOnce()
    {
        var now = DateTime.UtcNow;
        var subscription = await Seed(79m, now.AddDays(-10), now.AddDays(20), _professional);
        var request = await Changes.RequestDowngradeAsync(subscription.Id, _merchant, MerchantTier.Starter);

        // The call returns the cancelled request, and the stored copy agrees.
        Assert.Equal(SubscriptionChangeStatus.Cancelled, (await Changes.CancelChangeRequestAsync(request.Id, _merchant)).Status);
        Assert.Equal(SubscriptionChangeStatus.Cancelled, (await StoredRequest(request))!.Status);
        // A request that is already cancelled cannot be cancelled again, and another merchant gets
        // NotFoundException.
        await Assert.ThrowsAsync<InvalidOperationException>(() => Changes.CancelChangeRequestAsync(request.Id, _merchant));
        await Assert.ThrowsAsync<NotFoundException>(() => Changes.CancelChangeRequestAsync(request.Id, _otherMerchant));
        // A cancelled request is not picked up by processing, so nothing is applied.
        Assert.Equal(0, await Changes.ProcessPendingChangeRequestsAsync());
    }

    [Fact]
    public async Task PendingChangeRequestsAreAppliedWhenDue()
    {
        var now = DateTime.UtcNow;
        // Its period ended an hour ago, so a downgrade waiting for the period end is due.
        var ended = await Seed(79m, now.AddDays(-30), now.AddHours(-1), _professional);
        var running = await Seed(79m, now.AddDays(-10), now.AddDays(20), _professional);
        var due = await Changes.RequestDowngradeAsync(ended.Id, _merchant, MerchantTier.Starter);
        var notYet = await Changes.RequestDowngradeAsync(running.Id, _merchant, MerchantTier.Starter);

        // The return value counts the requests applied in this run.
        Assert.Equal(1, await Changes.ProcessPendingChangeRequestsAsync());

        var applied = (await StoredRequest(due))!;
        Assert.Equal(SubscriptionChangeStatus.Applied, applied.Status);
        Assert.NotNull(applied.AppliedAtUtc);
        Assert.Equal((_starter, 29m), ((await Reload(ended)).ProductId, (await Reload(ended)).RecurringAmount));
        // The request on the running period stays Pending, and that subscription keeps
        // Professional.
        Assert.Equal(SubscriptionChangeStatus.Pending, (await StoredRequest(notYet))!.Status);
        Assert.Equal((_professional, 79m), ((await Reload(running)).ProductId, (await Reload(running)).RecurringAmount));
    }

    [Fact]
    public async Task ScheduledChangesAreAppliedWhenDueWithTheirProduct()
    {
        var now = DateTime.UtcNow;
        var ended = await Seed(79m, now.AddDays(-30), now.AddHours(-1), _professional);
        var running = await Seed(79m, now.AddDays(-10), now.AddDays(20), _professional);
        var vanished = await Seed(79m, now.AddDays(-30), now.AddHours(-1), _professional);
        var due = await Changes.RequestDowngradeAsync(ended.Id, _merchant, MerchantTier.Starter);
        var notYet = await Changes.RequestDowngradeAsync(running.Id, _merchant, MerchantTier.Starter);
        var orphan = await Changes.RequestDowngradeAsync(vanished.Id, _merchant, MerchantTier.Starter);
        // The subscription is deleted after its request was made, so applying that request must
        // fail.
        await _db.GetQuery<Subscription>().Where(s => s.Id == vanished.Id).DeleteOneAsync();

        var result = await Changes.ProcessScheduledChangesAsync();

        // One applied, for ended, and one failed, for the orphan; the running one is neither.
        Assert.Equal((1, 1), (result.AppliedCount, result.FailedCount));
        var info = Assert.Single(result.AppliedChanges);
        // The applied change reports string ids and the change type "Downgrade".
        Assert.Equal((due.Id.ToString(), ended.Id.ToString(), "Downgrade"), (info.ChangeRequestId, info.SubscriptionId, info.ChangeType));
        Assert.Equal([orphan.Id.ToString()], result.FailedChangeIds);
        Assert.Equal((_starter, 29m, 29m), ((await Reload(ended)).ProductId, (await Reload(ended)).RecurringAmount, (await Reload(ended)).RegularRecurringAmount));
        Assert.NotNull((await StoredRequest(due))!.AppliedAtUtc);
        // The failed request is stored as Failed rather than left Pending.
        Assert.Equal(SubscriptionChangeStatus.Failed, (await StoredRequest(orphan))!.Status);
        Assert.Equal(SubscriptionChangeStatus.Pending, (await StoredRequest(notYet))!.Status);
        Assert.Equal(79m, (await Reload(running)).RecurringAmount);
    }

    /// <summary>The start's scheduled jobs apply due plan changes and end trials without being called</summary>
    [Fact]
    public async Task TheStartsScheduledJobsApplyDueChangesAndEndTrials()
    {
        // The class's own host is never started, so its jobs do not run; this second host shares
        // the database and runs its jobs every second.
        await using var app = TestHost.Build("--ScheduledJobs:IntervalSeconds=1");
        var now = DateTime.UtcNow;
        var ended = await Seed(79m, now.AddDays(-30), now.AddHours(-1), _professional);
        await Changes.RequestDowngradeAsync(ended.Id, _merchant, MerchantTier.Starter);
        var trial = await Manual(now.AddDays(-20), trialEnd: now.AddDays(-6));

        await app.StartAsync();
        // Polls up to 50 times, 200 ms apart, until the trial leaves Trial or about ten seconds
        // pass.
        for (var wait = 0; wait < 50 && (await Reload(trial)).Status == SubscriptionStatus.Trial; wait++)
            await Task.Delay(200);
        await app.StopAsync();

        Assert.Equal(SubscriptionStatus.Active, (await Reload(trial)).Status);
        // By then the due downgrade is expected to have been applied as well.
        Assert.Equal(_starter, (await Reload(ended)).ProductId);
    }

    [Fact]
    public async Task TheBootstrapKeepsTheTierProductsUnderTheConfiguredPlatformMerchant()
    {
        // A second initialisation over the same database reports the merchant id and any products
        // it had to create.
        var again = await Get<TorroZoSubscriptionBootstrapService>().InitializeSubscriptionSystemAsync();

        // The tier products belong to the platform merchant id from the configured presets.
        Assert.Equal(TorroZo.Common.Global.OeCore.Presets.Platform.PlatformMerchantId, again.TorroZoMerchantId);
        Assert.Empty(again.CreatedProducts); // found again under that id
    }

    // ---------- rules ----------

    [Fact]
    public async Task ProrationIsWorkedOutOnlyForImmediateChangesOfTheRightDirection()
    {
        var now = DateTime.UtcNow;

        // an end-of-period upgrade records no proration
        var later = await Changes.RequestUpgradeAsync((await Seed(30m, now.AddDays(-10), now.AddDays(20))).Id, _merchant,
            MerchantTier.Professional, UpgradeDowngradeTimingOption.EndOfPeriod);
        // An end-of-period upgrade waits as Pending with no proration amount.
        Assert.Equal(((decimal?)null, false, SubscriptionChangeStatus.Pending), (later.ProrationAmount, later.RequiresProration, later.Status));
        // a period that has ended, or has no length, leaves nothing to prorate
        var ended = await Changes.RequestUpgradeAsync((await Seed(30m, now.AddDays(-30), now.AddDays(-1))).Id, _merchant, MerchantTier.Professional);
        // A period whose start equals its end has no length, and it also gives 0 rather than
        // dividing by zero.
        var empty = await Changes.RequestUpgradeAsync((await Seed(30m, now.AddDays(5), now.AddDays(5))).Id, _merchant, MerchantTier.Professional);
        Assert.Equal((0m, 0m), (ended.ProrationAmount!.Value, empty.ProrationAmount!.Value));
        // the direction follows the tier prices; only active or trial subscriptions change
        var professional = await Seed(79m, now.AddDays(-10), now.AddDays(20), _professional);
        // Professional to Starter is cheaper, so it cannot be an upgrade; Professional to
        // Enterprise is dearer, so it cannot be a downgrade.
        await Assert.ThrowsAsync<InvalidOperationException>(() => Changes.RequestUpgradeAsync(professional.Id, _merchant, MerchantTier.Starter));
        await Assert.ThrowsAsync<InvalidOperationException>(() => Changes.RequestDowngradeAsync(professional.Id, _merchant, MerchantTier.Enterprise));
        // Once paused, the subscription may not change tier even in the right direction.
        await Subs.PauseSubscriptionAsync(professional.Id, _merchant);
        await Assert.ThrowsAsync<InvalidOperationException>(() => Changes.RequestUpgradeAsync(professional.Id, _merchant, MerchantTier.Enterprise));
    }

    [Fact]
    public async Task AConvertedTrialStartsItsFirstPeriodAtTheTrialEndAndIsNotProcessedAgain()
    {
        var now = DateTime.UtcNow;
        // This trial ended six days ago, so the first run converts it.
        var trial = await Manual(now.AddDays(-20), trialEnd: now.AddDays(-6));
        var trialEnd = (await Reload(trial)).TrialEndUtc!.Value;

        // On conversion the first period starts at the trial end, not at the time processing ran.
        await Subs.ProcessExpiringTrialsAsync(warningDays: 3);
        var converted = await Reload(trial);
        // A converted subscription is no longer in Trial, so a second run neither expires nor
        // warns it.
        var again = await Subs.ProcessExpiringTrialsAsync(warningDays: 3);

        Assert.Equal((SubscriptionStatus.Active, trialEnd, trialEnd.AddMonths(1), trialEnd.AddMonths(1)),
            (converted.Status, converted.CurrentPeriodStartUtc, converted.CurrentPeriodEndUtc, converted.NextBillingDateUtc!.Value));
        Assert.Equal((0, 0), (again.ExpiredCount, again.WarnedCount));
        // The second run leaves the converted subscription's period unchanged.
        Assert.Equal(converted.CurrentPeriodStartUtc, (await Reload(trial)).CurrentPeriodStartUtc);
    }

    [Fact]
    public async Task SubscriptionNumbersAreNotReusedAfterACancellation()
    {
        var now = DateTime.UtcNow;
        var first = await Manual(now);
        var second = await Manual(now);
        // Cancelling the first subscription does not free its number for reuse.
        await Subs.CancelSubscriptionAsync(first.Id, _merchant, SubscriptionCancellationType.Immediate);

        var third = await Manual(now);
        // Numbering for the other merchant starts separately at 00001.
        var elsewhere = await Manual(now, merchant: _otherMerchant);

        var year = DateTime.UtcNow.Year;
        Assert.Equal([$"SUB-{year}-00001", $"SUB-{year}-00002", $"SUB-{year}-00003"], new[] { first, second, third }.Select(s => s.SubscriptionNumber));
        Assert.Equal($"SUB-{year}-00001", elsewhere.SubscriptionNumber);
    }
}
