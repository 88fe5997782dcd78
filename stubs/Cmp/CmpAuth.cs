// Stand-in for the remote asset-library ("CMP") service, written for local development and tests.
using System.Security.Cryptography;
using System.Text;
using Microsoft.Extensions.Options;

namespace Cmp.StandIn;

/// <summary>Credential checks for calls under /v3/: bearer token, then epi-hmac signature, then SSO user header.</summary>
internal static class CmpAuth
{
    private const string BearerScheme = "Bearer ";
    private const string HmacScheme = "epi-hmac ";
    private static readonly TimeSpan MaxClockSkew = TimeSpan.FromMinutes(5);

    public static async Task<bool> IsAuthorizedAsync(HttpContext context)
    {
        var store = context.RequestServices.GetRequiredService<CmpStore>();
        var options = context.RequestServices.GetRequiredService<IOptions<CmpOptions>>().Value;
        var authorization = context.Request.Headers.Authorization.ToString();

        if (authorization.StartsWith(BearerScheme, StringComparison.OrdinalIgnoreCase)
            && store.IsTokenValid(authorization[BearerScheme.Length..].Trim()))
        {
            return true;
        }

        if (authorization.StartsWith(HmacScheme, StringComparison.OrdinalIgnoreCase)
            && await IsValidHmacAsync(context.Request, authorization[HmacScheme.Length..].Trim(), options))
        {
            return true;
        }

        var ssoId = context.Request.Headers["X-USER-SSO-ID"].ToString();
        return ssoId.Length > 0 && options.SsoUsers.Contains(ssoId, StringComparer.Ordinal);
    }

    private static async Task<bool> IsValidHmacAsync(HttpRequest request, string value, CmpOptions options)
    {
        var parts = value.Split(':');
        if (parts.Length != 4)
        {
            return false;
        }

        var (key, timestamp, nonce, signature) = (parts[0], parts[1], parts[2], parts[3]);
        var client = options.Clients.FirstOrDefault(c => c.ClientId == key);
        if (client is null || !long.TryParse(timestamp, out var unixMs))
        {
            return false;
        }

        var sentAt = DateTimeOffset.FromUnixTimeMilliseconds(unixMs);
        if ((DateTimeOffset.UtcNow - sentAt).Duration() > MaxClockSkew)
        {
            return false;
        }

        request.EnableBuffering();
        using var buffer = new MemoryStream();
        await request.Body.CopyToAsync(buffer);
        request.Body.Position = 0;

        var path = request.PathBase.Add(request.Path).ToUriComponent();
        var bodyHash = Convert.ToBase64String(MD5.HashData(buffer.ToArray()));
        var message = key + request.Method.ToUpperInvariant() + path + timestamp + nonce + bodyHash;
        var expected = HMACSHA256.HashData(SecretBytes(client.ClientSecret), Encoding.UTF8.GetBytes(message));

        return CryptographicOperations.FixedTimeEquals(
            Encoding.UTF8.GetBytes(Convert.ToBase64String(expected)),
            Encoding.UTF8.GetBytes(signature));
    }

    private static byte[] SecretBytes(string secret)
    {
        try
        {
            return Convert.FromBase64String(secret);
        }
        catch (FormatException)
        {
            return Encoding.UTF8.GetBytes(secret);
        }
    }
}
