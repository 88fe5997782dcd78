/*
 * Serves asset-library instance settings from the configured DamUIOptions rather than from stored
 * data. When SsoId is null or empty there is no instance, and both getters return null. Otherwise
 * they build a fresh entry with a fixed display name and the configured SsoId and NavigationUrl.
 * The options are read again on every call.
 */
using EPiServer.Cms.DamIntegration.UI.Core;
using EPiServer.Cms.DamIntegration.UI.DataAccess;
using Microsoft.Extensions.Options;

namespace EPiServer.Cms.DamIntegration.UI.Internal
{
    internal class OptionsDamInstanceSettingsService : IDamInstanceSettingsService
    {
        private readonly IOptions<DamUIOptions> _options;

        public OptionsDamInstanceSettingsService(IOptions<DamUIOptions> options)
        {
            _options = options;
        }

        public Task<DamCmpSettingFeature?> GetAsync(CancellationToken cancellationToken)
        {
            if (string.IsNullOrEmpty(_options.Value.SsoId))
            {
                return Task.FromResult<DamCmpSettingFeature?>(null);
            }

            // The same data GetSelectedInstance builds, wrapped as the selected option of a
            // setting feature.
            return Task.FromResult<DamCmpSettingFeature?>(new DamCmpSettingFeature
            {
                SelectedOption = new DamCmpSettingFeatureData
                {
                    Name = "Configured in App Settings",
                    SsoId = _options.Value.SsoId,
                    NavigationUrl = _options.Value.NavigationUrl
                }
            });
        }

        public Task<DamCmpSettingFeatureData?> GetSelectedInstanceAsync(CancellationToken cancellationToken)
        {
            return Task.FromResult(GetSelectedInstance());
        }

        public DamCmpSettingFeatureData? GetSelectedInstance()
        {
            if (string.IsNullOrEmpty(_options.Value.SsoId))
            {
                return null;
            }

            return new DamCmpSettingFeatureData
            {
                Name = "Configured in App Settings",
                SsoId = _options.Value.SsoId,
                NavigationUrl = _options.Value.NavigationUrl
            };
        }

        /// <summary>
        /// Settings come only from configuration, so the given settings are not stored and the task
        /// completes at once.
        /// </summary>
        public Task SaveAsync(DamCmpSettingFeature settings, CancellationToken cancellationToken)
        {
            return Task.CompletedTask;
        }
    }
}
