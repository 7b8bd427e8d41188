// Namespaces that files import before anything is declared in them
namespace TorroZo.Utilities.DatabaseObjectIds { }
namespace TorroZo.Services.Sync { }
namespace TorroZo.Data.Repositories.ProductAttributes { }
namespace TorroZo.Common.Customers { }
namespace TorroZo.Restme.Utils { }
namespace TorroZo.Restme.Core.Models { }
namespace TorroZo.Common.Interfaces { }
