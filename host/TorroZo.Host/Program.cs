/*
 * Builds the app, seeds its starting data, then serves until shutdown.
 */
using TorroZo.Host;

var app = TorroZoStartup.Build(args);
await TorroZoStartup.SeedAsync(app.Services);
app.Run();
