using FPCMCore.Transport;

namespace FPCMCore;

/// <summary>
/// Builds the 128-byte app marker that seals an app image.
/// </summary>
/// <remarks>
/// <list type="bullet">
/// <item><c>"MMXA"</c> at 0</item>
/// <item><c>appSize</c> at <c>marker+4</c> (uint16 LE): bytes from <c>appStart</c> up to the marker</item>
/// <item><c>crc=CRC-32(image[appStart, appSize))</c> at 8 (uint32 LE); its ones-complement at 12</item>
/// <item><c>firmwareVersion</c> at 16 (uint32 LE)</item>
/// <item>all other bytes <c>0xFF</c></item>
/// </list>
/// </remarks>
public static class AppMarker
{
    /// <summary>
    /// Builds the marker for an app image whose 128-byte pages (plaintext) are given by their start
    /// addresses in <paramref name="plaintextPages"/>; bytes not covered by any provided page are filled
    /// with <c>0xFF</c>.
    /// The range <c>[marker, marker+0x80)</c> itself is excluded from the CRC, so the marker may be
    /// computed after the application setting pages.
    /// </summary>
    public static byte[] Build(IEnumerable<(int Addr, byte[] Bytes)> plaintextPages, int appStart, int markerAddr, uint firmwareVersion)
    {
        // appSize is the distance from appStart to the marker; with the defaults 0x7F80 - 0x1800 =
        // 0x6780 bytes.
        int appSize = markerAddr - appStart;
        byte[] image = new byte[appSize];
        Array.Fill(image, (byte)0xFF);

        foreach (var (addr, bytes) in plaintextPages)
        {
            int off = addr - appStart;
            // Pages partly or wholly outside [appStart, markerAddr) are skipped, including the
            // marker page itself, so they never enter the CRC.
            if (off < 0 || off + bytes.Length > appSize) continue;
            Buffer.BlockCopy(bytes, 0, image, off, bytes.Length);
        }

        // CRC covers the whole padded range, so uncovered gaps count as 0xFF bytes.
        uint crc = Crc32.Compute(image);
        uint crcInv = ~crc;

        byte[] m = new byte[FirmwareCrypto.PageSize];
        Array.Fill(m, (byte)0xFF);

        m[0] = 0x4D; m[1] = 0x4D; m[2] = 0x58; m[3] = 0x41;       // "MMXA"
        // Only the low 16 bits of appSize are stored; larger spans wrap.
        ushort size = (ushort)appSize;
        m[4] = (byte)(size & 0xFF); m[5] = (byte)(size >> 8);
        m[8] = (byte)(crc & 0xFF); m[9] = (byte)((crc >> 8) & 0xFF); m[10] = (byte)((crc >> 16) & 0xFF); m[11] = (byte)(crc >> 24);
        m[12] = (byte)(crcInv & 0xFF); m[13] = (byte)((crcInv >> 8) & 0xFF); m[14] = (byte)((crcInv >> 16) & 0xFF); m[15] = (byte)(crcInv >> 24);
        m[16] = (byte)(firmwareVersion & 0xFF); m[17] = (byte)((firmwareVersion >> 8) & 0xFF);
        m[18] = (byte)((firmwareVersion >> 16) & 0xFF); m[19] = (byte)(firmwareVersion >> 24);
        return m;
    }
}
