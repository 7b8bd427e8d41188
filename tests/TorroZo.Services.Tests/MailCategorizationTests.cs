/*
 * Tests EmailCategorizationService on MongoDB. Before each test, the training rows, categories,
 * tags and messages collections are dropped. Training rows go in through SaveTrainingDataAsync and
 * UpdateModelAsync trains on them; CategorizeEmailAsync then uses the model, or the keyword rules
 * while no model is available. The last test stores messages, categorises them, and reads
 * categories, tags and statistics back through the service's queries.
 */
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.DependencyInjection;
using TorroZo.Common.Obelisk.Email;
using TorroZo.Data.Repositories;
using TorroZo.Restme.MongoDb;
using TorroZo.Restme.MongoDb.DataTypes;
using TorroZo.Services.Obelisk.AiCategorization;
using Xunit;

namespace TorroZo.Services.Tests;

/// <summary>
/// Obelisk AI categorisation: labelled messages saved as training rows in MongoDB, the ML.NET model trained on them and
/// used to categorise new mail, the keyword rules used while no model exists, recategorisation; categories, tags and the
/// category of each message stored in MongoDB and read back.
/// </summary>
[Collection("db")]
public class MailCategorizationTests : IAsyncLifetime
{
    private WebApplication _app = null!;
    private DbCentre _db = null!;

    /// <summary>
    /// The interface is resolved on each access. The first test shows it is the same instance as
    /// the EmailCategorizationService registration, so casting it or resolving the concrete type
    /// reaches the same state.
    /// </summary>
    private IEmailCategorizationService Categorization => _app.Services.GetRequiredService<IEmailCategorizationService>();

    public async Task InitializeAsync()
    {
        _app = TestHost.Build();
        _db = _app.Services.GetRequiredService<DbCentre>();
        foreach (var type in new[] { typeof(AiTrainingData), typeof(EmailCategory), typeof(EmailTag), typeof(EmailMessage) })
            await _db.Database.DropCollectionAsync(MongoDbCentre.GetCollectionName(type));
    }

    public async Task DisposeAsync() => await _app.DisposeAsync();

    /// <summary>
    /// Static, so every message built by Mail in this class shares one mailbox.
    /// </summary>
    private static readonly DbObjectId MailboxId = DbObjectId.NewId();

    /// <summary>
    /// Builds an unsaved message with a new id. The first two tests categorise such messages
    /// without inserting them.
    /// </summary>
    private static EmailMessage Mail(string subject, string body) => new()
    {
        Id = DbObjectId.NewId(), MailboxId = MailboxId, Subject = subject, BodyText = body, FromAddress = "someone@example.org"
    };

    // Categories the keyword rules never give, so a right answer can only come from the model
    private static readonly Dictionary<EmailCategoryType, string[]> Labelled = new()
    {
        [EmailCategoryType.Travel] = ["Your flight itinerary", "Boarding pass for gate 12", "Hotel check-in confirmed",
            "Airport transfer booked", "Seat upgrade on your flight"],
        [EmailCategoryType.Finance] = ["Invoice due this month", "Your bank statement is ready", "Payment received, thank you",
            "Tax refund issued", "Credit card balance reminder"],
        [EmailCategoryType.Newsletter] = ["Weekly digest: top stories", "This week in science digest", "Monthly newsletter edition",
            "Read the latest digest stories", "Newsletter: editor's picks"],
        [EmailCategoryType.Shopping] = ["Your order has shipped", "Parcel out for delivery", "Order confirmation and receipt",
            "Track your parcel delivery", "Items in your basket"]
    };

