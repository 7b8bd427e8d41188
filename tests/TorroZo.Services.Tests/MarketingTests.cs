/*
 * Runs the marketing services against MongoDB through a host built for each test: campaigns and
 * their A/B tests, campaign analytics, segments, e-mail templates, lead scoring and nurturing,
 * automations, social posts, and the budget, dashboard and report services. InitializeAsync drops
 * the collections those services write, and the merchant and user ids are new for every test
 * instance, so counts and orderings only see this test's records. Most data goes in through the
 * services; a few tests insert documents directly to set up states the services do not create,
 * such as weekly analytics periods or a paused nurturing campaign. The later tests pin the rules:
 * grade bands, merchant isolation, unique names and the post workflow.
 */
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.DependencyInjection;
using TorroZo.Common.Biz.Campaigns;
using TorroZo.Common.Biz.Marketing;
using TorroZo.Common.Core.Accounts;
using TorroZo.Data.Repositories;
using TorroZo.Restme.MongoDb;
using TorroZo.Restme.MongoDb.DataTypes;
using TorroZo.Services.Biz.Campaigns;
using TorroZo.Services.Biz.Marketing;
using Xunit;

namespace TorroZo.Services.Tests;

/// <summary>
/// Campaigns and their A/B tests, campaign analytics, segments, e-mail templates, lead scoring and nurturing,
/// automations, social posts, and the literal budgets/dashboard/reports; then the rules they rest on
/// </summary>
[Collection("db")]
public class MarketingTests : IAsyncLifetime
{
    private WebApplication _app = null!;
    private DbCentre _db = null!;
    /// <summary>
    /// The second merchant exists only to show that records and names are kept apart per merchant.
    /// </summary>
    private readonly DbObjectId _merchant = DbObjectId.NewId(), _otherMerchant = DbObjectId.NewId(), _user = DbObjectId.NewId();

    private T Get<T>() where T : notnull => _app.Services.GetRequiredService<T>();

    public async Task InitializeAsync()
    {
        _app = TestHost.Build();
        _db = Get<DbCentre>();
        foreach (var type in new[] { typeof(Campaign), typeof(ABTest), typeof(CampaignAnalytics), typeof(CustomerSegment),
                     typeof(EmailTemplate), typeof(LeadScore), typeof(LeadScoringRule), typeof(LeadNurturingCampaign),
                     typeof(MarketingAutomation), typeof(SocialMediaPost), typeof(SocialMediaAccount) })
            await _db.Database.DropCollectionAsync(MongoDbCentre.GetCollectionName(type));
    }

    public async Task DisposeAsync() => await _app.DisposeAsync();

    /// <summary>
    /// Always creates under the main merchant and user; tags and segment ids stay null when
    /// omitted.
    /// </summary>
    private Task<CampaignDetailResponse> NewCampaign(string name, CampaignChannelType channel, List<string>? tags = null,
        List<DbObjectId>? segments = null) =>
        Get<CampaignService>().CreateAsync(new CreateCampaignRequest { Name = name, ChannelType = channel, Tags = tags, SegmentIds = segments },
            _merchant, _user);

    // ---------- campaigns ----------

    [Fact]
    public async Task CampaignsAreSearchedEditedMovedThroughStatusesAndFoundBySegment()
    {
        var campaigns = Get<CampaignService>();
        var vip = DbObjectId.NewId();
        var spring = await NewCampaign("Spring", CampaignChannelType.Email, ["seasonal"], [vip]);
        var flash = await NewCampaign("Flash", CampaignChannelType.Sms);
        await NewCampaign("Autumn", CampaignChannelType.Email, ["seasonal"]);
        // Created for the other merchant, so it must never appear in the first merchant's totals
        // below.
        await campaigns.CreateAsync(new CreateCampaignRequest { Name = "Elsewhere" }, _otherMerchant, _user);

        // All three of the merchant's campaigns count towards TotalCount, even though the page
        // holds only two.
        var page = await campaigns.SearchCampaignsAsync(_merchant, pageNumber: 1, pageSize: 2);
        Assert.Equal((3, 2), (page.TotalCount, page.Campaigns.Count));
        Assert.Equal(["Autumn", "Flash"], page.Campaigns.Select(c => c.Name));               // newest first
        // Channel, status and tag filters combine: the SMS campaign fails the channel filter, and
        // the other merchant's campaign fails the merchant scope.
        var seasonalEmail = await campaigns.SearchCampaignsAsync(_merchant, CampaignChannelType.Email, CampaignExecutionStatus.Draft, ["seasonal"]);
        Assert.Equal(["Autumn", "Spring"], seasonalEmail.Campaigns.Select(c => c.Name));
        // SegmentCount is the number of segment ids given at creation; here that is one.
        Assert.Equal(1, seasonalEmail.Campaigns.Single(c => c.Name == "Spring").SegmentCount);

        // A partial update: only the fields that are set change, so the name stays as created.
        var edited = (await campaigns.UpdateAsync(spring.Id, new UpdateCampaignRequest { Description = "20% off", ChannelType = CampaignChannelType.Push }, _merchant, _user))!;
        Assert.Equal(("Spring", "20% off", CampaignChannelType.Push), (edited.Name, edited.Description, edited.ChannelType));
        var running = (await campaigns.UpdateStatusAsync(spring.Id, CampaignExecutionStatus.Running, _merchant, _user))!;
        Assert.Equal(CampaignExecutionStatus.Running, running.Status);
        // Read back separately to show the status change was saved, not just returned.
        Assert.Equal(CampaignExecutionStatus.Running, (await campaigns.GetByIdAsync(spring.Id, _merchant))!.Status);

        Assert.Equal(["Spring"], (await campaigns.GetBySegmentIdAsync(vip, _merchant)).Select(c => c.Name));
        Assert.True(await campaigns.DeleteAsync(flash.Id, _merchant));
        Assert.Null(await campaigns.GetByIdAsync(flash.Id, _merchant));
        // Deleting an id that is already gone returns false instead of throwing.
        Assert.False(await campaigns.DeleteAsync(flash.Id, _merchant));
    }

