/*
 * Reads Intel HEX text into records, lays the data records out as fixed-size pages padded with
 * 0xFF, and formats pages as text write commands. Parse feeds ToPages, and BuildWriteLine accepts
 * only pages of exactly FirmwareCrypto.PageSize bytes, which ToPages produces by default.
 */
using System.Text;

namespace FPCMCore;

// Parses Intel HEX into contiguous pages and builds WRITE:ADDR:PAYLOAD lines for firmware frames.
public static class HexParser {
    public static List<HexRecord> Parse(string path) {
        var records = new List<HexRecord>();
        foreach (var line in File.ReadAllLines(path)) {
            var trimmed = line.Trim();
            // Lines not starting with a colon, such as blank lines, are skipped rather than
            // rejected.
            if (string.IsNullOrWhiteSpace(trimmed) || !trimmed.StartsWith(':')) continue;

            // Fields are read at fixed offsets: length at 1, address at 3, type at 7 and data from
            // 9; the trailing checksum is not read.
            byte length = byte.Parse(trimmed.AsSpan(1, 2), System.Globalization.NumberStyles.HexNumber);
            ushort addr   = ushort.Parse(trimmed.AsSpan(3, 4), System.Globalization.NumberStyles.HexNumber);
            byte recType  = byte.Parse(trimmed.AsSpan(7, 2), System.Globalization.NumberStyles.HexNumber);

            var dataBytes = new byte[length];
            for (int i = 0; i < length; i++) {
                dataBytes[i] = byte.Parse(trimmed.AsSpan(9 + i * 2, 2), System.Globalization.NumberStyles.HexNumber);
            }

            records.Add(new HexRecord(recType, addr, dataBytes));
            // The end-of-file record is still added, and anything after it is ignored.
            if (recType == 0x01) break; // EOF
        }
        return records;
    }

    public static List<(int PageAddress, byte[] Data)> ToPages(List<HexRecord> records, int pageSize = FirmwareCrypto.PageSize) {
        // Without any type 0 record there is nothing to page, and Min and Max below would throw on
        // an empty sequence.
        if (!records.Any(r => r.RecordType == 0)) return [];

        // Pages start at the multiple of pageSize at or below the lowest data address, e.g. data
        // from 0x1810 gives pages at 0x1800, 0x1880.
        int baseAddr = records.Where(r => r.RecordType == 0).Min(r => (int)r.Address) / pageSize * pageSize;
        // One past the highest data byte; for example, a 16-byte record at 0x1880 ends at 0x1890.
        int versionBodyScanEnd = records.Where(r => r.RecordType == 0).Max(r => r.Address + r.Data.Length);

        byte[] flat = new byte[versionBodyScanEnd - baseAddr];
        // Gaps between records stay 0xFF, and where records overlap the later one wins.
        Array.Fill(flat, (byte)0xFF);
        foreach (var r in records.Where(r => r.RecordType == 0))
            Buffer.BlockCopy(r.Data, 0, flat, r.Address - baseAddr, r.Data.Length);

        var result = new List<(int, byte[])>();
        // Every page step in the range is emitted, even pages that are entirely gap; a range of
        // 0x1800 to 0x1890 yields one full page and one with 16 copied bytes and 112 bytes of
        // 0xFF.
        for (int addr = baseAddr; addr < versionBodyScanEnd; addr += pageSize) {
            int bytesToCopy = Math.Min(pageSize, versionBodyScanEnd - addr);
            byte[] page = new byte[pageSize];
            Array.Fill(page, (byte)0xFF);
            Array.Copy(flat, addr - baseAddr, page, 0, bytesToCopy);
            result.Add((addr, page));
        }
        return result;
    }

    /// <summary>
    /// Uppercase, two digits per byte; for example, {0x0A, 0xFF} gives "0AFF".
    /// </summary>
    public static string ToHex(byte[] data) {
        var sb = new StringBuilder(data.Length * 2);
        foreach (var b in data) {
            sb.Append("0123456789ABCDEF"[b >> 4]);
            sb.Append("0123456789ABCDEF"[b & 0xF]);
        }
        return sb.ToString();
    }

    public static string BuildWriteLine(int address, byte[] page128) {
        if (page128.Length != FirmwareCrypto.PageSize) throw new ArgumentException("Page data must be exactly 128 bytes");
        // The address is zero-padded to six uppercase hex digits, so 0x1800 gives "WRITE:001800:"
        // followed by the page's hex and a newline.
        return $"WRITE:{address:X6}:{ToHex(page128)}\n";
    }
}
