using System.Text.Json;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using RabbitMQ.Client;
using TorroZo.Common.Documents;
using TorroZo.Common.Workflows;
using TorroZo.Data.Repositories;
using TorroZo.Restme.MongoDb;
using TorroZo.Restme.MongoDb.DataTypes;
using TorroZo.Services.Documents;
using TorroZo.Services.Workflows;
using Xunit;

namespace TorroZo.Services.Tests;

/// <summary>
/// Workflows (start, transitions, lifecycle, action results, views) and the PDF queue, with their messages read back
/// from RabbitMQ (ConnectionStrings:RabbitMq)
/// </summary>
[Collection("db")]
public class WorkflowsTests : IAsyncLifetime
{
    private const string ActionsQueue = "torrozo.workflows.actions", TriggersQueue = "torrozo.workflows.triggers", PdfQueue = "pdf.generate";

    private WebApplication _app = null!;
    private DbCentre _db = null!;
    private IConnection _rabbit = null!;
    private IChannel _channel = null!;
    private readonly DbObjectId _merchant = DbObjectId.NewId(), _otherMerchant = DbObjectId.NewId(), _user = DbObjectId.NewId();
    private readonly DbObjectId _approval = DbObjectId.NewId();

    private T Get<T>() where T : notnull => _app.Services.GetRequiredService<T>();
    private WorkflowEngine Engine => Get<WorkflowEngine>();
    private WorkflowInstanceService Instances => Get<WorkflowInstanceService>();
    private PdfGenerationQueueService Pdf => Get<PdfGenerationQueueService>();

    public async Task InitializeAsync()
    {
        _app = TestHost.Build();
        _db = Get<DbCentre>();
        foreach (var type in new[] { typeof(WorkflowDefinition), typeof(WorkflowInstance), typeof(PdfGenerationResult) })
            await _db.Database.DropCollectionAsync(MongoDbCentre.GetCollectionName(type));
        var factory = new ConnectionFactory { Uri = new Uri(Get<IConfiguration>().GetConnectionString("RabbitMq")!) };
        _rabbit = await factory.CreateConnectionAsync();
        _channel = await _rabbit.CreateChannelAsync();
        foreach (var queue in new[] { ActionsQueue, TriggersQueue, PdfQueue })
            await _channel.QueueDeleteAsync(queue);

        // Order approval: new -> review -> done (completed) or rejected (failed)
        await _db.GetQuery<WorkflowDefinition>().InsertOneAsync(new WorkflowDefinition
        {
            Id = _approval, OwnerMerchantId = _merchant, Name = "Order approval", IsActive = true,
            EntityType = WorkflowEntityType.Order, TriggerType = WorkflowTriggerType.StatusChanged, TriggerEvent = "submitted",
            States =
            [
                new() { StateId = "new", Name = "New", Type = WorkflowStateType.Initial },
                new() { StateId = "review", Name = "In review", Type = WorkflowStateType.Intermediate },
                new() { StateId = "done", Name = "Done", Type = WorkflowStateType.Completed },
                new() { StateId = "rejected", Name = "Rejected", Type = WorkflowStateType.Failed }
            ],
            Transitions =
            [
                new() { TransitionId = "submit", FromStateId = "new", ToStateId = "review" },
                new() { TransitionId = "approve", FromStateId = "review", ToStateId = "done" },
                new() { TransitionId = "reject", FromStateId = "review", ToStateId = "rejected" }
            ],
            Actions =
            [
                new() { StateId = "new", Trigger = WorkflowActionTrigger.OnEnter, ExecutionOrder = 2, ActionType = WorkflowActionType.SendEmail, Name = "Welcome" },
                new() { StateId = "new", Trigger = WorkflowActionTrigger.OnEnter, ExecutionOrder = 1, ActionType = WorkflowActionType.CreateTask, Name = "Assign" },
                new() { StateId = "new", Trigger = WorkflowActionTrigger.OnExit, ActionType = WorkflowActionType.SendNotification, Name = "Left new" },
                new() { TransitionId = "submit", Trigger = WorkflowActionTrigger.OnTransition, ActionType = WorkflowActionType.CallWebhook, Name = "Notify reviewers" },
                new() { StateId = "review", Trigger = WorkflowActionTrigger.OnEnter, ActionType = WorkflowActionType.UpdateField, Name = "Mark reviewing" },
                new() { Trigger = WorkflowActionTrigger.OnComplete, ActionType = WorkflowActionType.SendEmail, Name = "Approved" },
                new() { Trigger = WorkflowActionTrigger.OnError, ActionType = WorkflowActionType.SendEmail, Name = "Rejected notice" }
            ]
        });
        // not started: inactive, another trigger event, another merchant
        foreach (var (merchant, active, triggerEvent) in new[] { (_merchant, false, "submitted"), (_merchant, true, "paid"), (_otherMerchant, true, "submitted") })
            await _db.GetQuery<WorkflowDefinition>().InsertOneAsync(new WorkflowDefinition
            {
                OwnerMerchantId = merchant, Name = "Other", IsActive = active, EntityType = WorkflowEntityType.Order,
                TriggerType = WorkflowTriggerType.StatusChanged, TriggerEvent = triggerEvent,
                States = [new() { StateId = "s", Name = "S", Type = WorkflowStateType.Initial }]
            });
    }

