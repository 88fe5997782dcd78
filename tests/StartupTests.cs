/*
 * Checks that AddDamUI registers services the built provider can resolve, and that the CMP client
 * options reject a missing ApiUrl.
 */
using EPiServer.Cms.DamIntegration.CmpClient;
using EPiServer.DependencyInjection;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Options;
using Xunit;

namespace EPiServer.Cms.DamIntegration.UI.Tests;

public class StartupTests
{
    [Fact]
    public void AddDamUI_RegistersServicesThatAllResolve()
    {
        var builder = TestHost.CreateBuilder();
        var before = builder.Services.ToList();
        builder.Services.AddDamUI();
        // The snapshot taken before AddDamUI leaves only its own registrations. Open generic types
        // are skipped because GetServices needs a closed type.
        var added = builder.Services.Except(before).Where(d => !d.ServiceType.IsGenericTypeDefinition).ToList();

        using var app = builder.Build();
        // ValidateScopes is on in TestHost.CreateBuilder, so scoped services must come from a
        // scope rather than from the root provider.
        using var scope = app.Services.CreateScope();
        Assert.NotEmpty(added);
        foreach (var descriptor in added)
        {
            // OfType<object> drops nulls, so each service type must yield at least one non-null
            // instance.
            Assert.NotEmpty(scope.ServiceProvider.GetServices(descriptor.ServiceType).OfType<object>());
        }
    }

    [Fact]
    public void CmpClientOptions_WithoutApiUrl_AreRejected()
    {
        var builder = TestHost.CreateBuilder();
        builder.Services.AddDamUI(cmp => cmp.ApiUrl = null!);
        using var app = builder.Build();

        // Validation runs when Value is first read, not at Build, so the exception is expected
        // here.
        var error = Assert.Throws<OptionsValidationException>(() => app.Services.GetRequiredService<IOptions<CmpClientOptions>>().Value);
        Assert.Contains(nameof(CmpClientOptions.ApiUrl), error.Message);
    }
}
