/*
 * Holds the integration's shared channel name constant.
 */
namespace EPiServer.Cms.DamIntegration.UI;

internal static class Helper
{
    public const string ChannelName = "epi-dam-integration";
}