    public async Task DisposeAsync()
    {
        await _channel.DisposeAsync();
        await _rabbit.DisposeAsync();
        await _app.DisposeAsync();
    }

    /// <summary>Takes every message waiting on a queue: routing key, persistence and JSON body</summary>
    private async Task<List<(string Key, bool Persistent, JsonElement Body)>> Drain(string queue)
    {
        var messages = new List<(string, bool, JsonElement)>();
        await _channel.QueueDeclareAsync(queue, durable: true, exclusive: false, autoDelete: false);
        while (await _channel.BasicGetAsync(queue, autoAck: true) is { } got)
            messages.Add((got.RoutingKey, got.BasicProperties.Persistent, JsonDocument.Parse(got.Body).RootElement.Clone()));
        return messages;
    }

    private async Task<List<string>> ActionNames() =>
        (await Drain(ActionsQueue)).Select(m => m.Body.GetProperty("Action").GetProperty("Name").GetString()!).ToList();

    private async Task<WorkflowInstance> StartOne(DbObjectId? entity = null) =>
        Assert.Single(await Engine.StartWorkflowsForEntityAsync(WorkflowEntityType.Order, entity ?? DbObjectId.NewId(),
            WorkflowTriggerType.StatusChanged, "submitted", _merchant, _user));

    // ---------- workflows ----------

    [Fact]
    public async Task StartingForAnEntityStoresAnInstanceInItsInitialStateAndQueuesOnEnterActions()
    {
        var order = DbObjectId.NewId();
        var started = await Engine.StartWorkflowsForEntityAsync(WorkflowEntityType.Order, order, WorkflowTriggerType.StatusChanged,
            "submitted", _merchant, _user, new Dictionary<string, object> { ["amount"] = 42 });

        var instance = (await Instances.GetByIdAsync(Assert.Single(started).Id, _merchant))!;
        Assert.Equal((_approval, order, "new", "New", WorkflowInstanceStatus.Active),
            (instance.WorkflowDefinitionId, instance.EntityId, instance.CurrentStateId, instance.CurrentStateName, instance.Status));
        Assert.Equal("Workflow started", Assert.Single(instance.TransitionHistory).Notes);

        var actions = await Drain(ActionsQueue);
        Assert.Equal(["Assign", "Welcome"], actions.Select(a => a.Body.GetProperty("Action").GetProperty("Name").GetString()));
        Assert.Equal(["action.createtask", "action.sendemail"], actions.Select(a => a.Key));
        Assert.All(actions, a => Assert.True(a.Persistent));
        var first = actions[0].Body;
        Assert.Equal(instance.Id.ToString(), first.GetProperty("WorkflowInstanceId").GetString());
        Assert.Equal(_merchant.ToString(), first.GetProperty("MerchantId").GetString());
        Assert.Equal("new", first.GetProperty("CurrentStateId").GetString());
        Assert.Equal(42, first.GetProperty("ContextData").GetProperty("amount").GetInt32());

        Assert.Empty(await Engine.StartWorkflowsForEntityAsync(WorkflowEntityType.Order, order, WorkflowTriggerType.StatusChanged,
            "cancelled", _merchant, _user));
    }

