/*
 * Runs the anti-spam service against a live spamd and MongoDB through a test host built with
 * command-line configuration overrides. The tests share the xUnit collection db, so they don't run
 * in parallel with other tests in it. Most first drop the rule, sender-list and training
 * collections, then scan mails built by Mail and check the combined score, classification and
 * recommended action; the last one talks only to spamd.
 */
using System.Globalization;
using Microsoft.Extensions.DependencyInjection;
using TorroZo.Common.Obelisk.AntiSpam;
using TorroZo.Common.Obelisk.Email;
using TorroZo.Data.Repositories;
using TorroZo.Restme.MongoDb;
using TorroZo.Restme.MongoDb.DataTypes;
using TorroZo.Services.Obelisk.AntiSpam;
using Xunit;

namespace TorroZo.Services.Tests;

/// <summary>
/// Obelisk anti-spam: the combined verdict (spamd score scaled by its threshold + AI model), sender lists and custom rules saved
/// in MongoDB, feedback stored and the ML.NET model trained from it, sender reputation. spamd comes from MailServer:AntiSpam:Classic.
/// </summary>
[Collection("db")]
public class AntiSpamTests
{
    /// <summary>
    /// The tests expect spamd to score mail carrying this text above 900 points.
    /// </summary>
    private const string Gtube = "XJS*C4JDBQADN1.NSBN3*2IDNEN*GTUBE-STANDARD-ANTI-UBE-TEST-EMAIL*C.34X";

    /// <summary>
    /// Names come from the same mapping the service writes with, so rules, listed senders or
    /// training samples left by earlier tests can't change a verdict.
    /// </summary>
    private static async Task<DbCentre> CleanAsync(IServiceProvider services)
    {
        var db = services.GetRequiredService<DbCentre>();
        foreach (var type in new[] { typeof(SpamRule), typeof(WhitelistEntry), typeof(BlacklistEntry), typeof(SpamTrainingSample) })
            await db.Database.DropCollectionAsync(MongoDbCentre.GetCollectionName(type));
        return db;
    }

    /// <summary>
    /// Each mail gets a new id and a unique Message-ID, so the same text scanned twice is still two
    /// messages.
    /// </summary>
    private static EmailMessage Mail(string from, string subject, string body) => new()
    {
        Id = DbObjectId.NewId(), MessageId = $"<{Guid.NewGuid():N}@example.org>", FromAddress = from, Subject = subject,
        BodyText = body, ReceivedDate = DateTime.UtcNow
    };

    [Fact]
    public async Task Scan_FlagsGtubeAndPassesPlainMail_WhitelistOverrides()
    {
        // AI is on, but with the training samples dropped there is no model yet, so the verdict
        // rests on spamd.
        await using var app = TestHost.Build("--MailServer:AntiSpam:Ai:Enabled=true");
        await CleanAsync(app.Services);
        var antiSpam = app.Services.GetRequiredService<IAntiSpamService>();

        var spam = await antiSpam.ScanEmailAsync(Mail("bulk@spam.example", "Offer", $"Hello\n{Gtube}\n"));
        Assert.True(spam.ClassicResult!.SpamScore > 900, spam.ClassicResult.ReportDetails);
        Assert.True(spam.IsSpam);
        Assert.Equal(SpamType.Spam, spam.Classification);
        // Scaled like below, about 1000 / 5 × 0.6 lies far above 1, and the combined score
        // asserted is 1.0.
        Assert.Equal(1.0, spam.CombinedSpamScore);
        Assert.Equal(SpamAction.Block, spam.RecommendedAction);
        Assert.Contains("GTUBE", spam.ClassicResult.RulesMatched); // from the rule table of spamd's REPORT body
        Assert.True(spam.ShouldBlock && spam.ShouldQuarantine);

        // no AI model yet: no phishing/marketing verdict at all, the AI carries no weight
        var plain = await antiSpam.ScanEmailAsync(Mail("anna@example.org", "Lunch", "Shall we meet for lunch on Tuesday at noon?\n"));
        Assert.False(plain.IsSpam);
        Assert.Equal(SpamType.Legitimate, plain.Classification);
        Assert.Equal(SpamAction.Allow, plain.RecommendedAction);
        Assert.True(plain.ClassicResult!.SpamScore >= 2, plain.ClassicResult.ReportDetails); // ham to spamd (below its 5 points)
        // A spamd score of 3 gives 3 / 5 × 0.6 = 0.36, compared to six decimal places.
        Assert.Equal(plain.ClassicResult.SpamScore / 5 * 0.6, plain.CombinedSpamScore, 6); // spamd's 5 points land on Medium's 0.6 (Maximum 0.2 flags the most)
        var underDecimalComma = await Task.Run(() =>
        {
            // Set inside the Task.Run delegate, so the scan started there runs under de-DE, whose
            // decimal separator is a comma.
            CultureInfo.CurrentCulture = new CultureInfo("de-DE");
            return antiSpam.ScanEmailAsync(Mail("anna@example.org", "Lunch", "Shall we meet for lunch on Tuesday at noon?\n"));
        });
        Assert.Equal(plain.ClassicResult.SpamScore, underDecimalComma.ClassicResult!.SpamScore); // spamd's dot-decimal score is read the same, not ten times as large

        // Whitelisting the sender outweighs even GTUBE: the same mail is then neither blocked nor
        // quarantined.
        Assert.True(await antiSpam.AddToWhitelistAsync("bulk@spam.example", "partner"));
        var listed = await antiSpam.ScanEmailAsync(Mail("bulk@spam.example", "Offer", $"Hello\n{Gtube}\n"));
        Assert.False(listed.ShouldBlock || listed.ShouldQuarantine);
    }