    [Fact]
    public async Task ACampaignsABTestIsCreatedEditedReadAsResultsAndClosedWithAWinner()
    {
        var tests = Get<ABTestService>();
        var campaign = await NewCampaign("Subject lines", CampaignChannelType.Email);

        // The test is addressed by campaign id in every later call, which works because a campaign
        // holds at most one test.
        var created = (await tests.CreateABTestAsync(campaign.Id, _merchant, new CreateABTestRequest
        {
            Name = "Emoji or not", VariantAPercentage = 50, DurationHours = 48, MinimumSampleSize = 500, ConfidenceLevel = 95m
        }, _user))!;
        Assert.Equal((ABTestStatus.Draft, campaign.Id), (created.Status, created.CampaignId));

        // The duration and name from creation survive an update that sets only the split and the
        // notes.
        var edited = (await tests.UpdateABTestAsync(campaign.Id, _merchant, new UpdateABTestRequest { VariantAPercentage = 70, Notes = "skewed" }))!;
        Assert.Equal((70, 48, "Emoji or not", "skewed"), (edited.VariantAPercentage, edited.DurationHours, edited.Name, edited.Notes));

        // Before any results exist the test is not significant and has no winner; the confidence
        // level is the one given at creation.
        var results = (await tests.GetResultsAsync(campaign.Id, _merchant))!;
        Assert.Equal((created.Id, false, 95m), (results.Id, results.IsSignificant, results.ConfidenceLevel));
        Assert.Null(results.WinningVariant);

        // Declaring a winner moves the test to WinnerDeclared, stamps the time and keeps the
        // earlier notes.
        var closed = (await tests.DeclareWinnerAsync(campaign.Id, _merchant, new DeclareWinnerRequest { WinningVariant = "B" }))!;
        Assert.Equal((ABTestStatus.WinnerDeclared, "B", "skewed"), (closed.Status, closed.WinningVariant, closed.Notes));
        Assert.NotNull(closed.WinnerDeclaredOnUtc);
        Assert.Equal("B", (await tests.GetABTestAsync(campaign.Id, _merchant))!.WinningVariant);
    }

    // ---------- campaign analytics ----------

    [Fact]
    public async Task CampaignAnalyticsAreReadPerCampaignComparedOverAWindowAndSummedForTheMerchant()
    {
        var analytics = Get<CampaignAnalyticsService>();
        var spring = await NewCampaign("Spring", CampaignChannelType.Email);
        var flash = await NewCampaign("Flash", CampaignChannelType.Email);
        var quiet = await NewCampaign("Quiet", CampaignChannelType.Email);
        var march = new DateTime(2025, 3, 1, 0, 0, 0, DateTimeKind.Utc);
        // Each seeded row covers seven days from its start, with delivered equal to sent and a
        // fixed ROI and currency.
        async Task Seed(DbObjectId campaign, DateTime start, int sent, int conversions, decimal revenue, decimal openRate) =>
            await _db.GetQuery<CampaignAnalytics>().InsertOneAsync(new CampaignAnalytics
            {
                OwnerMerchantId = _merchant, CampaignId = campaign, PeriodStartUtc = start, PeriodEndUtc = start.AddDays(7),
                EmailsSent = sent, EmailsDelivered = sent, Conversions = conversions, TotalRevenue = revenue, OpenRate = openRate,
                ROI = 2m, ConversionCurrencyCode = "GBP", CreatedOnUtc = DateTime.UtcNow
            });
        // Spring gets two back-to-back weeks and Flash one week 30 days later; Quiet gets nothing.
        await Seed(spring.Id, march, 1000, 10, 500m, 20m);
        await Seed(spring.Id, march.AddDays(7), 800, 8, 400m, 30m);
        await Seed(flash.Id, march.AddDays(30), 200, 5, 100m, 40m);

        // The summary shows the latest period (800 sent, 8 conversions, 30 open rate), not a sum
        // of both weeks.
        var summary = (await analytics.GetCampaignAnalyticsAsync(spring.Id, _merchant))!;
        Assert.Equal(("Spring", 800, 8, 30m), (summary.CampaignName, summary.EmailsSent, summary.Conversions, summary.OpenRate)); // latest period
        // A campaign with no rows still yields a summary with its name and zero counts, whereas
        // the detail call below returns null for it.
        var empty = (await analytics.GetCampaignAnalyticsAsync(quiet.Id, _merchant))!;
        Assert.Equal(("Quiet", 0), (empty.CampaignName, empty.EmailsSent));
        var detail = (await analytics.GetCampaignAnalyticsDetailAsync(spring.Id, _merchant))!;
        // The detail carries the campaign id as a string and describes the latest period, which
        // starts seven days after march.
        Assert.Equal((spring.Id.ToString(), "GBP", march.AddDays(7)), (detail.CampaignId, detail.ConversionCurrencyCode, detail.PeriodStartUtc));
        Assert.Null(await analytics.GetCampaignAnalyticsDetailAsync(quiet.Id, _merchant));

        // The window runs from day 8 to day 40. Spring's second week (days 7 to 14) reaches into
        // it but its first does not, and Flash's week at day 30 lies inside.
        var compared = await analytics.CompareCampaignsAsync(_merchant, new CampaignPerformanceComparisonRequest
        {
            CampaignIds = [spring.Id.ToString(), flash.Id.ToString()], StartDateUtc = march.AddDays(8), EndDateUtc = march.AddDays(40)
        });
        Assert.Equal([("Spring", 800), ("Flash", 200)], compared.Campaigns.Select(c => (c.CampaignName, c.EmailsSent)));
        Assert.Equal(march.AddDays(8), compared.ComparisonPeriodStart);

        var series = await analytics.GetTimeSeriesAnalyticsAsync(spring.Id, _merchant, "weekly");
        Assert.Equal(("Spring", "weekly", 0), (series.CampaignName, series.Granularity, series.DataPoints.Count));

        // Totals over all rows: sent 1000+800+200=2000, conversions 10+8+5=23, revenue
        // 500+400+100=1000, open rate (20+30+40)/3=30. Quiet has no rows and is not counted.
        var overview = await analytics.GetMerchantOverviewAsync(_merchant);
        Assert.Equal((2, 2, 2000, 23, 1000m, 30m), (overview.TotalCampaigns, overview.ActiveCampaigns, overview.TotalEmailsSent,
            overview.TotalConversions, overview.TotalRevenue, overview.AverageOpenRate));
        // Limited to march through day 20, only Spring's two weeks remain, 1000+800=1800 sent, and
        // the campaign count falls to 1.
        var marchOnly = await analytics.GetMerchantOverviewAsync(_merchant, march, march.AddDays(20));
        Assert.Equal((1, 1800), (marchOnly.TotalCampaigns, marchOnly.TotalEmailsSent));
    }

