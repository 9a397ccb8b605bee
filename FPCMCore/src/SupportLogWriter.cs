using System.Security.Cryptography;
using System.Text;

namespace FPCMCore;

/// <summary>
/// Append-only encrypted session support log. Format: <see cref="SupportLogFormat"/>
/// (header magic+version; per record 12 nonce + 16 tag + 4 len + AES-256-GCM ciphertext).
/// </summary>
public sealed class SupportLogWriter : IDisposable
{
    private readonly object _gate = new();
    private readonly FileStream _fs;
    /// <summary>
    /// AES-256 needs exactly 32 bytes, which the constructor checks before the file is touched.
    /// </summary>
    private readonly byte[] _key;   // 32
    private bool _headerWritten;

    /// <summary>Path of the log file for this session.</summary>
    public string Path { get; }

    /// <param name="path">Destination file. Parent directory is created. An existing non-empty
    /// file is opened for append.</param>
    /// <param name="key">32-byte AES-256 key. <c>null</c> ⇒ embedded key in <see cref="SupportLogKey"/>.</param>
    public SupportLogWriter(string path, byte[]? key = null)
    {
        Path = path;
        _key = key ?? SupportLogKey.Bytes;
        if (_key.Length != 32)
            throw new ArgumentException("Support log key must be 32 bytes.", nameof(key));

        var dir = System.IO.Path.GetDirectoryName(path);
        if (!string.IsNullOrEmpty(dir))
            Directory.CreateDirectory(dir);

        // Only a file that already has bytes is treated as carrying a header; an existing empty
        // file gets a fresh header, so the reader always finds magic first.
        bool preExisting = File.Exists(path) && new FileInfo(path).Length > 0;
        // FileShare.Read lets a viewer open the log while it is being written; OpenOrCreate does
        // not truncate, so the previous records survive.
        _fs = new FileStream(path, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.Read);
        if (preExisting)
        {
            // Appending assumes the existing header matches this format; it is not re-read or
            // checked here.
            _fs.Seek(0, SeekOrigin.End);
            _headerWritten = true;
        }
        else WriteHeader();
    }

    private void WriteHeader()
    {
        _fs.Write(SupportLogFormat.Magic, 0, 8);
        Span<byte> v = stackalloc byte[4];
        // Writes the version then the reserved zero in machine byte order, giving 2 + 2 bytes
        // right after the magic.
        BitConverter.TryWriteBytes(v.Slice(0, 2), SupportLogFormat.Version);
        BitConverter.TryWriteBytes(v.Slice(2), (ushort)0);
        _fs.Write(v);
        // Flushing to disk means a crash right after opening still leaves a readable, empty log.
        _fs.Flush(true);
        _headerWritten = true;
    }

    /// <summary>Encrypt and append one log line (UTF-8) and flush to disk.
    /// Caller decides whether to call <see cref="Dispose"/> after (e.g. save-as mid-session).</summary>
    public void AppendLine(string plainText)
    {
        // Empty lines are dropped, so the reader never sees a zero-length record from this writer.
        if (string.IsNullOrEmpty(plainText))
            return;

        byte[] plain = Encoding.UTF8.GetBytes(plainText);
        // A fresh random nonce per record; reusing a nonce under the same key would break GCM.
        byte[] nonce = RandomNumberGenerator.GetBytes(SupportLogFormat.NonceSize);
        byte[] cipher = new byte[plain.Length];
        byte[] tag = new byte[SupportLogFormat.TagSize];

        // Encryption runs outside the lock, so concurrent callers only serialize on the file
        // writes.
        using (var gcm = new AesGcm(_key, SupportLogFormat.TagSize))
            gcm.Encrypt(nonce, plain, cipher, tag);

        // The 32-byte prefix and the ciphertext must be written together, or records from
        // different threads would interleave and corrupt the framing.
        lock (_gate)
        {
            if (!_headerWritten) WriteHeader();
            _fs.Write(nonce, 0, nonce.Length);
            _fs.Write(tag, 0, tag.Length);
            Span<byte> len = stackalloc byte[4];
            BitConverter.TryWriteBytes(len, (uint)cipher.Length);
            _fs.Write(len);
            _fs.Write(cipher, 0, cipher.Length);
            // A per-record flush means at most the record being written can be lost; the reader
            // skips a partial tail.
            _fs.Flush(true);
        }
    }

    public void Dispose()
    {
        lock (_gate)
        {
            // Flush failures are ignored so the stream is still closed.
            try { _fs.Flush(true); } catch { }
            _fs.Dispose();
        }
    }
}
