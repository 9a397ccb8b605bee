/*
 * One parsed Intel HEX line: record type, 16-bit address, data bytes.
 */
namespace FPCMCore;

public record HexRecord(byte RecordType, ushort Address, byte[] Data);
