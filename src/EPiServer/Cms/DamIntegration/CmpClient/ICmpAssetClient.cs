/*
 * Contract for fetching asset metadata by id, deserialized into the caller's type, optionally with
 * extra request data.
 */
using System;
using System.Net.Http;
using System.Text.Json;
using System.Threading.Tasks;

namespace EPiServer.Cms.DamIntegration.CmpClient;

/// <summary>
/// Abstracts DAM http requests for asset.
/// </summary>
internal interface ICmpAssetClient
{
    Task<T> GetAssetMetadataById<T>(Guid id);
    Task<T> GetAssetMetadataById<T>(Guid id, object extraData);
}
