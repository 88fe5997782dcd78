/*
 * Exposes a REST store that resolves assets from an external library into CMS content references
 * for editors. Post validates one request's Id as a GUID. It then maps the AssetType to a content
 * source key through the configured ContentSourceKeys, asks the content service for the item, and
 * returns its GUID, content link and permanent link URL. PostBatch runs the same checks on each
 * item but records failures as text instead of rejecting the whole request. When a lookup throws,
 * or a batch resolves nothing, the error is logged and sent as a notification to the requesting
 * user. GetAvailableTypes probes the source repository for each asset kind and returns the
 * matching CMS media interfaces.
 */
using EPiServer.Cms.DamIntegration.UI.Core;
using EPiServer.Cms.DamIntegration.UI.Internal.Service;
using EPiServer.Cms.DamIntegration.UI.Models;
using EPiServer.Framework.Localization;
using EPiServer.Internal;
using EPiServer.Notification;
using EPiServer.Shell.Services.Rest;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Options;
using EPiServer.Web;
using EPiServer.Shell.FeatureFlag;
using System.Text.Json;
using Microsoft.Extensions.Logging;

namespace EPiServer.Cms.DamIntegration.UI.Controllers;

[RestStore("damcontent")]
[ValidateAntiForgeryReleaseToken]
[DamActionFilter]
internal class DamContentStore : RestControllerBase
{
    private readonly INotifier _notifier;
    private readonly IDamContentService _damContentService;
    private readonly IDamContentSourceRepository _damContentSourceRepository;
    private readonly IPermanentLinkMapper _permanentLinkMapper;
    /// <summary>
    /// Read through Value on every request; ContentSourceKeys maps an asset type to the source key
    /// passed to GetItemAsync, and a missing or empty entry marks that type unsupported.
    /// </summary>
    private readonly IOptions<DamUIOptions> _options;
    private readonly LocalizationService _localizationService;
    private readonly ILogger<DamContentStore> _logger;

    /// <summary>
    /// Logging delegates are built once with LoggerMessage.Define, so calls do not parse the
    /// template again; event ids 1 to 3 separate single-asset errors, type-probe errors and partial
    /// batch failures.
    /// </summary>
    private static readonly Action<ILogger, string, Exception?> LogDamAssetRequestError =
        LoggerMessage.Define<string>(LogLevel.Error, new EventId(1, nameof(LogDamAssetRequestError)), "Error occurred while processing DAM asset request: {Message}");
    private static readonly Action<ILogger, string, Exception?> LogAvailableTypesRequestError =
        LoggerMessage.Define<string>(LogLevel.Error, new EventId(2, nameof(LogAvailableTypesRequestError)), "Error occurred while getting available types: {Message}");
    private static readonly Action<ILogger, int, string, Exception?> LogBatchRequestWarning =
        LoggerMessage.Define<int, string>(LogLevel.Warning, new EventId(3, nameof(LogBatchRequestWarning)), "Batch request completed with {ErrorCount} errors: {Errors}");

    public DamContentStore(
        INotifier notifier,
        IDamContentService damContentService,
        IDamContentSourceRepository damContentSourceRepository,
        IPermanentLinkMapper permanentLinkMapper,
        IOptions<DamUIOptions> options,
        LocalizationService localizationService,
        ILogger<DamContentStore> logger)
    {
        _notifier = notifier;
        _damContentService = damContentService;
        _damContentSourceRepository = damContentSourceRepository;
        _permanentLinkMapper = permanentLinkMapper;
        _options = options;
        _localizationService = localizationService;
        _logger = logger;
    }

    /// <summary>
    /// Validation failures return 400 before any service call, a null lookup returns 404, and only
    /// a thrown exception leads to the notification path.
    /// </summary>
    [HttpPost]
    public async Task<IActionResult> Post([FromBody] DamAssetRequest damAssetRequest, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(damAssetRequest);

        if (string.IsNullOrEmpty(damAssetRequest.Id))
        {
            ModelState.AddModelError(nameof(DamAssetRequest.Id), "'Id' must be specified");
            return BadRequest(ModelState);
        }

        // The empty check runs first so an empty Id gets its own message; "abc" passes that check
        // and fails here instead.
        if (!Guid.TryParse(damAssetRequest.Id, out var assetId))
        {
            ModelState.AddModelError(nameof(DamAssetRequest.Id), $"'{nameof(DamAssetRequest.Id)}' must be valid GUID");
            return BadRequest(ModelState);
        }

        // An AssetType absent from the map and one mapped to an empty key are rejected alike, so
        // the service never receives an empty source key.
        if (!_options.Value.ContentSourceKeys.TryGetValue(damAssetRequest.AssetType, out string? contentSourceKey) || string.IsNullOrEmpty(contentSourceKey))
        {
            ModelState.AddModelError(nameof(DamAssetRequest.AssetType), "'assetType' not supported");
            return BadRequest(ModelState);
        }

        try
        {
            var content = await _damContentService.GetItemAsync(assetId, contentSourceKey, cancellationToken);

            if (content is not null)
                return Rest(new DamContentResult { ContentGuid = content.ContentGuid, ContentLink = content.ContentLink, PermanentLink = _permanentLinkMapper.Find(content.ContentLink)?.PermanentLinkUrl});
            else
                return NotFound();
        }
        catch (Exception e)
        {
            LogDamAssetRequestError(_logger, e.Message, e);

            // The localized template, or the fallback text, gets the whole request serialized as
            // JSON in place of {0}, so the message shows the Id and AssetType that were sent.
            var errorMessage = string.Format(System.Globalization.CultureInfo.InvariantCulture,
                _localizationService.GetString("/episerver/cmpdamintegration/messages/asset/assetrequestexception", "Something went wrong while execute {0} for CMP DAM assets"),
                JsonSerializer.Serialize(damAssetRequest));
            // The editor is both sender and sole recipient, so only the person who made the
            // request sees the message.
            var user = new NotificationUser(User.Identity!.Name!);
            await _notifier.PostNotificationAsync(
                new NotificationMessage
                {
                    ChannelName = Helper.ChannelName,
                    Sender = user,
                    Recipients = [user],
                    Content = errorMessage
                }
            ).ConfigureAwait(false);

            // The same text goes back in the 400 response under the damAssetRequest key.
            ModelState.AddModelError(nameof(damAssetRequest), errorMessage);
            return BadRequest(ModelState);
        }
    }

