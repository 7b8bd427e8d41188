using TorroZo.Host;

TorroZoStartup.Build(args).Run();
