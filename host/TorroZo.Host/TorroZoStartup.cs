/*
 * Puts the whole application together in one dependency-injection container. Build creates the web
 * host and lets AddTorroZo register services. It then resolves OeCore once and wires
 * authentication and the notification hub. SeedAsync runs after Build and before the app serves.
 * AddTorroZo registers hand-wired services first, then the data-sync strategies through
 * AddDataSync, and last every discovered service through AddService, which skips types already
 * present. Services are mostly singletons. They are reached under their interfaces through
 * factories that forward to the class's own registration, so an interface and its class share one
 * instance.
 */
using System.Reflection;
using System.Text;
using Microsoft.AspNetCore.Authentication.JwtBearer;
using Microsoft.IdentityModel.Tokens;
using TorroZo.Common.Configuration;
using TorroZo.Common.Global;
using TorroZo.Restme.MongoDb;
using TorroZo.Services;
using TorroZo.Core.Platform.HealthChecks;
using TorroZo.Services.ModelTransformation;
using TorroZo.Services.Platform.HealthChecks;

namespace TorroZo.Host;

/// <summary>
/// The program's start: configuration, registration of everything in the build, and the app the tests use too
/// </summary>
public static class TorroZoStartup
{
    /// <summary>
    /// Order matters here: configuration is bootstrapped before registration reads it, and the
    /// container exists only after builder.Build, so OeCore can be resolved eagerly only
    /// afterwards.
    /// </summary>
    public static WebApplication Build(string[] args)
    {
        var builder = WebApplication.CreateBuilder(args);
        builder.Configuration.UseKortexBootstrap();
        builder.Services.AddTorroZo(builder.Configuration);
        var app = builder.Build();
        app.Services.GetRequiredService<OeCore>(); // fills OeCore.Presets, which services read statically
        // Authentication joins the pipeline before the hub endpoint, so the JWT bearer handler
        // configured in AddTorroZo sees hub requests.
        app.UseAuthentication();
        // Clients connect to the notification hub at this path; the access_token query fallback
        // set in AddTorroZo lets these connections sign in.
        app.MapHub<TorroZo.Services.Communications.NotificationHub>("/hubs/notifications");
        return app;
    }

    /// <summary>Seeds what the services need from the first start: the permission catalogue with its role templates, and the subscription tier products</summary>
    public static async Task SeedAsync(IServiceProvider services)
    {
        // Awaited in sequence: the subscription seed starts only after the permission seed
        // finishes, and an exception from either ends SeedAsync and so the start in Program.
        await services.GetRequiredService<TorroZo.Services.Security.PermissionBootstrapService>().BootstrapPermissionsAsync();
        await services.GetRequiredService<TorroZo.Services.Core.Accounts.TorroZoSubscriptionBootstrapService>().InitializeSubscriptionSystemAsync();
    }

