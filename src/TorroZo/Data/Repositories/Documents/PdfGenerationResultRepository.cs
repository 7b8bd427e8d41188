using TorroZo.Common.Documents;

namespace TorroZo.Data.Repositories.Documents;

/// <summary>
/// The results of PDF generation jobs, one per job id
/// </summary>
public class PdfGenerationResultRepository
{
    private readonly DbCentre _dbCentre;

    public PdfGenerationResultRepository(DbCentre dbCentre)
    {
        _dbCentre = dbCentre;
    }

    public async Task CreateAsync(PdfGenerationResult result)
    {
        if (result.CreatedOnUtc == default)
            result.CreatedOnUtc = DateTime.UtcNow;
        await _dbCentre.GetQuery<PdfGenerationResult>().InsertOneAsync(result);
    }

    public Task UpdateAsync(PdfGenerationResult result) =>
        _dbCentre.GetQuery<PdfGenerationResult>().Where(r => r.Id == result.Id).UpdateOneAsync(result);

    public Task<PdfGenerationResult?> GetByJobIdAsync(string jobId) =>
        _dbCentre.GetQuery<PdfGenerationResult>().Where(r => r.JobId == jobId).FirstOrDefaultAsync();
}