    [Fact]
    public async Task TransitionsQueueExitTransitionAndEnterActionsThenCompleteOrErrorActionsAtTheEnd()
    {
        var approved = await StartOne();
        var rejected = await StartOne();
        await Drain(ActionsQueue);

        var moved = await Engine.TransitionAsync(approved.Id, "review", _merchant, _user, "looks fine");
        Assert.Equal(["Left new", "Notify reviewers", "Mark reviewing"], await ActionNames());
        Assert.Equal(("review", "In review"), (moved.CurrentStateId, moved.CurrentStateName));

        await Engine.TransitionAsync(approved.Id, "done", _merchant, _user);
        Assert.Equal(["Approved"], await ActionNames());
        var stored = (await Instances.GetByIdAsync(approved.Id, _merchant))!;
        Assert.Equal((WorkflowInstanceStatus.Completed, "done"), (stored.Status, stored.CurrentStateId));
        Assert.NotNull(stored.CompletedOnUtc);
        Assert.Equal(["new", "review", "done"], stored.TransitionHistory.Select(t => t.ToStateId));
        Assert.Equal("looks fine", stored.TransitionHistory[1].Notes);

        await Engine.TransitionAsync(rejected.Id, "review", _merchant, _user);
        await Drain(ActionsQueue);
        var failed = await Engine.TransitionAsync(rejected.Id, "rejected", _merchant, _user);
        Assert.Equal(["Rejected notice"], await ActionNames());
        Assert.Equal(WorkflowInstanceStatus.Failed, (await Instances.GetByIdAsync(failed.Id, _merchant))!.Status);
    }

    [Fact]
    public async Task PauseResumeAndCancelChangeTheStoredStatus()
    {
        var instance = await StartOne();

        await Engine.PauseAsync(instance.Id, _merchant, _user, "waiting for stock");
        var paused = (await Instances.GetByIdAsync(instance.Id, _merchant))!;
        Assert.Equal(WorkflowInstanceStatus.Paused, paused.Status);
        Assert.NotNull(paused.PausedOnUtc);

        await Engine.ResumeAsync(instance.Id, _merchant, _user);
        var resumed = (await Instances.GetByIdAsync(instance.Id, _merchant))!;
        Assert.Equal(WorkflowInstanceStatus.Active, resumed.Status);
        Assert.Null(resumed.PausedOnUtc);

        await Engine.CancelAsync(instance.Id, _merchant, _user, "customer left");
        var cancelled = (await Instances.GetByIdAsync(instance.Id, _merchant))!;
        Assert.Equal(WorkflowInstanceStatus.Cancelled, cancelled.Status);
        Assert.NotNull(cancelled.CompletedOnUtc);

        await Assert.ThrowsAsync<InvalidOperationException>(() => Engine.CancelAsync(instance.Id, _merchant, _user));
        await Assert.ThrowsAsync<InvalidOperationException>(() => Engine.ResumeAsync(instance.Id, _merchant, _user));
        await Assert.ThrowsAsync<InvalidOperationException>(() => Engine.PauseAsync(instance.Id, _merchant, _user));
    }

    [Fact]
    public async Task ActionResultsAreAddedToTheHistoryAndFailuresListed()
    {
        var instance = await StartOne();
        var at = DateTime.UtcNow;

        await Engine.RecordActionResultAsync(instance.Id, _merchant, new WorkflowActionLog { ActionId = "Assign", Status = WorkflowActionStatus.Succeeded, ExecutedOnUtc = at });
        await Engine.RecordActionResultAsync(instance.Id, _merchant, new WorkflowActionLog { ActionId = "Welcome", Status = WorkflowActionStatus.Failed, ErrorMessage = "mailbox full", ExecutedOnUtc = at.AddSeconds(1) });
        await Engine.RecordActionResultAsync(DbObjectId.NewId(), _merchant, new WorkflowActionLog { ActionId = "lost" }); // unknown instance: ignored

        Assert.Equal(["Assign", "Welcome"], (await Instances.GetByIdAsync(instance.Id, _merchant))!.ActionHistory.Select(a => a.ActionId));
        Assert.Equal("mailbox full", Assert.Single(await Instances.GetFailedActionsAsync(instance.Id, _merchant)).ErrorMessage);
    }