    /// <summary>
    /// Extension entry point for all registrations; the order of its blocks counts, because the
    /// discovery loop at the end adds only types that no earlier descriptor names as service or
    /// implementation.
    /// </summary>
    public static IServiceCollection AddTorroZo(this IServiceCollection services, IConfiguration configuration)
    {
        services.AddMemoryCache();
        services.AddHttpClient();
        services.AddSignalR();
        // Hub connections sign in with the platform's access token (?access_token=), so pushes to a user reach them
        services.AddAuthentication(JwtBearerDefaults.AuthenticationScheme).AddJwtBearer(options =>
        {
            // Tokens are checked against a fixed issuer, a fixed audience and a symmetric key made
            // of the UTF-8 bytes of the configured secret; lifetime and signature checks keep the
            // library defaults.
            options.TokenValidationParameters = new TokenValidationParameters
            {
                ValidIssuer = "TorroZo.Servers.Nexus",
                ValidAudience = "torrozo-platform",
                IssuerSigningKey = new SymmetricSecurityKey(Encoding.UTF8.GetBytes(configuration["OeCore:AppClientGlobalSecretKey"] ?? string.Empty))
            };
            // Browser WebSocket and server-sent-event connections cannot carry an Authorization
            // header, so the token is also read from the query string.
            options.Events = new JwtBearerEvents { OnMessageReceived = context =>
            {
                // ??= keeps a token already taken from the Authorization header; only without one
                // does the access_token query value apply, and with neither the token stays null
                // and no user is signed in.
                context.Token ??= context.Request.Query["access_token"];
                return Task.CompletedTask;
            } };
        });
        // One DbCentre instance serves all three centre types: the two base types forward to the
        // repositories' DbCentre, so code asking for any of them shares its state.
        services.AddSingleton<TorroZo.Data.Repositories.DbCentre>();
        services.AddSingleton<MongoDbCentre>(sp => sp.GetRequiredService<TorroZo.Data.Repositories.DbCentre>());
        services.AddSingleton<TorroZo.Data.DbCentre>(sp => sp.GetRequiredService<TorroZo.Data.Repositories.DbCentre>());
        services.AddSingleton<OeCore>();
        // Registered as an open definition, so each entity type closes it into its own singleton.
        services.AddSingleton(typeof(TorroZo.Data.Platform.Restme.DataPopulationRepository<>));
        // Registers repositories by convention from the assembly that defines OeCore: concrete
        // classes in a namespace starting with TorroZo.Data.Repositories whose name, cut at the
        // backtick of any generic arity, ends in Repository, so a generic XRepository`1 is checked
        // as XRepository.
        foreach (var repository in typeof(OeCore).Assembly.GetTypes().Where(t => t is { IsClass: true, IsAbstract: false }
                     && t.Namespace?.StartsWith("TorroZo.Data.Repositories") == true && t.Name.Split('`')[0].EndsWith("Repository")))
            services.AddSingleton(repository);

        // Data-sync types go in before discovery, so AddService later finds them registered as
        // themselves and skips them.
        AddDataSync(services);
        // Two checks registered under the names sqlserver and redis; these names label them in
        // health reports.
        services.AddHealthChecks()
            .AddCheck<OeAppSqlServerHealthCheck>("sqlserver")
            .AddCheck<OeAppRedisHealthCheck>("redis");

        services.AddModelTransformationWithAutoDiscovery();
        services.AddKortexConfigurationRefresh(configuration);
        // Hosted, so ScheduledJobsService starts with the app and ticks until shutdown.
        services.AddHostedService<ScheduledJobsService>();

        // RabbitMQ queue client (Restme's Rest, also the IQueueProvider); without ConnectionStrings:RabbitMq sends are skipped
        if (!string.IsNullOrEmpty(configuration.GetConnectionString("RabbitMq")))
        {
            // Rest is one singleton and IQueueProvider forwards to it, so the queue client and the
            // provider are the same object.
            services.AddSingleton<TorroZo.Rest>();
            services.AddSingleton<TorroZo.Abstractions.IQueueProvider>(sp => sp.GetRequiredService<TorroZo.Rest>());
        }

        // Obelisk mail server: options, distributed cache (Redis) and the services reached through their interfaces
        services.Configure<TorroZo.Common.Obelisk.Configuration.MailServerOptions>(configuration.GetSection("MailServer"));
        // Bound from the MailServer:Jwt subsection, apart from the platform JWT settings above.
        services.Configure<TorroZo.Services.Obelisk.Configuration.JwtConfiguration>(configuration.GetSection("MailServer:Jwt"));
        // The Redis connection string becomes the distributed cache's configuration, so every
        // IDistributedCache resolved from this container uses that Redis.
        services.AddStackExchangeRedisCache(o => o.Configuration = configuration.GetConnectionString("Redis"));
        services.AddSingleton<TorroZo.Services.Obelisk.Security.IJwtService, TorroZo.Services.Obelisk.Security.JwtService>();
        // ScheduledJobsService resolves the concrete class and the interface forwards to it, so
        // session cleanup and the interface's callers share one instance.
        services.AddSingleton<TorroZo.Services.Obelisk.Security.AuthenticationService>();
        services.AddSingleton<TorroZo.Services.Obelisk.Security.IAuthenticationService>(sp => sp.GetRequiredService<TorroZo.Services.Obelisk.Security.AuthenticationService>());
        services.AddSingleton<TorroZo.Services.Obelisk.Security.ICertificateService, TorroZo.Services.Obelisk.Security.CertificateService>();
        services.AddSingleton<TorroZo.Services.Obelisk.Security.ITlsConnectionService, TorroZo.Services.Obelisk.Security.TlsConnectionService>();
        // ActivatorUtilities fills the constructor from the container but takes this HttpClient, a
        // client named after the service, so its settings can be configured under that name.
        services.AddSingleton<TorroZo.Services.Obelisk.Security.IIpFilteringService>(sp => ActivatorUtilities.CreateInstance<TorroZo.Services.Obelisk.Security.IpFilteringService>(sp,
            sp.GetRequiredService<IHttpClientFactory>().CreateClient(nameof(TorroZo.Services.Obelisk.Security.IpFilteringService))));
        // Two interfaces share this name from different namespaces, each with its own
        // implementation and so its own instance.
        services.AddSingleton<TorroZo.Services.Obelisk.Security.IDistributedRateLimitService, TorroZo.Services.Obelisk.Security.DistributedRateLimitService>();
        services.AddSingleton<TorroZo.Common.Obelisk.Infrastructure.IDistributedRateLimitService, TorroZo.Services.Obelisk.Infrastructure.DistributedRateLimitService>();
        services.AddSingleton<TorroZo.Common.Obelisk.Infrastructure.IDistributedAiModelService, TorroZo.Services.Obelisk.Infrastructure.DistributedAiModelService>();
        services.AddSingleton<TorroZo.Services.Obelisk.Analytics.IEmailAnalyticsService, TorroZo.Services.Obelisk.Analytics.EmailAnalyticsService>();
        services.AddSingleton<TorroZo.Services.Obelisk.Security.IAdvancedEmailSecurityService, TorroZo.Services.Obelisk.Security.AdvancedEmailSecurityService>();
        services.AddSingleton<TorroZo.Services.Obelisk.AiCategorization.EmailCategorizationService>(); // as itself too: UpdateModelAsync is on no interface
        // The interface forwards to the concrete singleton, so a model updated through the class
        // is the one the interface's callers use.
        services.AddSingleton<TorroZo.Services.Obelisk.AiCategorization.IEmailCategorizationService>(sp => sp.GetRequiredService<TorroZo.Services.Obelisk.AiCategorization.EmailCategorizationService>());
        services.AddSingleton<TorroZo.Services.Obelisk.Monitoring.ISecurityMonitoringService, TorroZo.Services.Obelisk.Monitoring.SecurityMonitoringService>();
        services.AddSingleton<TorroZo.Services.Obelisk.Alerting.ISecurityAlertingService, TorroZo.Services.Obelisk.Alerting.SecurityAlertingService>();
        services.AddSingleton<TorroZo.Services.Obelisk.Compliance.IComplianceReportingService, TorroZo.Services.Obelisk.Compliance.ComplianceReportingService>();
        services.Configure<TorroZo.Common.Obelisk.Configuration.AntiSpamOptions>(configuration.GetSection("MailServer:AntiSpam"));
        services.AddSingleton<TorroZo.Services.Obelisk.AntiSpam.IClassicAntiSpamService, TorroZo.Services.Obelisk.AntiSpam.SpamAssassinService>();
        services.AddSingleton<TorroZo.Services.Obelisk.AntiSpam.IAiAntiSpamService, TorroZo.Services.Obelisk.AntiSpam.AiAntiSpamService>();
        services.AddSingleton<TorroZo.Common.Obelisk.AntiSpam.IAntiSpamService, TorroZo.Services.Obelisk.AntiSpam.AntiSpamService>();
        services.Configure<TorroZo.Common.Obelisk.Storage.S3StorageOptions>(configuration.GetSection("MailServer:S3Storage"));
        // Credentials, endpoint and path-style addressing come from MailServer:S3, a section apart
        // from the MailServer:S3Storage options bound above; a missing ForcePathStyle reads as
        // false, and checksums are calculated and validated only when an operation requires them.
        services.AddSingleton<Amazon.S3.IAmazonS3>(_ => new Amazon.S3.AmazonS3Client(
            new Amazon.Runtime.BasicAWSCredentials(configuration["MailServer:S3:AccessKey"], configuration["MailServer:S3:SecretKey"]), new Amazon.S3.AmazonS3Config
            {
                ServiceURL = configuration["MailServer:S3:ServiceURL"], ForcePathStyle = configuration.GetValue<bool>("MailServer:S3:ForcePathStyle"),
                RequestChecksumCalculation = Amazon.Runtime.RequestChecksumCalculation.WHEN_REQUIRED,
                ResponseChecksumValidation = Amazon.Runtime.ResponseChecksumValidation.WHEN_REQUIRED
            }));
        services.AddSingleton<TorroZo.Services.Obelisk.Storage.IEmailStorageService, TorroZo.Services.Obelisk.Storage.EmailStorageService>();
        services.AddSingleton<TorroZo.Services.Obelisk.Storage.IAttachmentStorageService, TorroZo.Services.Obelisk.Storage.S3AttachmentStorageService>();
        services.AddScoped<TorroZo.Services.Obelisk.Email.IImapService, TorroZo.Services.Obelisk.Email.ImapService>(); // one per IMAP connection scope
        // The IMAP listener runs as a hosted service started with the app.
        services.AddHostedService<TorroZo.Services.Obelisk.Email.ImapServerService>();
        services.AddScoped<TorroZo.Services.Obelisk.ProtocolGateways.IImapProtocolGateway, TorroZo.Services.Obelisk.ProtocolGateways.ImapProtocolGateway>();
        services.AddSingleton<TorroZo.Services.Obelisk.Email.SmtpService>();
        services.AddSingleton<TorroZo.Services.Obelisk.Email.StatelessSmtpService>();
        // both SMTP interfaces resolve to the full service (registered last); the stateless one is registered first, the other of each
        services.AddSingleton<TorroZo.Services.Obelisk.Email.ISmtpService>(sp => sp.GetRequiredService<TorroZo.Services.Obelisk.Email.StatelessSmtpService>());
        // A single ISmtpService resolves to the last registration, this adapter; the
        // StatelessSmtpService factory above is reached only through IEnumerable<ISmtpService>,
        // which yields both in registration order.
        services.AddSingleton<TorroZo.Services.Obelisk.Email.ISmtpService, TorroZo.Services.Obelisk.Email.SmtpServiceAdapter>();
        services.AddSingleton<TorroZo.Common.Obelisk.Email.ISmtpService>(sp => sp.GetRequiredService<TorroZo.Services.Obelisk.Email.StatelessSmtpService>());
        // A single common ISmtpService resolves to SmtpService, registered last; the stateless one
        // appears only when all registrations are enumerated.
        services.AddSingleton<TorroZo.Common.Obelisk.Email.ISmtpService>(sp => sp.GetRequiredService<TorroZo.Services.Obelisk.Email.SmtpService>());
        // CalDAV / CardDAV: options, data services, the iCalendar format service and the WebDAV calendar service (reached from code, no HTTP route)
        services.Configure<TorroZo.Common.Obelisk.Configuration.CalDavOptions>(configuration.GetSection("MailServer:CalDav"));
        services.Configure<TorroZo.Common.Obelisk.Configuration.CardDavOptions>(configuration.GetSection("MailServer:CardDav"));
        services.AddSingleton<TorroZo.Services.Obelisk.CalDav.CalDavDataService>();
        services.AddSingleton<TorroZo.Services.Obelisk.CalDav.CalDavService>();
        // CalDavService is a singleton as itself and behind its interface, both the same instance.
        services.AddSingleton<TorroZo.Services.Obelisk.CalDav.ICalDavService>(sp => sp.GetRequiredService<TorroZo.Services.Obelisk.CalDav.CalDavService>());
        services.AddSingleton<TorroZo.Services.Obelisk.CalDav.ICalDavFormatService, TorroZo.Services.Obelisk.CalDav.CalDavFormatServiceSimple>();
        // One CalDavWebDavService instance answers both the CalDAV WebDAV interface and the
        // general WebDAV interface.
        services.AddSingleton<TorroZo.Services.Obelisk.CalDav.CalDavWebDavService>();
        services.AddSingleton<TorroZo.Services.Obelisk.WebDav.ICalDavWebDavService>(sp => sp.GetRequiredService<TorroZo.Services.Obelisk.CalDav.CalDavWebDavService>());
        services.AddSingleton<TorroZo.Services.Obelisk.WebDav.IWebDavService>(sp => sp.GetRequiredService<TorroZo.Services.Obelisk.CalDav.CalDavWebDavService>());
        services.AddSingleton<TorroZo.Services.Obelisk.CardDav.CardDavDataService>();

        // Services that opt out of discovery
        services.AddSingleton(configuration.GetSection("Keycloak").Get<TorroZo.Services.Platform.KeycloakSettings>()!);
        // KeycloakService gets a client named after itself, while its other constructor arguments
        // come from the container, where the Keycloak section was just registered as a singleton.
        services.AddSingleton(sp => ActivatorUtilities.CreateInstance<TorroZo.Services.Platform.KeycloakService>(sp,
            sp.GetRequiredService<IHttpClientFactory>().CreateClient(nameof(TorroZo.Services.Platform.KeycloakService))));

        // Discovery runs last: AddService skips a type already named as a service or
        // implementation type, so the hand registrations above stay as written.
        foreach (var type in TorroZoService.LoadTorroZoServiceTypes())
            AddService(services, type);
        return services;
    }

