#pragma warning disable 1591, 0612, 3021, 8981
#region Designer generated code

using pb = global::Google.Protobuf;
using pbc = global::Google.Protobuf.Collections;
using pbr = global::Google.Protobuf.Reflection;
using scg = global::System.Collections.Generic;
namespace Unbroken.ValtaLor.MediaEngine.Protocol {

  /// <summary>Holder for reflection information of the media engine protocol.</summary>
  internal static class MediaEngineReflection {

    #region Descriptor
    /// <summary>File descriptor for the media engine protocol.</summary>
    public static pbr::FileDescriptor Descriptor {
      // Returns the field filled by the static constructor. The first read of this property
      // triggers that constructor, so callers never see an unset value. If construction threw,
      // this access throws TypeInitializationException instead of returning anything.
      get { return descriptor; }
    }
    /// <summary>
    /// Assigned only inside the static constructor and never reassigned, so every caller shares the
    /// same descriptor instance and the reflection objects hanging off it.
    /// </summary>
    private static pbr::FileDescriptor descriptor;

    /// <summary>
    /// Runs at most once, before the first use of any static member of this class. If anything here
    /// throws, the class stays unusable for the rest of the process and every later access rethrows
    /// TypeInitializationException. That can happen with malformed Base64 or with descriptor bytes
    /// that disagree with the type table below.
    /// </summary>
    static MediaEngineReflection() {
      // string.Concat joins the pieces into one Base64 text before decoding, so the pieces cannot
      // be edited on their own. Dropping a single character from one piece shifts everything after
      // it and makes the whole constructor fail. Any change to the message definitions means
      // replacing the complete blob and updating the type table below to match.
      byte[] descriptorData = global::System.Convert.FromBase64String(
          string.Concat(
            "ChJtZWRpYV9lbmdpbmUucHJvdG8SFmxhdW5jaGJveC5tZWRpYV9lbmdpbmUi",
            "3wEKEk1lZGlhRW5naW5lTWVzc2FnZRIYChBwcm90b2NvbF92ZXJzaW9uGAEg",
            "ASgFEhYKDmNvcnJlbGF0aW9uX2lkGAIgASgJEhIKCnNlc3Npb25faWQYAyAB",
            "KAkSPQoHY29tbWFuZBgEIAEoCzIqLmxhdW5jaGJveC5tZWRpYV9lbmdpbmUu",
            "TWVkaWFFbmdpbmVDb21tYW5kSAASOQoFZXZlbnQYBSABKAsyKC5sYXVuY2hi",
            "b3gubWVkaWFfZW5naW5lLk1lZGlhRW5naW5lRXZlbnRIAEIJCgdwYXlsb2Fk",
            "Iq0FChJNZWRpYUVuZ2luZUNvbW1hbmQSRgoOY3JlYXRlX3Nlc3Npb24YASAB",
            "KAsyLC5sYXVuY2hib3gubWVkaWFfZW5naW5lLkNyZWF0ZVNlc3Npb25Db21t",
            "YW5kSAASMwoEb3BlbhgCIAEoCzIjLmxhdW5jaGJveC5tZWRpYV9lbmdpbmUu",
            "T3BlbkNvbW1hbmRIABIzCgRwbGF5GAMgASgLMiMubGF1bmNoYm94Lm1lZGlh",
            "X2VuZ2luZS5QbGF5Q29tbWFuZEgAEjUKBXBhdXNlGAQgASgLMiQubGF1bmNo",
            "Ym94Lm1lZGlhX2VuZ2luZS5QYXVzZUNvbW1hbmRIABIzCgRzdG9wGAUgASgL",
            "MiMubGF1bmNoYm94Lm1lZGlhX2VuZ2luZS5TdG9wQ29tbWFuZEgAEjMKBHNl",
            "ZWsYBiABKAsyIy5sYXVuY2hib3gubWVkaWFfZW5naW5lLlNlZWtDb21tYW5k",
            "SAASPgoKc2V0X3ZvbHVtZRgHIAEoCzIoLmxhdW5jaGJveC5tZWRpYV9lbmdp",
            "bmUuU2V0Vm9sdW1lQ29tbWFuZEgAEjoKCHNldF9tdXRlGAggASgLMiYubGF1",
            "bmNoYm94Lm1lZGlhX2VuZ2luZS5TZXRNdXRlQ29tbWFuZEgAEjoKCHNldF9s",
            "b29wGAkgASgLMiYubGF1bmNoYm94Lm1lZGlhX2VuZ2luZS5TZXRMb29wQ29t",
            "bWFuZEgAEkQKDWNsb3NlX3Nlc3Npb24YCiABKAsyKy5sYXVuY2hib3gubWVk",
            "aWFfZW5naW5lLkNsb3NlU2Vzc2lvbkNvbW1hbmRIABI7CghzaHV0ZG93bhgL",
            "IAEoCzInLmxhdW5jaGJveC5tZWRpYV9lbmdpbmUuU2h1dGRvd25Db21tYW5k",
            "SABCCQoHcGF5bG9hZCKqBgoQTWVkaWFFbmdpbmVFdmVudBJACgx3b3JrZXJf",
            "cmVhZHkYASABKAsyKC5sYXVuY2hib3gubWVkaWFfZW5naW5lLldvcmtlclJl",
            "YWR5RXZlbnRIABJGCg9zZXNzaW9uX2NyZWF0ZWQYAiABKAsyKy5sYXVuY2hi",
            "b3gubWVkaWFfZW5naW5lLlNlc3Npb25DcmVhdGVkRXZlbnRIABJACgxtZWRp",
            "YV9vcGVuZWQYAyABKAsyKC5sYXVuY2hib3gubWVkaWFfZW5naW5lLk1lZGlh",
            "T3BlbmVkRXZlbnRIABJECg5mb3JtYXRfY2hhbmdlZBgEIAEoCzIqLmxhdW5j",
            "aGJveC5tZWRpYV9lbmdpbmUuRm9ybWF0Q2hhbmdlZEV2ZW50SAASRAoOc3Rh",
            "dHVzX2NoYW5nZWQYBSABKAsyKi5sYXVuY2hib3gubWVkaWFfZW5naW5lLlN0",
            "YXR1c0NoYW5nZWRFdmVudEgAEkgKEHBsYXliYWNrX3N0YXJ0ZWQYBiABKAsy",
            "LC5sYXVuY2hib3gubWVkaWFfZW5naW5lLlBsYXliYWNrU3RhcnRlZEV2ZW50",
            "SAASRAoOcGxheWJhY2tfZW5kZWQYByABKAsyKi5sYXVuY2hib3gubWVkaWFf",
            "ZW5naW5lLlBsYXliYWNrRW5kZWRFdmVudEgAEkYKD3BsYXliYWNrX2ZhaWxl",
            "ZBgIIAEoCzIrLmxhdW5jaGJveC5tZWRpYV9lbmdpbmUuUGxheWJhY2tGYWls",
            "ZWRFdmVudEgAEkQKDnNlc3Npb25fY2xvc2VkGAkgASgLMioubGF1bmNoYm94",
            "Lm1lZGlhX2VuZ2luZS5TZXNzaW9uQ2xvc2VkRXZlbnRIABJACgx3b3JrZXJf",
            "ZXJyb3IYCiABKAsyKC5sYXVuY2hib3gubWVkaWFfZW5naW5lLldvcmtlckVy",
            "cm9yRXZlbnRIABJTChZtZWRpYV9tZXRhZGF0YV9jaGFuZ2VkGAsgASgLMjEu",
            "bGF1bmNoYm94Lm1lZGlhX2VuZ2luZS5NZWRpYU1ldGFkYXRhQ2hhbmdlZEV2",
            "ZW50SABCCQoHcGF5bG9hZCKwAQoUQ3JlYXRlU2Vzc2lvbkNvbW1hbmQSPAoE",
            "a2luZBgBIAEoDjIuLmxhdW5jaGJveC5tZWRpYV9lbmdpbmUuTWVkaWFFbmdp",
            "bmVTZXNzaW9uS2luZBJaChVoYXJkd2FyZV9hY2NlbGVyYXRpb24YAiABKA4y",
            "Oy5sYXVuY2hib3gubWVkaWFfZW5naW5lLk1lZGlhRW5naW5lSGFyZHdhcmVB",
            "Y2NlbGVyYXRpb25Nb2RlIjAKC09wZW5Db21tYW5kEg4KBnNvdXJjZRgBIAEo",
            "CRIRCglhdXRvX3BsYXkYAiABKAgiDQoLUGxheUNvbW1hbmQiDgoMUGF1c2VD",
            "b21tYW5kIg0KC1N0b3BDb21tYW5kIiwKC1NlZWtDb21tYW5kEh0KFXBvc2l0",
            "aW9uX21pbGxpc2Vjb25kcxgBIAEoAyIiChBTZXRWb2x1bWVDb21tYW5kEg4K",
            "BnZvbHVtZRgBIAEoBSIiCg5TZXRNdXRlQ29tbWFuZBIQCghpc19tdXRlZBgB",
            "IAEoCCIkCg5TZXRMb29wQ29tbWFuZBISCgppc19sb29waW5nGAEgASgIIhUK",
            "E0Nsb3NlU2Vzc2lvbkNvbW1hbmQiEQoPU2h1dGRvd25Db21tYW5kIiYKEFdv",
            "cmtlclJlYWR5RXZlbnQSEgoKd29ya2VyX3BpZBgBIAEoBSIpChNTZXNzaW9u",
            "Q3JlYXRlZEV2ZW50EhIKCnNlc3Npb25faWQYASABKAkiMQoQTWVkaWFPcGVu",
            "ZWRFdmVudBIdChVkdXJhdGlvbl9taWxsaXNlY29uZHMYASABKAMiyQIKEkZv",
            "cm1hdENoYW5nZWRFdmVudBINCgV3aWR0aBgBIAEoBRIOCgZoZWlnaHQYAiAB",
            "KAUSDgoGc3RyaWRlGAMgASgFEkQKDHBpeGVsX2Zvcm1hdBgEIAEoDjIuLmxh",
            "dW5jaGJveC5tZWRpYV9lbmdpbmUuTWVkaWFFbmdpbmVQaXhlbEZvcm1hdBIX",
            "Cg9tZW1vcnlfbWFwX25hbWUYBSABKAkSJgoeZGlzcGxheV9hc3BlY3RfcmF0",
            "aW9fbnVtZXJhdG9yGAYgASgEEigKIGRpc3BsYXlfYXNwZWN0X3JhdGlvX2Rl",
            "bm9taW5hdG9yGAcgASgEEhEKCXZpc2libGVfeBgIIAEoBRIRCgl2aXNpYmxl",
            "X3kYCSABKAUSFQoNdmlzaWJsZV93aWR0aBgKIAEoBRIWCg52aXNpYmxlX2hl",
            "aWdodBgLIAEoBSK0AQoSU3RhdHVzQ2hhbmdlZEV2ZW50Ej4KBXN0YXRlGAEg",
            "ASgOMi8ubGF1bmNoYm94Lm1lZGlhX2VuZ2luZS5NZWRpYUVuZ2luZVNlc3Np",
            "b25TdGF0ZRIdChVwb3NpdGlvbl9taWxsaXNlY29uZHMYAiABKAMSHQoVZHVy",
            "YXRpb25fbWlsbGlzZWNvbmRzGAMgASgDEg4KBnZvbHVtZRgEIAEoBRIQCghp",
            "c19tdXRlZBgFIAEoCCIWChRQbGF5YmFja1N0YXJ0ZWRFdmVudCIUChJQbGF5",
            "YmFja0VuZGVkRXZlbnQiLAoTUGxheWJhY2tGYWlsZWRFdmVudBIVCg1lcnJv",
            "cl9tZXNzYWdlGAEgASgJIhQKElNlc3Npb25DbG9zZWRFdmVudCJeChlNZWRp",
            "YU1ldGFkYXRhQ2hhbmdlZEV2ZW50Eg0KBXRpdGxlGAEgASgJEg4KBmFydGlz",
            "dBgCIAEoCRINCgVhbGJ1bRgDIAEoCRITCgthcnR3b3JrX3VybBgEIAEoCSIp",
            "ChBXb3JrZXJFcnJvckV2ZW50EhUKDWVycm9yX21lc3NhZ2UYASABKAkqOgoW",
            "TWVkaWFFbmdpbmVQaXhlbEZvcm1hdBIWChJVbmtub3duUGl4ZWxGb3JtYXQQ",
            "ABIICgRSdjMyEAEqRgoWTWVkaWFFbmdpbmVTZXNzaW9uS2luZBIWChJVbmtu",
            "b3duU2Vzc2lvbktpbmQQABIJCgVWaWRlbxABEgkKBUF1ZGlvEAIqPQojTWVk",
            "aWFFbmdpbmVIYXJkd2FyZUFjY2VsZXJhdGlvbk1vZGUSBwoDT2ZmEAASDQoJ",
            "QXV0b21hdGljEAEqiQEKF01lZGlhRW5naW5lU2Vzc2lvblN0YXRlEgkKBUVt",
            "cHR5EAASCwoHT3BlbmluZxABEg0KCU9wZW5TdGF0ZRACEgsKB1BsYXlpbmcQ",
            "AxIKCgZQYXVzZWQQBBILCgdTdG9wcGVkEAUSCQoFRW5kZWQQBhIKCgZGYWls",
            "ZWQQBxIKCgZDbG9zZWQQCEIqqgInVW5icm9rZW4uTGF1bmNoQm94Lk1lZGlh",
            "RW5naW5lLlByb3RvY29sYgZwcm90bzM="));
      // The empty array means the descriptor imports no other proto files. In the outer
      // GeneratedClrTypeInfo, the four enum types and the nested message entries are matched to
      // descriptors by position, and null means no extensions. Both lists must therefore follow
      // the declaration order inside the blob. Each message entry gives its CLR type, its Parser,
      // its field property names in field order, and its oneof names, which here is only Payload
      // on the envelope, command and event types. A null name list, as for PlayCommand, marks a
      // message without fields. The trailing nulls mean no nested enums, extensions or nested
      // messages.
      descriptor = pbr::FileDescriptor.FromGeneratedCode(descriptorData,
          new pbr::FileDescriptor[] { },
          new pbr::GeneratedClrTypeInfo(new[] { typeof(MediaEnginePixelFormat), typeof(MediaEngineSessionKind), typeof(MediaEngineHardwareAccelerationMode), typeof(MediaEngineSessionState) }, null, new pbr::GeneratedClrTypeInfo[] {
            new pbr::GeneratedClrTypeInfo(typeof(MediaEngineMessage), MediaEngineMessage.Parser, new[] { "ProtocolVersion", "CorrelationId", "SessionId", "Command", "Event" }, new[] { "Payload" }, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(MediaEngineCommand), MediaEngineCommand.Parser, new[] { "CreateSession", "Open", "Play", "Pause", "Stop", "Seek", "SetVolume", "SetMute", "SetLoop", "CloseSession", "Shutdown" }, new[] { "Payload" }, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(MediaEngineEvent), MediaEngineEvent.Parser, new[] { "WorkerReady", "SessionCreated", "MediaOpened", "FormatChanged", "StatusChanged", "PlaybackStarted", "PlaybackEnded", "PlaybackFailed", "SessionClosed", "WorkerError", "MediaMetadataChanged" }, new[] { "Payload" }, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(CreateSessionCommand), CreateSessionCommand.Parser, new[] { "Kind", "HardwareAcceleration" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(OpenCommand), OpenCommand.Parser, new[] { "Source", "AutoPlay" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(PlayCommand), PlayCommand.Parser, null, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(PauseCommand), PauseCommand.Parser, null, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(StopCommand), StopCommand.Parser, null, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(SeekCommand), SeekCommand.Parser, new[] { "PositionMilliseconds" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(SetVolumeCommand), SetVolumeCommand.Parser, new[] { "Volume" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(SetMuteCommand), SetMuteCommand.Parser, new[] { "IsMuted" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(SetLoopCommand), SetLoopCommand.Parser, new[] { "IsLooping" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(CloseSessionCommand), CloseSessionCommand.Parser, null, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(ShutdownCommand), ShutdownCommand.Parser, null, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(WorkerReadyEvent), WorkerReadyEvent.Parser, new[] { "WorkerPid" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(SessionCreatedEvent), SessionCreatedEvent.Parser, new[] { "SessionId" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(MediaOpenedEvent), MediaOpenedEvent.Parser, new[] { "DurationMilliseconds" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(FormatChangedEvent), FormatChangedEvent.Parser, new[] { "Width", "Height", "Stride", "PixelFormat", "MemoryMapName", "DisplayAspectRatioNumerator", "DisplayAspectRatioDenominator", "VisibleX", "VisibleY", "VisibleWidth", "VisibleHeight" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(StatusChangedEvent), StatusChangedEvent.Parser, new[] { "State", "PositionMilliseconds", "DurationMilliseconds", "Volume", "IsMuted" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(PlaybackStartedEvent), PlaybackStartedEvent.Parser, null, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(PlaybackEndedEvent), PlaybackEndedEvent.Parser, null, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(PlaybackFailedEvent), PlaybackFailedEvent.Parser, new[] { "ErrorMessage" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(SessionClosedEvent), SessionClosedEvent.Parser, null, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(MediaMetadataChangedEvent), MediaMetadataChangedEvent.Parser, new[] { "Title", "Artist", "Album", "ArtworkUrl" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(WorkerErrorEvent), WorkerErrorEvent.Parser, new[] { "ErrorMessage" }, null, null, null, null)
          }));
    }
    #endregion

  }
}
#endregion
