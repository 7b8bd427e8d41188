using TorroZo.Common.Global;
using TorroZo.Common.Obelisk.Calendar;
using CalendarModel = TorroZo.Common.Obelisk.Calendar.Calendar;

namespace TorroZo.Data.Repositories.Obelisk.Calendar;

/// <summary>
/// Events of calendars; a date range takes the events that overlap it
/// </summary>
public class CalendarEventRepository : DataRepository
{
    public CalendarEventRepository(OeCore oeCore) : base(oeCore)
    {
    }

    public Task<List<CalendarEvent>> GetByCalendarIdAsync(string calendarId, CancellationToken cancellationToken = default)
    {
        var calendar = new DbObjectId(calendarId);
        return DbCentre.GetQuery<CalendarEvent>().Where(e => e.CalendarId == calendar).OrderBy(e => e.StartDate).ToListAsync();
    }

    public Task<List<CalendarEvent>> GetByCalendarIdAndDateRangeAsync(string calendarId, DateTime start, DateTime end, CancellationToken cancellationToken = default)
    {
        var calendar = new DbObjectId(calendarId);
        return DbCentre.GetQuery<CalendarEvent>().Where(e => e.CalendarId == calendar && e.StartDate < end && e.EndDate > start)
            .OrderBy(e => e.StartDate).ToListAsync();
    }

    /// <summary>Events of all the user's calendars that overlap the range</summary>
    public async Task<List<CalendarEvent>> GetByUserIdAndDateRangeAsync(string userId, DateTime start, DateTime end, CancellationToken cancellationToken = default)
    {
        var owner = new DbObjectId(userId);
        var calendars = (await DbCentre.GetQuery<CalendarModel>().Where(c => c.UserId == owner).ToListAsync()).Select(c => c.Id).ToList();
        return await DbCentre.GetQuery<CalendarEvent>().Where(e => calendars.Contains(e.CalendarId) && e.StartDate < end && e.EndDate > start)
            .OrderBy(e => e.StartDate).ToListAsync();
    }

    public Task<CalendarEvent?> GetByIdAsync(string id, CancellationToken cancellationToken = default)
    {
        var eventId = new DbObjectId(id);
        return DbCentre.GetQuery<CalendarEvent>().Where(e => e.Id == eventId).FirstOrDefaultAsync()!;
    }

    /// <summary>Inserts the event; its Id is set by the insert</summary>
    public async Task<bool> CreateAsync(CalendarEvent calendarEvent, CancellationToken cancellationToken = default)
    {
        if (calendarEvent.CreatedOnUtc == default)
            calendarEvent.CreatedOnUtc = DateTime.UtcNow;
        await DbCentre.GetQuery<CalendarEvent>().InsertOneAsync(calendarEvent);
        return true;
    }

    public Task<bool> UpdateAsync(CalendarEvent calendarEvent, CancellationToken cancellationToken = default) =>
        DbCentre.GetQuery<CalendarEvent>().Where(e => e.Id == calendarEvent.Id).UpdateOneAsync(calendarEvent);

    public Task<bool> DeleteAsync(string id, CancellationToken cancellationToken = default)
    {
        var eventId = new DbObjectId(id);
        return DbCentre.GetQuery<CalendarEvent>().Where(e => e.Id == eventId).DeleteOneAsync();
    }

    public Task<bool> ExistsAsync(string id, CancellationToken cancellationToken = default)
    {
        var eventId = new DbObjectId(id);
        return DbCentre.GetQuery<CalendarEvent>().Where(e => e.Id == eventId).AnyAsync();
    }
}
