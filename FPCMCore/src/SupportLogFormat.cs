using System.Text;

namespace FPCMCore;

/// <summary>
/// Wire format for FPCM encrypted session support logs (<c>.mmxlog</c>).
///
/// <para><b>File layout (integers in machine byte order, little-endian on supported platforms):</b></para>
/// <code>
/// Offset  Size  Field
/// 0       8     Magic       ASCII "FPCMLG01"
/// 8       2     Version     uint16 = 1
/// 10      2     Reserved    MUST be 0
/// 12      var   Stream of records until EOF
/// </code>
/// <para><b>Record framing:</b></para>
/// <code>
/// 0       12    Nonce      random, unique per record
/// 12      16    Tag        AES-GCM authentication tag
/// 28      4     CtLen      uint32, length of Ciphertext
/// 32      n     Ciphertext AES-256-GCM encrypted UTF-8 bytes of one plain log line
/// </code>
/// <para><b>Cipher / key:</b> AES-256-GCM without associated data. The 32-byte key is
/// <see cref="SupportLogKey.Bytes"/>. Decrypt failure ⇒ tampered or wrong-key.</para>
/// <para><b>Writer invariants:</b> append records under a lock and flush each record to disk;
/// an existing non-empty file is opened for append.</para>
/// <para><b>Reader invariants:</b> verify magic + version; stop at partial trailing record;
/// each decrypted payload is one log line (plain UTF-8) reassembled in file order.</para>
/// </summary>
public static class SupportLogFormat
{
    /// <summary>
    /// Readers reject any other value, so files written with a different version are refused rather
    /// than misread.
    /// </summary>
    public const ushort Version = 1;
    public const string FileExtension = ".mmxlog";
    /// <summary>
    /// Eight ASCII bytes; both the writer and the reader compare exactly eight bytes against this.
    /// </summary>
    public static readonly byte[] Magic = Encoding.ASCII.GetBytes("FPCMLG01");

    /// <summary>AES-GCM nonce size in bytes.</summary>
    public const int NonceSize = 12;

    /// <summary>AES-GCM tag size in bytes.</summary>
    public const int TagSize = 16;
}
