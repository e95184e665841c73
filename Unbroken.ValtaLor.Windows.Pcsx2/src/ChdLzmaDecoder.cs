using SharpCompress.Compressors.LZMA;

namespace Unbroken.ValtaLor.Windows.Pcsx2;

/// <summary>
/// Decodes a raw LZMA hunk (no header, no end marker) through SharpCompress, stopping at the output size.
/// </summary>
internal sealed class ChdLzmaDecoder
{
    private byte[] properties = Array.Empty<byte>();

    public void SetDecoderProperties(byte[] properties) => this.properties = properties;

    public void Code(Stream input, Stream output, long inSize, long outSize)
    {
        using var lzma = new LzmaStream(properties, input, inSize, outSize);
        lzma.CopyTo(output);
    }
}
