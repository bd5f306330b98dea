using System.CodeDom.Compiler;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.CompilerServices;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
using System.Text.Json.Serialization.Converters;
using System.Text.Json.Serialization.Metadata;
using SyveTor.Core.Config.Models;
using SyveTor.Core.Licensing;
using SyveTor.Core.Styles;
using SyveTor.Core.Updates;

namespace SyveTor.Core.Config
{
    public sealed partial class LuminaJsonContext : global::System.Text.Json.Serialization.JsonSerializerContext, global::System.Text.Json.Serialization.Metadata.IJsonTypeInfoResolver
    {
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::SyveTor.Core.Styles.ColorAdjustments> Create_ColorAdjustments(global::System.Text.Json.JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::SyveTor.Core.Styles.ColorAdjustments>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::SyveTor.Core.Styles.ColorAdjustments> jsonTypeInfo))
            {
                global::System.Text.Json.Serialization.Metadata.JsonObjectInfoValues<global::SyveTor.Core.Styles.ColorAdjustments> objectInfo = new()
                {
                    ObjectCreator = static () => new global::SyveTor.Core.Styles.ColorAdjustments(),
                    ObjectWithParameterizedConstructorCreator = null,
                    PropertyMetadataInitializer = _ => ColorAdjustmentsPropInit(options),
                    ConstructorParameterMetadataInitializer = null,
                    ConstructorAttributeProviderFactory = static ()  => typeof(global::SyveTor.Core.Styles.ColorAdjustments).GetConstructor(global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, global::System.Array.Empty<global::System.Type>(), modifiers: null),
                    SerializeHandler = ColorAdjustmentsSerializeHandler
                };

                jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateObjectInfo<global::SyveTor.Core.Styles.ColorAdjustments>(options, objectInfo);
                jsonTypeInfo.NumberHandling = null;
            }

            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }

        private static global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[] ColorAdjustmentsPropInit(global::System.Text.Json.JsonSerializerOptions options)
        {
            global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[] properties = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[4];

            var info0 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<float>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::SyveTor.Core.Styles.ColorAdjustments),
                Converter = null,
                Getter = static obj => ((global::SyveTor.Core.Styles.ColorAdjustments)obj).Temperature,
                Setter = static (obj, value) => ((global::SyveTor.Core.Styles.ColorAdjustments)obj).Temperature = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Temperature",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::SyveTor.Core.Styles.ColorAdjustments).GetProperty("Temperature", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, returnType: typeof(float), types: global::System.Array.Empty<global::System.Type>(), modifiers: null),
            };
            properties[0] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info0);

            var info1 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<float>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::SyveTor.Core.Styles.ColorAdjustments),
                Converter = null,
                Getter = static obj => ((global::SyveTor.Core.Styles.ColorAdjustments)obj).Tint,
                Setter = static (obj, value) => ((global::SyveTor.Core.Styles.ColorAdjustments)obj).Tint = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Tint",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::SyveTor.Core.Styles.ColorAdjustments).GetProperty("Tint", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, returnType: typeof(float), types: global::System.Array.Empty<global::System.Type>(), modifiers: null),
            };
            properties[1] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info1);

            var info2 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<float>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::SyveTor.Core.Styles.ColorAdjustments),
                Converter = null,
                Getter = static obj => ((global::SyveTor.Core.Styles.ColorAdjustments)obj).Vibrance,
                Setter = static (obj, value) => ((global::SyveTor.Core.Styles.ColorAdjustments)obj).Vibrance = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Vibrance",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::SyveTor.Core.Styles.ColorAdjustments).GetProperty("Vibrance", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, returnType: typeof(float), types: global::System.Array.Empty<global::System.Type>(), modifiers: null),
            };
            properties[2] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info2);

            var info3 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<float>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::SyveTor.Core.Styles.ColorAdjustments),
                Converter = null,
                Getter = static obj => ((global::SyveTor.Core.Styles.ColorAdjustments)obj).Saturation,
                Setter = static (obj, value) => ((global::SyveTor.Core.Styles.ColorAdjustments)obj).Saturation = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Saturation",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::SyveTor.Core.Styles.ColorAdjustments).GetProperty("Saturation", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, returnType: typeof(float), types: global::System.Array.Empty<global::System.Type>(), modifiers: null),
            };
            properties[3] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info3);

            return properties;
        }

        private void ColorAdjustmentsSerializeHandler(global::System.Text.Json.Utf8JsonWriter writer, global::SyveTor.Core.Styles.ColorAdjustments? value)
        {
            if (value == null)
            {
                writer.WriteNullValue();
                return;
            }

            writer.WriteStartObject();
            writer.WriteNumber(PropName_temperature, value.Temperature);
            writer.WriteNumber(PropName_tint, value.Tint);
            writer.WriteNumber(PropName_vibrance, value.Vibrance);
            writer.WriteNumber(PropName_saturation, value.Saturation);
            writer.WriteEndObject();
        }

        public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::SyveTor.Core.Styles.ColorStyleCategory> ColorStyleCategory => _ColorStyleCategory ??= (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::SyveTor.Core.Styles.ColorStyleCategory>)Options.GetTypeInfo(typeof(global::SyveTor.Core.Styles.ColorStyleCategory));

        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::SyveTor.Core.Styles.ColorStyleCategory> Create_ColorStyleCategory(global::System.Text.Json.JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::SyveTor.Core.Styles.ColorStyleCategory>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::SyveTor.Core.Styles.ColorStyleCategory> jsonTypeInfo))
            {
                global::System.Text.Json.Serialization.JsonConverter converter = ExpandConverter(typeof(global::SyveTor.Core.Styles.ColorStyleCategory), new global::System.Text.Json.Serialization.JsonStringEnumConverter<global::SyveTor.Core.Styles.ColorStyleCategory>(), options, true);
                jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateValueInfo<global::SyveTor.Core.Styles.ColorStyleCategory>(options, converter);
            }

            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }

        public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::SyveTor.Core.Styles.ColorStylePack> ColorStylePack => _ColorStylePack ??= (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::SyveTor.Core.Styles.ColorStylePack>)Options.GetTypeInfo(typeof(global::SyveTor.Core.Styles.ColorStylePack));

        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::SyveTor.Core.Styles.ColorStylePack> Create_ColorStylePack(global::System.Text.Json.JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::SyveTor.Core.Styles.ColorStylePack>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::SyveTor.Core.Styles.ColorStylePack> jsonTypeInfo))
            {
                global::System.Text.Json.Serialization.Metadata.JsonObjectInfoValues<global::SyveTor.Core.Styles.ColorStylePack> objectInfo = new()
                {
                    ObjectCreator = static () => new global::SyveTor.Core.Styles.ColorStylePack(),
                    ObjectWithParameterizedConstructorCreator = null,
                    PropertyMetadataInitializer = _ => ColorStylePackPropInit(options),
                    ConstructorParameterMetadataInitializer = null,
                    ConstructorAttributeProviderFactory = static ()  => typeof(global::SyveTor.Core.Styles.ColorStylePack).GetConstructor(global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, global::System.Array.Empty<global::System.Type>(), modifiers: null),
                    SerializeHandler = ColorStylePackSerializeHandler
                };

                jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateObjectInfo<global::SyveTor.Core.Styles.ColorStylePack>(options, objectInfo);
                jsonTypeInfo.NumberHandling = null;
            }

            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }

        private static global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[] ColorStylePackPropInit(global::System.Text.Json.JsonSerializerOptions options)
        {
            global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[] properties = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[4];

            var info0 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<int>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::SyveTor.Core.Styles.ColorStylePack),
                Converter = null,
                Getter = static obj => ((global::SyveTor.Core.Styles.ColorStylePack)obj).SchemaVersion,
                Setter = static (obj, value) => ((global::SyveTor.Core.Styles.ColorStylePack)obj).SchemaVersion = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "SchemaVersion",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::SyveTor.Core.Styles.ColorStylePack).GetProperty("SchemaVersion", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, returnType: typeof(int), types: global::System.Array.Empty<global::System.Type>(), modifiers: null),
            };
            properties[0] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info0);

            var info1 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::SyveTor.Core.Styles.ColorStylePack),
                Converter = null,
                Getter = static obj => ((global::SyveTor.Core.Styles.ColorStylePack)obj).PackName,
                Setter = static (obj, value) => ((global::SyveTor.Core.Styles.ColorStylePack)obj).PackName = value!,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "PackName",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::SyveTor.Core.Styles.ColorStylePack).GetProperty("PackName", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, returnType: typeof(string), types: global::System.Array.Empty<global::System.Type>(), modifiers: null),
            };
            properties[1] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info1);
            properties[1].IsGetNullable = false;
            properties[1].IsSetNullable = false;

            var info2 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::SyveTor.Core.Styles.ColorStylePack),
                Converter = null,
                Getter = static obj => ((global::SyveTor.Core.Styles.ColorStylePack)obj).Author,
                Setter = static (obj, value) => ((global::SyveTor.Core.Styles.ColorStylePack)obj).Author = value!,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Author",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::SyveTor.Core.Styles.ColorStylePack).GetProperty("Author", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, returnType: typeof(string), types: global::System.Array.Empty<global::System.Type>(), modifiers: null),
            };
            properties[2] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info2);
            properties[2].IsGetNullable = false;
            properties[2].IsSetNullable = false;

            var info3 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::System.Collections.Generic.List<global::SyveTor.Core.Styles.ColorStyleRecipe>>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::SyveTor.Core.Styles.ColorStylePack),
                Converter = null,
                Getter = static obj => ((global::SyveTor.Core.Styles.ColorStylePack)obj).Styles,
                Setter = static (obj, value) => ((global::SyveTor.Core.Styles.ColorStylePack)obj).Styles = value!,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Styles",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::SyveTor.Core.Styles.ColorStylePack).GetProperty("Styles", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, returnType: typeof(global::System.Collections.Generic.List<global::SyveTor.Core.Styles.ColorStyleRecipe>), types: global::System.Array.Empty<global::System.Type>(), modifiers: null),
            };
            properties[3] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info3);
            properties[3].IsGetNullable = false;
            properties[3].IsSetNullable = false;

            return properties;
        }

        private void ColorStylePackSerializeHandler(global::System.Text.Json.Utf8JsonWriter writer, global::SyveTor.Core.Styles.ColorStylePack? value)
        {
            if (value == null)
            {
                writer.WriteNullValue();
                return;
            }

            writer.WriteStartObject();
            writer.WriteNumber(PropName_schemaVersion, value.SchemaVersion);
            writer.WriteString(PropName_packName, value.PackName);
            writer.WriteString(PropName_author, value.Author);
            writer.WritePropertyName(PropName_styles);
            ListColorStyleRecipeSerializeHandler(writer, value.Styles);
            writer.WriteEndObject();
        }

        public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::SyveTor.Core.Styles.ColorStyleRecipe> ColorStyleRecipe => _ColorStyleRecipe ??= (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::SyveTor.Core.Styles.ColorStyleRecipe>)Options.GetTypeInfo(typeof(global::SyveTor.Core.Styles.ColorStyleRecipe));

        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::SyveTor.Core.Styles.ColorStyleRecipe> Create_ColorStyleRecipe(global::System.Text.Json.JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::SyveTor.Core.Styles.ColorStyleRecipe>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::SyveTor.Core.Styles.ColorStyleRecipe> jsonTypeInfo))
            {
                global::System.Text.Json.Serialization.Metadata.JsonObjectInfoValues<global::SyveTor.Core.Styles.ColorStyleRecipe> objectInfo = new()
                {
                    ObjectCreator = static () => new global::SyveTor.Core.Styles.ColorStyleRecipe(),
                    ObjectWithParameterizedConstructorCreator = null,
                    PropertyMetadataInitializer = _ => ColorStyleRecipePropInit(options),
                    ConstructorParameterMetadataInitializer = null,
                    ConstructorAttributeProviderFactory = static ()  => typeof(global::SyveTor.Core.Styles.ColorStyleRecipe).GetConstructor(global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, global::System.Array.Empty<global::System.Type>(), modifiers: null),
                    SerializeHandler = ColorStyleRecipeSerializeHandler
                };

                jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateObjectInfo<global::SyveTor.Core.Styles.ColorStyleRecipe>(options, objectInfo);
                jsonTypeInfo.NumberHandling = null;
            }

            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }

    }
}