    // ---------- segments ----------

    [Fact]
    public async Task SegmentsAreSearchedEditedRefreshedByRecountingAndListedWhenDue()
    {
        var segments = Get<CustomerSegmentService>();
        // Three customers for this merchant and one for the other; two of this merchant's names
        // start with A.
        foreach (var name in new[] { "Alice", "Anna", "Bob" })
            await _db.GetQuery<Customer>().InsertOneAsync(new Customer { OwnerMerchantId = _merchant, Name = name, CreatedOnUtc = DateTime.UtcNow });
        await _db.GetQuery<Customer>().InsertOneAsync(new Customer { OwnerMerchantId = _otherMerchant, Name = "Amy", CreatedOnUtc = DateTime.UtcNow });

        // CriteriaJson is a MongoDB filter on the customer name. The count starts at 0 and is only
        // filled in by a refresh.
        var aNames = await segments.CreateAsync(new CreateCustomerSegmentRequest
        {
            Name = "A names", CriteriaJson = """{"name": {"$regex": "^A"}}""", IsDynamic = true, RefreshFrequency = SegmentRefreshFrequency.Daily, Tags = ["letters"]
        }, _merchant, _user);
        // Not dynamic, and the empty filter matches every customer of the merchant.
        var everyone = await segments.CreateAsync(new CreateCustomerSegmentRequest { Name = "Everyone", CriteriaJson = "{}" }, _merchant, _user);
        Assert.Equal((true, 0, (DbObjectId?)_user), (aNames.IsActive, aNames.CustomerCount, aNames.CreatedBy));

        var found = await segments.SearchSegmentsAsync(_merchant, isDynamic: true, tags: ["letters"]);
        Assert.Equal((1, "A names"), (found.TotalCount, found.Segments.Single().Name));
        // TotalCount still counts both segments when the page holds only one.
        Assert.Equal(2, (await segments.SearchSegmentsAsync(_merchant, pageSize: 1)).TotalCount);

        // Only the dynamic segment with a daily frequency is due; the static one never shows up
        // here.
        Assert.Equal(["A names"], (await segments.GetSegmentsNeedingRefreshAsync(_merchant, SegmentRefreshFrequency.Daily)).Select(s => s.Name));
        // Refreshing recounts with the filter scoped to the merchant: 0 before, 2 after, and the
        // other merchant's matching customer is left out.
        var refreshed = await segments.RefreshSegmentAsync(aNames.Id, _merchant);
        Assert.Equal((0, 2), (refreshed.PreviousCount, refreshed.NewCount));          // Alice and Anna, not the other merchant's Amy
        Assert.Equal(2, (await segments.GetByIdAsync(aNames.Id, _merchant))!.CustomerCount);
        // Once refreshed, the segment is no longer due for the same frequency.
        Assert.Empty(await segments.GetSegmentsNeedingRefreshAsync(_merchant, SegmentRefreshFrequency.Daily));
        // A static segment refreshes only when forced, and then counts all three customers.
        Assert.Equal(3, (await segments.RefreshSegmentAsync(everyone.Id, _merchant, forceRefresh: true)).NewCount);

        // The name is kept, and UpdatedBy records the user who made the change.
        var edited = await segments.UpdateAsync(everyone.Id, new UpdateCustomerSegmentRequest { Description = "all", IsActive = false }, _merchant, _user);
        Assert.Equal(("Everyone", "all", false, (DbObjectId?)_user), (edited.Name, edited.Description, edited.IsActive, edited.UpdatedBy));
        Assert.True(await segments.DeleteAsync(everyone.Id, _merchant));
        Assert.Null(await segments.GetByIdAsync(everyone.Id, _merchant));
    }

    // ---------- e-mail templates ----------

