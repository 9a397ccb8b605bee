/*
 * Reads and writes a JSON metadata block appended to the end of a package file. The layout is the
 * UTF-8 JSON, then its length and CRC32 as 32-bit integers, a 16-bit footer version and the 8-byte
 * ASCII magic, so TryRead finds the footer by checking the last 8 bytes and reading backwards. A
 * file without the magic yields null, while a footer with a wrong version, length or checksum
 * throws InvalidDataException. When a payload hash is recorded, TryRead also compares it with the
 * SHA-256 of every byte before the JSON.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using FPCMCore.Transport;

namespace FPCMCore;

/// <summary>
/// Optional JSON metadata footer for .fpk files. The footer is appended after
/// the package payload and ends with its length, CRC32, version and magic.
/// </summary>
public sealed class FpkMetadata
{
    public const ushort FooterVersion = 1;
    private static readonly byte[] FooterMagic = Encoding.ASCII.GetBytes("FPCMMETA");
    /// <summary>
    /// 4-byte length + 4-byte CRC + 2-byte version + 8-byte magic = 18 bytes following the JSON.
    /// </summary>
    private const int FixedTail = 18;
    /// <summary>
    /// 256 KiB (262144 bytes) upper bound on the JSON length accepted from a footer.
    /// </summary>
    private const int MaxJson = 256 * 1024;
    /// <summary>
    /// Nulls are omitted, so optional fields that are not set do not appear in the written JSON.
    /// </summary>
    private static readonly JsonSerializerOptions Opts = new()
    {
        WriteIndented = false,
        DefaultIgnoreCondition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull,
    };

    public int MetadataVersion { get; set; } = 1;
    public string FirmwareVersion { get; set; } = "";
    public string ReleaseNotes { get; set; } = "";
    public DateTimeOffset BuiltUtc { get; set; } = DateTimeOffset.UtcNow;
    public string? MinFlashBackVersion { get; set; }
    public string? MinConsoleVersion { get; set; }
    public string? TargetBoard { get; set; }
    public string? Builder { get; set; }
    public int? FfPoints { get; set; }
    public List<FpkSettingSpec>? Settings { get; set; }
    /// <summary>Default values for the FF axis table.</summary>
    public List<float>? FfAxisDefault { get; set; }
    /// <summary>Default values for the FF duty table.</summary>
    public List<float>? FfDutyDefault { get; set; }
    /// <summary>Default values for the desired-pressure table.</summary>
    public List<float>? DesPressDefault { get; set; }
    /// <summary>
    /// Hex SHA-256 of the bytes that precede the footer JSON; TryRead compares it
    /// case-insensitively.
    /// </summary>
    public string? PayloadSha256 { get; set; }
    /// <summary>
    /// Set only by TryRead, and stays false when PayloadSha256 is empty; excluded from the JSON.
    /// </summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public bool PayloadHashValid { get; private set; }

    /// <summary>
    /// Returns only the footer, for the caller to append to the payload; PayloadSha256 has to be
    /// set beforehand for readers to verify anything.
    /// </summary>
    public byte[] ToFooterBytes()
    {
        byte[] json = JsonSerializer.SerializeToUtf8Bytes(this, Opts);
        using var ms = new MemoryStream();
        using var bw = new BinaryWriter(ms);
        bw.Write(json);
        bw.Write((uint)json.Length);
        bw.Write(Crc32.Compute(json));
        bw.Write(FooterVersion);
        bw.Write(FooterMagic);
        bw.Flush();
        return ms.ToArray();
    }

    public static FpkMetadata? TryRead(string path) => TryRead(File.ReadAllBytes(path));

    public static FpkMetadata? TryRead(byte[] file)
    {
        if (file.Length < FixedTail) return null;
        if (!file.AsSpan(file.Length - 8, 8).SequenceEqual(FooterMagic)) return null;
        int tail = file.Length - FixedTail;
        uint jsonLen = BitConverter.ToUInt32(file, tail);
        uint jsonCrc = BitConverter.ToUInt32(file, tail + 4);
        ushort version = BitConverter.ToUInt16(file, tail + 8);
        if (version != FooterVersion)
            throw new InvalidDataException($"Unsupported package metadata version {version}.");
        // The jsonLen > tail check keeps jsonStart non-negative; for example, a 100-byte file has
        // tail 82, so a length of 83 or more is rejected.
        if (jsonLen > MaxJson || jsonLen > tail)
            throw new InvalidDataException("Package metadata length is invalid.");
        int jsonStart = tail - (int)jsonLen;
        byte[] json = file.AsSpan(jsonStart, (int)jsonLen).ToArray();
        if (Crc32.Compute(json) != jsonCrc)
            throw new InvalidDataException("Package metadata checksum mismatch.");
        var meta = JsonSerializer.Deserialize<FpkMetadata>(json, Opts)
            ?? throw new InvalidDataException("Package metadata is empty.");
        if (!string.IsNullOrEmpty(meta.PayloadSha256))
        {
            string actual = Convert.ToHexString(SHA256.HashData(file.AsSpan(0, jsonStart)));
            meta.PayloadHashValid = string.Equals(actual, meta.PayloadSha256, StringComparison.OrdinalIgnoreCase);
        }
        return meta;
    }
}

/// <summary>
/// Range and optional default for one named setting, as listed in Settings.
/// </summary>
public sealed class FpkSettingSpec
{
    public string Key { get; set; } = "";
    public float Min { get; set; }
    public float Max { get; set; }
    public float? Default { get; set; }
}