    [Fact]
    public async Task InstanceViewsAndSearchFilterByEntityDefinitionStatusAndPage()
    {
        var order = DbObjectId.NewId();
        var first = await StartOne(order);
        var second = await StartOne(order);
        var third = await StartOne();
        await Engine.PauseAsync(third.Id, _merchant, _user);

        Assert.Equal([second.Id, first.Id], (await Instances.GetByEntityAsync(WorkflowEntityType.Order, order, _merchant)).Select(i => i.Id));
        Assert.Empty(await Instances.GetByEntityAsync(WorkflowEntityType.Order, order, _otherMerchant));
        Assert.Equal(3, (await Instances.GetByDefinitionAsync(_approval, _merchant)).Count);
        Assert.Equal([third.Id], (await Instances.GetByDefinitionAsync(_approval, _merchant, WorkflowInstanceStatus.Paused)).Select(i => i.Id));
        Assert.Equal(2, (await Instances.GetActiveInstancesAsync(_merchant)).Count);
        Assert.Single(await Instances.GetActiveInstancesAsync(_merchant, WorkflowEntityType.Order, limit: 1));
        Assert.Empty(await Instances.GetActiveInstancesAsync(_merchant, WorkflowEntityType.Customer));

        var page = await Instances.SearchAsync(new WorkflowInstanceSearchParams { Page = 2, PageSize = 2, SortBy = "StartedOnUtc", SortOrder = "asc" }, _merchant);
        Assert.Equal((3, 2, third.Id), (page.TotalCount, page.TotalPages, Assert.Single(page.Items).Id));
        var byEntity = await Instances.SearchAsync(new WorkflowInstanceSearchParams { EntityId = order, Status = WorkflowInstanceStatus.Active }, _merchant);
        Assert.Equal([second.Id, first.Id], byEntity.Items.Select(i => i.Id));
        var unpaged = await Instances.SearchAsync(new WorkflowInstanceSearchParams { Page = 0, PageSize = 0 }, _merchant);
        Assert.Equal((3, 3, 1), (unpaged.Items.Count, unpaged.TotalCount, unpaged.TotalPages));
    }

    [Fact]
    public async Task StatsHistoryAndFailingInstancesComeFromTheStoredRecords()
    {
        var done = await StartOne();
        await Engine.TransitionAsync(done.Id, "review", _merchant, _user);
        await Engine.TransitionAsync(done.Id, "done", _merchant, _user);
        var cancelled = await StartOne();
        await Engine.CancelAsync(cancelled.Id, _merchant, _user);
        var failing = await StartOne();
        await Engine.RecordActionResultAsync(failing.Id, _merchant, new WorkflowActionLog { ActionId = "Welcome", Status = WorkflowActionStatus.Failed, ExecutedOnUtc = DateTime.UtcNow });
        await StartOne();
        for (var i = 0; i < 25; i++) // more than one default page
            await _db.GetQuery<WorkflowInstance>().InsertOneAsync(new WorkflowInstance { OwnerMerchantId = _merchant, WorkflowDefinitionId = _approval, Status = WorkflowInstanceStatus.Paused });

        var stats = await Instances.GetStatsAsync(_merchant, WorkflowEntityType.Order, _approval);
        Assert.Equal((29, 2, 25, 1, 0, 1), (stats.TotalInstances, stats.ActiveInstances, stats.PausedInstances, stats.CompletedInstances, stats.FailedInstances, stats.CancelledInstances));
        Assert.NotNull(stats.AverageCompletionTimeMinutes);

        var history = (await Instances.GetHistoryAsync(done.Id, _merchant))!;
        Assert.Equal(("Order approval", "Done", WorkflowInstanceStatus.Completed), (history.WorkflowDefinitionName, history.CurrentState, history.Status));
        Assert.Equal(["New", "In review", "Done"], history.Transitions.Select(t => t.ToStateName));
        await Assert.ThrowsAsync<InvalidOperationException>(() => Instances.GetHistoryAsync(done.Id, _otherMerchant));

        Assert.Equal([failing.Id], (await Instances.GetInstancesWithFailedActionsAsync(_merchant)).Select(i => i.Id));
    }

