/*
 * Holds the module name constant for this integration.
 */
namespace EPiServer.Cms.DamIntegration.UI;

internal static class DamIntegrationModule
{
    public const string ModuleName = "DamIntegration";
}
