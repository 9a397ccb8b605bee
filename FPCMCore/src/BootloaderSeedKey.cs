namespace FPCMCore;

/// <summary>
/// Device key for the bootloader's AUTH (HMAC-SHA256 over its nonce).
/// </summary>
public static class BootloaderSeedKey {
    // Placeholder: supply the 32-byte device key.
    public static readonly byte[] Bytes = new byte[32];
}
