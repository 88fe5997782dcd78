/*
 * Uploads a file to CMP and looks up existing assets by title. UploadAsync first asks CMP for an
 * upload URL and its meta fields, then posts the file as a multipart form to that URL. It then
 * creates the asset in the given folder from the key CMP returned, and returns the new asset's ID.
 * Each public call fetches client options again and uses the first set. TryFindAssetByName queries
 * the folder by the name without its extension, then filters the hits locally for an exact title
 * match.
 */
using EPiServer.Cms.DamIntegration.CmpClient;
using EPiServer.Cms.DamIntegration.UI.Core;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading.Tasks;

namespace EPiServer.Cms.DamIntegration.UI.Service.Upload
{
    internal class CmpUploader
    {
        private readonly ICmpClient _cmpClient;
        private readonly ICmpOptionsFactory _cmpOptionsFactory;
        private readonly IHttpClientFactory _httpClientFactory;

        public CmpUploader(ICmpClient cmpClient, ICmpOptionsFactory cmpOptionsFactory, IHttpClientFactory httpClientFactory)
        {
            _cmpClient = cmpClient;
            _cmpOptionsFactory = cmpOptionsFactory;
            _httpClientFactory = httpClientFactory;
        }

        
        /// <summary>
        /// Upload an asset to CMP and returns the asset ID
        /// </summary>
        /// <param name="stream">Asset as stream</param>
        /// <param name="name">Asset name</param>
        /// <param name="folderId">DAM folder ID where asset should be saved</param>
        public async Task<string> UploadAsync(Stream stream, string name, string folderId)
        {
            // Options are resolved once, so the upload and the asset creation use the same client
            // settings.
            var cmpClientOptions = await GetCmpClientOptionsAsync();
            var key = await UploadStream(cmpClientOptions, stream, name);

            // The asset is created only after the file upload has succeeded, because it refers to
            // the file by the key CMP issued for it.
            var result = await CreateAsset(cmpClientOptions, key, name, folderId);
            return result.Id;
        }

        /// <summary>
        /// Try to find asset by name from CMP
        /// </summary>
        public async Task<CmpAssetPostResultDto?> TryFindAssetByName(string name, string folderId)
        {
            var nameNoExt = Path.GetFileNameWithoutExtension(name);
            var ext = Path.GetExtension(name);

            var cmpClientOptions = await GetCmpClientOptionsAsync();

            // The search text is the name without its extension, so the hits may include titles
            // with or without one; the loop below picks the exact match.
            var path = $"assets?folder_id={folderId}&include_subfolder_assets=false&search_text={Uri.EscapeDataString(nameNoExt)}";
            var result = await _cmpClient.SendAsync<AssetResponseDto?>(cmpClientOptions,
                path, HttpMethod.Get, null);
            if (result is { Data: not null })
            {
                //CMP is root folder aware and will search in all folders.
                //Check that the file has exactly the same name, preferably same type
                foreach (var cmpAsset in result.Data)
                {
                    // Matches ignore case, and the first hit in response order wins. For logo.png,
                    // a title of LOGO.PNG matches at once. A title of logo matches only if its
                    // FileExtension equals .png, the value Path.GetExtension returns, dot
                    // included.
                    if (cmpAsset.Title?.ToLower() == name.ToLower())
                    {
                        return cmpAsset;
                    }

                    if (cmpAsset.Title?.ToLower() == nameNoExt.ToLower())
                    {
                        if (cmpAsset.FileExtension?.ToLower() == ext?.ToLower())
                        {
                            return cmpAsset;
                        }
                    }
                }
            }

            // Null means no exact match, and it is also returned when the response or its Data is
            // null.
            return null;
        }

        private async Task<CmpClientOptions> GetCmpClientOptionsAsync()
        {
            var cmpOptions = await _cmpOptionsFactory.CreateAsync();
            // Only the first option set is used; an empty set throws instead of returning null.
            return cmpOptions.FirstOrDefault() ??
                   throw new InvalidOperationException("No CMP client options found");
        }

        private async Task<string> UploadStream(CmpClientOptions cmpClientOptions, Stream stream, string name)
        {
            var cmpUploadUrlDto = await GetUploadUrl(cmpClientOptions);

            //Upload stream to CMP and get back the Key

            object? key = null;
            // Because && binds before ||, this throws in three cases: the response is null (key is
            // never set), the meta fields have no key entry, or that entry is null.
            if (cmpUploadUrlDto != null && !cmpUploadUrlDto.UploadMetaFields.TryGetValue("key", out key)
                                        || key == null)
            {
                throw new ApplicationException("Key was not returned");
            }

            // With no URL the form post is skipped and the key is still returned.
            if (cmpUploadUrlDto?.Url != null)
            {
                await UploadFormToCmp(cmpUploadUrlDto.Url, cmpUploadUrlDto.UploadMetaFields, stream, name);
            }

            return key.ToString() ?? throw new InvalidOperationException();
        }

        private async Task<CmpAssetPostResultDto?> CreateAsset(CmpClientOptions cmpClientOptions, string key, string assetName, string folderId)
        {
            // Titles longer than 100 characters are cut to their first 100, so a 120-character
            // name keeps characters 0 to 99; the file upload still used the full name.
            if (assetName.Length > 100)
            {
                assetName = assetName.Substring(0, 100); // CMP only allow 100 characters
            }

            //Create asset, sending the CMP Key back, name and folder

            return await _cmpClient.SendAsync<CmpAssetPostResultDto?>(
                cmpClientOptions, "assets", HttpMethod.Post, new
                {
                    key,
                    title = assetName,
                    folder_id = folderId,
                });
        }

        private async Task<CmpUploadUrlDto?> GetUploadUrl(CmpClientOptions cmpClientOptions)
        {
            return await _cmpClient.SendAsync<CmpUploadUrlDto?>(cmpClientOptions,
                "upload-url", HttpMethod.Get, null);
        }

        private async Task UploadFormToCmp(string uploadUrl, Dictionary<string, object> uploadMetaFields, Stream stream, string name)
        {
            using var httpClient = _httpClientFactory.CreateClient();
            using var form = new MultipartFormDataContent();
            foreach (var field in uploadMetaFields)
            {
                // Every meta field goes into the form as a string part, with null values sent as
                // empty strings, ahead of the file part.
                form.Add(new StringContent(field.Value?.ToString() ?? ""), field.Key);
            }

            var fileContent = new StreamContent(stream);
            fileContent.Headers.ContentType = new MediaTypeHeaderValue("application/octet-stream");
            form.Add(fileContent, "file", name);

            using var httpResponseMessage = await httpClient.PostAsync(uploadUrl, form);

            // Only 204 No Content counts as success; any other status, including other 2xx codes,
            // throws with the status and response body.
            if (httpResponseMessage.StatusCode != System.Net.HttpStatusCode.NoContent)
            {
                var code = httpResponseMessage.StatusCode;
                var content = await httpResponseMessage.Content.ReadAsStringAsync();
                throw new ApplicationException(string.Format(CultureInfo.InvariantCulture, "Cannot upload file to CMP: {0}, {1}", code, content));
            }
        }
    }
}