    [Fact]
    public async Task EmailTemplatesAreListedEditedClonedAndTestRendered()
    {
        var templates = Get<EmailTemplateService>();
        var welcome = await templates.CreateAsync(_merchant, _user, new CreateEmailTemplateRequest
        {
            Name = "Welcome", Subject = "Hello there", Category = EmailTemplateCategory.Transactional,
            HtmlContent = "<p>Hi {{first_name}}, your code is {{code}}. {{first_name}}!</p>", Variables = ["first_name", "code"], Tags = ["onboarding"]
        });
        // The subject contains the search word in upper case, so the search below also looks at
        // subjects and ignores case.
        await templates.CreateAsync(_merchant, _user, new CreateEmailTemplateRequest { Name = "Sale", Subject = "Big WELCOME sale", HtmlContent = "<p/>" });
        await templates.CreateAsync(_merchant, _user, new CreateEmailTemplateRequest { Name = "Digest", Subject = "Weekly", HtmlContent = "<p/>" });
        Assert.Equal(EmailTemplateStatus.Draft, welcome.Status);
        Assert.Equal(["first_name", "code"], welcome.Variables);

        // "welcome" matches one template by name and one by subject, and name_asc puts the subject
        // match first.
        var search = await templates.ListAsync(_merchant, new ListEmailTemplatesRequest { SearchTerm = "welcome", SortBy = "name_asc" });
        Assert.Equal(2, search.TotalCount);
        Assert.Equal(["Sale", "Welcome"], search.Items.Select(t => t.Name));
        // Newest first, so the second page of size 2 holds only the oldest of the three, the first
        // template created.
        var page = await templates.ListAsync(_merchant, new ListEmailTemplatesRequest { PageSize = 2, Page = 2 });
        Assert.Equal(3, page.TotalCount);
        Assert.Equal(["Welcome"], page.Items.Select(t => t.Name));  // newest first
        Assert.Equal(["Welcome"], (await templates.ListAsync(_merchant, new ListEmailTemplatesRequest { Tags = ["onboarding"] })).Items.Select(t => t.Name));

        // Responses carry string ids; update, clone, test send and delete need them turned back
        // into DbObjectId.
        var id = new DbObjectId(welcome.Id);
        var edited = (await templates.UpdateAsync(id, _merchant, _user, new UpdateEmailTemplateRequest { Status = EmailTemplateStatus.Active, Subject = "Welcome aboard" }))!;
        Assert.Equal((EmailTemplateStatus.Active, "Welcome aboard", "Welcome"), (edited.Status, edited.Subject, edited.Name));

        // The clone gets a new id and the given name, starts as Draft although the source is
        // Active, and copies the edited subject and the tags.
        var clone = (await templates.CloneAsync(id, _merchant, _user, new CloneEmailTemplateRequest { NewName = "Welcome v2" }))!;
        Assert.Equal(("Welcome v2", EmailTemplateStatus.Draft, "Welcome aboard"), (clone.Name, clone.Status, clone.Subject));
        Assert.Equal(["onboarding"], clone.Tags);
        Assert.NotEqual(welcome.Id, clone.Id);

        // Nothing is sent. The content is rendered with the given values, replacing every
        // placeholder, including the repeated one.
        var test = await templates.SendTestEmailAsync(id, _merchant, new SendTestEmailRequest
        {
            ToEmail = "qa@example.com", TestVariables = new() { ["first_name"] = "Ada", ["code"] = "X1" }
        });
        Assert.Equal((true, "Test email would be sent to qa@example.com", "<p>Hi Ada, your code is X1. Ada!</p>"), (test.Success, test.Message, test.RenderedHtml));

        Assert.True(await templates.DeleteAsync(id, _merchant));
        // After deletion the test send reports failure in its result instead of throwing.
        var gone = await templates.SendTestEmailAsync(id, _merchant, new SendTestEmailRequest());
        Assert.Equal((false, "Template not found"), (gone.Success, gone.Message));
    }

    // ---------- lead scoring ----------

    [Fact]
    public async Task LeadScoresRulesAndNurturingCampaignsWithEnrolment()
    {
        var leads = Get<LeadScoringService>();
        var lead = DbObjectId.NewId();
        // A lead has no score document until its first update.
        Assert.Null(await leads.GetLeadScoreAsync(lead, _merchant));
        await leads.UpdateLeadScoreAsync(lead, _merchant, new UpdateLeadScoreRequest { ScoreChange = 45 });
        // Changes add up, 45 then 30 gives 75: grade B (60 to 79) and High engagement (70 and up).
        // Both updates hit the same document.
        var score = (await leads.UpdateLeadScoreAsync(lead, _merchant, new UpdateLeadScoreRequest { ScoreChange = 30 }))!;
        Assert.Equal((lead.ToString(), 75, "B", EngagementLevel.High), (score.LeadId, score.TotalScore, score.Grade, score.EngagementLevel));
        Assert.Single(await _db.GetQuery<LeadScore>().Where(s => s.LeadId == lead).ToListAsync());

        // Rules are active on creation; Priority orders the listing, highest first.
        var opened = await leads.CreateRuleAsync(_merchant, new CreateLeadScoringRuleRequest { Name = "Opened", TriggerEvent = "email_open", ScoreChange = 5, Priority = 1 });
        await leads.CreateRuleAsync(_merchant, new CreateLeadScoringRuleRequest { Name = "Demo", TriggerEvent = "demo_booked", ScoreChange = 40, Priority = 9, Category = LeadScoringCategory.Behavioral });
        Assert.True(opened.IsActive);
        var rules = await leads.ListRulesAsync(_merchant, new ListLeadScoringRulesRequest { IsActive = true });
        Assert.Equal(2, rules.TotalCount);
        Assert.Equal(["Demo", "Opened"], rules.Items.Select(r => r.Name)); // highest priority first
        // The partial update pauses the rule and changes its points but keeps its trigger event,
        // so the active-only list then holds just the other rule.
        var paused = (await leads.UpdateRuleAsync(new DbObjectId(opened.Id), _merchant, new UpdateLeadScoringRuleRequest { IsActive = false, ScoreChange = 3 }))!;
        Assert.Equal((false, 3, "email_open"), (paused.IsActive, paused.ScoreChange, paused.TriggerEvent));
        Assert.Equal(["Demo"], (await leads.ListRulesAsync(_merchant, new ListLeadScoringRulesRequest { IsActive = true })).Items.Select(r => r.Name));

        // Nurturing campaigns start Active, so they take enrolments at once.
        var nurture = await leads.CreateCampaignAsync(_merchant, new CreateLeadNurturingCampaignRequest { Name = "Warm-up", MinScoreThreshold = 40 });
        Assert.Equal(CampaignStatus.Active, nurture.Status);
        Assert.Equal(["Warm-up"], (await leads.ListCampaignsAsync(_merchant, new ListLeadNurturingCampaignsRequest { Status = CampaignStatus.Active })).Items.Select(c => c.Name));
        // Each enrolment raises TotalEnrolled; two calls with the same empty request count as 2.
        var enrolled = await leads.EnrollLeadAsync(new DbObjectId(nurture.Id), _merchant, new EnrollLeadRequest());
        Assert.Equal((true, "Lead enrolled successfully"), (enrolled.Success, enrolled.Message));
        await leads.EnrollLeadAsync(new DbObjectId(nurture.Id), _merchant, new EnrollLeadRequest());
        Assert.Equal(2, (await leads.ListCampaignsAsync(_merchant, new ListLeadNurturingCampaignsRequest())).Items.Single().TotalEnrolled);
    }

