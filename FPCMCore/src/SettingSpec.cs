namespace FPCMCore;

/// <summary>
/// One calibration parameter of a firmware version: its key, valid range and, where known, the
/// factory default.
/// </summary>
public sealed record SettingSpec(string Key, float Min, float Max, float? Default = null);
