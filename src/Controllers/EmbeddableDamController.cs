/*
 * Renders the editor's embedded asset browser. The view gets the module resource path, the library
 * API base URL and the settings of the currently selected library instance.
 */
using EPiServer.Cms.DamIntegration.CmpClient;
using EPiServer.Cms.DamIntegration.UI.Models;
using EPiServer.Cms.Shell.UI.Controllers.Internal;
using EPiServer.Cms.DamIntegration.UI.Core;
using EPiServer.Shell;
using EPiServer.Shell.FeatureFlag;

using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Options;

namespace EPiServer.Cms.DamIntegration.UI.Controllers;

[DamActionFilter]
internal class EmbeddableDamController : BaseController
{
    private readonly IDamInstanceSettingsService _damInstanceSettingsService;
    private readonly IOptions<CmpClientOptions> _cmpOptions;

    public EmbeddableDamController(IDamInstanceSettingsService damInstanceSettingsService, IOptions<CmpClientOptions> cmpOptions)
    {
        _damInstanceSettingsService = damInstanceSettingsService;
        _cmpOptions = cmpOptions;
    }

    [HttpGet]
    public async Task<ActionResult> Index(CancellationToken cancellationToken)
    {
        var baseUrl = _cmpOptions.Value.ApiUrl.ToString();
        // Uses the same URL rule as the admin page: trailing slashes are trimmed, then /dam is
        // appended.
        var newBaseUrl = $"{baseUrl.TrimEnd('/')}/dam";

        DamViewModel viewModel = new DamViewModel()
        {
            ModuleUrl = Paths.ToResource(GetType(), ""),
            DamApiBaseUrl = newBaseUrl,
            SelectedDamCmpSettingData = await _damInstanceSettingsService.GetSelectedInstanceAsync(cancellationToken)
        };

        return View(viewModel);
    }
}
