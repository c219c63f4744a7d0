#pragma warning disable CS0162
#pragma warning disable CS9270

namespace Scry.Core.Protocol
{
    // The options attribute below sets camelCase naming and the WhenWritingNull ignore condition
    // for every type listed with JsonSerializable. The serialize handlers in this class follow
    // both settings by hand: they write lowercase-first names such as "type" and "reason", and
    // they skip any property whose value is null.
    [global::System.CodeDom.Compiler.GeneratedCode("System.Text.Json.SourceGeneration", "8.0.15.2219")]
    [global::System.Text.Json.Serialization.JsonSourceGenerationOptionsAttribute(PropertyNamingPolicy = global::System.Text.Json.Serialization.JsonKnownNamingPolicy.CamelCase, DefaultIgnoreCondition = global::System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull)]
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(global::Scry.Core.Protocol.SdpMessage))]
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(global::Scry.Core.Protocol.IceCandidateMessage))]
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(global::Scry.Core.Protocol.SystemSignalMessage))]
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(global::Scry.Core.Protocol.ByeMessage))]
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(global::Scry.Core.Protocol.InputEvent))]
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(global::Scry.Core.Protocol.SystemEventEnvelope))]
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(global::Scry.Core.Protocol.DisplayInfoWire))]
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(global::Scry.Core.Protocol.DisplayInventoryEvent))]
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(global::Scry.Core.Protocol.DisplaySwitchRequestEvent))]
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(global::Scry.Core.Protocol.DisplaySwitchFailedEvent))]
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(global::Scry.Core.Protocol.MoveActiveWindowFailedEvent))]
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(global::Scry.Core.Protocol.ClipboardUpdateEvent))]
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(global::Scry.Core.Protocol.ClientInfoResponseEvent))]
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(global::Scry.Core.Protocol.ClientCapabilitiesEvent))]
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(global::Scry.Core.Protocol.StreamSettingsPayload))]
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(global::Scry.Core.Protocol.StreamSettingsUpdateEvent))]
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(global::Scry.Core.Protocol.StreamSettingsAckEvent))]
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(global::Scry.Core.Protocol.RequestKeyframeEvent))]
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(global::Scry.Core.Protocol.SwitchCodecEvent))]
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(global::Scry.Core.Protocol.CursorUpdateEvent))]
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(global::Scry.Core.Protocol.FileOfferEvent))]
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(global::Scry.Core.Protocol.FileAcceptEvent))]
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(global::Scry.Core.Protocol.FileDeclineEvent))]
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(global::Scry.Core.Protocol.FileFlowEvent))]
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(global::Scry.Core.Protocol.FileCompleteEvent))]
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(global::Scry.Core.Protocol.FileCompleteAckEvent))]
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(global::Scry.Core.Protocol.FileCancelEvent))]
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(global::Scry.Core.Protocol.FileSlotsEvent))]
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(global::Scry.Core.Protocol.DeviceRegisterRequest))]
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(global::Scry.Core.Protocol.DeviceRegisterResponse))]
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(global::Scry.Core.Protocol.IceServerDto))]
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(global::Scry.Core.Protocol.IceResponse))]
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(global::Scry.Core.Protocol.DeviceLoginStartRequest))]
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(global::Scry.Core.Protocol.DeviceLoginStartResponse))]
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(global::Scry.Core.Protocol.DeviceLoginPollRequest))]
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(global::Scry.Core.Protocol.DeviceLoginStatusResponse))]
    public partial class ScryProtocolJsonContext : global::System.Text.Json.Serialization.JsonSerializerContext, global::System.Text.Json.Serialization.Metadata.IJsonTypeInfoResolver
    {
        // Each field caches the metadata for one type once its public property has been read; null
        // means the property has not been read yet. Besides the listed message types there are
        // entries for primitives, nullable numbers, three IReadOnlyList types and JsonElement, so
        // each of these types also has its own cached metadata.
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<bool>? _Boolean;
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Double>? _Double;
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Nullable<global::System.Double>>? _NullableDouble;
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Scry.Core.Protocol.ByeMessage>? _ByeMessage;
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Scry.Core.Protocol.ClientCapabilitiesEvent>? _ClientCapabilitiesEvent;
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Scry.Core.Protocol.ClientInfoResponseEvent>? _ClientInfoResponseEvent;
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Scry.Core.Protocol.ClipboardUpdateEvent>? _ClipboardUpdateEvent;
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Scry.Core.Protocol.CursorUpdateEvent>? _CursorUpdateEvent;
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Scry.Core.Protocol.DeviceLoginPollRequest>? _DeviceLoginPollRequest;
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Scry.Core.Protocol.DeviceLoginStartRequest>? _DeviceLoginStartRequest;
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Scry.Core.Protocol.DeviceLoginStartResponse>? _DeviceLoginStartResponse;
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Scry.Core.Protocol.DeviceLoginStatusResponse>? _DeviceLoginStatusResponse;
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Scry.Core.Protocol.DeviceRegisterRequest>? _DeviceRegisterRequest;
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Scry.Core.Protocol.DeviceRegisterResponse>? _DeviceRegisterResponse;
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Scry.Core.Protocol.DisplayInfoWire>? _DisplayInfoWire;
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Scry.Core.Protocol.DisplayInventoryEvent>? _DisplayInventoryEvent;
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Scry.Core.Protocol.DisplaySwitchFailedEvent>? _DisplaySwitchFailedEvent;
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Scry.Core.Protocol.DisplaySwitchRequestEvent>? _DisplaySwitchRequestEvent;
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Scry.Core.Protocol.FileAcceptEvent>? _FileAcceptEvent;
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Scry.Core.Protocol.FileCancelEvent>? _FileCancelEvent;
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Scry.Core.Protocol.FileCompleteAckEvent>? _FileCompleteAckEvent;
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Scry.Core.Protocol.FileCompleteEvent>? _FileCompleteEvent;
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Scry.Core.Protocol.FileDeclineEvent>? _FileDeclineEvent;
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Scry.Core.Protocol.FileFlowEvent>? _FileFlowEvent;
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Scry.Core.Protocol.FileOfferEvent>? _FileOfferEvent;
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Scry.Core.Protocol.FileSlotsEvent>? _FileSlotsEvent;
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Scry.Core.Protocol.IceCandidateMessage>? _IceCandidateMessage;
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Scry.Core.Protocol.IceResponse>? _IceResponse;
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Scry.Core.Protocol.IceServerDto>? _IceServerDto;
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Scry.Core.Protocol.InputEvent>? _InputEvent;
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Scry.Core.Protocol.MoveActiveWindowFailedEvent>? _MoveActiveWindowFailedEvent;
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Scry.Core.Protocol.RequestKeyframeEvent>? _RequestKeyframeEvent;
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Scry.Core.Protocol.SdpMessage>? _SdpMessage;
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Scry.Core.Protocol.StreamSettingsAckEvent>? _StreamSettingsAckEvent;
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Scry.Core.Protocol.StreamSettingsPayload>? _StreamSettingsPayload;
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Scry.Core.Protocol.StreamSettingsUpdateEvent>? _StreamSettingsUpdateEvent;
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Scry.Core.Protocol.SwitchCodecEvent>? _SwitchCodecEvent;
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Scry.Core.Protocol.SystemEventEnvelope>? _SystemEventEnvelope;
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Scry.Core.Protocol.SystemSignalMessage>? _SystemSignalMessage;
        // IReadOnlyList<string> is the declared type of ClientCapabilitiesEvent.Features, which
        // that event's serialize handler writes as a JSON array.
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Generic.IReadOnlyList<global::Scry.Core.Protocol.DisplayInfoWire>>? _IReadOnlyListDisplayInfoWire;
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Generic.IReadOnlyList<global::Scry.Core.Protocol.IceServerDto>>? _IReadOnlyListIceServerDto;
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Generic.IReadOnlyList<string>>? _IReadOnlyListString;
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Text.Json.JsonElement>? _JsonElement;
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<int>? _Int32;
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Nullable<int>>? _NullableInt32;
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<long>? _Int64;
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Nullable<long>>? _NullableInt64;
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<string>? _String;
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<ushort>? _UInt16;

        // Options.GetTypeInfo returns untyped metadata, so it is cast to JsonTypeInfo<bool>, and
        // ??= stores the result so later reads return the field directly. If two threads read the
        // property for the first time together, each can call GetTypeInfo, and whichever
        // assignment runs last is kept.
        public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<bool> Boolean =>
            _Boolean ??= (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<bool>)Options.GetTypeInfo(typeof(bool));

        // Builds metadata for bool, which is a JSON value rather than an object, so no property or
        // constructor information is needed.
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<bool> Create_Boolean(global::System.Text.Json.JsonSerializerOptions options)
        {
            // When the helper returns true, it has already filled jsonTypeInfo, and the built-in
            // metadata below is not created. The same branch shape repeats in every Create_ method
            // in this class.
            if (!TryGetTypeInfoForRuntimeCustomConverter<bool>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<bool>? jsonTypeInfo))
            {
                // BooleanConverter reads and writes bool as the JSON tokens true and false.
                jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateValueInfo<bool>(options, global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.BooleanConverter);
            }

            // This line runs on both branches, so the returned metadata records this context as
            // its resolver whether it came from the helper or from the built-in converter.
            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }

        // Uses the same lazy caching as Boolean, keyed on System.Double.
        public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Double> Double =>
            _Double ??= (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Double>)Options.GetTypeInfo(typeof(global::System.Double));

        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Double> Create_Double(global::System.Text.Json.JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::System.Double>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Double>? jsonTypeInfo))
            {
                // DoubleConverter writes plain JSON numbers. Whether strings such as "NaN" are
                // accepted depends on the number handling set in the options, not on this method.
                jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateValueInfo<global::System.Double>(options, global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.DoubleConverter);
            }

            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }

        // Nullable<double> gets its own cached metadata, separate from Double, because it needs a
        // different converter.
        public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Nullable<global::System.Double>> NullableDouble =>
            _NullableDouble ??= (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Nullable<global::System.Double>>)Options.GetTypeInfo(typeof(global::System.Nullable<global::System.Double>));

        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Nullable<global::System.Double>> Create_NullableDouble(global::System.Text.Json.JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::System.Nullable<global::System.Double>>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Nullable<global::System.Double>>? jsonTypeInfo))
            {
                // GetNullableConverter wraps the double converter. On reading, a JSON null gives a
                // null Nullable<double> and a number gives a value; on writing, a null value is
                // written as null.
                global::System.Text.Json.Serialization.JsonConverter<global::System.Nullable<global::System.Double>> converter = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.GetNullableConverter<global::System.Double>(options);
                jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateValueInfo<global::System.Nullable<global::System.Double>>(options, converter);
            }

            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }

        // Holds the cached metadata for ByeMessage, which the serializer uses when a ByeMessage is
        // read or written through this context.
        public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Scry.Core.Protocol.ByeMessage> ByeMessage =>
            _ByeMessage ??= (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Scry.Core.Protocol.ByeMessage>)Options.GetTypeInfo(typeof(global::Scry.Core.Protocol.ByeMessage));

        // ObjectCreator is null because ByeMessage is never created without arguments here.
        // Reading first collects the type and reason values, then calls the two-argument
        // constructor with them through the args array, in the positions set by
        // ByeMessageCtorParamInit.
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Scry.Core.Protocol.ByeMessage> Create_ByeMessage(global::System.Text.Json.JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::Scry.Core.Protocol.ByeMessage>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Scry.Core.Protocol.ByeMessage>? jsonTypeInfo))
            {
                // The property initializer lambda captures options, so the property metadata is
                // built with the same options as the type itself.
                global::System.Text.Json.Serialization.Metadata.JsonObjectInfoValues<global::Scry.Core.Protocol.ByeMessage> objectInfo = new()
                {
                    ObjectCreator = null,
                    ObjectWithParameterizedConstructorCreator = static args => new global::Scry.Core.Protocol.ByeMessage((string)args[0], (string)args[1]),
                    PropertyMetadataInitializer = _ => ByeMessagePropInit(options),
                    ConstructorParameterMetadataInitializer = ByeMessageCtorParamInit,
                    SerializeHandler = ByeMessageSerializeHandler
                };

                jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateObjectInfo<global::Scry.Core.Protocol.ByeMessage>(options, objectInfo);
                // Setting NumberHandling to null gives the type no number-handling override of its
                // own.
                jsonTypeInfo.NumberHandling = null;
            }

            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }

        // Builds one JsonPropertyInfo for each serialized member, Type at index 0 and Reason at
        // index 1. The array length of 2 must match the number of entries filled below.
        private static global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[] ByeMessagePropInit(global::System.Text.Json.JsonSerializerOptions options)
        {
            var properties = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[2];

            var info0 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string>
            {
                // The Getter reads the value when writing goes through metadata. The Setter throws
                // InvalidOperationException because Type is init-only, so a read value reaches the
                // object only through the constructor. JsonPropertyName "type" is the camelCase
                // form of Type and is the name matched when reading JSON.
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Scry.Core.Protocol.ByeMessage),
                Converter = null,
                Getter = static obj => ((global::Scry.Core.Protocol.ByeMessage)obj).Type,
                Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Type",
                JsonPropertyName = "type"
            };

            // Converter is null in info0, so the string converter from the options is used for
            // this property.
            properties[0] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<string>(options, info0);
            // Reason is described exactly like Type, apart from the getter and the names. Its
            // default value in ByeMessageCtorParamInit is what lets JSON without "reason" still
            // build a message.
            var info1 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Scry.Core.Protocol.ByeMessage),
                Converter = null,
                Getter = static obj => ((global::Scry.Core.Protocol.ByeMessage)obj).Reason,
                Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Reason",
                JsonPropertyName = "reason"
            };

            properties[1] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<string>(options, info1);
            return properties;
        }

        // Writes the object straight to the Utf8JsonWriter, without going through the property
        // metadata. Example: a ByeMessage built as ("bye", null) gives {"type":"bye"}, because
        // each property is written only when its value is not null.
        private void ByeMessageSerializeHandler(global::System.Text.Json.Utf8JsonWriter writer, global::Scry.Core.Protocol.ByeMessage? value)
        {
            // A null message is written as the JSON literal null rather than as an empty object.
            if (value is null)
            {
                writer.WriteNullValue();
                return;
            }

            // Properties appear in the output in the order of the checks below: type first, then
            // reason.
            writer.WriteStartObject();
            string propValueType = value.Type;
            // Type is declared non-nullable, but it is still checked for null, which matches the
            // WhenWritingNull rule applied to every property.
            if (propValueType != null)
            {
                // The name written through PropName_type has to agree with "type" in
                // ByeMessagePropInit. Otherwise JSON written by this handler would not be read
                // back into the same property.
                writer.WriteString(PropName_type, propValueType);
            }

            string? propValueReason = value.Reason;
            if (propValueReason != null)
            {
                writer.WriteString(PropName_reason, propValueReason);
            }

            // Every WriteStartObject needs a matching WriteEndObject. Without it, the writer is
            // left inside an unfinished object.
            writer.WriteEndObject();
        }

        // Describes the constructor parameters by position, matching args[0] and args[1] in the
        // creator delegate. Each parameter Name matches a PropertyName in ByeMessagePropInit, and
        // that match is how a value read for a property reaches its constructor slot.
        private static global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues[] ByeMessageCtorParamInit() => new global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues[]
        {
            new()
            {
                // Type has no default value. Reason, below it, has a default of null, so JSON
                // without "reason" still builds a ByeMessage, with Reason set to null.
                Name = "Type",
                ParameterType = typeof(string),
                Position = 0,
                HasDefaultValue = false,
                DefaultValue = null
            },
            new()
            {
                Name = "Reason",
                ParameterType = typeof(string),
                Position = 1,
                HasDefaultValue = true,
                DefaultValue = null
            }
        };

        // Holds the cached metadata for ClientCapabilitiesEvent, filled on first read like the
        // fields above.
        public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Scry.Core.Protocol.ClientCapabilitiesEvent> ClientCapabilitiesEvent =>
            _ClientCapabilitiesEvent ??= (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Scry.Core.Protocol.ClientCapabilitiesEvent>)Options.GetTypeInfo(typeof(global::Scry.Core.Protocol.ClientCapabilitiesEvent));

        // Follows the same shape as Create_ByeMessage, but with a single constructor argument, the
        // Features list.
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Scry.Core.Protocol.ClientCapabilitiesEvent> Create_ClientCapabilitiesEvent(global::System.Text.Json.JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::Scry.Core.Protocol.ClientCapabilitiesEvent>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Scry.Core.Protocol.ClientCapabilitiesEvent>? jsonTypeInfo))
            {
                // The creator casts args[0] to IReadOnlyList<string>. A null value passes that
                // cast, so an event with no features can still be constructed.
                global::System.Text.Json.Serialization.Metadata.JsonObjectInfoValues<global::Scry.Core.Protocol.ClientCapabilitiesEvent> objectInfo = new()
                {
                    ObjectCreator = null,
                    ObjectWithParameterizedConstructorCreator = static args => new global::Scry.Core.Protocol.ClientCapabilitiesEvent((global::System.Collections.Generic.IReadOnlyList<string>)args[0]),
                    PropertyMetadataInitializer = _ => ClientCapabilitiesEventPropInit(options),
                    ConstructorParameterMetadataInitializer = ClientCapabilitiesEventCtorParamInit,
                    SerializeHandler = ClientCapabilitiesEventSerializeHandler
                };

                jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateObjectInfo<global::Scry.Core.Protocol.ClientCapabilitiesEvent>(options, objectInfo);
                jsonTypeInfo.NumberHandling = null;
            }

            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }

        // Creates a single entry, for Features under the JSON name "features". As with the other
        // messages, its setter throws, so the list is passed in only through the constructor.
        private static global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[] ClientCapabilitiesEventPropInit(global::System.Text.Json.JsonSerializerOptions options)
        {
            var properties = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[1];

            var info0 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::System.Collections.Generic.IReadOnlyList<string>>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Scry.Core.Protocol.ClientCapabilitiesEvent),
                Converter = null,
                Getter = static obj => ((global::Scry.Core.Protocol.ClientCapabilitiesEvent)obj).Features,
                Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Features",
                JsonPropertyName = "features"
            };

            // Index 0 is the only slot, which matches the array length of 1.
            properties[0] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<global::System.Collections.Generic.IReadOnlyList<string>>(options, info0);
            return properties;
        }

        // Example: Features ["a","b"] is written as {"features":["a","b"]}, while a null list is
        // written as {}.
        private void ClientCapabilitiesEventSerializeHandler(global::System.Text.Json.Utf8JsonWriter writer, global::Scry.Core.Protocol.ClientCapabilitiesEvent? value)
        {
            if (value is null)
            {
                writer.WriteNullValue();
                return;
            }

            writer.WriteStartObject();
            // Features is declared non-nullable, but the value is still checked for null before
            // anything is written.
            global::System.Collections.Generic.IReadOnlyList<string> propValueFeatures = value.Features;
            if (propValueFeatures != null)
            {
                // The property name is written on its own first, because the value that follows is
                // a nested array rather than a single string.
                writer.WritePropertyName(PropName_features);
                // IReadOnlyListStringSerializeHandler writes the array into the same writer, so
                // the array lands inside this object directly after its name.
                IReadOnlyListStringSerializeHandler(writer, propValueFeatures);
            }

            writer.WriteEndObject();
        }

        // Features is the only parameter, at Position 0, with no default value.
        private static global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues[] ClientCapabilitiesEventCtorParamInit() => new global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues[]
        {
            new()
            {
                Name = "Features",
                ParameterType = typeof(global::System.Collections.Generic.IReadOnlyList<string>),
                Position = 0,
                HasDefaultValue = false,
                DefaultValue = null
            }
        };

        // Holds the cached metadata for ClientInfoResponseEvent, filled on first read like the
        // others.
        public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Scry.Core.Protocol.ClientInfoResponseEvent> ClientInfoResponseEvent =>
            _ClientInfoResponseEvent ??= (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Scry.Core.Protocol.ClientInfoResponseEvent>)Options.GetTypeInfo(typeof(global::Scry.Core.Protocol.ClientInfoResponseEvent));

        // Builds metadata for ClientInfoResponseEvent. Its single constructor argument is the
        // Email string, taken from args[0].
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Scry.Core.Protocol.ClientInfoResponseEvent> Create_ClientInfoResponseEvent(global::System.Text.Json.JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::Scry.Core.Protocol.ClientInfoResponseEvent>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Scry.Core.Protocol.ClientInfoResponseEvent>? jsonTypeInfo))
            {
                // ObjectCreator is null again, so deserialization always calls the one-argument
                // constructor.
                global::System.Text.Json.Serialization.Metadata.JsonObjectInfoValues<global::Scry.Core.Protocol.ClientInfoResponseEvent> objectInfo = new()
                {
                    ObjectCreator = null,
                    ObjectWithParameterizedConstructorCreator = static args => new global::Scry.Core.Protocol.ClientInfoResponseEvent((string)args[0]),
                    PropertyMetadataInitializer = _ => ClientInfoResponseEventPropInit(options),
                    ConstructorParameterMetadataInitializer = ClientInfoResponseEventCtorParamInit,
                    SerializeHandler = ClientInfoResponseEventSerializeHandler
                };

                jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateObjectInfo<global::Scry.Core.Protocol.ClientInfoResponseEvent>(options, objectInfo);
                jsonTypeInfo.NumberHandling = null;
            }

            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }

        // Creates a single property entry, for Email under the JSON name "email".
        private static global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[] ClientInfoResponseEventPropInit(global::System.Text.Json.JsonSerializerOptions options)
        {
            var properties = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[1];

            var info0 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string>
            {
                // As with the other properties, the setter throws, because Email is init-only.
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Scry.Core.Protocol.ClientInfoResponseEvent),
                Converter = null,
                Getter = static obj => ((global::Scry.Core.Protocol.ClientInfoResponseEvent)obj).Email,
                Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Email",
                JsonPropertyName = "email"
            };

            // Index 0 is the only slot, which matches the array length of 1.
            properties[0] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<string>(options, info0);
            return properties;
        }

        // Writes {"email":"…"} when Email is set and {} when it is null.
        private void ClientInfoResponseEventSerializeHandler(global::System.Text.Json.Utf8JsonWriter writer, global::Scry.Core.Protocol.ClientInfoResponseEvent? value)
        {
            if (value is null)
            {
                writer.WriteNullValue();
                return;
            }

            writer.WriteStartObject();
            // The value is read into a nullable local, so a null Email is skipped even though the
            // constructor parameter is typed string.
            string? propValueEmail = value.Email;
            if (propValueEmail != null)
            {
                writer.WriteString(PropName_email, propValueEmail);
            }

            writer.WriteEndObject();
        }

        // Email has no default value in the parameter metadata, unlike Reason in
        // ByeMessageCtorParamInit.
        private static global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues[] ClientInfoResponseEventCtorParamInit() => new global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues[]
        {
            new()
            {
                Name = "Email",
                ParameterType = typeof(string),
                Position = 0,
                HasDefaultValue = false,
                DefaultValue = null
            }
        };

        // Holds the cached metadata for ClipboardUpdateEvent, filled through Options.GetTypeInfo
        // on first read.
        public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Scry.Core.Protocol.ClipboardUpdateEvent> ClipboardUpdateEvent =>
            _ClipboardUpdateEvent ??= (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Scry.Core.Protocol.ClipboardUpdateEvent>)Options.GetTypeInfo(typeof(global::Scry.Core.Protocol.ClipboardUpdateEvent));

        // Builds metadata for ClipboardUpdateEvent from its one-argument string constructor, with
        // the same shape as the other message types.
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Scry.Core.Protocol.ClipboardUpdateEvent> Create_ClipboardUpdateEvent(global::System.Text.Json.JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::Scry.Core.Protocol.ClipboardUpdateEvent>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Scry.Core.Protocol.ClipboardUpdateEvent>? jsonTypeInfo))
            {
                // The creator casts args[0] to string. The property and constructor-parameter
                // initializers named here must describe the same member for the value read to
                // reach the constructor.
                global::System.Text.Json.Serialization.Metadata.JsonObjectInfoValues<global::Scry.Core.Protocol.ClipboardUpdateEvent> objectInfo = new()
                {
                    ObjectCreator = null,
                    ObjectWithParameterizedConstructorCreator = static args => new global::Scry.Core.Protocol.ClipboardUpdateEvent((string)args[0]),
                    PropertyMetadataInitializer = _ => ClipboardUpdateEventPropInit(options),
                    ConstructorParameterMetadataInitializer = ClipboardUpdateEventCtorParamInit,
                    SerializeHandler = ClipboardUpdateEventSerializeHandler
                };

                // CreateObjectInfo combines the delegates in objectInfo into typed metadata for
                // the given options.
                jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateObjectInfo<global::Scry.Core.Protocol.ClipboardUpdateEvent>(options, objectInfo);
                // With NumberHandling set to null, this type has no number-handling override of
                // its own, as with the other message types.
                jsonTypeInfo.NumberHandling = null;
            }

            // OriginatingResolver is set on both branches, so this context is recorded as the
            // resolver of the returned metadata.
            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }
    }
}
#pragma warning restore CS0162
#pragma warning restore CS9270
