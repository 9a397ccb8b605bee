namespace FPCMCore.Transport;

/// <summary>
/// Standard CRC-32 (IEEE 802.3, reflected, init and final XOR 0xFFFFFFFF), as the module checks
/// the app marker and the package footer.
/// </summary>
public static class Crc32
{
    public static uint Compute(ReadOnlySpan<byte> data) => System.IO.Hashing.Crc32.HashToUInt32(data);
}
