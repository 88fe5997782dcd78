// Stand-in for the CMS host's content type, language and link model (EPiServer.DataAbstraction).
using System.Globalization;
using EPiServer.Core;

namespace EPiServer.DataAbstraction;

public enum ContentTypeBase { Undefined, Page, Block, Media, Image, Video }

public class ContentTypeReference
{
    public ContentTypeReference(Guid guid) => GUID = guid;
    public Guid GUID { get; }
}

public class PropertyDefinition
{
    public required string Name { get; set; }
    public ContentTypeReference? ItemTypeReference { get; set; }
}

public class ContentType
{
    public int ID { get; set; }
    public Guid GUID { get; set; }
    public string Name { get; set; } = string.Empty;
    public string DisplayName { get; set; } = string.Empty;
    public string? Source { get; set; }
    public ContentTypeBase Base { get; set; }
    public IList<ContentTypeReference> Contracts { get; set; } = new List<ContentTypeReference>();
    public IList<PropertyDefinition> PropertyDefinitions { get; set; } = new List<PropertyDefinition>();

    /// <summary>
    /// Nothing in this stub is ever read-only, so setters on a loaded ContentType work without a
    /// clone, unlike the CMS, where content types loaded from the repository are read-only and must
    /// be cloned before a change; this clone copies the Contracts list and each PropertyDefinition,
    /// so changing them leaves the source untouched.
    /// </summary>
    public ContentType CreateWritableClone()
    {
        var clone = (ContentType)MemberwiseClone();
        clone.Contracts = Contracts.ToList();
        clone.PropertyDefinitions = PropertyDefinitions
            .Select(p => new PropertyDefinition { Name = p.Name, ItemTypeReference = p.ItemTypeReference }).ToList();
        return clone;
    }
}

public interface IContentTypeRepository
{
    ContentType? Load(Guid guid);
    ContentType? Load(int id);
    IEnumerable<ContentType> List();
    void Save(ContentType contentType);
}

public enum ContentTypeUsageType { Property, Contract }

public class ContentTypeModelUsage
{
    public ContentTypeUsageType ReferenceType { get; init; }

    /// <summary>Content type id and property name of each use.</summary>
    public IEnumerable<KeyValuePair<int, string>> Usages { get; init; } = [];
}

public interface IContentModelUsage
{
    IEnumerable<ContentTypeModelUsage> ListContentTypeUsages(ContentType contentType);
}

public class LanguageBranch
{
    public int ID { get; init; }
    public required CultureInfo Culture { get; init; }
}

public interface ILanguageBranchRepository
{
    LanguageBranch? Load(int id);
    LanguageBranch? Load(CultureInfo language);
}

public class SoftLink
{
    public required ContentReference OwnerContentLink { get; init; }
    public CultureInfo? OwnerLanguage { get; init; }
    public required ContentReference ReferencedContentLink { get; init; }
}

public interface IContentSoftLinkRepository
{
    /// <summary>The links whose referenced content belongs to the provider, page by page (startIndex counts pages from 1).</summary>
    IEnumerable<SoftLink> Load(string providerName, ref int? totalCount, DateTime? modifiedSince, int startIndex, int maxRows, bool includeDeleted);
}

public enum ScheduledIntervalType { None, Minutes, Hours, Days, Weeks, Months }

public class ScheduledJob
{
    public Guid ID { get; init; }
    public string Name { get; init; } = string.Empty;
    public Type? JobType { get; init; }
}
