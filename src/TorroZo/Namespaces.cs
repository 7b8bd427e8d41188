// Namespaces that files import before anything is declared in them
namespace TorroZo.Utilities.DatabaseObjectIds { }
namespace TorroZo.Services.Sync { }
namespace TorroZo.Data.Repositories.ProductAttributes { }
namespace TorroZo.Data.Repositories.Inventory { }
