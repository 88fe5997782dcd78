/*
 * Runs once at host start and creates any missing rendition content source for image and video
 * assets. A rendition source counts as missing only when the asset source of that type exists and
 * its rendition source does not. Creation runs only when the DAM reports itself available at that
 * start; otherwise the sources are left for a later start. Any failure other than cancellation is
 * logged rather than thrown, so a DAM problem does not stop the application from starting.
 */
using EPiServer.Cms.DamIntegration.UI.Core;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using static EPiServer.Cms.DamIntegration.UI.Core.DamAssetType;

namespace EPiServer.Cms.DamIntegration.UI.Internal.Service
{
    internal sealed class DamRenditionContentSourceProvisioner : IHostedService
    {
        internal static readonly DamAssetType[] RenditionAssetTypes = [Image, Video];

        private IDamContentSourceRepository _damContentSourceRepository;
        private IDamAvailabilityChecker _damAvailabilityChecker;
        private ILogger<DamRenditionContentSourceProvisioner> _logger;

        public DamRenditionContentSourceProvisioner(
            IDamContentSourceRepository damContentSourceRepository,
            IDamAvailabilityChecker damAvailabilityChecker,
            ILogger<DamRenditionContentSourceProvisioner> logger)
        {
            _damContentSourceRepository = damContentSourceRepository;
            _damAvailabilityChecker = damAvailabilityChecker;
            _logger = logger;
        }

        public async Task StartAsync(CancellationToken cancellationToken)
        {
            try
            {
                var missingRenditions = new List<DamAssetType>();

                foreach (var assetType in RenditionAssetTypes)
                {
                    bool assetSourceExists = await _damContentSourceRepository.ExistsAsync(assetType, cancellationToken);
                    // The && short-circuits, so ExistsRenditionAsync is called only for types
                    // whose asset source exists.
                    bool renditionSourceMissing = assetSourceExists &&
                                                  !await _damContentSourceRepository.ExistsRenditionAsync(assetType, cancellationToken);
                    if (renditionSourceMissing)
                    {
                        missingRenditions.Add(assetType);
                    }
                }

                // The availability check runs only when something needs creating, so a complete
                // setup never calls IsDamAvailableAsync.
                if (missingRenditions.Count == 0 ||
                    !await _damAvailabilityChecker.IsDamAvailableAsync(cancellationToken))
                {
                    return;
                }

                // Types are created one after another; if one fails, those before it stay created,
                // the rest are skipped and the error is logged once.
                foreach (var assetType in missingRenditions)
                {
                    await _damContentSourceRepository.CreateRenditionAsync(assetType, cancellationToken);
                    _logger.RenditionContentSourceCreated(assetType);
                }
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                _logger.RenditionContentSourceProvisioningFailed(ex);
            }
        }

        /// <summary>
        /// StartAsync leaves nothing running, so there is nothing to stop.
        /// </summary>
        public Task StopAsync(CancellationToken cancellationToken)
        {
            return Task.CompletedTask;
        }
    }
}
