/*
 * Bundles the written package's path, size, page counts, hashes and stored metadata.
 */
namespace FPCMCore;

public sealed record FpkBuildResult(
    string OutputPath,
    long SizeBytes,
    int AppPages,
    int TotalPages,
    string Sha256,
    uint Crc32,
    uint AppCrc32,
    uint HeaderVersion,
    FpkMetadata Metadata);
