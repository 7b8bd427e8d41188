/*
 * Holds the Keycloak connection settings; every property is required, so object initializers must
 * set all five.
 */
namespace TorroZo.Services.Platform;

// Configuration classes
public class KeycloakSettings
{
    public required string Authority { get; set; }
    public required string Realm { get; set; }
    public required string ClientId { get; set; }
    public required string ClientSecret { get; set; }
    public required string Scopes { get; set; }
} 
