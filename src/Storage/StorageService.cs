using TorroZo.Common.Storage;
using TorroZo.Data.Repositories.Storage;

namespace TorroZo.Services.Storage;

/// <summary>
/// The media of legacy products
/// </summary>
public class StorageService : IOEliteService
{
    private readonly ProductMediaRepository _productMediaRepository;

    public StorageService(ProductMediaRepository productMediaRepository)
    {
        _productMediaRepository = productMediaRepository;
    }

    /// <summary>The product's media in display order</summary>
    public Task<ProductMediaCollection> GetProductMediaAsync(ProductMediaQuery query) =>
        _productMediaRepository.GetProductMediaAsync(query);
}