    /// <summary>
    /// The population and cascade services of each data-sync family, and every strategy (generic ones on the
    /// application's centre) as itself and as the strategy interfaces it implements
    /// </summary>
    private static void AddDataSync(IServiceCollection services)
    {
        // Open generic population and cascade services from several namespaces are registered as
        // definitions, so each closed type gets its own singleton; the non-generic ones sit beside
        // them.
        services.AddSingleton(typeof(TorroZo.Services.DataSync.DataPopulationService<>));
        services.AddSingleton(typeof(TorroZo.Services.Platform.Restme.DataPopulationService<>));
        services.AddSingleton<TorroZo.Services.Restme.DataPopulationService>();
        services.AddSingleton<TorroZo.Services.DataSync.CascadeUpdateService>();
        services.AddSingleton(typeof(TorroZo.Services.DataSync.CascadeUpdateService<>));
        services.AddSingleton<TorroZo.Services.DataSync.Core.CascadeUpdateService>();
        services.AddSingleton(typeof(TorroZo.Services.Platform.DataSync.CascadeUpdateService<>));
        // Strategy interfaces are listed by definition, so a closed interface such as
        // IDataSyncStrategy<T> for any T matches through its generic definition.
        var strategyInterfaces = new[]
        {
            typeof(TorroZo.Services.DataSync.IDataSyncStrategy), typeof(TorroZo.Services.DataSync.IDataSyncStrategy<>),
            typeof(TorroZo.Services.DataSync.Core.IDataSyncStrategy), typeof(TorroZo.Services.DataSync.Core.IDataSyncStrategy<>),
            typeof(TorroZo.Services.Platform.DataSync.IDataSyncStrategy), typeof(TorroZo.Services.Platform.DataSync.IDataSyncStrategy<>)
        };
        // The scan below skips open definitions, so these generic strategies are closed here over
        // the repositories' DbCentre and added as candidates.
        var genericStrategies = new[]
        {
            typeof(TorroZo.Services.DataSync.GenericDataSyncStrategy<>), typeof(TorroZo.Services.DataSync.TypeAwareDataSyncStrategy<>),
            typeof(TorroZo.Services.Platform.DataSync.GenericDataSyncStrategy<>), typeof(TorroZo.Services.Platform.DataSync.TypeAwareDataSyncStrategy<>)
        };
        // Candidates are every concrete class in the assembly that defines OeCore that is not an
        // open generic definition, plus the four closed generic strategies.
        foreach (var strategy in typeof(OeCore).Assembly.GetTypes().Where(t => t is { IsClass: true, IsAbstract: false, IsGenericTypeDefinition: false })
                     .Concat(genericStrategies.Select(t => t.MakeGenericType(typeof(TorroZo.Data.Repositories.DbCentre)))))
        {
            // Each interface, closed generics reduced to their definition, is compared with the
            // list; GetInterfaces includes inherited interfaces, so ones from a base class count
            // too.
            var implemented = strategy.GetInterfaces()
                .Where(i => strategyInterfaces.Contains(i.IsGenericType ? i.GetGenericTypeDefinition() : i)).ToList();
            // Classes implementing none of the strategy interfaces are skipped, which filters the
            // whole assembly down to strategies.
            if (implemented.Count == 0)
                continue;
            // The strategy is a singleton as itself and each matched interface forwards to it; as
            // many strategies share an interface, a single resolve gives the last registered and
            // IEnumerable gives all.
            services.AddSingleton(strategy);
            foreach (var service in implemented)
                services.AddSingleton(service, sp => sp.GetRequiredService(strategy));
        }
    }

