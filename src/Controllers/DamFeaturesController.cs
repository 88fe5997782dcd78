/*
 * Serves the admin screen for library features. Index renders the page with the module resource
 * path and the library API base URL. Get merges the activatable features and the optional instance
 * setting into one JSON array. Save reads such an array back and hands each item to the service
 * that owns it. Get and Save share DamFeatureJson.Options, so the $type discriminator that Get
 * writes is the one Save reads. Both actions turn any exception into a logged error and a 400
 * response carrying the exception message.
 */
using System.Text.Json;

using EPiServer.Cms.DamIntegration.CmpClient;
using EPiServer.Cms.DamIntegration.UI.Core;
using EPiServer.Cms.DamIntegration.UI.Models;
using EPiServer.Cms.Shell.UI.Controllers.Internal;
using EPiServer.Internal;
using EPiServer.Shell;
using EPiServer.Shell.FeatureFlag;

using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace EPiServer.Cms.DamIntegration.UI.Controllers;

[DamActionFilter]
[Authorize(Policy = "episerver:cmsadmin")]
internal class DamFeaturesController : BaseController
{
    /// <summary>
    /// Precompiled log delegate. Event ids 1 and 2 keep read failures and save failures apart in
    /// the logs.
    /// </summary>
    private static readonly Action<ILogger, string, Exception?> LogDamFeaturesGetError =
        LoggerMessage.Define<string>(
            LogLevel.Error,
            new EventId(1, nameof(LogDamFeaturesGetError)),
            "Error occurred while processing DAM features request: {Message}");

    private static readonly Action<ILogger, string, Exception?> LogDamFeaturesSaveError =
        LoggerMessage.Define<string>(
            LogLevel.Error,
            new EventId(2, nameof(LogDamFeaturesSaveError)),
            "Error occurred while saving DAM features: {Message}");

    private readonly IDamFeatureService _damFeatureService;
    private readonly IDamInstanceSettingsService _damInstanceSettingsService;
    private readonly ILogger<DamFeaturesController> _logger;
    private readonly IOptions<CmpClientOptions> _cmpOptions;

    public DamFeaturesController(     
        IDamFeatureService damFeatureService,
        IDamInstanceSettingsService damInstanceSettingsService,
        ILogger<DamFeaturesController> logger,
        IOptions<CmpClientOptions> cmpOptions)
    {
        _damFeatureService = damFeatureService;
        _damInstanceSettingsService = damInstanceSettingsService;
        _logger = logger;
        _cmpOptions = cmpOptions;
    }

    [HttpGet]
    public ActionResult Index()
    {
        var baseUrl = _cmpOptions.Value.ApiUrl.ToString();
        var newBaseUrl = $"{baseUrl.TrimEnd('/')}/dam";
        
        DamViewModel viewModel = new DamViewModel()
        {
            ModuleUrl = Paths.ToResource(GetType(), ""),
            DamApiBaseUrl = newBaseUrl
        };

        return View(viewModel);
    }

    [HttpGet]
    public async Task<ActionResult> Get(CancellationToken cancellationToken)
    {
        try
        {
            var features = new List<DamFeature>();

            // Activatable features come first and the instance setting comes last. A null setting
            // is simply left out of the array.
            IEnumerable<DamActivateFeature> result = await _damFeatureService.ListAsync(cancellationToken);
            features.AddRange(result);

            // Get the cmp settings
            DamCmpSettingFeature? cmpSetting = await _damInstanceSettingsService.GetAsync(cancellationToken);
            if (cmpSetting != null) 
            {
                features.Add(cmpSetting);
            }
            
            // Serializing through the shared options tags each item with its $type, so Save can
            // rebuild the derived classes.
            var json = JsonSerializer.Serialize(features, DamFeatureJson.Options);
            return Content(json, "application/json");
        }
        catch (Exception ex)
        {
            LogDamFeaturesGetError(_logger, ex.Message, ex);
            return BadRequest(ex.Message);
        }
    }

    
    [HttpPut]
    [ValidateAntiForgeryReleaseToken]
    public async Task<ActionResult> Save(CancellationToken cancellationToken)
    {
        try
        {
            // The raw body is read so that DamFeatureJson.Options can resolve each item's $type
            // into its derived class.
            using var reader = new StreamReader(Request.Body);
            var body = await reader.ReadToEndAsync(cancellationToken);

            var features = JsonSerializer.Deserialize<List<DamFeature>>(
                body, DamFeatureJson.Options);

            // A JSON null body deserializes to null and gets this 400. An empty array passes and
            // saves nothing. Malformed JSON throws and reaches the catch below.
            if (features == null)
            {
                return BadRequest("Invalid features payload");
            }

            // Items are saved one at a time, in order. If one save throws, the remaining items are
            // skipped and earlier saves are not undone here.
            foreach (DamFeature feature in features)
            {
                // Items of any other DamFeature type match neither branch and are ignored.
                if (feature is DamActivateFeature activateFeature)
                {
                    await _damFeatureService.SaveAsync(activateFeature, cancellationToken);
                }
                else if (feature is DamCmpSettingFeature cmpSetting)
                {
                    await _damInstanceSettingsService.SaveAsync(cmpSetting, cancellationToken);
                }
            }
                
            return Ok();
        }
        catch (Exception ex)
        {
            LogDamFeaturesSaveError(_logger, ex.Message, ex);
            return BadRequest(ex.Message);
        }
    }
}
