/*
 * Supplies System.Text.Json with ready-made metadata for the configuration models, so they can be
 * read and written without discovering members by reflection. For OnlineGallerySourceConfig it
 * offers two paths: a set of five property descriptors with typed getters and setters, which the
 * metadata-driven reader and writer use, and a direct writer that emits the same five members by
 * hand. The OrientationMatchMode and OsdConfig accessors look up their type info from Options once
 * and cache it in a backing field. Each Create_ method lets a converter registered on the options
 * at runtime take precedence over the default it would otherwise build.
 */
using System.Diagnostics.CodeAnalysis;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.Json.Serialization.Metadata;

namespace SyveTor.Core.Config;

using SyveTor.Core.Config.Models;

#nullable disable annotations // Annotations only in metadata, not surfaced in the API.

public sealed partial class LuminaJsonContext : JsonSerializerContext
{
    /// <summary>
    /// Builds one descriptor per serialized member of OnlineGallerySourceConfig and returns them as
    /// an array. The array length of five must match the number of descriptors filled in, and the
    /// slot order sets the order in which the metadata path lists and writes the members.
    /// </summary>
    private static global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[] OnlineGallerySourceConfigPropInit(JsonSerializerOptions options)
    {
        var properties = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[5];

        // Every descriptor follows the same pattern. The getter and setter are static lambdas that
        // cast the boxed object to OnlineGallerySourceConfig, so access needs no reflection. A
        // null Converter lets the options resolve the converter for the member type. A null
        // JsonPropertyName means the JSON name comes from PropertyName under the options' naming
        // policy.
        var info0 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::SyveTor.Core.Config.Models.OnlineGalleryProviderKind>
        {
            IsProperty = true,
            IsPublic = true,
            IsVirtual = false,
            DeclaringType = typeof(global::SyveTor.Core.Config.Models.OnlineGallerySourceConfig),
            Converter = null,
            Getter = static obj => ((global::SyveTor.Core.Config.Models.OnlineGallerySourceConfig)obj).ProviderKind,
            Setter = static (obj, value) => ((global::SyveTor.Core.Config.Models.OnlineGallerySourceConfig)obj).ProviderKind = value,
            IgnoreCondition = null,
            HasJsonInclude = false,
            IsExtensionData = false,
            NumberHandling = null,
            PropertyName = "ProviderKind",
            JsonPropertyName = null,
            AttributeProviderFactory = static () => typeof(global::SyveTor.Core.Config.Models.OnlineGallerySourceConfig).GetProperty("ProviderKind", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.NonPublic, binder: null, returnType: typeof(global::SyveTor.Core.Config.Models.OnlineGalleryProviderKind), types: global::System.Array.Empty<global::System.Type>(), modifiers: null)
        };
        // Binds the raw values to these options, producing the JsonPropertyInfo that the
        // serializer reads and writes through.
        properties[0] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<global::SyveTor.Core.Config.Models.OnlineGalleryProviderKind>(options, info0);

        var info1 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<bool>
        {
            IsProperty = true,
            IsPublic = true,
            IsVirtual = false,
            DeclaringType = typeof(global::SyveTor.Core.Config.Models.OnlineGallerySourceConfig),
            Converter = null,
            Getter = static obj => ((global::SyveTor.Core.Config.Models.OnlineGallerySourceConfig)obj).IsEnabled,
            Setter = static (obj, value) => ((global::SyveTor.Core.Config.Models.OnlineGallerySourceConfig)obj).IsEnabled = value,
            IgnoreCondition = null,
            HasJsonInclude = false,
            IsExtensionData = false,
            NumberHandling = null,
            PropertyName = "IsEnabled",
            JsonPropertyName = null,
            AttributeProviderFactory = static () => typeof(global::SyveTor.Core.Config.Models.OnlineGallerySourceConfig).GetProperty("IsEnabled", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.NonPublic, binder: null, returnType: typeof(bool), types: global::System.Array.Empty<global::System.Type>(), modifiers: null)
        };
        properties[1] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<bool>(options, info1);

        var info2 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string>
        {
            IsProperty = true,
            IsPublic = true,
            IsVirtual = false,
            DeclaringType = typeof(global::SyveTor.Core.Config.Models.OnlineGallerySourceConfig),
            Converter = null,
            Getter = static obj => ((global::SyveTor.Core.Config.Models.OnlineGallerySourceConfig)obj).Query,
            Setter = static (obj, value) => ((global::SyveTor.Core.Config.Models.OnlineGallerySourceConfig)obj).Query = value,
            IgnoreCondition = null,
            HasJsonInclude = false,
            IsExtensionData = false,
            NumberHandling = null,
            PropertyName = "Query",
            JsonPropertyName = null,
            AttributeProviderFactory = static () => typeof(global::SyveTor.Core.Config.Models.OnlineGallerySourceConfig).GetProperty("Query", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.NonPublic, binder: null, returnType: typeof(string), types: global::System.Array.Empty<global::System.Type>(), modifiers: null)
        };
        properties[2] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<string>(options, info2);

        var info3 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string>
        {
            IsProperty = true,
            IsPublic = true,
            IsVirtual = false,
            DeclaringType = typeof(global::SyveTor.Core.Config.Models.OnlineGallerySourceConfig),
            Converter = null,
            Getter = static obj => ((global::SyveTor.Core.Config.Models.OnlineGallerySourceConfig)obj).Category,
            Setter = static (obj, value) => ((global::SyveTor.Core.Config.Models.OnlineGallerySourceConfig)obj).Category = value,
            IgnoreCondition = null,
            HasJsonInclude = false,
            IsExtensionData = false,
            NumberHandling = null,
            PropertyName = "Category",
            JsonPropertyName = null,
            AttributeProviderFactory = static () => typeof(global::SyveTor.Core.Config.Models.OnlineGallerySourceConfig).GetProperty("Category", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.NonPublic, binder: null, returnType: typeof(string), types: global::System.Array.Empty<global::System.Type>(), modifiers: null)
        };
        // Query and Category are both strings. Their setters accept whatever the reader produces,
        // including null for a JSON null.
        properties[3] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<string>(options, info3);

        // MaxItemsPerRefresh is an int. With NumberHandling left null, the options' default number
        // handling decides whether quoted numbers are accepted.
        var info4 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<int>
        {
            IsProperty = true,
            IsPublic = true,
            IsVirtual = false,
            DeclaringType = typeof(global::SyveTor.Core.Config.Models.OnlineGallerySourceConfig),
            Converter = null,
            Getter = static obj => ((global::SyveTor.Core.Config.Models.OnlineGallerySourceConfig)obj).MaxItemsPerRefresh,
            Setter = static (obj, value) => ((global::SyveTor.Core.Config.Models.OnlineGallerySourceConfig)obj).MaxItemsPerRefresh = value,
            IgnoreCondition = null,
            HasJsonInclude = false,
            IsExtensionData = false,
            NumberHandling = null,
            PropertyName = "MaxItemsPerRefresh",
            JsonPropertyName = null,
            AttributeProviderFactory = static () => typeof(global::SyveTor.Core.Config.Models.OnlineGallerySourceConfig).GetProperty("MaxItemsPerRefresh", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.NonPublic, binder: null, returnType: typeof(int), types: global::System.Array.Empty<global::System.Type>(), modifiers: null)
        };
        properties[4] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<int>(options, info4);

        return properties;
    }