    [Fact]
    public async Task Labelled_messages_train_a_model_that_categorises_new_mail()
    {
        // 4 categories x 5 texts x 5 copies = 100 rows, the least the model update accepts
        foreach (var (type, texts) in Labelled)
            foreach (var text in texts)
                for (var i = 0; i < 5; i++)
                    await Categorization.SaveTrainingDataAsync(Mail(text, $"{text} ({i})"), type);
        // Each SaveTrainingDataAsync call stores one labelled row, so Finance has 5 texts times 5
        // copies, which is 25.
        var rows = await _db.GetQuery<AiTrainingData>().ToListAsync();
        Assert.Equal(100, rows.Count);
        Assert.Equal(25, rows.Count(r => r.CategoryType == EmailCategoryType.Finance));

        var service = _app.Services.GetRequiredService<EmailCategorizationService>(); // registered as itself too, the same instance
        Assert.Same(Categorization, service);
        // With 100 rows the update trains a model and returns true.
        Assert.True(await service.UpdateModelAsync());
        Assert.True(await service.IsModelAvailableAsync());

        // The subject and body share words such as boarding pass and hotel check-in with the
        // Travel training texts.
        var travel = Mail("Flight to Lisbon", "Your boarding pass and hotel check-in details");
        var category = await Categorization.CategorizeEmailAsync(travel);
        Assert.Equal(EmailCategoryType.Travel, category.CategoryType);
        Assert.Equal(travel.Id, category.EmailMessageId);
        // A model answer is expected to carry a confidence of exactly 0.8.
        Assert.Equal(0.8, category.Confidence);
        Assert.Equal(EmailCategoryType.Finance,
            (await Categorization.CategorizeEmailAsync(Mail("Statement", "Your invoice payment is due"))).CategoryType);
        Assert.Equal(EmailCategoryType.Shopping,
            (await Categorization.CategorizeEmailAsync(Mail("Shipped", "Track your order parcel"))).CategoryType);

        var metrics = await Categorization.GetModelMetricsAsync();
        // The metrics dictionary reports the 100 rows, an accuracy above 0.9 and the time of the
        // last training.
        Assert.Equal(100, metrics["training_samples"]);
        Assert.True((double)metrics["accuracy"] > 0.9);
        Assert.IsType<DateTime>(metrics["last_training"]);
    }

    [Fact]
    public async Task Without_a_model_keyword_rules_categorise_each_message_of_a_mailbox()
    {
        // This cast works because the interface and the concrete registration are the same
        // instance.
        var service = (EmailCategorizationService)Categorization;
        await Categorization.SaveTrainingDataAsync(Mail("Flight", "boarding"), EmailCategoryType.Travel);
        Assert.False(await service.UpdateModelAsync()); // fewer than 100 rows: no model
        Assert.False(await service.IsModelAvailableAsync());
        // With no model the metrics still include accuracy, at 0.0.
        Assert.Equal(0.0, (await Categorization.GetModelMetricsAsync())["accuracy"]);

        var work = Mail("Client meeting", "Project review with the customer at the office");
        var sale = Mail("Special offer", "Big sale: discount on every deal");
        // No keywords match here, and the expected answer for it is Focus.
        var plain = Mail("Hello", "See you");
        var tie = Mail("Meeting", "the project"); // Focus and Work both score 2: the first type wins
        var categories = new List<EmailCategory>();
        foreach (var mail in new[] { work, sale, plain, tie })
            categories.Add(await Categorization.CategorizeEmailAsync(mail));

        // One category comes back per message, in call order, each linked by its message id.
        Assert.Equal([work.Id, sale.Id, plain.Id, tie.Id], categories.Select(c => c.EmailMessageId!.Value));
        Assert.Equal([EmailCategoryType.Work, EmailCategoryType.Marketing, EmailCategoryType.Focus, EmailCategoryType.Focus],
            categories.Select(c => c.CategoryType));
        // A keyword answer has confidence 0.6, Tags lists matched keywords separated by commas,
        // and Probabilities reads Type:score.
        Assert.Equal(0.6, categories[0].Confidence);
        Assert.Contains("meeting", categories[0].Tags.Split(','));
        Assert.Equal("Work:0.6", categories[0].Probabilities);

        // A manual recategorisation takes the chosen type with confidence 1.0.
        var moved = await Categorization.RecategorizeEmailAsync(sale, EmailCategoryType.Promotion);
        Assert.Equal((EmailCategoryType.Promotion, 1.0, sale.Id), (moved.CategoryType, moved.Confidence, moved.EmailMessageId!.Value));
    }