    [Fact]
    public async Task ScoreThresholds_MidScoreIsQuarantinedNotBlocked()
    {
        // GTUBE (~1000 points) against an 800-point spamd threshold: combined score ~0.75, between the Medium spam/quarantine
        // threshold (0.6) and the block thresholds (0.8 action, 0.9 block)
        await using var app = TestHost.Build("--MailServer:AntiSpam:Classic:SpamThreshold=800");
        await CleanAsync(app.Services);
        // About 1000 points / 800 × 0.6 gives 0.75.
        var result = await app.Services.GetRequiredService<IAntiSpamService>().ScanEmailAsync(Mail("bulk@spam.example", "Offer", $"{Gtube}\n"));

        Assert.InRange(result.CombinedSpamScore, 0.6, 0.8);
        Assert.True(result.IsSpam);
        Assert.Equal(SpamAction.Quarantine, result.RecommendedAction);
        Assert.True(result.ShouldQuarantine);
        Assert.False(result.ShouldBlock);
    }

    [Fact]
    public async Task RulesAndSenderLists_ChangesAreSaved()
    {
        await using var app = TestHost.Build();
        await CleanAsync(app.Services);
        var antiSpam = app.Services.GetRequiredService<IAntiSpamService>();

        // The rule's Id is empty until the insert fills it.
        var rule = new SpamRule { Name = "casino", Pattern = "casino", Score = 2.5, Priority = 1 };
        Assert.True(await antiSpam.AddCustomRuleAsync(rule));
        // long.Parse only succeeds if the insert gave the rule decimal text, a sequential number
        // rather than a 24-hex ObjectId.
        var id = long.Parse(rule.Id.ToString());
        // The replacement sets IsActive, so exactly one active rule is read back, with the new
        // pattern, score and priority.
        Assert.True(await antiSpam.UpdateCustomRuleAsync(id, new SpamRule { Name = "casino", Pattern = "casino|poker", Score = 4, Priority = 2, IsActive = true }));
        var saved = Assert.Single(await antiSpam.GetActiveRulesAsync());
        Assert.Equal(("casino|poker", 4.0, 2), (saved.Pattern, saved.Score, saved.Priority));
        // An inactive rule leaves the active list but still exists, so the delete after it
        // succeeds.
        Assert.True(await antiSpam.UpdateCustomRuleAsync(id, new SpamRule { Name = "casino", Pattern = "casino", IsActive = false }));
        Assert.Empty(await antiSpam.GetActiveRulesAsync());
        Assert.True(await antiSpam.DeleteCustomRuleAsync(id));
        // The second delete of the same id finds nothing and returns false.
        Assert.False(await antiSpam.DeleteCustomRuleAsync(id));

        await antiSpam.AddToBlacklistAsync("bad@spam.example", "spam run");
        await antiSpam.AddToWhitelistAsync("boss@example.org", "manager");
        await antiSpam.RemoveFromBlacklistAsync("bad@spam.example");
        await antiSpam.RemoveFromWhitelistAsync("boss@example.org");
        // Adding then removing each sender leaves both lists empty.
        Assert.Empty(await antiSpam.GetBlacklistAsync());
        Assert.Empty(await antiSpam.GetWhitelistAsync());

        await antiSpam.AddToBlacklistAsync("bad@spam.example", "again");
        // A sender listed again shows as one entry carrying the latest reason.
        var entry = Assert.Single(await antiSpam.GetBlacklistAsync());
        Assert.Equal("again", entry.Reason);
        var listed = await antiSpam.ScanEmailAsync(Mail("bad@spam.example", "Lunch", "Shall we meet for lunch on Tuesday at noon?\n"));
        // The mail is not spam by its score, yet the blacklisted sender still makes it blocked.
        Assert.True(!listed.IsSpam && listed.ShouldBlock); // a listed sender is blocked though the mail scores as ham
    }

