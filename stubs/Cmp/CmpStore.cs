// Stand-in for the remote asset-library ("CMP") service, written for local development and tests.
using System.Collections.Concurrent;
using System.Security.Cryptography;
using Microsoft.AspNetCore.StaticFiles;

namespace Cmp.StandIn;

public sealed class CmpOptions
{
    public List<CmpClient> Clients { get; set; } = [];
    public List<string> SsoUsers { get; set; } = [];
    public int TokenLifetimeSeconds { get; set; } = 3600;
}

public sealed class CmpClient
{
    public string ClientId { get; set; } = "";
    public string ClientSecret { get; set; } = "";
}

public sealed record Lineage(string Id, string AssetId, string Name, string Uri);

public sealed record AssetContent(string Type, string Value);

public sealed record Asset(string Id, string Title, string Type, string MimeType, string FileExtension, AssetContent Content);

public sealed record UploadedFile(string FileName, byte[] Bytes);

/// <summary>Holds all state of the stand-in in memory; registered as a singleton.</summary>
public sealed class CmpStore
{
    private sealed record StoredLineage(long Order, Lineage Lineage);

    private sealed record StoredAsset(long Order, Asset Asset, string? FolderId, byte[] Bytes);

    private readonly ConcurrentDictionary<string, DateTimeOffset> _tokens = new();
    private readonly ConcurrentDictionary<string, StoredLineage> _lineages = new(StringComparer.OrdinalIgnoreCase);
    private readonly ConcurrentDictionary<string, byte> _pendingKeys = new();
    private readonly ConcurrentDictionary<string, UploadedFile> _uploads = new();
    private readonly ConcurrentDictionary<string, StoredAsset> _assets = new(StringComparer.OrdinalIgnoreCase);
    private int _tokensIssued;
    private long _order;

    /// <summary>Number of access tokens issued so far by the token endpoint.</summary>
    public int TokensIssued => Volatile.Read(ref _tokensIssued);

    public string IssueToken(TimeSpan lifetime)
    {
        var token = Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(32));
        _tokens[token] = DateTimeOffset.UtcNow + lifetime;
        Interlocked.Increment(ref _tokensIssued);
        return token;
    }

    public bool IsTokenValid(string token) =>
        _tokens.TryGetValue(token, out var expires) && expires > DateTimeOffset.UtcNow;

    public Lineage AddLineage(string assetId, string name, string uri)
    {
        var lineage = new Lineage(Guid.NewGuid().ToString("N"), assetId, name, uri);
        _lineages[lineage.Id] = new StoredLineage(Interlocked.Increment(ref _order), lineage);
        return lineage;
    }

    public bool RemoveLineage(string assetId, string trackingId)
    {
        var key = Guid.TryParse(trackingId, out var guid) ? guid.ToString("N") : trackingId;
        return _lineages.TryGetValue(key, out var stored)
            && string.Equals(stored.Lineage.AssetId, assetId, StringComparison.OrdinalIgnoreCase)
            && _lineages.TryRemove(KeyValuePair.Create(key, stored));
    }

    public IReadOnlyList<Lineage> GetLineages() =>
        _lineages.Values.OrderBy(s => s.Order).Select(s => s.Lineage).ToList();

    public string CreatePendingUploadKey()
    {
        var key = Guid.NewGuid().ToString("N");
        _pendingKeys[key] = 0;
        return key;
    }

    public bool CompleteUpload(string key, UploadedFile file)
    {
        if (!_pendingKeys.TryRemove(key, out _))
        {
            return false;
        }

        _uploads[key] = file;
        return true;
    }

    public Asset? CreateAsset(string key, string title, string? folderId, string baseUrl)
    {
        if (!_uploads.TryRemove(key, out var file))
        {
            return null;
        }

        var id = Guid.NewGuid().ToString("N");
        var extension = Path.GetExtension(file.FileName);
        var mimeType = new FileExtensionContentTypeProvider().TryGetContentType(file.FileName, out var known) ? known : "application/octet-stream";
        var type = mimeType.StartsWith("image/", StringComparison.Ordinal) ? "image"
            : mimeType.StartsWith("video/", StringComparison.Ordinal) ? "video"
            : "file";
        var asset = new Asset(id, title, type, mimeType, extension, new AssetContent("file", $"{baseUrl}/files/{id}"));
        _assets[id] = new StoredAsset(Interlocked.Increment(ref _order), asset, folderId, file.Bytes);
        return asset;
    }

    public IReadOnlyList<Asset> FindAssets(string? folderId, string? searchText) =>
        _assets.Values
            .Where(s => string.IsNullOrEmpty(folderId) || string.Equals(s.FolderId, folderId, StringComparison.OrdinalIgnoreCase))
            .Where(s => string.IsNullOrEmpty(searchText) || s.Asset.Title.Contains(searchText, StringComparison.OrdinalIgnoreCase))
            .OrderBy(s => s.Order)
            .Select(s => s.Asset)
            .ToList();

    public (byte[] Bytes, string MimeType)? GetFile(string assetId) =>
        _assets.TryGetValue(assetId, out var stored) ? (stored.Bytes, stored.Asset.MimeType) : null;
}
