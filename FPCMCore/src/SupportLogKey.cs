using System.Text;

namespace FPCMCore;

/// <summary>
/// 32-byte AES-256 key for encrypted support logs (<c>.mmxlog</c>).
/// <para>Threat model: obscures from casual recipients; not a DRM secret against a determined
/// local user with reverse-engineering skills.</para>
/// </summary>
public static class SupportLogKey
{
    /// <summary>Support log key (32 bytes).</summary>
    public static byte[] Bytes { get; } =
        Encoding.ASCII.GetBytes("REPLACE_WITH_32_BYTE_SUPPORT_KEY");
}
