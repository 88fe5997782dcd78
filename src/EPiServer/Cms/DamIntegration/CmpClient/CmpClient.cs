/*
 * Calls the CMP REST API through the named HttpClient and chooses for each request which options,
 * base address and credentials to use. The public methods build a relative path and forward to the
 * options-aware SendAsync, which fills in the registered defaults when no options are given. That
 * method forwards to the internal SendAsync, which builds the request, attaches JSON content,
 * authenticates, sends it and reads a JSON result. Authentication uses a user header, an epi-hmac
 * signature, or a bearer token that is cached per client id until shortly before it expires.
 */
using System;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

using Microsoft.Extensions.Caching.Memory;
using Microsoft.Extensions.Options;

namespace EPiServer.Cms.DamIntegration.CmpClient;

internal sealed class CmpClient : ICmpClient
	, ICmpLineageClient
	, ICmpAssetClient
{
	internal static readonly string CmpOpenApiClientNamed = "CmpOpenApiClientNamed";

	/// <summary>
	/// The property names line up with the snake_case fields of the token response, because
	/// ReadFromJsonAsync uses the case-insensitive Web defaults.
	/// </summary>
	private record BearerToken(string Token_Type, string Access_Token, int Expires_In);

	private const string AuthCacheKey = "CmpTrackingClientAuthenticationHeaderToken";

	private readonly CmpClientOptions _defaultOptions;
	private readonly IMemoryCache _cache;
	private readonly IHttpClientFactory _httpClientFactory;

	public CmpClient(IOptions<CmpClientOptions> options, IMemoryCache cache, IHttpClientFactory httpClientFactory)
	{
		_defaultOptions = options.Value;
		_cache = cache;
		_httpClientFactory = httpClientFactory;
	}

	/// <inheritdoc />
	public async Task<T?> SendAsync<T>(string relativeUri, HttpMethod method, object? extraData)
	{
		return await this.SendAsync<T>(null, relativeUri, method, extraData, CancellationToken.None);
	}

	/// <inheritdoc />
	public async Task<T?> SendAsync<T>(CmpClientOptions? cmpClientOptions, string relativeUri, HttpMethod method, object? extraData, CancellationToken cancellationToken = default)
	{
		// When no options are passed, a new object is built from the registered defaults, and only
		// these seven properties are copied.
		cmpClientOptions ??= new CmpClientOptions()
		{
			ClientId = _defaultOptions.ClientId,
			ClientSecret = _defaultOptions.ClientSecret,
			DegradedMode = _defaultOptions.DegradedMode,
			UserId = _defaultOptions.UserId,
			UseHmacAuthentication = _defaultOptions.UseHmacAuthentication,
			ApiUrl = _defaultOptions.ApiUrl,
			TokenUrl = _defaultOptions.TokenUrl,
		};

		return await this.SendAsync<T>(CmpOpenApiClientNamed,
			cmpClientOptions.TokenUrl,
			cmpClientOptions,
			relativeUri,
			method,
			extraData,
			cancellationToken);
	}

	/// <inheritdoc />
	internal async Task<T?> SendAsync<T>(string httpClientName, Uri tokenUrl, CmpClientOptions cmpClientOptions, string relativeUri, HttpMethod method, object? extraData, CancellationToken cancellationToken = default)
	{
		using var request = new HttpRequestMessage(method, relativeUri);
		var httpClient = _httpClientFactory.CreateClient(httpClientName);

		// The factory's client already has the default ApiUrl, so the base address is replaced
		// only when the options point somewhere else. CreateClient returns a new HttpClient on
		// each call, so the change stays with this request.
		if (cmpClientOptions.ApiUrl != _defaultOptions.ApiUrl)
		{
			httpClient.BaseAddress = cmpClientOptions.ApiUrl;
		}

		if (extraData is not null)
		{
			// In DegradedMode the body is serialized up front into a string with a known length.
			// Otherwise JsonContent serializes it while the request is being sent.
			if (cmpClientOptions.DegradedMode)
			{
				request.Content = new StringContent(System.Text.Json.JsonSerializer.Serialize(extraData), Encoding.UTF8, "application/json");
			}
			else
			{
				request.Content = JsonContent.Create(extraData);
			}
		}

		// Authentication runs after the content is attached and before sending. The request must
		// already carry its final method, URI and content, because the HMAC path signs them.
		await AuthenticateRequest(httpClient, tokenUrl, cmpClientOptions, request);

		using var response = await httpClient.SendAsync(request, cancellationToken);
		response.EnsureSuccessStatusCode();

		// A response with a declared length of zero returns default(T). A response with no length,
		// such as a chunked one, still goes to the JSON reader.
		if (response.Content.Headers.ContentLength == 0)
		{
			return default;
		}

		return await response.Content.ReadFromJsonAsync<T>(cancellationToken: cancellationToken);
	}

	/// <inheritdoc />
	public async Task<T?> PostAsync<T>(string relativeUri, object? extraData)
	{
		return await this.SendAsync<T>(relativeUri, HttpMethod.Post, extraData);
	}

	/// <inheritdoc />
	public async Task<T?> List<T>(object? extraData, CmpClientOptions? cmpClientOptions = null)
	{
		return await this.SendAsync<T>(cmpClientOptions, "asset-lineages", HttpMethod.Get, extraData, CancellationToken.None);
	}

	/// <inheritdoc />
	public async Task<T?> Track<T>(string assetId, object? extraData, CmpClientOptions? cmpClientOptions = null, CancellationToken cancellationToken = default)
	{
		return await this.SendAsync<T>(cmpClientOptions, $"assets/{assetId}/lineages", HttpMethod.Post, extraData, cancellationToken);
	}

	/// <inheritdoc />
	public async Task<T?> UnTrack<T>(string assetId, string trackingId, object? extraData, CmpClientOptions? cmpClientOptions = null, CancellationToken cancellationToken = default)
	{
		return await this.SendAsync<T>(cmpClientOptions, $"assets/{assetId}/lineages/{trackingId}", HttpMethod.Delete, extraData, cancellationToken);
	}

	/// <inheritdoc />
	public async Task<T?> GetAssetMetadataById<T>(Guid id) => await this.SendAsync<T>($"asset-urls/{id:N}", HttpMethod.Get, null);

	/// <inheritdoc />
	public async Task<T?> GetAssetMetadataById<T>(Guid id, object extraData) => await this.SendAsync<T>($"asset-urls/{id:N}", HttpMethod.Get, extraData);

	private async Task AuthenticateRequest(HttpClient httpClient, Uri tokenUrl, CmpClientOptions option, HttpRequestMessage request)
	{
		// A non-empty UserId takes precedence: the request carries only the X-USER-SSO-ID header,
		// and client credentials are neither required nor checked.
		if (!string.IsNullOrEmpty(option.UserId))
		{
			request.Headers.Add("X-USER-SSO-ID", option.UserId);
			return;
		}

		if (string.IsNullOrWhiteSpace(option.ClientId) || string.IsNullOrWhiteSpace(option.ClientSecret))
		{
			throw new ArgumentNullException(nameof(option), "Client Id and Client Secret are required in CmpClientOptions.");
		}

		request.Headers.Authorization = option.UseHmacAuthentication
			? AuthenticationHeaderValue.Parse(await GetHmacHeaderAsync(request, httpClient, option.ClientId, option.ClientSecret))
			: await GetAccessToken(httpClient, tokenUrl, option);
	}

	private static string GenerateEpiHmacHeader(string method, string url, string body, string key, string base64Secret)
	{
		byte[] secretKey;
		try
		{
			// The secret is expected in Base64. A value that is not valid Base64 is used as its
			// raw UTF-8 bytes instead.
			secretKey = Convert.FromBase64String(base64Secret);
		}
		catch (FormatException)
		{
			secretKey = Encoding.UTF8.GetBytes(base64Secret);
		}

		var uri = new Uri(url);
		var uriAbsolutePath = uri.AbsolutePath;
		long timestamp = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
		var nonce = Guid.NewGuid().ToString("N")[..12];
		var bodyBytes = Encoding.UTF8.GetBytes(body ?? "");
		var md5Hash = MD5.HashData(bodyBytes);
		var requestContentBase64String = Convert.ToBase64String(md5Hash);
		// The signature input is the key, method, path, millisecond timestamp, 12-character nonce
		// and Base64 MD5 of the body, joined without separators. For example, key k, method GET
		// and path /assets give k, then GET, then /assets, followed by the timestamp, the nonce
		// and the hash.
		var rawSignature = $"{key}{method}{uriAbsolutePath}{timestamp}{nonce}{requestContentBase64String}";
		var signatureBytes = Encoding.UTF8.GetBytes(rawSignature);
		var signature = Convert.ToBase64String(HMACSHA256.HashData(secretKey, signatureBytes));
		// AuthenticationHeaderValue.Parse in AuthenticateRequest splits this value into the scheme
		// epi-hmac and the key:timestamp:nonce:signature parameter.
		return $"epi-hmac {key}:{timestamp}:{nonce}:{signature}";
	}

	internal static async Task<string> GetHmacHeaderAsync(HttpRequestMessage request, HttpClient httpClient, string appKey, string secretKey)
	{
		// The signed body is the request content as it will be sent; reading it buffers the content,
		// so the bytes sent are the bytes signed.
		var requestContentJsonString = request.Content is null ? string.Empty : await request.Content.ReadAsStringAsync();
		// A relative request URI is resolved against the client's base address, which may be the
		// per-request override, so the signed path matches the path that is sent.
		var absoluteUri = request.RequestUri?.IsAbsoluteUri ?? false
			? request.RequestUri.ToString()
			: new Uri(httpClient.BaseAddress!, request.RequestUri).ToString();
		return GenerateEpiHmacHeader(request.Method.Method, absoluteUri, requestContentJsonString, appKey, secretKey);
	}

	private async Task<AuthenticationHeaderValue> GetAccessToken(HttpClient httpClient, Uri tokenUrl, CmpClientOptions option)
	{
		// The cache key includes the client id, so different credentials keep separate tokens. The
		// token endpoint is called only on a cache miss.
		return await _cache.GetOrCreateAsync($"{AuthCacheKey}:{option.ClientId}", async entry =>
		{
			var tokenRequest = new
			{
				client_id = option.ClientId,
				client_secret = option.ClientSecret,
				grant_type = "client_credentials"
			};

			using var tokenResponse = await httpClient.PostAsJsonAsync(tokenUrl, tokenRequest);
			tokenResponse.EnsureSuccessStatusCode();

			var bearer = await tokenResponse.Content.ReadFromJsonAsync<BearerToken>() ?? throw new InvalidOperationException("Token response was empty");
			// The entry expires 30 seconds before the token does. For example, an Expires_In of
			// 3600 keeps the token cached for 3570 seconds.
			entry.AbsoluteExpirationRelativeToNow = TimeSpan.FromSeconds(bearer.Expires_In - 30);

			return new AuthenticationHeaderValue(bearer.Token_Type, bearer.Access_Token);
		}) ?? throw new InvalidOperationException("Failed to retrieve access token.");
	}
}
