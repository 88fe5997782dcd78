/*
 * Holds the outcome for one DAM asset: its ID, an error message, and the CMS content GUID, link
 * and permanent link.
 */
using System;
using EPiServer.Core;

namespace EPiServer.Cms.DamIntegration.UI.Models
{
    internal class DamContentResult
    {
        public string? Id { get; set; }
        public string? ErrorMessage { get; set; }
        public Guid ContentGuid { get; set; }
        public ContentReference? ContentLink { get; set; }
        public Uri? PermanentLink { get; set; }
    }
}
