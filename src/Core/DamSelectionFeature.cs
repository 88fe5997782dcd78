using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;
using EPiServer.Data.Dynamic;
#nullable enable
namespace EPiServer.Cms.DamIntegration.UI.Core;

/// <summary>
/// Represents a DAM selection feature that allows users to select an option from available choices.
/// </summary>
/// <typeparam name="T">Type of selectable options.</typeparam>
public class DamSelectionFeature<T> : DamFeature where T : class, new()
{
    /// <summary>
    /// Gets or sets the available options for selection.
    /// </summary>
    [EPiServerIgnoreDataMember]
    public IEnumerable<T> Options { get; set; } = Array.Empty<T>();

    /// <summary>
    /// Gets or sets the currently selected option.
    /// </summary>
    public T? SelectedOption { get; set; }

    /// <summary>
    /// Gets or sets the ID of the selected option.
    /// </summary>
    [JsonIgnore]
    public Guid? SelectedOptionId { get; set; }

    /// <summary>
    /// Initializes a new instance of the <see cref="DamSelectionFeature{T}"/> class.
    /// </summary>
    /// <param name="name">The name of the selection feature.</param>
    /// <param name="type">The type of the selection feature, defaulting to the generic type name.</param>
    public DamSelectionFeature(string name, string? type = null) : base(name, string.IsNullOrEmpty(type) ? typeof(DamSelectionFeature<>).Name : type!) { }
}

/// <summary>
/// Represents a DAM CMP server setting that is persisted in EPiServer cms database as dynamic data.
/// </summary>
[EPiServerDataStore(AutomaticallyCreateStore = true, AutomaticallyRemapStore = true)]
[EPiServerDataTable(TableName = "tblSystemBigTable")]
public class DamCmpSettingFeature : DamSelectionFeature<DamCmpSettingFeatureData>
{
    /// <summary>
    /// Gets the unique identifier for the DAM CMP setting.
    /// </summary>
    public Guid Id { get; set; } = Guid.NewGuid();

    /// <summary>
    /// Initializes a new instance of the <see cref="DamCmpSettingFeature"/> class.
    /// </summary>
    public DamCmpSettingFeature() : base(nameof(DamCmpSettingFeature).ToLowerInvariant(), nameof(DamCmpSettingFeature)) { }
}

/// <summary>
/// Represents the persisted data for a DAM CMP server setting.
/// </summary>
[EPiServerDataStore(AutomaticallyCreateStore = true, AutomaticallyRemapStore = true)]
[EPiServerDataTable(TableName = "tblSystemBigTable")]
public class DamCmpSettingFeatureData
{
    /// <summary>
    /// Gets the unique identifier for the DAM CMP setting data.
    /// </summary>
    public Guid Id { get; set; } = Guid.NewGuid();

    /// <summary>
    /// Gets or sets the Turnstile ID of the CMP server.
    /// </summary>
    public string TurnstileId { get; set; } = string.Empty;

    /// <summary>
    /// Gets or sets the name of the CMP server.
    /// </summary>
    public string Name { get; set; } = string.Empty;

    /// <summary>
    /// Gets or sets the SSO ID of the CMP server.
    /// </summary>
    public string SsoId { get; set; } = string.Empty;

    /// <summary>
    /// Gets or sets the Navigation URL of the CMP server.
    /// </summary>
    public string NavigationUrl { get; set; } = string.Empty;
}
#nullable restore
