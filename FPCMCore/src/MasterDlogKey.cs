namespace FPCMCore;

/// <summary>
/// HMAC key for S-MAC16.
/// </summary>
public static class MasterDlogKey {
    // Placeholder: supply the 16-byte master key.
    public static readonly byte[] Bytes = new byte[16];
}
