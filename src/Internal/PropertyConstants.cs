/*
 * Property name constants for id, name and URL.
 */
namespace EPiServer.Cms.DamIntegration.UI.Internal;

internal static class PropertyConstants
{
    public const string Id = "Id";
    public const string Name = "Name";
    public const string Url = "Url";
}
