using TorroZo.Common.Global;
using CalendarModel = TorroZo.Common.Obelisk.Calendar.Calendar;

namespace TorroZo.Data.Repositories.Obelisk.Calendar;

/// <summary>
/// Calendars by id and by owner
/// </summary>
public class CalendarRepository : DataRepository
{
    public CalendarRepository(OeCore oeCore) : base(oeCore)
    {
    }

    public Task<List<CalendarModel>> GetByUserIdAsync(string userId, CancellationToken cancellationToken = default)
    {
        var owner = new DbObjectId(userId);
        return DbCentre.GetQuery<CalendarModel>().Where(c => c.UserId == owner).OrderBy(c => c.Id).ToListAsync();
    }

    public Task<CalendarModel?> GetByIdAsync(string id, CancellationToken cancellationToken = default)
    {
        var calendarId = new DbObjectId(id);
        return DbCentre.GetQuery<CalendarModel>().Where(c => c.Id == calendarId).FirstOrDefaultAsync()!;
    }

    /// <summary>Inserts the calendar; its Id is set by the insert</summary>
    public async Task<bool> CreateAsync(CalendarModel calendar, CancellationToken cancellationToken = default)
    {
        if (calendar.CreatedOnUtc == default)
            calendar.CreatedOnUtc = DateTime.UtcNow;
        await DbCentre.GetQuery<CalendarModel>().InsertOneAsync(calendar);
        return true;
    }

    public Task<bool> UpdateAsync(CalendarModel calendar, CancellationToken cancellationToken = default) =>
        DbCentre.GetQuery<CalendarModel>().Where(c => c.Id == calendar.Id).UpdateOneAsync(calendar);

    public Task<bool> DeleteAsync(string id, CancellationToken cancellationToken = default)
    {
        var calendarId = new DbObjectId(id);
        return DbCentre.GetQuery<CalendarModel>().Where(c => c.Id == calendarId).DeleteOneAsync();
    }
}
