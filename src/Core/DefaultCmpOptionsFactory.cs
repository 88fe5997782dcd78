/*
 * Supplies CMP client settings as a list holding only the single configured CmpClientOptions.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using EPiServer.Cms.DamIntegration.CmpClient;
using Microsoft.Extensions.Options;

namespace EPiServer.Cms.DamIntegration.UI.Core;

//Single server
internal class DefaultCmpOptionsFactory : ICmpOptionsFactory
{
    private IOptions<CmpClientOptions> _cmpOptions;

    public DefaultCmpOptionsFactory(IOptions<CmpClientOptions> cmpOptions)
    {
        _cmpOptions = cmpOptions; 
    }

    public Task<IList<CmpClientOptions>> CreateAsync(CancellationToken cancellationToken = default)
    {
        // Completes synchronously and never reads the token; the options are read from
        // IOptions.Value on each call.
        return Task.FromResult<IList<CmpClientOptions>>(new List<CmpClientOptions>{_cmpOptions.Value});
    }
}
