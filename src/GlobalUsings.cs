global using DbObjectId = TorroZo.Restme.MongoDb.DataTypes.DbObjectId;
