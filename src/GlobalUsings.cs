global using DbObjectId = TorroZo.Restme.MongoDb.DataTypes.DbObjectId;
global using OeCore = TorroZo.Common.Global.OeCore;
global using BaseEntity = TorroZo.Data.BaseEntity;
global using DbCollectionAttribute = TorroZo.Data.DbCollectionAttribute;
global using DenormalizedAttribute = TorroZo.Data.DenormalizedAttribute;
global using DenormalizedFieldAttribute = TorroZo.Data.DenormalizedFieldAttribute;
global using DenormalizedCollectionAttribute = TorroZo.Data.DenormalizedCollectionAttribute;
global using EntityStatus = TorroZo.Common.EntityStatus;
