namespace TorroZo.Data.Repositories.Biz.Products;

/// <summary>
/// Tags of the Biz catalogue. The Biz TagService takes it but calls nothing on it (its product tags are empty by design).
/// </summary>
public class TagRepository
{
    private readonly DbCentre _dbCentre;

    public TagRepository(DbCentre dbCentre)
    {
        _dbCentre = dbCentre;
    }
}
