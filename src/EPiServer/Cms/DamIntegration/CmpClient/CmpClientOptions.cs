/*
 * Settings of the CMP client, bound from Optimizely:Cmp:Client and validated with data annotations
 * at start. The API and token URLs are required and default to the public CMP endpoints.
 */
using System.ComponentModel.DataAnnotations;

namespace EPiServer.Cms.DamIntegration.CmpClient;

public class CmpClientOptions
{
    public string? ClientId { get; set; }

    public string? ClientSecret { get; set; }

    public string? UserId { get; set; }

    public bool DegradedMode { get; set; }

    public bool UseHmacAuthentication { get; set; }

    [Required]
    public Uri ApiUrl { get; set; } = new Uri("https://api.cmp.optimizely.com/v3/");

    [Required]
    public Uri TokenUrl { get; set; } = new Uri("https://accounts.cmp.optimizely.com/o/oauth2/v1/token");
}
