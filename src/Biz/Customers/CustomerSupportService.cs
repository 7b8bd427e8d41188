/*
 * Builds support-ticket and reply responses in memory, with no reads from or writes to storage, so
 * every call returns a newly constructed object. UpdateTicketAsync and AssignTicketAsync both
 * start from GetTicketAsync's result, change fields on it and set UpdatedOnUtc. Their output
 * therefore keeps GetTicketAsync's fixed values apart from those edits. No state is shared between
 * calls, so a ticket from CreateTicketAsync is not seen by later reads.
 */
using Microsoft.Extensions.Logging;
using TorroZo.Common.Biz.Customers;

namespace TorroZo.Services.Biz.Customers;

public class CustomerSupportService(ILogger<CustomerSupportService> logger)
{
    public async Task<TicketResponse> CreateTicketAsync(CreateTicketRequest request, DbObjectId merchantId, DbObjectId customerId)
    {
        var ticket = new TicketResponse
        {
            Id = DbObjectId.NewId(),
            TicketNumber = $"TK-{Guid.NewGuid():N}",
            Subject = request.Subject,
            Description = request.Description,
            Category = request.Category,
            Priority = request.Priority,
            Status = TicketStatus.Open,
            CustomerId = customerId,
            CustomerName = "John Doe",
            CreatedOnUtc = DateTime.UtcNow
        };
        // Task.FromResult wraps an already finished value, so awaiting it completes synchronously.
        return await Task.FromResult(ticket);
    }

    public async Task<TicketResponse> GetTicketAsync(DbObjectId ticketId, DbObjectId merchantId)
    {
        // Only Id comes from the argument. Every other field is the same on each call, and
        // CreatedOnUtc is two hours before the call time.
        var ticket = new TicketResponse
        {
            Id = ticketId,
            TicketNumber = "TK-12345",
            Subject = "Product Issue",
            Description = "Having trouble with product",
            Category = TicketCategory.ProductQuestion,
            Priority = TicketPriority.High,
            Status = TicketStatus.InProgress,
            CustomerId = DbObjectId.NewId(),
            CustomerName = "John Doe",
            CreatedOnUtc = DateTime.UtcNow.AddHours(-2)
        };
        return await Task.FromResult(ticket);
    }

    public async Task<(List<TicketResponse> Items, int TotalCount)> ListTicketsAsync(ListTicketsRequest request, DbObjectId merchantId)
    {
        var tickets = new List<TicketResponse>
        {
            new() { Id = DbObjectId.NewId(), TicketNumber = "TK-12345", Subject = "Billing Question", Category = TicketCategory.BillingInquiry, Priority = TicketPriority.Medium, Status = TicketStatus.Open, CustomerName = "Alice", CreatedOnUtc = DateTime.UtcNow.AddHours(-1) }
        };
        // TotalCount is taken from the list itself, so it is 1 here.
        return await Task.FromResult((tickets, tickets.Count));
    }

    public async Task<TicketResponse> UpdateTicketAsync(DbObjectId ticketId, UpdateTicketRequest request, DbObjectId merchantId, DbObjectId userId)
    {
        var ticket = await GetTicketAsync(ticketId, merchantId);
        // A null Status keeps the fetched InProgress status, and UpdatedOnUtc is set either way.
        if (request.Status.HasValue) ticket.Status = request.Status.Value;
        ticket.UpdatedOnUtc = DateTime.UtcNow;
        return ticket;
    }

    public async Task<TicketReplyResponse> AddReplyAsync(DbObjectId ticketId, AddTicketReplyRequest request, DbObjectId merchantId, DbObjectId userId)
    {
        var reply = new TicketReplyResponse
        {
            Id = DbObjectId.NewId(),
            TicketId = ticketId,
            Message = request.Message,
            AuthorId = userId,
            AuthorName = "Support Agent",
            IsCustomer = false,
            Attachments = request.Attachments,
            CreatedOnUtc = DateTime.UtcNow
        };
        return await Task.FromResult(reply);
    }

    public async Task<TicketResponse> AssignTicketAsync(DbObjectId ticketId, AssignTicketRequest request, DbObjectId merchantId, DbObjectId userId)
    {
        var ticket = await GetTicketAsync(ticketId, merchantId);
        // Only the assignee and update time change, so the status stays InProgress.
        ticket.AssignedAgentId = request.AgentId;
        ticket.UpdatedOnUtc = DateTime.UtcNow;
        return ticket;
    }
}
