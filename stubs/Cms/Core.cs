// Stand-in for the CMS host's content model (EPiServer.Core): only the members the module calls.
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace EPiServer.Core;

[JsonConverter(typeof(ContentReferenceJsonConverter))]
public class ContentReference : IEquatable<ContentReference>
{
    public static readonly ContentReference EmptyReference = new(0);

    public ContentReference(int id, int workId = 0, string? providerName = null)
    {
        ID = id;
        WorkID = workId;
        ProviderName = string.IsNullOrEmpty(providerName) ? null : providerName;
    }

    public int ID { get; }
    public int WorkID { get; }
    public string? ProviderName { get; }

    public static bool IsNullOrEmpty(ContentReference? reference) => reference is null || reference.ID == 0;

    // "ID", "ID_WorkID" or "ID_WorkID_ProviderName"; Parse reads the same forms back.
    public override string ToString() => ProviderName is not null ? $"{ID}_{WorkID}_{ProviderName}"
        : WorkID != 0 ? $"{ID}_{WorkID}" : ID.ToString(CultureInfo.InvariantCulture);

    public static ContentReference Parse(string value)
    {
        var parts = value.Split('_', 3);
        return new ContentReference(int.Parse(parts[0], CultureInfo.InvariantCulture),
            parts.Length > 1 && parts[1].Length > 0 ? int.Parse(parts[1], CultureInfo.InvariantCulture) : 0,
            parts.Length > 2 ? parts[2] : null);
    }

    public bool Equals(ContentReference? other) => other is not null && other.ToString() == ToString();
    public override bool Equals(object? obj) => Equals(obj as ContentReference);
    public override int GetHashCode() => ToString().GetHashCode();
}

internal sealed class ContentReferenceJsonConverter : JsonConverter<ContentReference>
{
    public override ContentReference? Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options) =>
        reader.GetString() is { } value ? ContentReference.Parse(value) : null;

    public override void Write(Utf8JsonWriter writer, ContentReference value, JsonSerializerOptions options) =>
        writer.WriteStringValue(value.ToString());
}

public interface IContentData
{
    PropertyDataCollection Property { get; }
}

public interface IContent : IContentData
{
    ContentReference ContentLink { get; }
    Guid ContentGuid { get; }
    string Name { get; }
    int ContentTypeID { get; }
}

public interface IContentMedia : IContent { }
public interface IContentImage : IContentMedia { }
public interface IContentVideo : IContentMedia { }

/// <summary>
/// Here PropertyData is a concrete class that holds a value of any type, whereas in the CMS it is
/// abstract and typed subclasses carry the value.
/// </summary>
public class PropertyData
{
    public PropertyData(string name, object? value)
    {
        Name = name;
        Value = value;
    }

    public string Name { get; }
    public object? Value { get; set; }
}

/// <summary>Properties by name, ignoring case.</summary>
public class PropertyDataCollection
{
    private readonly Dictionary<string, PropertyData> _properties = new(StringComparer.OrdinalIgnoreCase);

    public PropertyData? this[string name] => _properties.GetValueOrDefault(name);

    public void Set(string name, object? value) => _properties[name] = new PropertyData(name, value);

    public IEnumerable<PropertyData> All => _properties.Values;

    public bool TryGetPropertyValue<T>(string name, out T value)
    {
        if (this[name]?.Value is T typed)
        {
            value = typed;
            return true;
        }

        value = default!;
        return false;
    }
}

public class BlockData : IContentData
{
    public PropertyDataCollection Property { get; } = new();
}

/// <summary>A content item of the stand-in: a page, or an item served by a content source.</summary>
public class StandInContent : BlockData, IContent
{
    public required ContentReference ContentLink { get; init; }
    public required Guid ContentGuid { get; init; }
    public required string Name { get; init; }
    public int ContentTypeID { get; init; }
}

public interface IContentLoader
{
    bool TryGet<T>(ContentReference contentLink, out T content) where T : IContentData;
    bool TryGet<T>(ContentReference contentLink, CultureInfo language, out T content) where T : IContentData;
    bool TryGet<T>(Guid contentGuid, out T content) where T : IContentData;
}
