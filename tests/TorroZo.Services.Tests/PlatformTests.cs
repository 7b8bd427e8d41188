/*
 * Checks the host's start-up and configuration. The scanned service types must include the model
 * transformation service, hosted services must run, and a transformer declared in this test
 * assembly must be found and used without being registered by hand, then be removable and addable
 * again at run time. The last two tests show that the Kortex bootstrap values reach the program's
 * configuration with the default arguments, and that an empty or wrong client secret leaves them
 * out while the host still starts. Each test builds its own host through TestHost.Build.
 */
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using TorroZo.Common.ModelTransformation;
using TorroZo.Services.ModelTransformation;
using Xunit;

namespace TorroZo.Services.Tests;

public class PlatformTests
{
    public class Parcel
    {
        public string Label { get; set; } = "";
    }

    /// <summary>
    /// Has no transformer, so CanTransform on it is expected to return false.
    /// </summary>
    public class Crate
    {
    }

    /// <summary>Found by the start's auto-registration (this assembly matches "TorroZo.*")</summary>
    public class ParcelLabelTransformer : IModelTransformer
    {
        public Type EntityType => typeof(Parcel);
        public int Priority => 1;
        public bool CanHandle(TransformationContext context) => true;
        /// <summary>
        /// Only List&lt;Parcel&gt; is claimed here, while EntityType and GetSupportedTypes also
        /// name Parcel; the tests expect both a single parcel and a list of parcels to be handled
        /// through this one class.
        /// </summary>
        public bool CanHandleType(Type type, TransformationContext context) => type == typeof(List<Parcel>);
        public IEnumerable<Type> GetSupportedTypes() => new[] { typeof(Parcel), typeof(List<Parcel>) };
        /// <summary>
        /// Returns a new Parcel with the label upper-cased, so "box" comes back as "BOX" and the
        /// input object is left unchanged.
        /// </summary>
        public object? TransformObject(object obj, TransformationContext context) => new Parcel { Label = ((Parcel)obj).Label.ToUpperInvariant() };
        /// <summary>
        /// A two-item list gives the boxed count 2; any other object gives null.
        /// </summary>
        public object? TransformGenericObject(object obj, TransformationContext context) => obj is List<Parcel> list ? list.Count : null;
    }

    [Fact]
    public async Task StartRunsHostedServicesAndRegistersDiscoveredServices()
    {
        await using var app = TestHost.Build();
        await app.StartAsync();

        Assert.Contains(typeof(ModelTransformationService), TorroZoService.LoadTorroZoServiceTypes());
        Assert.NotEmpty(app.Services.GetServices<IHostedService>());
        Assert.NotEmpty(app.Services.GetRequiredService<IModelTransformationService>().GetTransformersForType(typeof(Parcel)));
        await app.StopAsync();
    }

    [Fact]
    public async Task TransformersFoundAtStartAreUsedAndCanBeUnregistered()
    {
        await using var app = TestHost.Build();
        await app.StartAsync();
        var service = app.Services.GetRequiredService<IModelTransformationService>();
        var context = new TransformationContext();

        Assert.Equal("BOX", ((Parcel)service.Transform(new Parcel { Label = "box" }, context)!).Label);
        Assert.Equal(2, service.Transform(new List<Parcel> { new(), new() }, context));
        Assert.False(service.CanTransform(new Crate(), context));

        // Unregistering by entity type also removes support for the list form, because both forms
        // come from the same transformer.
        service.UnregisterTransformersForType(typeof(Parcel));
        Assert.Empty(service.GetTransformersForType(typeof(Parcel)));
        Assert.False(service.CanTransform(new Parcel(), context));
        Assert.False(service.CanTransform(new List<Parcel>(), context));

        // A hand-made instance brings Parcel support back in the same running host.
        service.RegisterTransformer(new ParcelLabelTransformer());
        Assert.True(service.CanTransform(new Parcel(), context));
        await app.StopAsync();
    }

    [Fact]
    public async Task KortexBootstrapConfigurationIsFlattenedIntoTheProgramsConfiguration()
    {
        await using var app = TestHost.Build();

        Assert.Equal("kortex stand-in", app.Configuration["Kortex:Source"]);
        Assert.Equal("True", app.Configuration["Kortex:Features:Marketing"]);
        // Array entries are flattened to indexed keys, so index 1 is the second allowed origin.
        Assert.Equal("http://localhost:5080", app.Configuration["Kortex:AllowedOrigins:1"]);
        Assert.Equal("torrozo-services", app.Configuration["kortex:bootstrap:clientId"]);
    }

    [Theory]
    [InlineData("")]
    [InlineData("wrong-secret")]
    public async Task WithoutAValidSecretTheProgramStartsOnLocalConfiguration(string secret)
    {
        // The command-line argument replaces the configured secret; with it empty or wrong the
        // host must still start, only without the Kortex values.
        await using var app = TestHost.Build($"--kortex:bootstrap:clientSecret={secret}");
        await app.StartAsync();

        Assert.Null(app.Configuration["Kortex:Source"]);
        Assert.Equal("torrozo-services", app.Configuration["kortex:bootstrap:clientId"]);
        await app.StopAsync();
    }
}
