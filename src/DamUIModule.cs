/*
 * Shell module for the DAM integration whose view model receives the bound DamUIOptions, read from
 * IOptions each time the view model is created.
 */
using EPiServer.Core;
using EPiServer.Framework.Web.Resources;
using EPiServer.Shell.Modules;

using Microsoft.Extensions.Options;

namespace EPiServer.Cms.DamIntegration.UI;

internal class DamUIModule : ShellModule
{
    private readonly IOptions<DamUIOptions> _options;

    public DamUIModule(IOptions<DamUIOptions> options) : base(null)
    {
        _options = options;
    }

    public override ModuleViewModel CreateViewModel(ModuleTable moduleTable, IClientResourceService service)
    {
        return new DamUIModuleViewModel(this, service, _options.Value);
    }
}
