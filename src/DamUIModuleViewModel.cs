/*
 * Builds the view model for the DAM shell module. It carries the configured options and one
 * AssetType entry for each DamAssetType enum member, labelled with that member's name.
 */
using System.Collections.Generic;
using EPiServer.Cms.DamIntegration.UI.Core;
using EPiServer.Core;
using EPiServer.Framework.Web.Resources;
using EPiServer.Shell.Modules;

namespace EPiServer.Cms.DamIntegration.UI;

internal class DamUIModuleViewModel : ModuleViewModel
{
    public DamUIModuleViewModel(ShellModule shellModule, IClientResourceService clientResourceService, DamUIOptions options)
        : base(shellModule, clientResourceService)
    {
        // When null options are passed, Options keeps its default value.
        if (options is not null)
        {
            Options = options;
        }

        // Select is lazy, so new AssetType objects are created each time AssetTypes is enumerated.
        AssetTypes = Enum.GetValues<DamAssetType>()
            .Select(x =>
            {
                return new AssetType(Enum.GetName(x), x);
            });
    }

    public DamUIOptions Options { get; set; }
    public IEnumerable<AssetType> AssetTypes { get; set; }
}
