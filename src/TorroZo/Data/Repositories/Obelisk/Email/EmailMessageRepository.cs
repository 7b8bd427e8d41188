using TorroZo.Common.Obelisk.Email;

namespace TorroZo.Data.Repositories.Obelisk.Email;

/// <summary>
/// E-mail records for the categorisation: the labelled texts its model is trained on, and the stored messages
/// </summary>
public class EmailMessageRepository
{
    private readonly DbCentre _dbCentre;

    public EmailMessageRepository(DbCentre dbCentre)
    {
        _dbCentre = dbCentre;
    }

    /// <summary>Stores one labelled text</summary>
    public Task SaveTrainingDataAsync(AiTrainingData trainingData, CancellationToken cancellationToken = default)
    {
        if (trainingData.CreatedOnUtc == default) trainingData.CreatedOnUtc = DateTime.UtcNow;
        return _dbCentre.GetQuery<AiTrainingData>().InsertOneAsync(trainingData);
    }

    /// <summary>All labelled texts, oldest first</summary>
    public Task<List<AiTrainingData>> GetTrainingDataAsync(CancellationToken cancellationToken = default) =>
        _dbCentre.GetQuery<AiTrainingData>().OrderBy(t => t.CreatedOnUtc).ToListAsync();

    /// <summary>The stored messages with the ids, in the order of the ids</summary>
    public async Task<List<EmailMessage>> GetByIdsAsync(List<DbObjectId> ids, CancellationToken cancellationToken = default)
    {
        var messages = await _dbCentre.GetQuery<EmailMessage>().Where(e => ids.Contains(e.Id)).ToListAsync();
        return ids.SelectMany(id => messages.Where(e => e.Id == id)).ToList();
    }
}
