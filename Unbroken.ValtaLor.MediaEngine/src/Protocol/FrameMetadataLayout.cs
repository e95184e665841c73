/*
 * Defines a 24-byte metadata record holding three 8-byte fields at offsets 0, 8 and 16, and
 * derives companion map and event names by appending suffixes to a memory-map name.
 */
namespace Unbroken.ValtaLor.MediaEngine.Protocol;

internal static class FrameMetadataLayout
{
    internal const int Size = 24;
    internal const long VersionOffset = 0;
    internal const long FrameSequenceOffset = 8;
    internal const long FrameClockTicksOffset = 16;

    const string MetadataMapNameSuffix = ".metadata";

    internal static string GetMetadataMapName(string memoryMapName) =>
        memoryMapName + MetadataMapNameSuffix;

    internal static string GetFrameReadyEventName(string memoryMapName) =>
        memoryMapName + ".frame-ready";
}
