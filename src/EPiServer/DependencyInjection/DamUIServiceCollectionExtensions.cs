/*
 * Wires the DAM integration into the CMS container: it binds the DAM UI options, registers the CMP
 * client, and then adds the tracking, upload, rendering, thumbnail and content-source services.
 * The three shorter AddDamUI overloads fill any missing delegate with a no-op and forward to the
 * full overload. Most services are added with TryAdd or TryAddEnumerable, so a registration the
 * host made before this call wins and a repeated call adds no duplicates. The plain transient
 * registrations are added again on every call.
 */
using System;
using EPiServer.Cms.DamIntegration.CmpClient;
using EPiServer.Cms.DamIntegration.UI;
using EPiServer.Cms.DamIntegration.UI.Core;
using EPiServer.Cms.DamIntegration.UI.DataAccess;
using EPiServer.Cms.DamIntegration.UI.Internal;
using EPiServer.Cms.DamIntegration.UI.Internal.Service;
using EPiServer.Cms.DamIntegration.UI.Schema;
using EPiServer.Cms.DamIntegration.UI.Service;
using EPiServer.Cms.DamIntegration.UI.Service.Upload;
using EPiServer.Cms.Shell.ContentSources;
using EPiServer.Cms.Shell.Service;
using EPiServer.Cms.Shell.UI.Rest;
using EPiServer.Cms.Shell.UI.Rest.Models.Transforms;
using EPiServer.Data.SchemaUpdates;
using EPiServer.Shell;
using EPiServer.Web.Mvc.TagHelpers;

using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;

using Optimizely.Graph.DependencyInjection;

namespace EPiServer.DependencyInjection;

/// <summary>
/// Extension methods for DAM integration in EPiServer CMS.
/// </summary>
public static class DamUIServiceCollectionExtensions
{
	/// <summary>
	/// Adds DAM integration services to the service collection.
	/// </summary>
	/// <param name="services">The service collection.</param>
	/// <returns>The service collection.</returns>
	public static IServiceCollection AddDamUI(this IServiceCollection services)
	{
		// Both delegates are no-ops, so all option values come from the configuration sections.
		return services.AddDamUI(_ => { }, _ => { });
	}

	/// <summary>
	/// Adds DAM integration services to the service collection.
	/// </summary>
	/// <param name="services">The service collection.</param>
	/// <param name="cmpClientOptions">The action to configure CMP client options.</param>
	/// <returns>The service collection.</returns>
	public static IServiceCollection AddDamUI(this IServiceCollection services, Action<CmpClientOptions> cmpClientOptions)
	{
		return services.AddDamUI(_ => { }, cmpClientOptions);
	}

	/// <summary>
	/// Adds DAM integration services to the service collection.
	/// </summary>
	/// <param name="services">The service collection.</param>
	/// <param name="configureOptions">The action to configure DAM UI options.</param>
	/// <returns>The service collection.</returns>
	public static IServiceCollection AddDamUI(this IServiceCollection services, Action<DamUIOptions> configureOptions)
	{
		return services.AddDamUI(configureOptions, _ => { });
	}

