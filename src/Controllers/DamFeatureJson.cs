/*
 * Builds the single serializer configuration shared by feature lists. It uses camelCase property
 * names and a $type discriminator that maps the four named derived classes, so polymorphic lists
 * round-trip between Get and Save.
 */
using System.Text.Json;
using System.Text.Json.Serialization.Metadata;

using EPiServer.Cms.DamIntegration.UI.Core;

namespace EPiServer.Cms.DamIntegration.UI.Controllers;

internal static class DamFeatureJson
{
    public static readonly JsonSerializerOptions Options;

    static DamFeatureJson()
    {
        DefaultJsonTypeInfoResolver typeInfoResolver = new()
        {
            Modifiers = 
            {
                static typeInfo =>
                {
                    // Only the DamFeature base type gets polymorphism. Each discriminator is the
                    // class name, e.g. "$type": "DamVideoAssetFeature". An unrecognized value is
                    // read as the base type instead of failing on the discriminator.
                    if (typeInfo.Type == typeof(DamFeature))
                    {
                        typeInfo.PolymorphismOptions = new JsonPolymorphismOptions
                        {
                            TypeDiscriminatorPropertyName = "$type",
                            IgnoreUnrecognizedTypeDiscriminators = true,
                            DerivedTypes =
                            {
                                new JsonDerivedType(typeof(DamImageAssetFeature), nameof(DamImageAssetFeature)),
                                new JsonDerivedType(typeof(DamVideoAssetFeature), nameof(DamVideoAssetFeature)),
                                new JsonDerivedType(typeof(DamRawFileAssetFeature), nameof(DamRawFileAssetFeature)),
                                new JsonDerivedType(typeof(DamCmpSettingFeature), nameof(DamCmpSettingFeature)),
                            }
                        };
                    }
                }
            }
        };
        
        Options = new JsonSerializerOptions
        {
            PropertyNamingPolicy = JsonNamingPolicy.CamelCase
        };
        // Inserting at index 0 puts this resolver ahead of the rest of the chain, so its modifier
        // shapes DamFeature.
        Options.TypeInfoResolverChain.Insert(0, typeInfoResolver);
    }
}
