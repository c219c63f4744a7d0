#nullable enable annotations
#nullable disable warnings

namespace Scry.Core.Protocol
{
    using global::System.Text.Json;
    using global::System.Text.Json.Serialization;
    using global::System.Text.Json.Serialization.Metadata;

    // The pieces of the context that neither ScryProtocolJsonContext.cs nor ScryProtocolJsonContext.Resolver.cs holds: the default
    // options, the encoded key names the direct-write handlers use, ClipboardUpdateEvent's metadata,
    // and metadata for the remaining listed types, built by System.Text.Json's reflection resolver
    // under this context's options.
    public partial class ScryProtocolJsonContext
    {
        private static readonly JsonSerializerOptions s_defaultOptions = new()
        {
            PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
            DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        };

        private static readonly DefaultJsonTypeInfoResolver s_reflection = new();

        private static readonly JsonEncodedText PropName_type = JsonEncodedText.Encode("type");
        private static readonly JsonEncodedText PropName_reason = JsonEncodedText.Encode("reason");
        private static readonly JsonEncodedText PropName_features = JsonEncodedText.Encode("features");
        private static readonly JsonEncodedText PropName_email = JsonEncodedText.Encode("email");
        private static readonly JsonEncodedText PropName_text = JsonEncodedText.Encode("text");

        private JsonTypeInfo<T> Reflected<T>(JsonSerializerOptions options)
        {
            var jsonTypeInfo = (JsonTypeInfo<T>)s_reflection.GetTypeInfo(typeof(T), options);
            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }

