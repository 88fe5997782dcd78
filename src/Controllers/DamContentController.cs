/*
 * Exposes REST endpoints that turn a DAM asset pick into local CMS media and list the asset types
 * that can be configured. Every resolve request passes the same checks in order: a non-empty GUID
 * Id, then TryGetContentSourceKey to map the asset type and rendition flag to a content source
 * key, and only then IDamContentService.GetItemAsync. Post handles one asset and fails the whole
 * request on any error; PostBatch handles many, keeps going past bad items and fails only when
 * none resolve. Resolve and ResolveBatch are second routes to the same handlers. Unexpected
 * failures are logged and posted to the current user as notifications.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text.Json;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using EPiServer.Cms.DamIntegration.CmpClient;
using EPiServer.Cms.DamIntegration.UI.Internal.Service;
using EPiServer.Cms.DamIntegration.UI.Models;
using EPiServer.Framework.Localization;
using EPiServer.Internal;
using EPiServer.Notification;
using EPiServer.Shell.FeatureFlag;
using EPiServer.Shell.Services.Rest;
using EPiServer.Cms.DamIntegration.UI.Core;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using EPiServer.Cms.DamIntegration.UI.Service;
using EPiServer.Web;

namespace EPiServer.Cms.DamIntegration.UI.Controllers;

/// <summary>
/// Handles API requests for assets from DAM, including resolving CMS content for display
/// and providing available asset types.
/// </summary>
[ValidateAntiForgeryReleaseToken]
[DamActionFilter]
internal class DamContentController : RestControllerBase
{
    private readonly INotifier _notifier;
    private readonly IDamContentService _damContentService;
    private readonly IDamAssetTypeResolver _damAssetTypeResolver;
    private readonly IPermanentLinkMapper _permanentLinkMapper;
    /// <summary>
    /// Its ContentSourceKeys map, keyed by asset type, decides which asset types the resolve
    /// endpoints accept.
    /// </summary>
    private readonly IOptions<DamUIOptions> _options;
    private LocalizationService _localizationService;
    private ILogger<DamContentController> _logger;

    /// <summary>
    /// LoggerMessage.Define builds the log delegate once, so each call skips template parsing;
    /// event id 1 marks a failed single-asset lookup in both Post and PostBatch.
    /// </summary>
    private static readonly Action<ILogger, string, Exception> LogDamAssetRequestError =
        LoggerMessage.Define<string>(
            LogLevel.Error,
            new EventId(1, nameof(LogDamAssetRequestError)),
            "Error occurred while processing DAM asset request: {Message}");

    /// <summary>
    /// Event id 2 is logged only for a batch that returned some results but also collected item
    /// errors.
    /// </summary>
    private static readonly Action<ILogger, int, string, Exception> LogBatchRequestWarning =
        LoggerMessage.Define<int, string>(
            LogLevel.Warning,
            new EventId(2, nameof(LogBatchRequestWarning)),
            "Batch request completed with {ErrorCount} errors: {Errors}");

    public DamContentController(INotifier notifier,
        IDamContentService damContentService,
        IDamAssetTypeResolver damAssetTypeResolver,
        IPermanentLinkMapper permanentLinkMapper,
        IOptions<DamUIOptions> options,
        LocalizationService localizationService,
        ILogger<DamContentController> logger)
    {
        _notifier = notifier;
        _damContentService = damContentService;
        _damAssetTypeResolver = damAssetTypeResolver;
        _permanentLinkMapper = permanentLinkMapper;
        _options = options;
        _localizationService = localizationService;
        _logger = logger;
    }

    /// <summary>
    /// Resolves CMS media in CMS from the CMP identifier
    /// </summary>
    /// <param name="damAssetRequest">The model containing metadata about assets retrieved from the CMP services</param>
    /// <param name="cancellationToken">The cancellation instruction used to cancel content asset retrieval</param>
    /// <returns>An object containing identifiers for the create or retrieved CMS content.</returns>
    [HttpPost]
    public async Task<IActionResult> Post([FromBody] DamAssetRequest damAssetRequest, CancellationToken cancellationToken)
    {
        // A null body throws instead of producing a 400, unlike the field checks below.
        ArgumentNullException.ThrowIfNull(damAssetRequest);

        // Validate Id is required and must be a valid GUID
        if (string.IsNullOrEmpty(damAssetRequest.Id))
        {
            ModelState.AddModelError(nameof(damAssetRequest.Id), "'Id' must be specified");
            return BadRequest(ModelState);
        }

        // TryParse only validates here; the Id is parsed again inside the try block, where it is
        // known to succeed.
        if (!Guid.TryParse(damAssetRequest.Id, out var _))
        {
            ModelState.AddModelError(nameof(damAssetRequest.Id), "'Id' must be valid GUID");
            return BadRequest(ModelState);
        }

        // Runs before any service call, so an unsupported asset type, or a rendition request for a
        // type without renditions, never reaches the content service.
        if (!TryGetContentSourceKey(damAssetRequest, out var contentSourceKey))
        {
            ModelState.AddModelError(nameof(damAssetRequest.AssetType), "'assetType' not supported");
            return BadRequest(ModelState);
        }

        try
        {
            // The service receives the DAM asset GUID and the key chosen above, so the rendition
            // flag reaches it only through which content source key is passed.
            var content = await _damContentService.GetItemAsync(Guid.Parse(damAssetRequest.Id), contentSourceKey, cancellationToken);

            if (content != null)
            {
                // ContentGuid and ContentLink come straight from the resolved content, while
                // PermanentLink is null when the mapper finds no permanent link for it.
                return Rest(
                    new DamContentResult()
                    {
                        ContentGuid = content.ContentGuid,
                        ContentLink = content.ContentLink,
                        PermanentLink = _permanentLinkMapper.Find(content.ContentLink)?.PermanentLinkUrl
                    }
                );
            }
            
            // A null result from the service means the asset could not be resolved and yields a
            // 404 with no body.
            return NotFound();
        }
        catch (Exception ex)
        {
             // Any exception from the lookup, the permanent link mapping or building the result
             // lands here, is logged with its message and exception, and becomes a 400.
             LogDamAssetRequestError(_logger, ex.Message, ex);
            // The localized template falls back to the given English text when the resource key is
            // missing, and its {0} receives the whole request serialized as JSON.
            var errorMessage = string.Format(CultureInfo.InvariantCulture, _localizationService.GetString("/episerver/cmpdamintegration/messages/asset/assetrequestexception", "Something went wrong while execute {0} for CMP DAM assets"), JsonSerializer.Serialize(damAssetRequest));
            
            // The editor making the request is both sender and only recipient on the
            // epi-dam-integration channel.
            var notificationUser = new NotificationUser(User.Identity.Name);
            await _notifier.PostNotificationAsync(new NotificationMessage()
            {
                ChannelName = Helper.ChannelName,
                Sender = notificationUser,
                Recipients = new[] {notificationUser},
                Content = errorMessage
            }).ConfigureAwait(false);
            
            // The same localized message goes back to the caller under the model state key
            // "damAssetRequest".
            ModelState.AddModelError(nameof(damAssetRequest), errorMessage);
            return BadRequest(ModelState);
        }
    }

    /// <summary>
    /// Resolves CMS media content from the CMP (Content Management Platform) identifiers.
    /// This method ensures CMS content exists for given CMP assets and returns their identifiers.
    /// </summary>
    /// <param name="damAssetRequest">The model containing metadata about assets retrieved from the CMP services</param>
    /// <param name="cancellationToken">Token to cancel the content retrieval operation</param>
    /// <returns>Object containing identifiers for created or retrieved CMS content</returns>
    [HttpPost]
    public Task<IActionResult> Resolve([FromBody] DamAssetRequest damAssetRequest, CancellationToken cancellationToken)
    {
        // Delegates unchanged, so this route keeps exactly Post's validation, status codes and
        // notification behaviour.
        return Post(damAssetRequest, cancellationToken);
    }

    /// <summary>
    /// Resolves a batch of CMS media from their CMP identifiers in a single request.
    /// This is useful when selecting multiple assets at once, as CMP delivery API has a rate limit of 100 requests per minute.
    /// </summary>
    /// <param name="damAssetBatchRequest">The batch request containing multiple DAM asset requests</param>
    /// <param name="cancellationToken">The cancellation instruction used to cancel content asset retrieval</param>
    /// <returns>A batch result containing the resolved content for each asset</returns>
    [HttpPost]
    public async Task<IActionResult> PostBatch([FromBody] DamAssetBatchRequest damAssetBatchRequest, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(damAssetBatchRequest);

        // A null or empty Assets list is the only batch-level validation failure; bad individual
        // items are handled inside the loop.
        if (damAssetBatchRequest.Assets == null || !damAssetBatchRequest.Assets.Any())
        {
            ModelState.AddModelError(nameof(damAssetBatchRequest.Assets), "'Assets' must contain at least one item");
            return BadRequest(ModelState);
        }

        // Results hold only resolved assets, in request order, and errors hold one message per
        // skipped or failed asset, so the response does not say which input produced which result.
        var results = new List<DamContentResult>();
        var errors = new List<string>();

        // Assets are resolved one after another, each awaited before the next, so a slow lookup
        // delays the rest of the batch.
        foreach (var damAssetRequest in damAssetBatchRequest.Assets)
        {
            // Validate Id is required and must be a valid GUID
            if (string.IsNullOrEmpty(damAssetRequest.Id))
            {
                errors.Add("Asset with empty Id was skipped");
                continue;
            }

            if (!Guid.TryParse(damAssetRequest.Id, out var _))
            {
                errors.Add($"Asset with invalid Id '{damAssetRequest.Id}' was skipped");
                continue;
            }

            if (!TryGetContentSourceKey(damAssetRequest, out var contentSourceKey))
            {
                errors.Add($"Asset '{damAssetRequest.Id}' has unsupported assetType");
                continue;
            }

            try
            {
                // Same lookup as in Post, but the catch below covers only this item, so one
                // failure never stops the remaining assets.
                var content = await _damContentService.GetItemAsync(Guid.Parse(damAssetRequest.Id), contentSourceKey, cancellationToken);

                if (content != null)
                {
                    results.Add(new DamContentResult()
                    {
                        ContentGuid = content.ContentGuid,
                        ContentLink = content.ContentLink,
                        PermanentLink = _permanentLinkMapper.Find(content.ContentLink)?.PermanentLinkUrl
                    });
                }
                else
                {
                    // Unlike Post, a missing asset is recorded as an error rather than ending the
                    // request with a 404.
                    errors.Add($"Asset '{damAssetRequest.Id}' not found");
                }
            }
            catch (Exception ex)
            {
                 // Logged per item with event id 1, and the exception message is also copied into
                 // the errors list.
                 LogDamAssetRequestError(_logger, ex.Message, ex);
                errors.Add($"Asset '{damAssetRequest.Id}' failed to process: {ex.Message}");
            }
        }

        // Partial success counts as success: for three assets where one has an invalid Id, one is
        // not found and one resolves, the response carries one result and a warning is logged with
        // an error count of 2. Only when every asset fails does control fall through to the
        // notification and 400 below.
        if (results.Count > 0)
        {
            if (errors.Count > 0)
            {
                // All item errors are joined with "; " into one log entry; none of them are
                // returned to the caller on this path.
                LogBatchRequestWarning(_logger, errors.Count, string.Join("; ", errors), null);
            }
            return Rest(results);
        }

        // No results found
        var errorMessage = string.Format(CultureInfo.InvariantCulture, _localizationService.GetString("/episerver/cmpdamintegration/messages/asset/batchrequestexception", "Something went wrong while execute {0} for CMP DAM assets"), "batch request");
        // The notification carries the joined item errors, but the 400 response carries only the
        // localized message, whose {0} is filled with the fixed text "batch request".
        var notificationUser = new NotificationUser(User.Identity.Name);
        await _notifier.PostNotificationAsync(new NotificationMessage()
        {
            ChannelName = Helper.ChannelName,
            Sender = notificationUser,
            Recipients = new[] {notificationUser},
            Content = errorMessage + ": " + string.Join("; ", errors)
        }).ConfigureAwait(false);

        ModelState.AddModelError(nameof(damAssetBatchRequest), errorMessage);
        return BadRequest(ModelState);
    }

    /// <summary>
    /// Resolves a batch of CMS content from CMP identifiers in a single request.
    /// </summary>
    /// <param name="damAssetBatchRequest">The batch request containing multiple DAM asset requests</param>
    /// <param name="cancellationToken">Token to cancel the content retrieval operation</param>
    /// <returns>Batch result containing the resolved content for each asset</returns>
    [HttpPost]
    public Task<IActionResult> ResolveBatch([FromBody] DamAssetBatchRequest damAssetBatchRequest, CancellationToken cancellationToken)
    {
        // Delegates unchanged to PostBatch, so both routes behave identically.
        return PostBatch(damAssetBatchRequest, cancellationToken);
    }

    /// <summary>
    /// Maps an asset request to a content source key and returns false, with an empty key, when the
    /// request cannot be served. The base key comes from the configured ContentSourceKeys by
    /// AssetType, and a missing or empty entry rejects the request. A request that is not a
    /// rendition uses the base key as is. A rendition request needs
    /// DamContentSourceRepository.SupportsRenditions to accept the asset type and then uses the key
    /// that GetRenditionContentSourceKey derives from the base key.
    /// </summary>
    private bool TryGetContentSourceKey(DamAssetRequest damAssetRequest, out string contentSourceKey)
    {
        if (!_options.Value.ContentSourceKeys.TryGetValue(damAssetRequest.AssetType, out string baseKey) || string.IsNullOrEmpty(baseKey))
        {
            contentSourceKey = string.Empty;
            return false;
        }

        // Checked after the base key lookup, so a rendition request for an unconfigured type fails
        // on the first check.
        if (!damAssetRequest.IsRendition)
        {
            contentSourceKey = baseKey;
            return true;
        }

        // A configured type without rendition support is rejected the same way as an unconfigured
        // one, and both cases lead to the same 400 message in Post.
        if (!DamContentSourceRepository.SupportsRenditions(damAssetRequest.AssetType))
        {
            contentSourceKey = string.Empty;
            return false;
        }

        contentSourceKey = DamContentSourceRepository.GetRenditionContentSourceKey(baseKey);
        return true;
    }

    /// <summary>
    /// Retrieves all available asset types that can be configured in CMS DAM UI.
    /// These asset types determine which media types can be selected and used from the DAM system.
    /// </summary>
    /// <param name="cancellationToken">Token to cancel the operation</param>
    /// <returns>List of available asset types that can be configured</returns>
    [HttpGet]
    public async Task<IActionResult> GetAvailableTypes(CancellationToken cancellationToken)
    {
        // The resolver's sequence is enumerated once into a list here before being wrapped by
        // Rest.
        var types = await _damAssetTypeResolver.GetAvailableContentTypesAsync(cancellationToken).ConfigureAwait(false);
        return Rest(types.ToList());
    }
}
