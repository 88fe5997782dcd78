/*
 * Builds the single DAM picker command for the content selector, or no command at all. It first
 * asks the availability checker, then the asset type resolver, and returns nothing if the DAM is
 * unavailable or no asset kinds qualify. The picker settings come from options, except the
 * instance SSO id: it uses a configured value when one is present, and otherwise reads the
 * selected instance through a shared one-minute sliding cache.
 */
using EPiServer.Cms.DamIntegration.UI.Core;
using EPiServer.Cms.DamIntegration.UI.Internal.Service;
using EPiServer.Cms.DamIntegration.UI.Models;
using EPiServer.Cms.Shell.Service;
using EPiServer.Framework.Cache;
using EPiServer.Framework.Localization;
using EPiServer.Shell;

using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace EPiServer.Cms.DamIntegration.UI.Service;

/// <summary>
/// Builds the DAM command shown in the content selector.
/// </summary>
internal class DamContentSelectorCommandProvider : IContentSelectorCommandProvider
{
    /// <summary>
    /// Short sliding window, so a change to the selected instance is picked up once the entry has
    /// gone unread for a minute.
    /// </summary>
    private static readonly TimeSpan SelectedInstanceCacheDuration = TimeSpan.FromMinutes(1);

    private const string SelectedInstanceCacheKey = "DamContentSelectorCommandProvider:selected-instance";
    private readonly IOptions<DamUIOptions> _options;
    private readonly IDamAvailabilityChecker _damAvailabilityChecker;
    private readonly IDamAssetTypeResolver _damAssetTypeResolver;
    private readonly IDamInstanceSettingsService _damInstanceSettingsService;
    private readonly ISynchronizedObjectInstanceCache _cache;
    private readonly LocalizationService _localizationService;
    private readonly ILogger<DamContentSelectorCommandProvider> _logger;

    public DamContentSelectorCommandProvider(
        IOptions<DamUIOptions> options,
        IDamAvailabilityChecker damAvailabilityChecker,
        IDamAssetTypeResolver damAssetTypeResolver,
        IDamInstanceSettingsService damInstanceSettingsService,
        ISynchronizedObjectInstanceCache cache,
        LocalizationService localizationService,
        ILogger<DamContentSelectorCommandProvider> logger)
    {
        _options = options;
        _damAvailabilityChecker = damAvailabilityChecker;
        _damAssetTypeResolver = damAssetTypeResolver;
        _damInstanceSettingsService = damInstanceSettingsService;
        _cache = cache;
        _localizationService = localizationService;
        _logger = logger;
    }

    /// <inheritdoc />
    public async Task<IEnumerable<ContentSelectorCommand>> GetCommandsAsync(
        ContentSelectorCommandContext context,
        CancellationToken cancellationToken = default)
    {
        // Checked before asset types are resolved, so an unavailable DAM never triggers registry
        // lookups.
        if (!await _damAvailabilityChecker.IsDamAvailableAsync(cancellationToken))
        {
            return [];
        }

        var pickerAssetTypes = _damAssetTypeResolver.GetValidPickerAssetTypes(context.BaseTypes, context.AllowedContentTypeGuids);
        
        // An empty list from the resolver means no kind can be picked, so the command is omitted
        // rather than shown with nothing to browse.
        if (pickerAssetTypes.Count == 0)
        {
            return [];
        }

        return [
            new ContentSelectorCommand
            {
                // Endpoint has trailing slashes trimmed, so "…/api/" becomes "…/api". MultiSelect
                // passes through the context's own flag.
                CommandId = "dam-library-picker",
                Label = _localizationService.GetString(
                    "/episerver/cmpdamintegration/command/provider/dam/browse",
                    "Browse DAM"),
                Icon = "arrow-up-right-from-square",
                ClientModuleUrl = Paths.ToClientResource(
                    GetType(),
                    "ClientResources/dist/dam-content-selector.bundle.js"),
                Configuration = new DamContentSelectorConfiguration
                {
                    Endpoint = _options.Value.Endpoint.ToString().TrimEnd('/'),
                    Path = _options.Value.Path,
                    ModuleUrl = Paths.ToResource(GetType(), string.Empty),
                    AssetTypes = pickerAssetTypes.ToArray(),
                    InstanceSsoId = GetSelectedInstanceSsoId(),
                    GlobalRootFolderGuid = _options.Value.GlobalRootFolderGuid,
                    MultiSelect = context.SupportsMultiSelect
                }
            }
        ];
    }

    private string? GetSelectedInstanceSsoId()
    {
        // A non-blank configured SsoId always wins, and the instance settings service is never
        // called in that case.
        if (!string.IsNullOrWhiteSpace(_options.Value.SsoId))
        {
            return _options.Value.SsoId;
        }

        // A cache miss runs LoadSelectedInstance once while concurrent callers wait, and the
        // cached value is then shared by all requests.
        return _cache.ReadThrough(
            SelectedInstanceCacheKey,
            LoadSelectedInstance,
            _ => new CacheEvictionPolicy(
                SelectedInstanceCacheDuration,
                CacheTimeoutType.Sliding),
            ReadStrategy.Wait).SsoId;
    }

    private SelectedInstanceCacheValue LoadSelectedInstance()
    {
        // Failure is logged and cached as a null id, so the picker gets no SSO id for up to a
        // minute instead of an exception.
        try
        {
            var selectedInstance = _damInstanceSettingsService.GetSelectedInstance();
            return new SelectedInstanceCacheValue(NormalizeSsoId(selectedInstance?.SsoId));
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to resolve the selected DAM instance.");
            return new SelectedInstanceCacheValue(SsoId: null);
        }
    }

    private static string? NormalizeSsoId(string? ssoId)
    {
        // Blank or whitespace ids become null, so the command never carries an empty SSO id.
        return string.IsNullOrWhiteSpace(ssoId) ? null : ssoId;
    }

    /// <summary>
    /// Wraps the possibly-null id so the cached entry is always a non-null object, even when no
    /// instance id exists.
    /// </summary>
    private sealed record SelectedInstanceCacheValue(string? SsoId);
}
