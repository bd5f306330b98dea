/*
 * Supplies System.Text.Json metadata for the TransitionTuningProfile settings model and for the
 * TransitionType, WatermarkPosition and LicenseEnvelope types, so they can be read and written
 * through typed delegates in place of reflection-based member access.
 * TransitionTuningProfilePropInit builds a thirteen-entry property table, with a getter and setter
 * per property, that the serializer uses for reading and for metadata-driven writing.
 * TransitionTuningProfileSerializeHandler writes the same thirteen values directly to a
 * Utf8JsonWriter in one fixed order. The public type-info properties resolve through
 * Options.GetTypeInfo on first access and cache the result in a backing field. The Create_ methods
 * build enum metadata, using a converter from the options when there is one, and tag the result
 * with this context as its resolver.
 */
#pragma warning disable CS0162 // Unreachable code

#pragma warning disable CS0219 // Variable is assigned but its value is never used

#nullable disable annotations // Nullable value types may be ignored (NRTs will give false warnings)

#nullable enable warnings

namespace SyveTor.Core.Config
{
    public sealed partial class LuminaJsonContext : global::System.Text.Json.Serialization.JsonSerializerContext, global::System.Text.Json.Serialization.Metadata.IJsonTypeInfoResolver
    {
        /// <summary>
        /// Builds the property table for TransitionTuningProfile against the given options. Each
        /// entry pairs a CLR property name with a static getter and setter that cast the untyped
        /// object to TransitionTuningProfile, so calling a delegate with any other object type
        /// throws InvalidCastException. The table holds twelve double properties and one EasingType
        /// property. Adding a property to the model means adding an entry here, growing the array,
        /// and adding a matching write in the serialize handler, or the two paths will disagree.
        /// </summary>
        private static global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[] TransitionTuningProfilePropInit(global::System.Text.Json.JsonSerializerOptions options)
        {
            // The length must equal the number of entries filled below. Indices 0 through 12 are
            // each assigned exactly once, so a new entry at index 13 would throw
            // IndexOutOfRangeException unless this size grows with it.
            var properties = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[13];

            // DurationSeconds, at index 0, is a plain double property. With Converter null the
            // number converter comes from the options, and with NumberHandling null the options'
            // number handling applies, so by default it reads and writes as an ordinary JSON
            // number.
            var info0 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<double>
            {
                // These flags describe a public, non-virtual instance property. DeclaringType ties
                // the entry to TransitionTuningProfile, and this is the type the
                // AttributeProviderFactory lambda searches by name when attributes are requested.
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::SyveTor.Core.Config.Models.TransitionTuningProfile),
                Converter = null,
                Getter = static obj => ((global::SyveTor.Core.Config.Models.TransitionTuningProfile)obj).DurationSeconds,
                Setter = static (obj, value) => ((global::SyveTor.Core.Config.Models.TransitionTuningProfile)obj).DurationSeconds = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "DurationSeconds",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::SyveTor.Core.Config.Models.TransitionTuningProfile).GetProperty("DurationSeconds", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(double), global::System.Array.Empty<global::System.Type>(), null)
            };
            // CreatePropertyInfo merges the description above with the options, which is where the
            // naming policy, converter lookup and ignore rules from the options get applied.
            // JsonPropertyName is null, so the JSON name is PropertyName after any naming policy
            // in the options.
            properties[0] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<double>(options, info0);

