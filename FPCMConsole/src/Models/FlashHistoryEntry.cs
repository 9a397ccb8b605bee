/*
 * Records one firmware flash attempt: when, which package or version, and whether it succeeded.
 */
namespace FPCMConsole.Models;

public sealed record FlashHistoryEntry(DateTimeOffset When, string VersionOrFile, bool Success);
