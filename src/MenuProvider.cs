/*
 * Supplies the back office menu entries for the DAM integration. Each enumeration first asks the
 * availability checker, and when the library is unreachable no entries are produced at all.
 * Otherwise an admin settings entry is always yielded. An embeddable library entry that opens as a
 * modal is added only when the current user signed in with authentication type "oid" and a
 * selected DAM instance exists.
 */
using EPiServer.Framework.Localization;
using EPiServer.Shell;
using EPiServer.Shell.Navigation;
using EPiServer.Shell.Navigation.Internal;
using EPiServer.Cms.DamIntegration.UI.Internal.Service;
using EPiServer.Cms.DamIntegration.UI.Core;

namespace EPiServer.Cms.DamIntegration.UI;

[MenuProvider]
internal class MenuProvider : IMenuProvider, IEPiProductMenuProvider
{
    private LocalizationService _localizationService;
    private IDamInstanceSettingsService _damInstanceSettingsService;
    private readonly IDamAvailabilityChecker _damAvailabilityChecker;
    private const string CmsAdminMenuPath = "/global/cms/admin";
    private const string CmsEmbeddableDamMenuPath = "/global/cms/embeddabledam";
    private const string OptimizelyIdentityAuthenticationType = "oid";
    private readonly Microsoft.AspNetCore.Http.IHttpContextAccessor _httpContextAccessor;

    public MenuProvider(LocalizationService localizationService, IDamInstanceSettingsService damInstanceSettingsService, IDamAvailabilityChecker damAvailabilityChecker, Microsoft.AspNetCore.Http.IHttpContextAccessor httpContextAccessor)
    {
        _localizationService = localizationService;
        _damInstanceSettingsService = damInstanceSettingsService;
        _damAvailabilityChecker = damAvailabilityChecker;
        _httpContextAccessor = httpContextAccessor;
    }

    /// <summary>
    /// Reads the current request's user identity. With no HttpContext or no identity the comparison
    /// is made against null, which gives false.
    /// </summary>
    private bool IsOptimizelyIdentityEnabled() =>
        _httpContextAccessor.HttpContext?.User.Identity?.AuthenticationType ==
        OptimizelyIdentityAuthenticationType;

    public async IAsyncEnumerable<MenuItem> GetMenuItemsAsync([System.Runtime.CompilerServices.EnumeratorCancellation] CancellationToken cancellationToken)
    {
        // Availability is checked once per enumeration and the result is reused for both entries,
        // so the checker is called a single time.
        var isDamAvailable = await _damAvailabilityChecker.IsDamAvailableAsync(cancellationToken);
        if (isDamAvailable)
        {
            // Admin entry under the configurations area, visible only to users who pass the
            // cmsadmin policy.
            yield return new UrlMenuItem(_localizationService.GetString("/damfeatures/heading"), $"{CmsAdminMenuPath}/configurations/damfeatures", Paths.ToResource(GetType(), "damfeatures")) { SortIndex = 49, Alignment = MenuItemAlignment.Left, AuthorizationPolicy = "episerver:cmsadmin" };
        }

        // The conditions short-circuit left to right, so the instance settings service is queried
        // only when the library is available and the user came through identity.
        if (isDamAvailable && IsOptimizelyIdentityEnabled() && await _damInstanceSettingsService.GetSelectedInstanceAsync(cancellationToken) is not null)
        {
            yield return new UrlMenuItem
                (name: _localizationService.GetString(path: "/embeddabledam/menuitem", "Optimizely Dam"),
                    path: CmsEmbeddableDamMenuPath,
                    url: Paths.ToResource(GetType(), "EmbeddableDam/Index"))
            {
                SortIndex = -998,
                AuthorizationPolicy = "episerver:cmsedit",
                IconName = "folder-image",
                Behavior = MenuItemBehavior.Modal
            };
        }
    }
}