	/// <summary>
	/// Adds DAM integration services to the service collection.
	/// </summary>
	/// <param name="services">The service collection.</param>
	/// <param name="configureOptions">The action to configure DAM UI options.</param>
	/// <param name="cmpClientOptions">The action to configure CMP client options.</param>
	/// <returns>The service collection.</returns>
	public static IServiceCollection AddDamUI(this IServiceCollection services, Action<DamUIOptions> configureOptions, Action<CmpClientOptions> cmpClientOptions)
	{
		services.AddGraphCore();

		// Registers the protected shell module under the name DamIntegration, and TryAdd keeps any
		// module of that name the host already added.
		services.TryAddProtectedShellModule(DamIntegrationModule.ModuleName);

		// Binds the Optimizely:Cms:DamUI section. ValidateOnStart makes the host build and
		// validate these options at startup instead of on first use.
		_ = services.AddOptions<DamUIOptions>()
			.BindConfiguration(DamUIOptions.ConfigSectionPath)
			.ValidateOnStart();

		// This is registered after the binding, so the caller's delegate runs later and overrides
		// any value read from configuration.
		_ = services.Configure(configureOptions);

		// The CMP client binds its own configuration section and applies the second delegate in
		// the same way.
		_ = services.AddOptimizelyCmpClient(cmpClientOptions);

		services.TryAddSingleton<IDamContentService, DefaultDamContentService>();
		services.TryAddSingleton<IDamContentSourceRepository, DamContentSourceRepository>();
		services.TryAddSingleton<IDamAssetTypeResolver, DamAssetTypeResolver>();

		// The concrete type is registered here and again under ICmpOptionsFactory below. Each
		// registration builds its own singleton, so resolving the class and resolving the
		// interface give two separate instances.
		services.TryAddSingleton<DefaultCmpOptionsFactory>();

		services.TryAddSingleton<CmpUploader>();
		services.TryAddSingleton<IDamTrackingDatabase, DamTrackingDatabase>();
		services.TryAddSingleton<IDamTrackingRepository, DefaultDamTrackingRepository>();
		services.TryAddSingleton<IDamTrackingService, DamTrackingService>();

		services.TryAddSingleton<ICmpSourceChecker, GraphCmpSourceChecker>();
		services.TryAddSingleton<IDamAvailabilityChecker, DamAvailabilityChecker>();
		services.TryAddSingleton<IDamPropertyRendererService, DamPropertyRendererService>();

		// TryAddEnumerable skips only an identical pair of service and implementation, so these
		// registrations add to other implementations of the same interface instead of replacing
		// them.
		services.TryAddEnumerable(ServiceDescriptor.Singleton<IUploadConfigurationResolver, CmpUploadConfigurationResolver>());

		services.TryAddEnumerable(ServiceDescriptor.Singleton<IContentSelectorCommandProvider, DamContentSelectorCommandProvider>());

		services.TryAddEnumerable(ServiceDescriptor.Singleton<IContentSourceFormatter, CmpContentSourceFormatter>());
		services.TryAddEnumerable(ServiceDescriptor.Singleton<IContentVariantProvider, CmpRenditionVariantProvider>());
		services.TryAddEnumerable(ServiceDescriptor.Singleton<IScheduledJobFilter, DamScheduledJobFilter>());
		services.TryAddEnumerable(ServiceDescriptor.Singleton<IPropertyRenderer, DamPropertyRenderer>());

		services.TryAddSingleton<IDamAssetTracker, DefaultDamAssetTracker>();

		services.TryAddSingleton<IDamInstanceSettingsService, OptionsDamInstanceSettingsService>();
		services.TryAddSingleton<IDamFeatureService, DamFeatureService>();

		services.TryAddSingleton<ICmpOptionsFactory, DefaultCmpOptionsFactory>();

		// These use plain AddTransient, not TryAdd. Calling AddDamUI twice registers them twice,
		// and the last registration is the one that gets resolved.
		_ = services.AddTransient<CmpAssetContentSourceProvisioner>();
		_ = services.AddTransient<DamThumbnailUrlResolver>();

		services.TryAddEnumerable(ServiceDescriptor.Singleton<IModelTransform, DamContentThumbnailTransform>());

		// Hosted services start in registration order, so the asset content-source provisioner
		// starts before the rendition one. AddHostedService ignores a second identical
		// registration.
		_ = services.AddHostedService<CmpAssetContentSourceProvisionerHostedService>();
		_ = services.AddHostedService<DamRenditionContentSourceProvisioner>();

		services.TryAddSingleton<IDamTrackingProviders, DefaultDamTrackingProviders>();

		// We want to do this last when all services are in place.
		services.TryAddEnumerable(ServiceDescriptor.Singleton<ISchemaUpdater, DamTrackingDatabaseSchemaUpdater>());

		return services;
	}
}
