using Microsoft.AspNetCore.Builder;
using TorroZo.Host;

namespace TorroZo.Services.Tests;

/// <summary>
/// Builds the program as its start does, on a free port, with the stand-ins that .ci/run starts on 127.0.0.1
/// </summary>
public static class TestHost
{
    public static WebApplication Build(params string[] args) =>
        TorroZoStartup.Build(args.Prepend("--urls=http://127.0.0.1:0").ToArray());
}