        private JsonTypeInfo<global::Scry.Core.Protocol.CursorUpdateEvent> Create_CursorUpdateEvent(JsonSerializerOptions options) => Reflected<global::Scry.Core.Protocol.CursorUpdateEvent>(options);
        private JsonTypeInfo<global::Scry.Core.Protocol.DeviceLoginPollRequest> Create_DeviceLoginPollRequest(JsonSerializerOptions options) => Reflected<global::Scry.Core.Protocol.DeviceLoginPollRequest>(options);
        private JsonTypeInfo<global::Scry.Core.Protocol.DeviceLoginStartRequest> Create_DeviceLoginStartRequest(JsonSerializerOptions options) => Reflected<global::Scry.Core.Protocol.DeviceLoginStartRequest>(options);
        private JsonTypeInfo<global::Scry.Core.Protocol.DeviceLoginStartResponse> Create_DeviceLoginStartResponse(JsonSerializerOptions options) => Reflected<global::Scry.Core.Protocol.DeviceLoginStartResponse>(options);
        private JsonTypeInfo<global::Scry.Core.Protocol.DeviceLoginStatusResponse> Create_DeviceLoginStatusResponse(JsonSerializerOptions options) => Reflected<global::Scry.Core.Protocol.DeviceLoginStatusResponse>(options);
        private JsonTypeInfo<global::Scry.Core.Protocol.DeviceRegisterRequest> Create_DeviceRegisterRequest(JsonSerializerOptions options) => Reflected<global::Scry.Core.Protocol.DeviceRegisterRequest>(options);
        private JsonTypeInfo<global::Scry.Core.Protocol.DeviceRegisterResponse> Create_DeviceRegisterResponse(JsonSerializerOptions options) => Reflected<global::Scry.Core.Protocol.DeviceRegisterResponse>(options);
        private JsonTypeInfo<global::Scry.Core.Protocol.DisplayInfoWire> Create_DisplayInfoWire(JsonSerializerOptions options) => Reflected<global::Scry.Core.Protocol.DisplayInfoWire>(options);
        private JsonTypeInfo<global::Scry.Core.Protocol.DisplayInventoryEvent> Create_DisplayInventoryEvent(JsonSerializerOptions options) => Reflected<global::Scry.Core.Protocol.DisplayInventoryEvent>(options);
        private JsonTypeInfo<global::Scry.Core.Protocol.DisplaySwitchFailedEvent> Create_DisplaySwitchFailedEvent(JsonSerializerOptions options) => Reflected<global::Scry.Core.Protocol.DisplaySwitchFailedEvent>(options);
        private JsonTypeInfo<global::Scry.Core.Protocol.DisplaySwitchRequestEvent> Create_DisplaySwitchRequestEvent(JsonSerializerOptions options) => Reflected<global::Scry.Core.Protocol.DisplaySwitchRequestEvent>(options);
        private JsonTypeInfo<global::Scry.Core.Protocol.FileAcceptEvent> Create_FileAcceptEvent(JsonSerializerOptions options) => Reflected<global::Scry.Core.Protocol.FileAcceptEvent>(options);
        private JsonTypeInfo<global::Scry.Core.Protocol.FileCancelEvent> Create_FileCancelEvent(JsonSerializerOptions options) => Reflected<global::Scry.Core.Protocol.FileCancelEvent>(options);
        private JsonTypeInfo<global::Scry.Core.Protocol.FileCompleteAckEvent> Create_FileCompleteAckEvent(JsonSerializerOptions options) => Reflected<global::Scry.Core.Protocol.FileCompleteAckEvent>(options);
        private JsonTypeInfo<global::Scry.Core.Protocol.FileCompleteEvent> Create_FileCompleteEvent(JsonSerializerOptions options) => Reflected<global::Scry.Core.Protocol.FileCompleteEvent>(options);
        private JsonTypeInfo<global::Scry.Core.Protocol.FileDeclineEvent> Create_FileDeclineEvent(JsonSerializerOptions options) => Reflected<global::Scry.Core.Protocol.FileDeclineEvent>(options);
        private JsonTypeInfo<global::Scry.Core.Protocol.FileFlowEvent> Create_FileFlowEvent(JsonSerializerOptions options) => Reflected<global::Scry.Core.Protocol.FileFlowEvent>(options);
        private JsonTypeInfo<global::Scry.Core.Protocol.FileOfferEvent> Create_FileOfferEvent(JsonSerializerOptions options) => Reflected<global::Scry.Core.Protocol.FileOfferEvent>(options);
        private JsonTypeInfo<global::Scry.Core.Protocol.FileSlotsEvent> Create_FileSlotsEvent(JsonSerializerOptions options) => Reflected<global::Scry.Core.Protocol.FileSlotsEvent>(options);
        private JsonTypeInfo<global::Scry.Core.Protocol.IceCandidateMessage> Create_IceCandidateMessage(JsonSerializerOptions options) => Reflected<global::Scry.Core.Protocol.IceCandidateMessage>(options);
        private JsonTypeInfo<global::Scry.Core.Protocol.IceResponse> Create_IceResponse(JsonSerializerOptions options) => Reflected<global::Scry.Core.Protocol.IceResponse>(options);
        private JsonTypeInfo<global::Scry.Core.Protocol.IceServerDto> Create_IceServerDto(JsonSerializerOptions options) => Reflected<global::Scry.Core.Protocol.IceServerDto>(options);
        private JsonTypeInfo<global::Scry.Core.Protocol.InputEvent> Create_InputEvent(JsonSerializerOptions options) => Reflected<global::Scry.Core.Protocol.InputEvent>(options);
        private JsonTypeInfo<global::Scry.Core.Protocol.MoveActiveWindowFailedEvent> Create_MoveActiveWindowFailedEvent(JsonSerializerOptions options) => Reflected<global::Scry.Core.Protocol.MoveActiveWindowFailedEvent>(options);
        private JsonTypeInfo<global::Scry.Core.Protocol.RequestKeyframeEvent> Create_RequestKeyframeEvent(JsonSerializerOptions options) => Reflected<global::Scry.Core.Protocol.RequestKeyframeEvent>(options);
        private JsonTypeInfo<global::Scry.Core.Protocol.SdpMessage> Create_SdpMessage(JsonSerializerOptions options) => Reflected<global::Scry.Core.Protocol.SdpMessage>(options);
        private JsonTypeInfo<global::Scry.Core.Protocol.StreamSettingsAckEvent> Create_StreamSettingsAckEvent(JsonSerializerOptions options) => Reflected<global::Scry.Core.Protocol.StreamSettingsAckEvent>(options);
        private JsonTypeInfo<global::Scry.Core.Protocol.StreamSettingsPayload> Create_StreamSettingsPayload(JsonSerializerOptions options) => Reflected<global::Scry.Core.Protocol.StreamSettingsPayload>(options);
        private JsonTypeInfo<global::Scry.Core.Protocol.StreamSettingsUpdateEvent> Create_StreamSettingsUpdateEvent(JsonSerializerOptions options) => Reflected<global::Scry.Core.Protocol.StreamSettingsUpdateEvent>(options);
        private JsonTypeInfo<global::Scry.Core.Protocol.SwitchCodecEvent> Create_SwitchCodecEvent(JsonSerializerOptions options) => Reflected<global::Scry.Core.Protocol.SwitchCodecEvent>(options);
        private JsonTypeInfo<global::Scry.Core.Protocol.SystemEventEnvelope> Create_SystemEventEnvelope(JsonSerializerOptions options) => Reflected<global::Scry.Core.Protocol.SystemEventEnvelope>(options);
        private JsonTypeInfo<global::Scry.Core.Protocol.SystemSignalMessage> Create_SystemSignalMessage(JsonSerializerOptions options) => Reflected<global::Scry.Core.Protocol.SystemSignalMessage>(options);
        private JsonTypeInfo<global::System.Collections.Generic.IReadOnlyList<global::Scry.Core.Protocol.DisplayInfoWire>> Create_IReadOnlyListDisplayInfoWire(JsonSerializerOptions options) => Reflected<global::System.Collections.Generic.IReadOnlyList<global::Scry.Core.Protocol.DisplayInfoWire>>(options);
        private JsonTypeInfo<global::System.Collections.Generic.IReadOnlyList<global::Scry.Core.Protocol.IceServerDto>> Create_IReadOnlyListIceServerDto(JsonSerializerOptions options) => Reflected<global::System.Collections.Generic.IReadOnlyList<global::Scry.Core.Protocol.IceServerDto>>(options);

        private static JsonPropertyInfo[] ClipboardUpdateEventPropInit(JsonSerializerOptions options)
        {
            var info0 = new JsonPropertyInfoValues<string>
            {
                IsProperty = true,
                IsPublic = true,
                DeclaringType = typeof(global::Scry.Core.Protocol.ClipboardUpdateEvent),
                Getter = static obj => ((global::Scry.Core.Protocol.ClipboardUpdateEvent)obj).Text,
                Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                PropertyName = "Text",
                JsonPropertyName = "text"
            };
            return [JsonMetadataServices.CreatePropertyInfo<string>(options, info0)];
        }

        private static JsonParameterInfoValues[] ClipboardUpdateEventCtorParamInit() =>
        [
            new() { Name = "Text", ParameterType = typeof(string), Position = 0 }
        ];

        private void ClipboardUpdateEventSerializeHandler(Utf8JsonWriter writer, global::Scry.Core.Protocol.ClipboardUpdateEvent? value)
        {
            if (value is null)
            {
                writer.WriteNullValue();
                return;
            }

            writer.WriteStartObject();
            if (value.Text != null)
            {
                writer.WriteString(PropName_text, value.Text);
            }

            writer.WriteEndObject();
        }
    }
}