    [Fact]
    public async Task Categories_tags_and_the_category_of_each_message_are_stored_and_read_back()
    {
        var service = _app.Services.GetRequiredService<EmailCategorizationService>();
        // These messages are inserted, because the queries below read stored messages.
        // InsertOneAsync returns the message with its Id set.
        var work = await _db.GetQuery<EmailMessage>().InsertOneAsync(new EmailMessage { Subject = "Client meeting", BodyText = "Project review at the office" });
        var sale = await _db.GetQuery<EmailMessage>().InsertOneAsync(new EmailMessage { Subject = "Special offer", BodyText = "Big sale: discount" });
        var plain = await _db.GetQuery<EmailMessage>().InsertOneAsync(new EmailMessage { Subject = "Hello", BodyText = "See you" });
        foreach (var mail in new[] { work, sale, plain })
            await Categorization.CategorizeEmailAsync(mail);
        await Categorization.RecategorizeEmailAsync(sale, EmailCategoryType.Promotion); // replaces its Marketing category

        Assert.Equal(work.Id, Assert.Single(await service.GetEmailsByTypeAsync(EmailCategoryType.Work)).Id);
        Assert.Empty(await service.GetEmailsByTypeAsync(EmailCategoryType.Marketing));
        Assert.Equal(sale.Id, Assert.Single(await service.GetEmailsByTypeAsync(EmailCategoryType.Promotion)).Id);
        var stats = await service.GetCategorizationStatsAsync();
        // 3 messages in total: 1 Focus (plain), 2 Other (work and sale), 1 Promotion after the
        // move, and meeting as a tag once.
        Assert.Equal((3, 1, 2, 1, 1), (stats.TotalEmails, stats.FocusEmails, stats.OtherEmails, stats.CategoryCounts[EmailCategoryType.Promotion], stats.TagCounts["meeting"]));

        // The catalogue category has type Work. The work message was never given its id, yet it is
        // found below, so the lookup goes by the category's type.
        var category = await service.CreateCategoryAsync("Office", "work mail", EmailCategoryType.Work);
        Assert.Equal("Office", Assert.Single(await service.GetCategoriesAsync()).Name); // the catalogue only, not the messages' categories
        Assert.Equal(work.Id, Assert.Single(await service.GetEmailsByCategoryAsync(category.Id)).Id);
        Assert.True(await service.UpdateCategoryAsync(category.Id, new EmailCategory { Name = "Desk", CategoryType = EmailCategoryType.Work }));
        Assert.Equal("Desk", (await service.GetCategoryAsync(category.Id))!.Name);
        Assert.True(await service.DeleteCategoryAsync(category.Id));
        // Deleting an already deleted category returns false.
        Assert.False(await service.DeleteCategoryAsync(category.Id));
        Assert.Empty(await service.GetCategoriesAsync());

        // The new tag is named meeting, and the work message, tagged meeting by the keyword rules,
        // is found through it.
        var tag = await service.CreateTagAsync("meeting", "meetings");
        Assert.Equal(tag.Id, Assert.Single(await service.GetTagsAsync()).Id);
        Assert.Equal(work.Id, Assert.Single(await service.GetEmailsByTagAsync(tag.Id)).Id);
        Assert.True(await service.UpdateTagAsync(tag.Id, new EmailTag { Name = "calls" }));
        Assert.Equal("calls", (await service.GetTagAsync(tag.Id))!.Name);
        Assert.True(await service.DeleteTagAsync(tag.Id));
        // After deletion the tag lookup returns null.
        Assert.Null(await service.GetTagAsync(tag.Id));
    }
}
