/*
 * Registers the CMP client: its options are bound from Optimizely:Cmp:Client and checked at
 * startup, a named HttpClient gets its handler pipeline, and CmpClient is made available behind
 * three interfaces. The public overloads differ only in the options delegate they pass, and the
 * private helper does the HttpClient and service registrations.
 */
using System;
using System.Net.Http;
using EPiServer.Cms.DamIntegration.CmpClient;
using EPiServer.Cms.DamIntegration.UI.Internal.Service;

using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Microsoft.Extensions.Options;

namespace EPiServer.DependencyInjection;

internal static class CmpClientServiceCollectionExtensions
{
	internal static readonly string CmpClientSectionPath = "Optimizely:Cmp:Client";

	/// <summary>
	/// Adds the CMP (Content Management Platform) client services to the specified IServiceCollection.
	/// </summary>
	/// <param name="services">The IServiceCollection instance to which the CMP client services will be added.</param>
	/// <returns>The updated IServiceCollection instance with the CMP client services added.</returns>
	public static IServiceCollection AddOptimizelyCmpClient(this IServiceCollection services)
	{
		return services.AddOptimizelyCmpClient(_ => { });
	}

	/// <summary>
	/// Adds the CMP (Content Management Platform) client services to the specified service collection using the provided options.
	/// </summary>
	/// <param name="services">The service collection to which the CMP client services will be added.</param>
	/// <param name="options">The configuration options for the CMP client.</param>
	/// <returns>The updated service collection.</returns>
	public static IServiceCollection AddOptimizelyCmpClient(this IServiceCollection services, Action<CmpClientOptions> options)
	{
		// The data-annotation rules on CmpClientOptions are enforced at host start. The caller's
		// delegate registered below has been applied by then, because all configure steps run
		// before validation.
		_ = services.AddOptions<CmpClientOptions>()
			.BindConfiguration(CmpClientSectionPath)
			.ValidateDataAnnotations()
			.ValidateOnStart();

		_ = services.Configure(options);

		_ = services.TryAddCmpClient();
		return services;
	}

	private static IServiceCollection TryAddCmpClient(this IServiceCollection services)
	{
		// Delegating handlers must be transient because the factory builds a fresh handler chain
		// for each pipeline. CmpJsonContentHandler is added first, so it is the outer handler, and
		// CmpRedirectHandler sits between it and the socket handler, which has automatic redirects
		// turned off.
		services.TryAddTransient<CmpJsonContentHandler>();
		services.TryAddTransient<CmpRedirectHandler>();

		// The base address and the Accept header are read from the options each time a client is
		// created, and CmpClient may override the base address for a single request.
		_ = services.AddHttpClient(CmpClient.CmpOpenApiClientNamed, (IServiceProvider sp, HttpClient client) =>
		{
			var options = sp.GetRequiredService<IOptions<CmpClientOptions>>().Value;
			client.BaseAddress = options.ApiUrl;
			client.DefaultRequestHeaders.Accept.Add(new System.Net.Http.Headers.MediaTypeWithQualityHeaderValue("application/json"));
		})
		.ConfigurePrimaryHttpMessageHandler(() => new SocketsHttpHandler()
		{
			AllowAutoRedirect = false,
		})
		.AddHttpMessageHandler<CmpJsonContentHandler>()
		.AddHttpMessageHandler<CmpRedirectHandler>();

		// Each interface gets its own TryAddSingleton of CmpClient, so each one resolves to a
		// separate instance.
		services.TryAddSingleton<ICmpClient, CmpClient>();
		services.TryAddSingleton<ICmpLineageClient, CmpClient>();
		services.TryAddSingleton<ICmpAssetClient, CmpClient>();
		return services;
	}
}
