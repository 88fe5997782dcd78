// Stand-in for the remote asset-library ("CMP") service, written for local development and tests.
using System.Text.Json;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Options;

namespace Cmp.StandIn;

public sealed record TokenRequest(string? ClientId, string? ClientSecret, string? GrantType);

public sealed record TokenResponse(string TokenType, string AccessToken, int ExpiresIn);

public sealed record LineageRequest(string? Name, string? Uri);

public sealed record UploadMetaFields(string Key, string Policy, string Signature);

public sealed record UploadUrlResponse(string Url, UploadMetaFields UploadMetaFields);

public sealed record CreateAssetRequest(string? Key, string? Title, string? FolderId);

public sealed record DataList<T>(IReadOnlyList<T> Data);

/// <summary>Builds the in-memory stand-in web app; callers add URLs and start it.</summary>
public static class CmpStandInApp
{
    public static WebApplication Create(string[] args, IDictionary<string, string?>? settings = null)
    {
        var builder = WebApplication.CreateBuilder(new WebApplicationOptions
        {
            Args = args,
            ContentRootPath = AppContext.BaseDirectory,
        });
        if (settings is not null)
        {
            builder.Configuration.AddInMemoryCollection(settings);
        }

        builder.Services.Configure<CmpOptions>(builder.Configuration.GetSection("Cmp"));
        builder.Services.AddSingleton<CmpStore>();
        builder.Services.ConfigureHttpJsonOptions(o => o.SerializerOptions.PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower);

        var app = builder.Build();

        app.Use(async (context, next) =>
        {
            if (context.Request.Path.StartsWithSegments("/v3") && !await CmpAuth.IsAuthorizedAsync(context))
            {
                context.Response.StatusCode = StatusCodes.Status401Unauthorized;
                return;
            }

            await next(context);
        });

        MapEndpoints(app);
        return app;
    }

    private static void MapEndpoints(WebApplication app)
    {
        // Tokens are served at /oauth2/token, while the default TokenUrl in CmpClientOptions
        // points at the public endpoint's /o/oauth2/v1/token path, so a CMP client aimed at this
        // stub needs a TokenUrl with this path rather than the default.
        app.MapPost("/oauth2/token", async (HttpRequest request, CmpStore store, IOptions<CmpOptions> options) =>
        {
            TokenRequest? body;
            try
            {
                body = await request.ReadFromJsonAsync<TokenRequest>();
            }
            catch (Exception ex) when (ex is JsonException or InvalidOperationException)
            {
                return Results.Unauthorized();
            }

            var known = options.Value.Clients.Any(c => c.ClientId == body?.ClientId && c.ClientSecret == body?.ClientSecret);
            if (!known || body?.GrantType != "client_credentials")
            {
                return Results.Unauthorized();
            }

            var lifetime = options.Value.TokenLifetimeSeconds;
            var token = store.IssueToken(TimeSpan.FromSeconds(lifetime));
            return Results.Ok(new TokenResponse("Bearer", token, lifetime));
        });

        var v3 = app.MapGroup("/v3");

        v3.MapPost("/assets/{assetId}/lineages", (string assetId, LineageRequest body, CmpStore store) =>
        {
            var lineage = store.AddLineage(assetId, body.Name ?? "", body.Uri ?? "");
            return Results.Json(new { id = lineage.Id }, statusCode: StatusCodes.Status201Created);
        });

        v3.MapDelete("/assets/{assetId}/lineages/{trackingId}", (string assetId, string trackingId, CmpStore store) =>
            store.RemoveLineage(assetId, trackingId) ? Results.NoContent() : Results.NotFound());

        v3.MapGet("/asset-lineages", (CmpStore store) => new DataList<Lineage>(store.GetLineages()));

        v3.MapGet("/upload-url", (HttpRequest request, CmpStore store) =>
        {
            var key = store.CreatePendingUploadKey();
            var expiration = DateTimeOffset.UtcNow.AddHours(1).ToString("O");
            var policy = Convert.ToBase64String(JsonSerializer.SerializeToUtf8Bytes(new { key, expiration }));
            var signature = Convert.ToBase64String(System.Security.Cryptography.RandomNumberGenerator.GetBytes(32));
            var url = $"{BaseUrl(request)}/upload/{Guid.NewGuid():N}";
            return new UploadUrlResponse(url, new UploadMetaFields(key, policy, signature));
        });

        app.MapPost("/upload/{token}", async (string token, HttpRequest request, CmpStore store) =>
        {
            if (!request.HasFormContentType)
            {
                return Results.Text("expected multipart/form-data", statusCode: StatusCodes.Status400BadRequest);
            }

            var form = await request.ReadFormAsync();
            var file = form.Files.GetFile("file");
            if (file is null || file.Length == 0)
            {
                return Results.Text("missing or empty file", statusCode: StatusCodes.Status400BadRequest);
            }

            using var buffer = new MemoryStream();
            await file.CopyToAsync(buffer);
            return store.CompleteUpload(form["key"].ToString(), new UploadedFile(file.FileName, buffer.ToArray()))
                ? Results.NoContent()
                : Results.Text("unknown upload key", statusCode: StatusCodes.Status400BadRequest);
        });

        v3.MapPost("/assets", (CreateAssetRequest body, HttpRequest request, CmpStore store) =>
        {
            var asset = body.Key is null ? null : store.CreateAsset(body.Key, body.Title ?? "", body.FolderId, BaseUrl(request));
            return asset is null
                ? Results.Text("no uploaded file for key", statusCode: StatusCodes.Status400BadRequest)
                : Results.Json(asset, statusCode: StatusCodes.Status201Created);
        });

        v3.MapGet("/assets", (
            [FromQuery(Name = "folder_id")] string? folderId,
            [FromQuery(Name = "search_text")] string? searchText,
            CmpStore store) => new DataList<Asset>(store.FindAssets(folderId, searchText)));

        app.MapGet("/files/{assetId}", (string assetId, CmpStore store) =>
            store.GetFile(assetId) is { } file ? Results.File(file.Bytes, file.MimeType) : Results.NotFound());
    }

    private static string BaseUrl(HttpRequest request) => $"{request.Scheme}://{request.Host}";
}