    /// <summary>
    /// Unlike Post, a bad item never stops the loop: each problem becomes one entry in errors and
    /// processing moves on, so results and errors keep the order of the input items.
    /// </summary>
    [HttpPost]
    public async Task<IActionResult> PostBatch([FromBody] DamAssetBatchRequest damAssetBatchRequest, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(damAssetBatchRequest);

        // Only a null or empty list is rejected outright; a list made up entirely of invalid items
        // passes this check and ends in the notification path below.
        if (damAssetBatchRequest.Assets == null || !damAssetBatchRequest.Assets.Any())
        {
            ModelState.AddModelError(nameof(damAssetBatchRequest.Assets), $"'{nameof(damAssetBatchRequest.Assets)}' must contain at least one item");
            return BadRequest(ModelState);
        }

        var results = new List<DamContentResult>();
        var errors = new List<string>();

        foreach (var damAssetRequest in damAssetBatchRequest.Assets)
        {
            if (string.IsNullOrEmpty(damAssetRequest.Id))
            {
                errors.Add("Asset with empty Id was skipped");
                continue;
            }

            if (!Guid.TryParse(damAssetRequest.Id, out var assetId))
            {
                errors.Add($"Asset with invalid Id '{damAssetRequest.Id}' was skipped");
                continue;
            }

            if (!_options.Value.ContentSourceKeys.TryGetValue(damAssetRequest.AssetType, out string? contentSourceKey) || string.IsNullOrEmpty(contentSourceKey))
            {
                errors.Add($"Asset '{damAssetRequest.Id}' has unsupported assetType");
                continue;
            }

            try
            {
                // Items are awaited one after another; if cancellation makes GetItemAsync throw,
                // the catch records it like any other item failure.
                var content = await _damContentService.GetItemAsync(assetId, contentSourceKey, cancellationToken);

                if (content is not null)
                    results.Add(new DamContentResult { ContentGuid = content.ContentGuid, ContentLink = content.ContentLink, PermanentLink = _permanentLinkMapper.Find(content.ContentLink)?.PermanentLinkUrl});
                else
                    errors.Add($"Asset '{damAssetRequest.Id}' not found");
            }
            catch (Exception e)
            {
                LogDamAssetRequestError(_logger, e.Message, e);
                errors.Add($"Asset '{damAssetRequest.Id}' failed to process: {e.Message}");
            }
        }

        // Partial success wins: with 2 results and 1 error the caller gets 200 with the two
        // results, and the error is only logged as a warning, with no notification.
        if (results.Count > 0)
        {
            if (errors.Count > 0)
            {
                LogBatchRequestWarning(_logger, errors.Count, string.Join("; ", errors), null);
            }
            return Rest(results);
        }

        // Reached only when nothing resolved; {0} becomes the literal "batch request", and the
        // notification appends every collected error joined by "; ".
        var errorMessage = string.Format(System.Globalization.CultureInfo.InvariantCulture,
            _localizationService.GetString("/episerver/cmpdamintegration/messages/asset/batchrequestexception", "Something went wrong while execute {0} for CMP DAM assets"),
            "batch request");
        var user = new NotificationUser(User.Identity!.Name!);
        await _notifier.PostNotificationAsync(
            new NotificationMessage
            {
                ChannelName = Helper.ChannelName,
                Sender = user,
                Recipients = [user],
                Content = $"{errorMessage}: {string.Join("; ", errors)}"
            }
        ).ConfigureAwait(false);

        // The 400 body carries only the localized message, without the per-item errors that went
        // into the notification.
        ModelState.AddModelError("damAssetBatchRequest", errorMessage);
        return BadRequest(ModelState);
    }

    /// <summary>
    /// Probes the kinds in a fixed order, so the list holds image, then video, then media types for
    /// those that exist; an empty list is still returned with success when no source exists.
    /// </summary>
    public async Task<IActionResult> GetAvailableTypes(CancellationToken cancellationToken)
    {
        try
        {
            var availableTypes = new List<Type>();

            if (await _damContentSourceRepository.ExistsAsync(DamAssetType.Image, cancellationToken))
            {
                availableTypes.Add(typeof(EPiServer.Core.IContentImage));
            }

            if (await _damContentSourceRepository.ExistsAsync(DamAssetType.Video, cancellationToken))
            {
                availableTypes.Add(typeof(EPiServer.Core.IContentVideo));
            }

            if (await _damContentSourceRepository.ExistsAsync(DamAssetType.RawFile, cancellationToken))
            {
                // Raw files are reported as the general IContentMedia interface.
                availableTypes.Add(typeof(EPiServer.Core.IContentMedia));
            }

            return Rest(availableTypes);
        }
        catch (Exception e)
        {
            // Any probe failure discards the types gathered so far and returns a plain-text 400.
            LogAvailableTypesRequestError(_logger, e.Message, e);
            return BadRequest("Failed to get available types.");
        }
    }
}
