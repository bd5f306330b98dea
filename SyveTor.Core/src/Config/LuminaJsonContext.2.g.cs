#pragma warning disable CS0618, CS0649, CS1591, CS8073, CA1810
namespace SyveTor.Core.Config
{
    using SyveTor.Core.Config;
    using SyveTor.Core.Config.Models;
    using global::SyveTor.Core.Licensing;
    using global::SyveTor.Core.Styles;
    using global::SyveTor.Core.Updates;
    using global::System;
    using global::System.Collections.Generic;
    using global::System.Globalization;
    using global::System.Reflection;
    using global::System.Text.Encodings.Web;
    using global::System.Text.Json;
    using global::System.Text.Json.Serialization;
    using global::System.Text.Json.Serialization.Metadata;

    /// <summary>
    /// Source generation context used for AOT-compatible configuration serialization.
    /// </summary>
    public sealed partial class LuminaJsonContext : global::System.Text.Json.Serialization.JsonSerializerContext, global::System.Text.Json.Serialization.Metadata.IJsonTypeInfoResolver
    {
        private static global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[] HslBandAdjustmentPropInit(global::System.Text.Json.JsonSerializerOptions options)
        {
            global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[] properties = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[4];

            global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<float> info0 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<float>()
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::SyveTor.Core.Styles.HslBandAdjustment),
                Converter = null,
                Getter = static obj => ((global::SyveTor.Core.Styles.HslBandAdjustment)obj).HueShift,
                Setter = static (obj, value) => ((global::SyveTor.Core.Styles.HslBandAdjustment)obj).HueShift = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "HueShift",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::SyveTor.Core.Styles.HslBandAdjustment).GetProperty("HueShift", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, returnType: typeof(float), types: global::System.Array.Empty<global::System.Type>(), modifiers: null),
            };
            properties[0] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<float>(options, info0);

            global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<float> info1 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<float>()
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::SyveTor.Core.Styles.HslBandAdjustment),
                Converter = null,
                Getter = static obj => ((global::SyveTor.Core.Styles.HslBandAdjustment)obj).Saturation,
                Setter = static (obj, value) => ((global::SyveTor.Core.Styles.HslBandAdjustment)obj).Saturation = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Saturation",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::SyveTor.Core.Styles.HslBandAdjustment).GetProperty("Saturation", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, returnType: typeof(float), types: global::System.Array.Empty<global::System.Type>(), modifiers: null),
            };
            properties[1] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<float>(options, info1);

            global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<float> info2 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<float>()
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::SyveTor.Core.Styles.HslBandAdjustment),
                Converter = null,
                Getter = static obj => ((global::SyveTor.Core.Styles.HslBandAdjustment)obj).Luminance,
                Setter = static (obj, value) => ((global::SyveTor.Core.Styles.HslBandAdjustment)obj).Luminance = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Luminance",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::SyveTor.Core.Styles.HslBandAdjustment).GetProperty("Luminance", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, returnType: typeof(float), types: global::System.Array.Empty<global::System.Type>(), modifiers: null),
            };
            properties[2] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<float>(options, info2);

            global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<bool> info3 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<bool>()
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::SyveTor.Core.Styles.HslBandAdjustment),
                Converter = null,
                Getter = null,
                Setter = null,
                IgnoreCondition = global::System.Text.Json.Serialization.JsonIgnoreCondition.Always,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "IsActive",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::SyveTor.Core.Styles.HslBandAdjustment).GetProperty("IsActive", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, returnType: typeof(bool), types: global::System.Array.Empty<global::System.Type>(), modifiers: null),
            };
            properties[3] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<bool>(options, info3);

            return properties;
        }

        private void HslBandAdjustmentSerializeHandler(global::System.Text.Json.Utf8JsonWriter writer, global::SyveTor.Core.Styles.HslBandAdjustment value)
        {
            if (value == null)
            {
                writer.WriteNullValue();
                return;
            }

            writer.WriteStartObject();
            writer.WriteNumber(PropName_hueShift, value.HueShift);
            writer.WriteNumber(PropName_saturation, value.Saturation);
            writer.WriteNumber(PropName_luminance, value.Luminance);
            writer.WriteEndObject();
        }

        /// <summary>
        /// Defines the source generated JSON serialization contract for the <see cref="global::SyveTor.Core.Styles.SplitToningAdjustments" /> type.
        /// </summary>
        public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::SyveTor.Core.Styles.SplitToningAdjustments> SplitToningAdjustments
        {
            get => _SplitToningAdjustments ?? (_SplitToningAdjustments = (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::SyveTor.Core.Styles.SplitToningAdjustments>)Options.GetTypeInfo(typeof(global::SyveTor.Core.Styles.SplitToningAdjustments)));
        }

        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::SyveTor.Core.Styles.SplitToningAdjustments> Create_SplitToningAdjustments(global::System.Text.Json.JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::SyveTor.Core.Styles.SplitToningAdjustments>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::SyveTor.Core.Styles.SplitToningAdjustments> jsonTypeInfo))
            {
                global::System.Text.Json.Serialization.Metadata.JsonObjectInfoValues<global::SyveTor.Core.Styles.SplitToningAdjustments> objectInfo = new global::System.Text.Json.Serialization.Metadata.JsonObjectInfoValues<global::SyveTor.Core.Styles.SplitToningAdjustments>
                {
                    ObjectCreator = static () => new global::SyveTor.Core.Styles.SplitToningAdjustments(),
                    PropertyMetadataInitializer = _ => SplitToningAdjustmentsPropInit(options),
                    ConstructorAttributeProviderFactory = static () => typeof(global::SyveTor.Core.Styles.SplitToningAdjustments).GetConstructor(global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, global::System.Array.Empty<global::System.Type>(), modifiers: null),
                    SerializeHandler = SplitToningAdjustmentsSerializeHandler,
                };

                jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateObjectInfo<global::SyveTor.Core.Styles.SplitToningAdjustments>(options, objectInfo);
                jsonTypeInfo.NumberHandling = null;
            }

            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }

        private static global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[] SplitToningAdjustmentsPropInit(global::System.Text.Json.JsonSerializerOptions options)
        {
            global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[] properties = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[6];

            global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<float> info0 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<float>()
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::SyveTor.Core.Styles.SplitToningAdjustments),
                Converter = null,
                Getter = static obj => ((global::SyveTor.Core.Styles.SplitToningAdjustments)obj).ShadowHue,
                Setter = static (obj, value) => ((global::SyveTor.Core.Styles.SplitToningAdjustments)obj).ShadowHue = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "ShadowHue",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::SyveTor.Core.Styles.SplitToningAdjustments).GetProperty("ShadowHue", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, returnType: typeof(float), types: global::System.Array.Empty<global::System.Type>(), modifiers: null),
            };
            properties[0] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<float>(options, info0);

            global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<float> info1 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<float>()
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::SyveTor.Core.Styles.SplitToningAdjustments),
                Converter = null,
                Getter = static obj => ((global::SyveTor.Core.Styles.SplitToningAdjustments)obj).ShadowStrength,
                Setter = static (obj, value) => ((global::SyveTor.Core.Styles.SplitToningAdjustments)obj).ShadowStrength = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "ShadowStrength",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::SyveTor.Core.Styles.SplitToningAdjustments).GetProperty("ShadowStrength", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, returnType: typeof(float), types: global::System.Array.Empty<global::System.Type>(), modifiers: null),
            };
            properties[1] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<float>(options, info1);

            global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<float> info2 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<float>()
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::SyveTor.Core.Styles.SplitToningAdjustments),
                Converter = null,
                Getter = static obj => ((global::SyveTor.Core.Styles.SplitToningAdjustments)obj).MidtoneHue,
                Setter = static (obj, value) => ((global::SyveTor.Core.Styles.SplitToningAdjustments)obj).MidtoneHue = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "MidtoneHue",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::SyveTor.Core.Styles.SplitToningAdjustments).GetProperty("MidtoneHue", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, returnType: typeof(float), types: global::System.Array.Empty<global::System.Type>(), modifiers: null),
            };
            properties[2] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<float>(options, info2);

            global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<float> info3 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<float>()
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::SyveTor.Core.Styles.SplitToningAdjustments),
                Converter = null,
                Getter = static obj => ((global::SyveTor.Core.Styles.SplitToningAdjustments)obj).MidtoneStrength,
                Setter = static (obj, value) => ((global::SyveTor.Core.Styles.SplitToningAdjustments)obj).MidtoneStrength = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "MidtoneStrength",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::SyveTor.Core.Styles.SplitToningAdjustments).GetProperty("MidtoneStrength", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, returnType: typeof(float), types: global::System.Array.Empty<global::System.Type>(), modifiers: null),
            };
            properties[3] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<float>(options, info3);

            global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<float> info4 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<float>()
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::SyveTor.Core.Styles.SplitToningAdjustments),
                Converter = null,
                Getter = static obj => ((global::SyveTor.Core.Styles.SplitToningAdjustments)obj).HighlightHue,
                Setter = static (obj, value) => ((global::SyveTor.Core.Styles.SplitToningAdjustments)obj).HighlightHue = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "HighlightHue",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::SyveTor.Core.Styles.SplitToningAdjustments).GetProperty("HighlightHue", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, returnType: typeof(float), types: global::System.Array.Empty<global::System.Type>(), modifiers: null),
            };
            properties[4] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<float>(options, info4);

            global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<float> info5 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<float>()
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::SyveTor.Core.Styles.SplitToningAdjustments),
                Converter = null,
                Getter = static obj => ((global::SyveTor.Core.Styles.SplitToningAdjustments)obj).HighlightStrength,
                Setter = static (obj, value) => ((global::SyveTor.Core.Styles.SplitToningAdjustments)obj).HighlightStrength = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "HighlightStrength",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::SyveTor.Core.Styles.SplitToningAdjustments).GetProperty("HighlightStrength", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, returnType: typeof(float), types: global::System.Array.Empty<global::System.Type>(), modifiers: null),
            };
            properties[5] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<float>(options, info5);

            return properties;
        }

        private void SplitToningAdjustmentsSerializeHandler(global::System.Text.Json.Utf8JsonWriter writer, global::SyveTor.Core.Styles.SplitToningAdjustments value)
        {
            if (value == null)
            {
                writer.WriteNullValue();
                return;
            }

            writer.WriteStartObject();
            writer.WriteNumber(PropName_shadowHue, value.ShadowHue);
            writer.WriteNumber(PropName_shadowStrength, value.ShadowStrength);
            writer.WriteNumber(PropName_midtoneHue, value.MidtoneHue);
            writer.WriteNumber(PropName_midtoneStrength, value.MidtoneStrength);
            writer.WriteNumber(PropName_highlightHue, value.HighlightHue);
            writer.WriteNumber(PropName_highlightStrength, value.HighlightStrength);
            writer.WriteEndObject();
        }

        /// <summary>
        /// Defines the source generated JSON serialization contract for the <see cref="global::SyveTor.Core.Styles.StyleEffectDefaults" /> type.
        /// </summary>
        public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::SyveTor.Core.Styles.StyleEffectDefaults> StyleEffectDefaults
        {
            get => _StyleEffectDefaults ?? (_StyleEffectDefaults = (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::SyveTor.Core.Styles.StyleEffectDefaults>)Options.GetTypeInfo(typeof(global::SyveTor.Core.Styles.StyleEffectDefaults)));
        }

        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::SyveTor.Core.Styles.StyleEffectDefaults> Create_StyleEffectDefaults(global::System.Text.Json.JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::SyveTor.Core.Styles.StyleEffectDefaults>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::SyveTor.Core.Styles.StyleEffectDefaults> jsonTypeInfo))
            {
                global::System.Text.Json.Serialization.Metadata.JsonObjectInfoValues<global::SyveTor.Core.Styles.StyleEffectDefaults> objectInfo = new global::System.Text.Json.Serialization.Metadata.JsonObjectInfoValues<global::SyveTor.Core.Styles.StyleEffectDefaults>
                {
                    ObjectCreator = static () => new global::SyveTor.Core.Styles.StyleEffectDefaults(),
                    PropertyMetadataInitializer = _ => StyleEffectDefaultsPropInit(options),
                    ConstructorAttributeProviderFactory = static () => typeof(global::SyveTor.Core.Styles.StyleEffectDefaults).GetConstructor(global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, global::System.Array.Empty<global::System.Type>(), modifiers: null),
                    SerializeHandler = StyleEffectDefaultsSerializeHandler,
                };

                jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateObjectInfo<global::SyveTor.Core.Styles.StyleEffectDefaults>(options, objectInfo);
                jsonTypeInfo.NumberHandling = null;
            }

            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }
    }
}
#pragma warning restore CS0618, CS0649, CS1591, CS8073, CA1810