    [Fact]
    public async Task TriggerAndActionMessagesArriveOnTheirQueues()
    {
        var publisher = Get<WorkflowMessagePublisher>();
        Assert.Same(publisher, Get<IWorkflowActionPublisher>());
        Assert.True(publisher.IsQueueProviderAvailable());
        var order = DbObjectId.NewId();

        Assert.True(await publisher.PublishWorkflowTriggerAsync(WorkflowEntityType.Order, order, WorkflowTriggerType.StatusChanged, "submitted",
            _merchant, _user, new Dictionary<string, object?> { ["channel"] = "web" }));
        var trigger = Assert.Single(await Drain(TriggersQueue));
        Assert.Equal(("trigger.order.statuschanged", true), (trigger.Key, trigger.Persistent));
        Assert.Equal((order.ToString(), "submitted", "web"), (trigger.Body.GetProperty("EntityId").GetString(),
            trigger.Body.GetProperty("TriggerEvent").GetString(), trigger.Body.GetProperty("ContextData").GetProperty("channel").GetString()));

        var message = new WorkflowActionMessage { WorkflowInstanceId = DbObjectId.NewId(), MerchantId = _merchant, Action = new() { ActionType = WorkflowActionType.CallWebhook, Name = "Ping" } };
        Assert.Equal(2, await publisher.PublishWorkflowActionsAsync([message, message]));
        Assert.Equal(["action.callwebhook", "action.callwebhook"], (await Drain(ActionsQueue)).Select(m => m.Key));
    }

    // ---------- PDF queue ----------

    private static PdfGenerationJob Job(string merchant) => new()
    {
        JobId = $"job-{Guid.NewGuid()}", DocumentType = PdfDocumentType.PaymentReceipt, TemplateId = "tpl", OwnerMerchantId = merchant,
        DataJson = "{\"total\":12.5}", Options = new() { Format = "A4" }, Storage = new() { StoragePath = "receipts/x/" }, CorrelationId = "pay-1"
    };

    [Fact]
    public async Task QueuingAPdfJobStoresAPendingResultAndSendsTheJob()
    {
        var job = Job(_merchant.ToString());
        Assert.Equal(job.JobId, await Pdf.QueuePdfGenerationAsync(job));

        var result = (await Pdf.GetJobStatusAsync(job.JobId))!;
        Assert.Equal((PdfGenerationStatus.Pending, _merchant, "pay-1", 0, "tpl"),
            (result.Status, result.OwnerMerchantId, result.CorrelationId, result.RetryCount, result.OriginalJob!.TemplateId));
        var sent = Assert.Single(await Drain(PdfQueue));
        Assert.Equal(("pdf", true, job.JobId), (sent.Key, sent.Persistent, sent.Body.GetProperty("JobId").GetString()));
        Assert.Null(await Pdf.GetJobStatusAsync("missing"));
        await Assert.ThrowsAsync<ArgumentException>(() => Pdf.QueuePdfGenerationAsync(Job("not-an-id")));

        // no broker answers: the caller is told, and the record is Failed, so it can be retried
        await using var unreachable = TestHost.Build("--ConnectionStrings:RabbitMq=amqp://guest:guest@127.0.0.1:1/");
        var lost = Job(_merchant.ToString());
        await Assert.ThrowsAsync<InvalidOperationException>(() => unreachable.Services.GetRequiredService<PdfGenerationQueueService>().QueuePdfGenerationAsync(lost));
        Assert.Equal(PdfGenerationStatus.Failed, (await Pdf.GetJobStatusAsync(lost.JobId))!.Status);
    }

