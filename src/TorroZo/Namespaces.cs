// Namespaces that files import before anything is declared in them
namespace TorroZo.Utilities.DatabaseObjectIds { }
namespace TorroZo.Services.Sync { }
namespace TorroZo.Data.Repositories.ProductAttributes { }
namespace TorroZo.Common.Customers { }
namespace TorroZo.Restme.Utils { }
namespace TorroZo.Restme.Core.Models { }
namespace TorroZo.Common.Interfaces { }
namespace TorroZo.Data.Core { }
namespace TorroZo.Restme.Core { }
namespace TorroZo.Restme.Core.Entities { }
namespace TorroZo.Restme.Core.Enums { }
namespace TorroZo.Restme.Filters { }
namespace TorroZo.Restme.Responses { }