    /// <summary>
    /// Writes an OnlineGallerySourceConfig straight to the writer without consulting the property
    /// descriptors. A null instance becomes a JSON null rather than an empty object.
    /// </summary>
    private void OnlineGallerySourceConfigSerializeHandler(global::System.Text.Json.Utf8JsonWriter writer, global::SyveTor.Core.Config.Models.OnlineGallerySourceConfig? value)
    {
        if (value == null)
        {
            writer.WriteNullValue();
            return;
        }

        // The members go out in a fixed order: ProviderKind, IsEnabled, Query, Category,
        // MaxItemsPerRefresh. The names come from the PropName_ fields instead of being encoded on
        // each call.
        writer.WriteStartObject();
        writer.WritePropertyName(PropName_providerKind);
        // ProviderKind is handed to the serializer with the OnlineGalleryProviderKind type info,
        // so whatever converter that type info carries shapes its output. The other four members
        // use primitive writer calls.
        global::System.Text.Json.JsonSerializer.Serialize(writer, value.ProviderKind, OnlineGalleryProviderKind);
        writer.WriteBoolean(PropName_isEnabled, value.IsEnabled);
        // Utf8JsonWriter.WriteString writes a JSON null for a null string, so a missing Query or
        // Category does not throw here.
        writer.WriteString(PropName_query, value.Query);
        writer.WriteString(PropName_category, value.Category);
        // Written as a plain JSON integer. For example, a value of 50 appears as 50 and not as
        // "50".
        writer.WriteNumber(PropName_maxItemsPerRefresh, value.MaxItemsPerRefresh);
        writer.WriteEndObject();
    }