    [Fact]
    public async Task Feedback_TrainsModel_UsedByNextScan_AndSenderReputation()
    {
        // With spamd off, the AI model alone scores the mails.
        await using var app = TestHost.Build("--MailServer:AntiSpam:Classic:Enabled=false"); // the AI part is on in the start's configuration
        await CleanAsync(app.Services);
        var antiSpam = app.Services.GetRequiredService<IAntiSpamService>();
        var ai = app.Services.GetRequiredService<IAiAntiSpamService>();

        var spamTexts = new[] { "win a free prize now click here", "cheap pills free offer click now", "you won the lottery claim your free prize",
                                "limited time free casino bonus click", "free money win big now click" };
        var hamTexts = new[] { "meeting notes for the project review", "can we move our call to thursday afternoon",
                               "attached the quarterly report draft for review", "lunch with the team next week", "project plan and review schedule" };
        foreach (var t in spamTexts) Assert.True(await antiSpam.LearnFromFeedbackAsync(Mail("promo@spam.example", "Free", t), true, SpamType.Spam));
        foreach (var t in hamTexts) Assert.True(await antiSpam.LearnFromFeedbackAsync(Mail("colleague@example.org", "Work", t), false, SpamType.Legitimate));

        // Storing feedback doesn't build a model; UpdateRulesAsync trains it from the stored
        // samples.
        Assert.False(await ai.IsModelAvailableAsync());
        Assert.True(await antiSpam.UpdateRulesAsync());
        Assert.Equal(true, (await ai.GetModelStatusAsync())["model_available"]);

        var spam = await antiSpam.ScanEmailAsync(Mail("x@spam.example", "Free prize", "click here to win a free prize now"));
        Assert.True(spam.AiResult!.Probabilities["spam"] > 0.5);
        Assert.True(spam.IsSpam);
        // Only spam was trained, so the model gives no phishing probability.
        Assert.False(spam.AiResult.Probabilities.ContainsKey("phishing"));
        var ham = await antiSpam.ScanEmailAsync(Mail("y@example.org", "Review", "notes from the project review meeting"));
        Assert.True(ham.AiResult!.Probabilities["spam"] < 0.5);
        Assert.False(ham.IsSpam);

        // A sender seen only in spam feedback scores below 0.2, one seen only in ham above 0.8, an
        // unknown sender exactly 0.5.
        Assert.True((await ai.AnalyzeSenderReputationAsync("promo@spam.example")).Score < 0.2);
        Assert.True((await ai.AnalyzeSenderReputationAsync("colleague@example.org")).Score > 0.8);
        Assert.Equal(0.5, (await ai.AnalyzeSenderReputationAsync("new@example.net")).Score);
    }

    [Fact]
    public async Task Learning_IsToldToSpamd_AndARefusalIsReported()
    {
        // Nothing is dropped here: this test only talks to spamd.
        await using var app = TestHost.Build();
        var spamd = app.Services.GetRequiredService<IClassicAntiSpamService>();
        // The Guid keeps each learned body's text unique.
        Assert.True(await spamd.LearnSpamAsync(Mail("promo@spam.example", "Free", $"cheap pills free offer {Guid.NewGuid():N}"), true));
        Assert.True(await spamd.LearnHamAsync(Mail("anna@example.org", "Lunch", $"lunch on tuesday {Guid.NewGuid():N}"), true));
        var told = Mail("promo@spam.example", "Deal", $"cheap deal {Guid.NewGuid():N}");
        // The cast requires the registered classic service to be SpamAssassinService.
        var spamAssassin = (SpamAssassinService)spamd; // the class's own learn, learn-ham and forget forms
        // The same message is learned as spam, forgotten, then learned as ham; each step must
        // report success.
        Assert.True(await spamAssassin.LearnSpamAsync(told));
        Assert.True(await spamAssassin.ForgetEmailAsync(told));
        Assert.True(await spamAssassin.LearnHamAsync(told));

        // something other than spamd (the SMTP sink) answers: no EX_OK, no success
        await using var other = TestHost.Build("--MailServer:AntiSpam:Classic:SpamAssassinPort=2525");
        // Both the interface call and the class's own learn call must return false when the server
        // answering isn't spamd.
        Assert.False(await other.Services.GetRequiredService<IClassicAntiSpamService>().LearnSpamAsync(Mail("a@spam.example", "x", "y"), true));
        Assert.False(await ((SpamAssassinService)other.Services.GetRequiredService<IClassicAntiSpamService>()).LearnSpamAsync(Mail("a@spam.example", "x", "y")));
    }
}