    /// <summary>Registers a service as itself and as each of its own interfaces, unless something registered it already</summary>
    private static void AddService(IServiceCollection services, Type type)
    {
        // Any descriptor naming the type as service or implementation counts as registered; a
        // registration made only through a factory under another service type has no
        // implementation type recorded and does not count.
        if (services.Any(d => d.ServiceType == type || d.ImplementationType == type))
            return;
        // Interfaces outside TorroZo namespaces, such as IDisposable, and the IOEliteService
        // marker are not used as service types.
        var interfaces = type.GetInterfaces().Where(i => i != typeof(IOEliteService) && i.Namespace?.StartsWith("TorroZo") == true);
        // Open generic services are registered as definitions: the class itself, and each
        // interface whose type arguments are all generic parameters, mapped to the open class.
        if (type.IsGenericTypeDefinition)
        {
            services.AddSingleton(type);
            // An interface partly closed over a concrete type cannot map to an open class and is
            // left out; each closed interface resolved this way is its own singleton, apart from
            // the class registration.
            foreach (var service in interfaces.Where(i => i.IsGenericType && i.GetGenericArguments().All(a => a.IsGenericParameter)))
                services.AddSingleton(service.GetGenericTypeDefinition(), type);
            return;
        }
        // The class is registered once and each remaining interface forwards to it, so a class
        // implementing IOEliteService and a TorroZo interface is reachable as itself and as that
        // interface, with one instance.
        services.AddSingleton(type);
        foreach (var service in interfaces)
            services.AddSingleton(service, sp => sp.GetRequiredService(type));
    }
}
