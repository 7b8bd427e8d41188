/*
 * Looks up a merchant account by id by delegating directly to the merchant repository, so whatever
 * it returns passes through unchanged.
 */
using TorroZo.Common.Accounts;
using TorroZo.Data.Repositories.Accounts;

namespace TorroZo.Services.Accounts;

public class MerchantService : IOEliteService
{
    private readonly MerchantRepository _merchantRepository;

    public MerchantService(MerchantRepository merchantRepository)
    {
        _merchantRepository = merchantRepository;
    }
    
    public Task<MerchantAccount> GetMerchantAccountAsync(long merchantId) =>
        _merchantRepository.GetMerchantAccountAsync(merchantId);
}