    // ---------- automations ----------

    [Fact]
    public async Task AutomationsAreListedEditedTriggeredAndLogged()
    {
        var automations = Get<MarketingAutomationService>();
        var segment = DbObjectId.NewId();
        // New automations start as Draft; the ids come back as strings.
        var welcome = (await automations.CreateAutomationAsync(_merchant, new CreateMarketingAutomationRequest
        {
            Name = "Welcome series", AutomationType = AutomationType.Welcome, TargetSegmentId = segment, Priority = 5, Tags = ["onboarding"]
        }, _user))!;
        await automations.CreateAutomationAsync(_merchant, new CreateMarketingAutomationRequest { Name = "Cart", AutomationType = AutomationType.AbandonedCart }, _user);
        Assert.Equal((AutomationStatus.Draft, segment.ToString(), _merchant.ToString()), (welcome.Status, welcome.TargetSegmentId, welcome.OwnerMerchantId));

        // Page 1 of size 1 still reports both automations; the one with Priority 5 sorts above the
        // one with the default priority.
        var all = await automations.GetAutomationsAsync(_merchant, 1, 1);
        Assert.Equal(2, all.TotalCount);
        Assert.Equal(["Welcome series"], all.Items.Select(a => a.Name)); // highest priority first
        Assert.Equal(["Cart"], (await automations.GetAutomationsAsync(_merchant, 1, 10, automationType: AutomationType.AbandonedCart)).Items.Select(a => a.Name));
        Assert.Equal(1, (await automations.GetAutomationsAsync(_merchant, 1, 10, tags: ["onboarding"])).TotalCount);

        var id = new DbObjectId(welcome.Id);
        Assert.Null(await automations.TriggerAutomationAsync(id, _merchant, new TriggerAutomationRequest()));   // a draft does not run
        // Setting Status to Active through an update is what lets the trigger below run.
        var active = (await automations.UpdateAutomationAsync(id, _merchant, new UpdateMarketingAutomationRequest { Status = AutomationStatus.Active, Description = "3 mails" }))!;
        Assert.Equal((AutomationStatus.Active, "3 mails", "Welcome series"), (active.Status, active.Description, active.Name));
        // One run raises both the execution and success counters and stamps the last run time.
        var run = (await automations.TriggerAutomationAsync(id, _merchant, new TriggerAutomationRequest()))!;
        Assert.Equal((1, 1, 0), (run.ExecutionCount, run.SuccessCount, run.FailureCount));
        Assert.NotNull(run.LastExecutedUtc);

        // The log view reports the execution count, yet holds no log entries after the run.
        var logs = (await automations.GetAutomationLogsAsync(id, _merchant))!;
        Assert.Equal(("Welcome series", 1, 0), (logs.AutomationName, logs.TotalExecutions, logs.Logs.Count));
        Assert.True(await automations.DeleteAutomationAsync(id, _merchant));
        Assert.Null(await automations.GetAutomationAsync(id, _merchant));
    }

    // ---------- social media ----------