            // EasingType, at index 1, is the only non-double entry. With Converter null, its
            // converter is resolved from the options, so it follows whatever enum handling the
            // options or context register for EasingType rather than a fixed choice here.
            var info1 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::SyveTor.Core.Config.Models.EasingType>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::SyveTor.Core.Config.Models.TransitionTuningProfile),
                Converter = null,
                Getter = static obj => ((global::SyveTor.Core.Config.Models.TransitionTuningProfile)obj).EasingType,
                Setter = static (obj, value) => ((global::SyveTor.Core.Config.Models.TransitionTuningProfile)obj).EasingType = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "EasingType",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::SyveTor.Core.Config.Models.TransitionTuningProfile).GetProperty("EasingType", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(global::SyveTor.Core.Config.Models.EasingType), global::System.Array.Empty<global::System.Type>(), null)
            };
            // Index 1 must stay aligned with the EasingType write, which comes second in the
            // serialize handler as well.
            properties[1] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<global::SyveTor.Core.Config.Models.EasingType>(options, info1);

            // RippleAmplitude and RippleWaveCount, at indices 2 and 3, are both doubles. A wave
            // count written as 3 in JSON reads back as 3.0 because the setter takes a double.
            var info2 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<double>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::SyveTor.Core.Config.Models.TransitionTuningProfile),
                Converter = null,
                Getter = static obj => ((global::SyveTor.Core.Config.Models.TransitionTuningProfile)obj).RippleAmplitude,
                Setter = static (obj, value) => ((global::SyveTor.Core.Config.Models.TransitionTuningProfile)obj).RippleAmplitude = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "RippleAmplitude",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::SyveTor.Core.Config.Models.TransitionTuningProfile).GetProperty("RippleAmplitude", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(double), global::System.Array.Empty<global::System.Type>(), null)
            };
            properties[2] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<double>(options, info2);

            var info3 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<double>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::SyveTor.Core.Config.Models.TransitionTuningProfile),
                Converter = null,
                Getter = static obj => ((global::SyveTor.Core.Config.Models.TransitionTuningProfile)obj).RippleWaveCount,
                Setter = static (obj, value) => ((global::SyveTor.Core.Config.Models.TransitionTuningProfile)obj).RippleWaveCount = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "RippleWaveCount",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::SyveTor.Core.Config.Models.TransitionTuningProfile).GetProperty("RippleWaveCount", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(double), global::System.Array.Empty<global::System.Type>(), null)
            };
            properties[3] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<double>(options, info3);

            // GlassRefractionIntensity, GlassBandWidthPercent and GlassAngleDegrees occupy indices
            // 4, 5 and 6. No range is enforced here, so a percent of 150 or an angle of -30 passes
            // through unchanged.
            var info4 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<double>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::SyveTor.Core.Config.Models.TransitionTuningProfile),
                Converter = null,
                Getter = static obj => ((global::SyveTor.Core.Config.Models.TransitionTuningProfile)obj).GlassRefractionIntensity,
                Setter = static (obj, value) => ((global::SyveTor.Core.Config.Models.TransitionTuningProfile)obj).GlassRefractionIntensity = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "GlassRefractionIntensity",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::SyveTor.Core.Config.Models.TransitionTuningProfile).GetProperty("GlassRefractionIntensity", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(double), global::System.Array.Empty<global::System.Type>(), null)
            };
            properties[4] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<double>(options, info4);

            var info5 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<double>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::SyveTor.Core.Config.Models.TransitionTuningProfile),
                Converter = null,
                Getter = static obj => ((global::SyveTor.Core.Config.Models.TransitionTuningProfile)obj).GlassBandWidthPercent,
                Setter = static (obj, value) => ((global::SyveTor.Core.Config.Models.TransitionTuningProfile)obj).GlassBandWidthPercent = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "GlassBandWidthPercent",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::SyveTor.Core.Config.Models.TransitionTuningProfile).GetProperty("GlassBandWidthPercent", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(double), global::System.Array.Empty<global::System.Type>(), null)
            };
            properties[5] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<double>(options, info5);

            var info6 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<double>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::SyveTor.Core.Config.Models.TransitionTuningProfile),
                Converter = null,
                Getter = static obj => ((global::SyveTor.Core.Config.Models.TransitionTuningProfile)obj).GlassAngleDegrees,
                Setter = static (obj, value) => ((global::SyveTor.Core.Config.Models.TransitionTuningProfile)obj).GlassAngleDegrees = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "GlassAngleDegrees",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::SyveTor.Core.Config.Models.TransitionTuningProfile).GetProperty("GlassAngleDegrees", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(double), global::System.Array.Empty<global::System.Type>(), null)
            };
            properties[6] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<double>(options, info6);

            // WhipPanBlurStrength and WhipPanAngleDegrees take indices 7 and 8. Like the others,
            // they accept any double the JSON number handling allows.
            var info7 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<double>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::SyveTor.Core.Config.Models.TransitionTuningProfile),
                Converter = null,
                Getter = static obj => ((global::SyveTor.Core.Config.Models.TransitionTuningProfile)obj).WhipPanBlurStrength,
                Setter = static (obj, value) => ((global::SyveTor.Core.Config.Models.TransitionTuningProfile)obj).WhipPanBlurStrength = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "WhipPanBlurStrength",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::SyveTor.Core.Config.Models.TransitionTuningProfile).GetProperty("WhipPanBlurStrength", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(double), global::System.Array.Empty<global::System.Type>(), null)
            };
            properties[7] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<double>(options, info7);

            var info8 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<double>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::SyveTor.Core.Config.Models.TransitionTuningProfile),
                Converter = null,
                Getter = static obj => ((global::SyveTor.Core.Config.Models.TransitionTuningProfile)obj).WhipPanAngleDegrees,
                Setter = static (obj, value) => ((global::SyveTor.Core.Config.Models.TransitionTuningProfile)obj).WhipPanAngleDegrees = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "WhipPanAngleDegrees",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::SyveTor.Core.Config.Models.TransitionTuningProfile).GetProperty("WhipPanAngleDegrees", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(double), global::System.Array.Empty<global::System.Type>(), null)
            };
            properties[8] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<double>(options, info8);

            // OpticalZoomAmount is at index 9. Its getter and setter go straight to the property
            // with no clamping or conversion.
            var info9 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<double>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::SyveTor.Core.Config.Models.TransitionTuningProfile),
                Converter = null,
                Getter = static obj => ((global::SyveTor.Core.Config.Models.TransitionTuningProfile)obj).OpticalZoomAmount,
                Setter = static (obj, value) => ((global::SyveTor.Core.Config.Models.TransitionTuningProfile)obj).OpticalZoomAmount = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "OpticalZoomAmount",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::SyveTor.Core.Config.Models.TransitionTuningProfile).GetProperty("OpticalZoomAmount", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(double), global::System.Array.Empty<global::System.Type>(), null)
            };
            properties[9] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<double>(options, info9);

            // PixelDissolveBlockCount is a double even though it is a count. A JSON value such as
            // 12.5 is stored as-is, with no rounding.
            var info10 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<double>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::SyveTor.Core.Config.Models.TransitionTuningProfile),
                Converter = null,
                Getter = static obj => ((global::SyveTor.Core.Config.Models.TransitionTuningProfile)obj).PixelDissolveBlockCount,
                Setter = static (obj, value) => ((global::SyveTor.Core.Config.Models.TransitionTuningProfile)obj).PixelDissolveBlockCount = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "PixelDissolveBlockCount",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::SyveTor.Core.Config.Models.TransitionTuningProfile).GetProperty("PixelDissolveBlockCount", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(double), global::System.Array.Empty<global::System.Type>(), null)
            };
            properties[10] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<double>(options, info10);

            // GlitchIntensity at index 11 and WipeFeather at index 12 close the table. The final
            // index, 12, is why the array length is 13.
            var info11 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<double>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::SyveTor.Core.Config.Models.TransitionTuningProfile),
                Converter = null,
                Getter = static obj => ((global::SyveTor.Core.Config.Models.TransitionTuningProfile)obj).GlitchIntensity,
                Setter = static (obj, value) => ((global::SyveTor.Core.Config.Models.TransitionTuningProfile)obj).GlitchIntensity = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "GlitchIntensity",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::SyveTor.Core.Config.Models.TransitionTuningProfile).GetProperty("GlitchIntensity", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(double), global::System.Array.Empty<global::System.Type>(), null)
            };
            properties[11] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<double>(options, info11);

            var info12 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<double>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::SyveTor.Core.Config.Models.TransitionTuningProfile),
                Converter = null,
                Getter = static obj => ((global::SyveTor.Core.Config.Models.TransitionTuningProfile)obj).WipeFeather,
                Setter = static (obj, value) => ((global::SyveTor.Core.Config.Models.TransitionTuningProfile)obj).WipeFeather = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "WipeFeather",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::SyveTor.Core.Config.Models.TransitionTuningProfile).GetProperty("WipeFeather", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(double), global::System.Array.Empty<global::System.Type>(), null)
            };
            properties[12] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<double>(options, info12);

            // The caller receives the filled array. Its order matches the write order of the
            // serialize handler.
            return properties;
        }
        /// <summary>
        /// Writes a TransitionTuningProfile straight to the writer without consulting the property
        /// table. The output is one object with thirteen members in a fixed order. The JSON names
        /// come from the PropName_ fields, not from the PropertyName strings above, so renaming a
        /// property must keep both places in step.
        /// </summary>
        private void TransitionTuningProfileSerializeHandler(global::System.Text.Json.Utf8JsonWriter writer, global::SyveTor.Core.Config.Models.TransitionTuningProfile? value)
        {
            // A null profile becomes the JSON literal null instead of an empty object, and nothing
            // else is written.
            if (value is null)
            {
                writer.WriteNullValue();
                return;
            }

            // StartObject and EndObject must stay paired. Returning or throwing between them
            // leaves the writer inside an unfinished object.
            writer.WriteStartObject();
            // Doubles are written with WriteNumber, so a DurationSeconds of 1.5 becomes the member
            // value 1.5. Utf8JsonWriter rejects NaN and infinity here with an ArgumentException,
            // because this direct path applies no named floating-point handling.
            writer.WriteNumber(PropName_durationSeconds, value.DurationSeconds);
            // The property name is written on its own because the value that follows goes through
            // the serializer, not through a WriteNumber overload that takes both name and value.
            writer.WritePropertyName(PropName_easingType);
            // Passing the EasingType type info routes the value through that type's registered
            // converter, so the enum is written the same way as anywhere else EasingType is
            // serialized by this context.
            global::System.Text.Json.JsonSerializer.Serialize(writer, value.EasingType, EasingType);
            writer.WriteNumber(PropName_rippleAmplitude, value.RippleAmplitude);
            writer.WriteNumber(PropName_rippleWaveCount, value.RippleWaveCount);
            writer.WriteNumber(PropName_glassRefractionIntensity, value.GlassRefractionIntensity);
            writer.WriteNumber(PropName_glassBandWidthPercent, value.GlassBandWidthPercent);
            writer.WriteNumber(PropName_glassAngleDegrees, value.GlassAngleDegrees);
            writer.WriteNumber(PropName_whipPanBlurStrength, value.WhipPanBlurStrength);
            writer.WriteNumber(PropName_whipPanAngleDegrees, value.WhipPanAngleDegrees);
            writer.WriteNumber(PropName_opticalZoomAmount, value.OpticalZoomAmount);
            writer.WriteNumber(PropName_pixelDissolveBlockCount, value.PixelDissolveBlockCount);
            writer.WriteNumber(PropName_glitchIntensity, value.GlitchIntensity);
            // WipeFeather is the last member, matching the final index of the property table.
            writer.WriteNumber(PropName_wipeFeather, value.WipeFeather);
            writer.WriteEndObject();
        }

        /// <summary>
        /// On first read, this asks Options for the TransitionType metadata and casts it to the
        /// generic form. Later reads return the cached _TransitionType. Two first reads racing on
        /// different threads may each resolve and store a result, and the last assignment wins.
        /// </summary>
        public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::SyveTor.Core.Config.Models.TransitionType> TransitionType
        {
            get => _TransitionType ??= (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::SyveTor.Core.Config.Models.TransitionType>)Options.GetTypeInfo(typeof(global::SyveTor.Core.Config.Models.TransitionType));
        }

        /// <summary>
        /// Builds the metadata for the TransitionType enum. A converter supplied at runtime through
        /// the options takes priority; otherwise the enum is handled as text.
        /// </summary>
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::SyveTor.Core.Config.Models.TransitionType> Create_TransitionType(global::System.Text.Json.JsonSerializerOptions options)
        {
            // If the options carry a custom converter for TransitionType, that type info is used
            // and the string-enum fallback below is skipped.
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::SyveTor.Core.Config.Models.TransitionType>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::SyveTor.Core.Config.Models.TransitionType> jsonTypeInfo))
            {
                // JsonStringEnumConverter writes enum members as their names instead of their
                // numeric values. ExpandConverter turns this factory into a converter for
                // TransitionType under the given options.
                global::System.Text.Json.Serialization.JsonConverter converter = ExpandConverter(typeof(global::SyveTor.Core.Config.Models.TransitionType), new global::System.Text.Json.Serialization.JsonStringEnumConverter<global::SyveTor.Core.Config.Models.TransitionType>(), options, true);
                // The converter is wrapped as value metadata, because an enum has no properties to
                // describe.
                jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateValueInfo<global::SyveTor.Core.Config.Models.TransitionType>(options, converter);
            }
            // Marking this context as the originating resolver links the returned metadata back to
            // the context that produced it.
            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }

        /// <summary>
        /// Same lazy caching pattern as TransitionType, using the _WatermarkPosition field.
        /// </summary>
        public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::SyveTor.Core.Config.Models.WatermarkPosition> WatermarkPosition
        {
            get => _WatermarkPosition ??= (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::SyveTor.Core.Config.Models.WatermarkPosition>)Options.GetTypeInfo(typeof(global::SyveTor.Core.Config.Models.WatermarkPosition));
        }

        /// <summary>
        /// Unlike TransitionType, WatermarkPosition falls back to the default enum converter from
        /// the options, so by default it is written as a number instead of a name.
        /// </summary>
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::SyveTor.Core.Config.Models.WatermarkPosition> Create_WatermarkPosition(global::System.Text.Json.JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::SyveTor.Core.Config.Models.WatermarkPosition>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::SyveTor.Core.Config.Models.WatermarkPosition> jsonTypeInfo))
            {
                // GetEnumConverter supplies the plain enum converter for this type. It applies
                // only when no runtime converter was found in the options.
                jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateValueInfo<global::SyveTor.Core.Config.Models.WatermarkPosition>(options, global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.GetEnumConverter<global::SyveTor.Core.Config.Models.WatermarkPosition>(options));
            }
            // As with TransitionType, the result records this context as its resolver before it is
            // returned.
            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }

        /// <summary>
        /// Lazily resolves and caches the LicenseEnvelope metadata in _LicenseEnvelope. This cast
        /// requires Options to return JsonTypeInfo for exactly this type, and any other result
        /// throws InvalidCastException.
        /// </summary>
        public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::SyveTor.Core.Licensing.LicenseEnvelope> LicenseEnvelope
        {
            get => _LicenseEnvelope ??= (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::SyveTor.Core.Licensing.LicenseEnvelope>)Options.GetTypeInfo(typeof(global::SyveTor.Core.Licensing.LicenseEnvelope));
        }
    }
}