    /// <summary>
    /// Fetched once from Options and cached with ??=. If two threads reach it at the same moment,
    /// both may perform the lookup, and the later assignment is the one kept. The cast relies on
    /// Options returning the generic JsonTypeInfo for this enum.
    /// </summary>
    public JsonTypeInfo<global::SyveTor.Core.Config.Models.OrientationMatchMode> OrientationMatchMode => _OrientationMatchMode ??= (JsonTypeInfo<global::SyveTor.Core.Config.Models.OrientationMatchMode>)Options.GetTypeInfo(typeof(global::SyveTor.Core.Config.Models.OrientationMatchMode));

    private JsonTypeInfo<global::SyveTor.Core.Config.Models.OrientationMatchMode> Create_OrientationMatchMode(JsonSerializerOptions options)
    {
        // When the options already hold a converter for OrientationMatchMode, the type info built
        // around that converter is used as is. The string-enum default below is skipped.
        if (!TryGetTypeInfoForRuntimeCustomConverter<global::SyveTor.Core.Config.Models.OrientationMatchMode>(options, out JsonTypeInfo<global::SyveTor.Core.Config.Models.OrientationMatchMode> jsonTypeInfo))
        {
            // The default reads and writes OrientationMatchMode as its member names instead of its
            // underlying numbers. ExpandConverter produces the concrete converter for this type,
            // checked against the options.
            global::System.Text.Json.Serialization.JsonConverter converter = ExpandConverter(typeof(global::SyveTor.Core.Config.Models.OrientationMatchMode), new global::System.Text.Json.Serialization.JsonStringEnumConverter<global::SyveTor.Core.Config.Models.OrientationMatchMode>(), options, true);
            jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateValueInfo<global::SyveTor.Core.Config.Models.OrientationMatchMode>(options, converter);
        }

        // Either branch ends by recording this context as the resolver that produced the type
        // info, which lets the options recognize its origin.
        jsonTypeInfo.OriginatingResolver = this;
        return jsonTypeInfo;
    }

    /// <summary>
    /// Same lazy lookup-and-cache pattern as OrientationMatchMode, here for the OsdConfig object
    /// type.
    /// </summary>
    public JsonTypeInfo<global::SyveTor.Core.Config.Models.OsdConfig> OsdConfig => _OsdConfig ??= (JsonTypeInfo<global::SyveTor.Core.Config.Models.OsdConfig>)Options.GetTypeInfo(typeof(global::SyveTor.Core.Config.Models.OsdConfig));

    private JsonTypeInfo<global::SyveTor.Core.Config.Models.OsdConfig> Create_OsdConfig(JsonSerializerOptions options)
    {
        // As with the enum, a runtime converter registered for OsdConfig replaces the object
        // metadata built below.
        if (!TryGetTypeInfoForRuntimeCustomConverter<global::SyveTor.Core.Config.Models.OsdConfig>(options, out JsonTypeInfo<global::SyveTor.Core.Config.Models.OsdConfig> jsonTypeInfo))
        {
            // OsdConfig is created through its parameterless constructor, so no constructor
            // parameter metadata is given. Property descriptors come from OsdConfigPropInit only
            // when the serializer first asks for them, and writing can take the direct
            // OsdConfigSerializeHandler path.
            var objectInfo = new global::System.Text.Json.Serialization.Metadata.JsonObjectInfoValues<global::SyveTor.Core.Config.Models.OsdConfig>
            {
                ObjectCreator = static () => new global::SyveTor.Core.Config.Models.OsdConfig(),
                ObjectWithParameterizedConstructorCreator = null,
                PropertyMetadataInitializer = _ => OsdConfigPropInit(options),
                ConstructorParameterMetadataInitializer = null,
                ConstructorAttributeProviderFactory = static () => typeof(global::SyveTor.Core.Config.Models.OsdConfig).GetConstructor(global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.NonPublic, binder: null, types: global::System.Array.Empty<global::System.Type>(), modifiers: null),
                SerializeHandler = OsdConfigSerializeHandler
            };

            jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateObjectInfo<global::SyveTor.Core.Config.Models.OsdConfig>(options, objectInfo);
            // A null NumberHandling leaves OsdConfig with the number handling set on the options,
            // rather than a type-level override.
            jsonTypeInfo.NumberHandling = null;
        }

        // Applied after both branches, so type info taken from a runtime converter is also marked
        // as coming from this context.
        jsonTypeInfo.OriginatingResolver = this;
        return jsonTypeInfo;
    }
}