    [Fact]
    public async Task SocialPostsGoThroughApprovalAndPublishingAndAccountsConnect()
    {
        var social = Get<SocialMediaService>();
        var approver = DbObjectId.NewId();
        var campaign = DbObjectId.NewId();
        // Needs approval and is linked to a campaign, so the platform and campaign filters below
        // can find it.
        var post = await social.CreatePostAsync(_merchant, _user, new CreateSocialMediaPostRequest
        {
            Content = "Spring is here", Platforms = [SocialMediaPlatform.Instagram, SocialMediaPlatform.Facebook], RequiresApproval = true, CampaignId = campaign
        });
        var plain = await social.CreatePostAsync(_merchant, _user, new CreateSocialMediaPostRequest { Content = "Hello", Platforms = [SocialMediaPlatform.Twitter] });
        // The approval status stays None until the post is submitted, even when approval is
        // required.
        Assert.Equal((PostStatus.Draft, ApprovalStatus.None), (post.Status, post.ApprovalStatus));

        // A post listed for several platforms matches a filter on any one of them.
        var onInstagram = await social.ListPostsAsync(_merchant, new ListSocialMediaPostsRequest { Platform = SocialMediaPlatform.Instagram });
        Assert.Equal((1, "Spring is here"), (onInstagram.TotalCount, onInstagram.Items.Single().Content));
        Assert.Single((await social.ListPostsAsync(_merchant, new ListSocialMediaPostsRequest { CampaignId = campaign })).Items);
        var edited = await social.UpdatePostAsync(new DbObjectId(post.Id), _merchant, new UpdateSocialMediaPostRequest { Content = "Spring is finally here" });
        Assert.Equal("Spring is finally here", edited.Content);

        var id = new DbObjectId(post.Id);
        var pending = await social.SubmitForApprovalAsync(id, _merchant, _user, new SubmitForApprovalRequest());
        Assert.Equal((PostStatus.PendingApproval, ApprovalStatus.Pending), (pending.Status, pending.ApprovalStatus));
        // Approval returns the post to Draft with Approved status and records who approved it;
        // publishing is the next step.
        var approved = await social.ApprovePostAsync(id, _merchant, approver, new ApprovePostRequest());
        Assert.Equal((PostStatus.Draft, ApprovalStatus.Approved, approver.ToString()), (approved.Status, approved.ApprovalStatus, approved.ApprovedByUserId));
        var published = await social.PublishPostAsync(id, _merchant, new PublishPostRequest());
        Assert.Equal(PostStatus.Published, published.Status);
        Assert.NotNull(published.PublishedOnUtc);

        var second = await social.CreatePostAsync(_merchant, _user, new CreateSocialMediaPostRequest { Content = "Off-brand", RequiresApproval = true });
        await social.SubmitForApprovalAsync(new DbObjectId(second.Id), _merchant, _user, new SubmitForApprovalRequest());
        // Rejection sets both statuses to Rejected and keeps the reason.
        var rejected = await social.RejectPostAsync(new DbObjectId(second.Id), _merchant, approver, new RejectPostRequest { Reason = "tone" });
        Assert.Equal((PostStatus.Rejected, ApprovalStatus.Rejected, "tone"), (rejected.Status, rejected.ApprovalStatus, rejected.RejectionReason));

        Assert.True(await social.DeletePostAsync(new DbObjectId(plain.Id), _merchant));
        Assert.Null(await social.GetPostByIdAsync(new DbObjectId(plain.Id), _merchant));

        var account = await social.ConnectAccountAsync(_merchant, new ConnectSocialAccountRequest
        {
            Platform = SocialMediaPlatform.LinkedIn, AccountName = "Shop", AccountHandle = "@shop", AccessToken = "tok"
        });
        Assert.True(account.IsConnected);
        // The token expiry is set about 60 days ahead; the one-day margin either side absorbs the
        // test's running time.
        Assert.InRange(account.TokenExpiresUtc!.Value, DateTime.UtcNow.AddDays(59), DateTime.UtcNow.AddDays(61));
        Assert.True(await social.DisconnectAccountAsync(new DbObjectId(account.Id), _merchant));
        // Disconnecting keeps the account listed but not connected; the raw document read next
        // shows the stored token emptied.
        Assert.Equal([("@shop", false)], (await social.GetAccountsAsync(_merchant)).Select(a => (a.AccountHandle, a.IsConnected)));
        Assert.Equal("", (await _db.GetQuery<SocialMediaAccount>().Where(a => a.OwnerMerchantId == _merchant).SingleOrDefaultAsync())!.AccessToken);
    }

    // ---------- literal budgets, dashboard and reports ----------

    [Fact]
    public async Task BudgetsDashboardAndReportsAreBuiltFromTheRequestAndLiterals()
    {
        // A new budget has its whole amount remaining and 0% used.
        var budget = await Get<BudgetService>().CreateBudgetAsync(_merchant, new CreateBudgetRequest { BudgetName = "Q2", Period = "quarterly", TotalBudget = 1000m });
        Assert.Equal(("Q2", 1000m, 0m), (budget.BudgetName, budget.RemainingAmount, budget.UtilizationPercentage));
        // The listing returns a fixed sample budget, not the one created above.
        Assert.Equal("Q1 2025 Marketing", (await Get<BudgetService>().ListBudgetsAsync(_merchant, new ListBudgetsRequest())).Items.Single().BudgetName);
        // Only the budget id and the day count come from the request; the projection and depletion
        // figures are fixed, with one forecast point per day.
        var forecast = await Get<BudgetService>().GetBudgetForecastAsync(_merchant, new BudgetForecastRequest { BudgetId = "b1", ForecastDays = 30 });
        Assert.Equal(("b1", 56000m, true, 22, 30), (forecast.BudgetId, forecast.ProjectedSpend, forecast.WillExceedBudget, forecast.DaysUntilDepletion, forecast.ForecastData.Count));

        var start = new DateTime(2025, 1, 1);
        // The revenue and top campaign are fixed, and the period start is echoed back from the
        // argument.
        var dashboard = await Get<ExecutiveDashboardService>().GetDashboardAsync(_merchant, start, null);
        Assert.Equal((125000m, start, "Summer Sale"), (dashboard.TotalRevenue, dashboard.PeriodStart, dashboard.TopPerformingCampaigns.Single().CampaignName));
        Assert.Equal("last-touch", (await Get<ExecutiveDashboardService>().GetRevenueAttributionAsync(_merchant, new RevenueAttributionRequest())).AttributionModel);

        var reports = Get<ReportingService>();
        // The download URL is built from the new report id, and the file name starts with the
        // report type.
        var export = await reports.ExportReportAsync(_merchant, new ExportReportRequest { ReportType = "campaign", Format = "csv" });
        Assert.Equal($"/api/reports/download/{export.ReportId}", export.DownloadUrl);
        Assert.StartsWith("campaign_report_", export.FileName);
        var scheduled = await reports.CreateScheduledReportAsync(_merchant, new CreateScheduledReportRequest { ReportName = "Weekly", Schedule = "0 9 * * MON", Recipients = ["a@b.c"] });
        Assert.Equal(("Weekly", true), (scheduled.ReportName, scheduled.IsActive));
        Assert.Single((await reports.ListScheduledReportsAsync(_merchant, new ListScheduledReportsRequest())).Items);
        // Columns are the metrics followed by the dimensions, and the result always holds a single
        // row.
        var custom = await reports.GenerateCustomReportAsync(_merchant, new CustomReportRequest { ReportName = "Mine", Metrics = ["revenue"], Dimensions = ["campaign"] });
        Assert.Equal(["revenue", "campaign"], custom.Columns);
        Assert.Equal(1, custom.TotalRows);
    }

