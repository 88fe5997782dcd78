/*
 * Accepts multipart uploads into a library folder and checks file names against a folder before
 * upload. UploadAsync hands each posted file to CmpUploader. It returns one result per file, keyed
 * by the file's position in the form and holding either the created content link or the error
 * message, so one failing file does not stop the others. CheckDuplicates asks the uploader about
 * each name in turn and returns the names that already exist.
 */
using EPiServer.Cms.DamIntegration.UI.Service.Upload;
using EPiServer.Cms.Shell.UI.Attributes;
using EPiServer.Cms.Shell.UI.Controllers.Internal;
using EPiServer.Internal;
using EPiServer.Shell.Web.Mvc;

using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;

namespace EPiServer.Cms.DamIntegration.UI.Controllers;

[ValidateAntiForgeryReleaseToken]
internal class FileUploadController : BaseController
{
    private readonly CmpUploader _cmpUploader;

    public FileUploadController(CmpUploader cmpUploader)
    {
        _cmpUploader = cmpUploader;
    }

    [HttpPost]
    [RespectFileSizeLimitConfiguration]
    public async Task<ActionResult> UploadAsync(string targetFolderId)
    {
        try
        {
            var result = await UploadAssetsAsync(targetFolderId, Request.Form.Files);
            return new JsonDataResult(result);
        }
        catch (BadHttpRequestException)
        {
            // Reading Request.Form can throw BadHttpRequestException. That case is answered with
            // 413 Payload Too Large instead of a result list.
            return new StatusCodeResult(StatusCodes.Status413PayloadTooLarge);
        }
    }

    internal async Task<IEnumerable<UploadFileResult>> UploadAssetsAsync(
        string targetFolderId, 
        IFormFileCollection httpPostedFiles)
    {
        var results = new List<UploadFileResult>();
        var fileName = string.Empty;

        for (int inputTagIndex = 0; inputTagIndex < httpPostedFiles.Count; inputTagIndex++)
        {
            IFormFile file = Request.Form.Files[inputTagIndex] ?? throw new ArgumentNullException();

            try
            {
                var fileInfo = new FileInfo(file.FileName);
                // FileInfo.Name keeps only the part after the last path separator, e.g. docs/a.png
                // becomes a.png.
                fileName = fileInfo.Name;

                var contentLink =  await _cmpUploader.UploadAsync(
                        file.OpenReadStream(),
                        fileName,
                        targetFolderId
                    );

                results.Add(new UploadFileResult
                {
                    FileName = fileName,
                    Index = inputTagIndex,
                    ContentLink = contentLink
                });
            }
            catch (Exception ex)
            {
                // Index lets the client match an error to its input even when several files share
                // a name.
                results.Add(new UploadFileResult
                {
                    Index = inputTagIndex,
                    FileName = fileName,
                    ErrorMessage = ex.Message
                });
            }
        }

        return results;
    }

    public async Task<ActionResult> CheckDuplicates([FromBody] DuplicatesDto duplicatesDto)
    {
        var duplicates = new List<string>();

        foreach (string fileName in duplicatesDto.FileNames)
        {
            // One lookup per name, awaited in sequence. Duplicates come back in input order.
            CmpAssetPostResultDto? asset = await _cmpUploader
                .TryFindAssetByName(fileName, duplicatesDto.UploadDirectory);

            if (asset != null)
            {
                duplicates.Add(fileName);
            }
        }

        return new JsonDataResult(duplicates);
    }
}

/// <summary>
/// A success result carries ContentLink and an error result carries ErrorMessage. UploadAssetsAsync
/// never sets both.
/// </summary>
internal class UploadFileResult
{
    public int Index { get; set; }
    public required string FileName { get; set; }
    public string? ErrorMessage { get; set; }
    public string? ContentLink { get; set; }
}

/// <summary>
/// Request body for CheckDuplicates. UploadDirectory is passed with every name as the lookup's
/// folder.
/// </summary>
internal class DuplicatesDto
{
    public required string UploadDirectory { get; set; }
    public required IEnumerable<string> FileNames { get; set; }
}
