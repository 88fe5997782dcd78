/*
 * Holds the string keys of feature flags as compile-time constants, so callers check a flag by
 * name instead of repeating literals. Several values carry prefixes that their constant names
 * lack, such as preview3_ or api_v1_. The string value, not the constant name, is therefore the
 * key that any lookup sees, and changing a value changes which flag is read.
 */
namespace EPiServer.Cms.FeatureManagement;

internal static class Features
{
    public const string OpeEnabled = "ope_enabled";

    public const string ContentBindingsEnabled = "content_bindings_enabled";

    public const string CmpTurnstileTrackingEnabled = "cmp_turnstile_tracking_enabled";

    public const string ContentManagerLiteEnabled = "contentmanager_lite_enabled";

    public const string CredentialsEnabled = "credentials_enabled";

    public const string ChangesetsEnabled = "preview3_changesets_enabled";

    public const string ContentEnabled = "preview3_content_enabled";

    public const string PackagesEnabled = "preview3_packages_enabled";

    public const string WebhooksEnabled = "webhooks_enabled";

    public const string ApiAccessRightsEnabled = "api_v1_access_rights_enabled";

    public const string ApiApprovalDefinitionsEnabled = "api_v1_approval_definitions_enabled";

    public const string ApiV1Enabled = "api_v1_enabled";

    public const string ApiApplicationsEnabled = "api_v1_applications_enabled";

    public const string ExtensibilityEnabled = "ui_extensibility_enabled";

    public const string SmoothRebuildEnabled = "smooth_rebuild_enabled";

    public const string GlobalFallbackLanguagesEnabled = "global_fallback_languages_enabled";
}
