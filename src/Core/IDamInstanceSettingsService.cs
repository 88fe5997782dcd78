/*
 * Contract to read and save the library instance settings, which may be absent. It also returns
 * the selected instance, either synchronously or asynchronously.
 */
using EPiServer.Cms.DamIntegration.UI.Core;

namespace EPiServer.Cms.DamIntegration.UI.Core;

public interface IDamInstanceSettingsService
{
    Task<DamCmpSettingFeature?> GetAsync(CancellationToken cancellationToken);
    Task SaveAsync(DamCmpSettingFeature settings, CancellationToken cancellationToken);
    DamCmpSettingFeatureData GetSelectedInstance();
    Task<DamCmpSettingFeatureData> GetSelectedInstanceAsync(CancellationToken cancellationToken);
}