    // ---------- rules ----------

    [Theory]
    [InlineData(80, "A", EngagementLevel.High)]
    [InlineData(79, "B", EngagementLevel.High)]
    [InlineData(70, "B", EngagementLevel.High)]
    [InlineData(69, "B", EngagementLevel.Medium)]
    [InlineData(60, "B", EngagementLevel.Medium)]
    [InlineData(59, "C", EngagementLevel.Medium)]
    [InlineData(40, "C", EngagementLevel.Medium)]
    [InlineData(39, "D", EngagementLevel.Low)]
    [InlineData(20, "D", EngagementLevel.Low)]
    [InlineData(19, "F", EngagementLevel.Low)]
    [InlineData(-5, "F", EngagementLevel.Low)]
    public async Task LeadsAreGradedAtEightySixtyFortyTwentyAndEngagedAtSeventyAndForty(int score, string grade, EngagementLevel engagement)
    {
        // A new lead per case, so the total equals the one change. Grades: A from 80, B 60 to 79,
        // C 40 to 59, D 20 to 39, F below 20, negatives included. Engagement: High from 70, Medium
        // 40 to 69, Low below 40.
        var result = (await Get<LeadScoringService>().UpdateLeadScoreAsync(DbObjectId.NewId(), _merchant, new UpdateLeadScoreRequest { ScoreChange = score }))!;
        Assert.Equal((score, grade, engagement), (result.TotalScore, result.Grade, result.EngagementLevel));
    }

    [Fact]
    public async Task RecordsBelongToTheirMerchant()
    {
        var campaign = await NewCampaign("Mine", CampaignChannelType.Email);
        var segment = await Get<CustomerSegmentService>().CreateAsync(new CreateCustomerSegmentRequest { Name = "Mine", CriteriaJson = "{}" }, _merchant, _user);
        var template = await Get<EmailTemplateService>().CreateAsync(_merchant, _user, new CreateEmailTemplateRequest { Name = "Mine", HtmlContent = "x" });

        // Each call by the other merchant returns null or false instead of throwing, and changes
        // nothing.
        Assert.Null(await Get<CampaignService>().GetByIdAsync(campaign.Id, _otherMerchant));
        Assert.Null(await Get<CampaignService>().UpdateStatusAsync(campaign.Id, CampaignExecutionStatus.Cancelled, _otherMerchant, _user));
        Assert.Null(await Get<ABTestService>().CreateABTestAsync(campaign.Id, _otherMerchant, new CreateABTestRequest { Name = "t" }, _user));
        Assert.Null(await Get<CampaignAnalyticsService>().GetCampaignAnalyticsAsync(campaign.Id, _otherMerchant));
        Assert.False(await Get<CustomerSegmentService>().DeleteAsync(segment.Id, _otherMerchant));
        Assert.Null(await Get<EmailTemplateService>().CloneAsync(new DbObjectId(template.Id), _otherMerchant, _user, new CloneEmailTemplateRequest { NewName = "Stolen" }));
        // the other merchant may use the same segment name
        await Get<CustomerSegmentService>().CreateAsync(new CreateCustomerSegmentRequest { Name = "Mine", CriteriaJson = "{}" }, _otherMerchant, _user);
        // The cancel attempt by the other merchant left the status at Draft.
        Assert.Equal(CampaignExecutionStatus.Draft, (await Get<CampaignService>().GetByIdAsync(campaign.Id, _merchant))!.Status);
    }

    [Fact]
    public async Task ASegmentNameIsTakenOnceAndAStaticSegmentRefreshesOnlyWhenForced()
    {
        var segments = Get<CustomerSegmentService>();
        // IsDynamic is not set, so this segment is static.
        var fixedOne = await segments.CreateAsync(new CreateCustomerSegmentRequest { Name = "VIP", CriteriaJson = "{}" }, _merchant, _user);

        // Names are unique per merchant; a second "VIP" for the same merchant throws with this
        // exact message.
        var duplicate = await Assert.ThrowsAsync<InvalidOperationException>(() =>
            segments.CreateAsync(new CreateCustomerSegmentRequest { Name = "VIP", CriteriaJson = "{}" }, _merchant, _user));
        Assert.Equal("Segment with name 'VIP' already exists", duplicate.Message);
        // A static segment refuses a refresh unless forceRefresh is passed.
        await Assert.ThrowsAsync<InvalidOperationException>(() => segments.RefreshSegmentAsync(fixedOne.Id, _merchant));
    }