    [Fact]
    public async Task InvoiceReceiptAndContractShortcutsQueueTypedA4Jobs()
    {
        var merchant = _merchant.ToString();
        var ids = new[]
        {
            await Pdf.GenerateSubscriptionInvoicePdfAsync("sub-1", new { Total = 10 }, merchant),
            await Pdf.GeneratePaymentReceiptPdfAsync("pay-1", new { Total = 10 }, merchant),
            await Pdf.GenerateContractPdfAsync("con-1", new { Party = "Acme" }, merchant, "my-contract")
        };

        var results = new List<PdfGenerationResult>();
        foreach (var id in ids)
            results.Add((await Pdf.GetJobStatusAsync(id))!);
        Assert.Equal([PdfDocumentType.SubscriptionInvoice, PdfDocumentType.PaymentReceipt, PdfDocumentType.ContractDocument], results.Select(r => r.DocumentType));
        Assert.Equal(["system-subscription-invoice-template", "system-payment-receipt-template", "my-contract"], results.Select(r => r.OriginalJob!.TemplateId));
        var now = DateTime.UtcNow;
        Assert.Equal([$"invoices/{merchant}/sub-1/{now:yyyy-MM}/", $"receipts/{merchant}/{now:yyyy-MM}/", $"contracts/{merchant}/{now:yyyy}/"],
            results.Select(r => r.OriginalJob!.Storage.StoragePath));
        Assert.All(results, r => Assert.Equal(("A4", PdfStorageProvider.AwsS3), (r.OriginalJob!.Options.Format, r.OriginalJob.Storage.Provider)));
        Assert.Equal(["Subscription", "Payment", "Contract"], results.Select(r => r.Metadata!["entity_type"]));
        Assert.Equal(20, results[0].OriginalJob!.Options.Margins!.Top);
        Assert.Equal("{\"Party\":\"Acme\"}", results[2].OriginalJob!.DataJson);
        Assert.Equal(ids, (await Drain(PdfQueue)).Select(m => m.Body.GetProperty("JobId").GetString()));
    }

    [Fact]
    public async Task RetryingAFailedJobQueuesItAgainKeepingTheRetryCount()
    {
        var job = Job(_merchant.ToString());
        await Pdf.QueuePdfGenerationAsync(job);
        await Assert.ThrowsAsync<Exception>(() => Pdf.RetryFailedJobAsync(job.JobId)); // still pending
        await _db.GetQuery<PdfGenerationResult>().Where(r => r.JobId == job.JobId).Set(r => r.Status, PdfGenerationStatus.Failed).UpdateAsync();

        var retry = await Pdf.RetryFailedJobAsync(job.JobId);
        Assert.Equal($"{job.JobId}-retry-1", retry);
        Assert.Equal((PdfGenerationStatus.Pending, 1), ((await Pdf.GetJobStatusAsync(retry))!.Status, (await Pdf.GetJobStatusAsync(retry))!.RetryCount));

        await _db.GetQuery<PdfGenerationResult>().Where(r => r.JobId == retry).Set(r => r.Status, PdfGenerationStatus.Cancelled).UpdateAsync();
        var again = await Pdf.RetryFailedJobAsync(retry);
        Assert.Equal(($"{job.JobId}-retry-2", 2), (again, (await Pdf.GetJobStatusAsync(again))!.RetryCount));
        Assert.Equal([0, 1, 2], (await Drain(PdfQueue)).Select(m => m.Body.GetProperty("RetryCount").GetInt32()));
    }

    // ---------- rules ----------

    [Fact]
    public async Task TransitionsFollowOnlyDefinedEdgesOfAnActiveInstanceOfTheMerchant()
    {
        var instance = await StartOne();
        var definition = (await Get<TorroZo.Data.Repositories.Workflows.WorkflowDefinitionRepository>().GetByIdAsync(_approval, _merchant))!;

        Assert.True(await Engine.CanTransitionAsync(instance, definition, "review"));
        Assert.False(await Engine.CanTransitionAsync(instance, definition, "done")); // no new -> done edge
        Assert.False(await Engine.CanTransitionAsync(instance, definition, "nowhere"));

        await Drain(ActionsQueue);
        await Assert.ThrowsAsync<InvalidOperationException>(() => Engine.TransitionAsync(instance.Id, "done", _merchant, _user));
        await Assert.ThrowsAsync<InvalidOperationException>(() => Engine.TransitionAsync(instance.Id, "review", _otherMerchant, _user));
        Assert.Empty(await Drain(ActionsQueue)); // a refused move queues nothing
        Assert.Equal("new", (await Instances.GetByIdAsync(instance.Id, _merchant))!.CurrentStateId);

        await Engine.PauseAsync(instance.Id, _merchant, _user);
        await Assert.ThrowsAsync<InvalidOperationException>(() => Engine.TransitionAsync(instance.Id, "review", _merchant, _user));
        await Engine.ResumeAsync(instance.Id, _merchant, _user);
        await Engine.TransitionAsync(instance.Id, "review", _merchant, _user);
        await Engine.TransitionAsync(instance.Id, "done", _merchant, _user);
        await Assert.ThrowsAsync<InvalidOperationException>(() => Engine.TransitionAsync(instance.Id, "rejected", _merchant, _user)); // completed
    }
}