    [Fact]
    public async Task AnABTestIsOnePerCampaignAndItsWinnerIsExactlyAOrB()
    {
        var tests = Get<ABTestService>();
        var campaign = await NewCampaign("One test", CampaignChannelType.Email);
        // Without an existing campaign for the merchant, no test is created.
        Assert.Null(await tests.CreateABTestAsync(DbObjectId.NewId(), _merchant, new CreateABTestRequest { Name = "no campaign" }, _user));
        Assert.NotNull(await tests.CreateABTestAsync(campaign.Id, _merchant, new CreateABTestRequest { Name = "first" }, _user));
        // A campaign takes one A/B test; the second attempt returns null.
        Assert.Null(await tests.CreateABTestAsync(campaign.Id, _merchant, new CreateABTestRequest { Name = "second" }, _user));

        // Only the exact strings "A" and "B" are accepted; lower case, leading space, longer names
        // and empty all return null and leave the test untouched.
        foreach (var invalid in new[] { "a", " A", "VariantA", "" })
            Assert.Null(await tests.DeclareWinnerAsync(campaign.Id, _merchant, new DeclareWinnerRequest { WinningVariant = invalid }));
        var test = (await tests.GetABTestAsync(campaign.Id, _merchant))!;
        Assert.Equal(ABTestStatus.Draft, test.Status);
        Assert.Null(test.WinningVariant);
    }

    [Fact]
    public async Task PostsChangeStateOnlyThroughTheirWorkflow()
    {
        var social = Get<SocialMediaService>();
        var needsApproval = await social.CreatePostAsync(_merchant, _user, new CreateSocialMediaPostRequest { Content = "x", RequiresApproval = true });
        var free = await social.CreatePostAsync(_merchant, _user, new CreateSocialMediaPostRequest { Content = "y" });
        var id = new DbObjectId(needsApproval.Id);

        // Published, PendingApproval and Rejected can only be reached through publish, submit and
        // reject; setting them through an update throws.
        foreach (var status in new[] { PostStatus.Published, PostStatus.PendingApproval, PostStatus.Rejected })
            await Assert.ThrowsAsync<InvalidOperationException>(() => social.UpdatePostAsync(id, _merchant, new UpdateSocialMediaPostRequest { Status = status }));
        await Assert.ThrowsAsync<InvalidOperationException>(() => social.PublishPostAsync(id, _merchant, new PublishPostRequest()));          // not approved
        await Assert.ThrowsAsync<InvalidOperationException>(() => social.ApprovePostAsync(id, _merchant, _user, new ApprovePostRequest()));    // not submitted
        // A post that does not need approval cannot be submitted for it.
        await Assert.ThrowsAsync<InvalidOperationException>(() => social.SubmitForApprovalAsync(new DbObjectId(free.Id), _merchant, _user, new SubmitForApprovalRequest()));

        // Without the approval requirement a draft publishes directly, but only once, and a
        // published post cannot be set back to Draft.
        Assert.Equal(PostStatus.Published, (await social.PublishPostAsync(new DbObjectId(free.Id), _merchant, new PublishPostRequest())).Status);
        await Assert.ThrowsAsync<InvalidOperationException>(() => social.PublishPostAsync(new DbObjectId(free.Id), _merchant, new PublishPostRequest()));
        await Assert.ThrowsAsync<InvalidOperationException>(() => social.UpdatePostAsync(new DbObjectId(free.Id), _merchant, new UpdateSocialMediaPostRequest { Status = PostStatus.Draft }));

        // content edited after approval needs a new approval before it is published
        await social.SubmitForApprovalAsync(id, _merchant, _user, new SubmitForApprovalRequest());
        await social.ApprovePostAsync(id, _merchant, DbObjectId.NewId(), new ApprovePostRequest());
        // Editing the content resets the approval to None, so the approved state no longer covers
        // the new text and publishing throws.
        Assert.Equal(ApprovalStatus.None, (await social.UpdatePostAsync(id, _merchant, new UpdateSocialMediaPostRequest { Content = "changed" })).ApprovalStatus);
        await Assert.ThrowsAsync<InvalidOperationException>(() => social.PublishPostAsync(id, _merchant, new PublishPostRequest()));
    }

    [Fact]
    public async Task OnlyAnActiveNurturingCampaignTakesEnrolments()
    {
        var leads = Get<LeadScoringService>();
        // Inserted directly because campaigns created through the service start Active.
        var paused = new LeadNurturingCampaign { OwnerMerchantId = _merchant, Name = "Paused", Status = CampaignStatus.Paused, CreatedOnUtc = DateTime.UtcNow };
        await _db.GetQuery<LeadNurturingCampaign>().InsertOneAsync(paused);

        // Both failures come back in the result rather than as exceptions.
        Assert.Equal((false, "Campaign is not active"), Result(await leads.EnrollLeadAsync(paused.Id, _merchant, new EnrollLeadRequest())));
        Assert.Equal((false, "Campaign not found"), Result(await leads.EnrollLeadAsync(DbObjectId.NewId(), _merchant, new EnrollLeadRequest())));
        // The refused enrolment left the count at 0.
        Assert.Equal(0, (await leads.ListCampaignsAsync(_merchant, new ListLeadNurturingCampaignsRequest { Status = CampaignStatus.Paused })).Items.Single().TotalEnrolled);

        static (bool, string) Result(EnrollLeadResponse r) => (r.Success, r.Message);
    }
}
