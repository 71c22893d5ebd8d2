/*
 * Turns magnet links and .torrent files into an info hash, a name, a total size and the absolute
 * paths the download will write. MagnetHash extracts the BTIH as lowercase hex, the same form Read
 * computes, so it can be passed to Read as expectedHash to tie a fetched torrent to its link. Read
 * validates every name and path segment with ValidateSegment and resolves each target with
 * ValidateTarget, which also rejects reparse points and overlong paths. Failures are reported as
 * ArgumentException for magnets and InvalidDataException for torrents.
 */
using System.Security.Cryptography;
using BencodeNET.Parsing;
using BencodeNET.Objects;

namespace SimpleDownloader;

internal sealed record TorrentManifest(
    string InfoHash,
    string Name,
    ulong TotalSize,
    IReadOnlyList<string> Files) {
    /// <summary>
    /// Scans the query parameters in order, and the first xt value with a urn:btih: prefix decides
    /// the result. The parameter name match is case-sensitive, while the prefix match is not.
    /// </summary>
    public static string MagnetHash(string magnet) {
        if (!Uri.TryCreate(magnet, UriKind.Absolute, out var uri) ||
            uri.Scheme != "magnet")
            throw new ArgumentException("请输入有效的磁力链接。");
        foreach (var item in uri.Query.TrimStart('?').Split('&')) {
            var parts = item.Split('=', 2);
            if (parts.Length != 2 || parts[0] != "xt") continue;
            var value = Uri.UnescapeDataString(parts[1]);
            const string prefix = "urn:btih:";
            if (!value.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
                continue;
            var raw = value[prefix.Length..];
            if (raw.Length == 40 && raw.All(Uri.IsHexDigit))
                return raw.ToLowerInvariant();
            // Older magnet links may provide the same 160-bit SHA-1
            // value as RFC 4648 Base32 instead of hexadecimal.
            if (raw.Length == 32) {
                // Each character adds 5 bits, so 32 characters give exactly 160 bits, or 20 bytes.
                // After two characters 10 bits are buffered, one byte is emitted from the top 8
                // bits, and 2 bits carry over. An invalid character throws at once rather than
                // trying a later xt.
                const string alphabet = "ABCDEFGHIJKLMNOPQRSTUVWXYZ234567";
                var bytes = new List<byte>();
                var buffer = 0;
                var bits = 0;
                foreach (var character in raw.ToUpperInvariant()) {
                    var digit = alphabet.IndexOf(character);
                    if (digit < 0)
                        throw new ArgumentException("磁力链接的 BTIH 无效。");
                    buffer = (buffer << 5) | digit;
                    bits += 5;
                    if (bits >= 8) {
                        bits -= 8;
                        bytes.Add((byte)(buffer >> bits));
                    }
                }
                return Convert.ToHexString(bytes.ToArray()).ToLowerInvariant();
            }
        }
        throw new ArgumentException("迅雷 BT 模式需要包含有效 BTIH 的磁力链接。");
    }

    /// <summary>
    /// Size is checked before parsing: empty files and files over 16 MiB are rejected. The info
    /// hash is the SHA-1 of the re-encoded info dictionary, and it is compared case-insensitively.
    /// </summary>
    public static TorrentManifest Read(string path, string destination,
        string? expectedHash = null) {
        var info = new FileInfo(path);
        if (info.Length <= 0 || info.Length > 16 * 1024 * 1024)
            throw new InvalidDataException("种子文件大小无效。");
        var parser = new BencodeParser();
        var root = parser.Parse<BDictionary>(File.ReadAllBytes(path));
        if (!root.TryGetValue(new BString("info"), out var value) ||
            value is not BDictionary dictionary)
            throw new InvalidDataException("种子缺少 info 字典。");
        var actualHash = Convert.ToHexString(
            SHA1.HashData(dictionary.EncodeAsBytes()))
            .ToLowerInvariant();
        if (expectedHash != null &&
            !actualHash.Equals(expectedHash, StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException("种子校验失败，信息哈希与磁力链接不一致。");
        var name = Text(dictionary, "name");
        ValidateSegment(name);
        // A torrent may carry a UTF-8 variant of the name. Validate
        // both spellings even when the application only uses the plain one.
        if (dictionary.TryGetValue(new BString("name.utf-8"), out var alternateName))
            ValidateSegment(StringValue(alternateName));
        // A non-empty files list means a multi-file torrent; otherwise the info dictionary itself
        // carries the single length.
        ulong total = 0;
        var writableTargets = new List<string>();
        if (dictionary.TryGetValue(new BString("files"), out var filesValue) &&
            filesValue is BList { Count: > 0 } files) {
            // Catch unsafe names before a single byte reaches the disk.
            foreach (var file in files) {
                if (file is not BDictionary entry ||
                    !entry.TryGetValue(new BString("path"), out var pathValue) ||
                    pathValue is not BList { Count: > 0 } pathParts)
                    throw new InvalidDataException("种子文件路径无效。");
                var parts = pathParts.Select(StringValue).ToArray();
                foreach (var segment in parts) ValidateSegment(segment);
                // Targets are destination, then name, then path parts: for example, name "Album"
                // and path ["cd1","a.flac"] under D:\dl give D:\dl\Album\cd1\a.flac.
                writableTargets.Add(ValidateTarget(destination, [name, .. parts]));
                // Alternate UTF-8 spellings add a second target, so Files can list more entries
                // than the torrent has files.
                if (entry.TryGetValue(new BString("path.utf-8"), out var fileAlternate) &&
                    fileAlternate is BList alternateParts) {
                    foreach (var part in alternateParts) ValidateSegment(StringValue(part));
                    writableTargets.Add(ValidateTarget(destination,
                        [name, .. alternateParts.Select(StringValue)]));
                }
                // The checked sum throws OverflowException instead of wrapping.
                total = checked(total + Length(entry));
            }
        } else {
            total = Length(dictionary);
            writableTargets.Add(ValidateTarget(destination, [name]));
            if (dictionary.TryGetValue(new BString("name.utf-8"), out var alternateFileName))
                writableTargets.Add(ValidateTarget(destination, [StringValue(alternateFileName)]));
        }
        return new TorrentManifest(actualHash, name, total,
            writableTargets);
    }

    static string Text(BDictionary value, string key) {
        if (!value.TryGetValue(new BString(key), out var item))
            throw new InvalidDataException("种子缺少 " + key + "。");
        return StringValue(item);
    }

    /// <summary>
    /// A null conversion becomes an empty string, which ValidateSegment then rejects as whitespace.
    /// </summary>
    static string StringValue(IBObject value) {
        if (value is not BString text)
            throw new InvalidDataException("种子路径必须是字符串。");
        return text.ToString() ?? "";
    }

    /// <summary>
    /// Negative lengths are rejected before the cast, so the cast to ulong cannot wrap.
    /// </summary>
    static ulong Length(BDictionary entry) {
        if (!entry.TryGetValue(new BString("length"), out var value)
            || value is not BNumber number || number.Value < 0)
            throw new InvalidDataException("种子文件长度无效。");
        return (ulong)number.Value;
    }

    /// <summary>
    /// The stem is the text before the first dot, uppercased, so "con.txt" and "Aux.tar.gz" are
    /// rejected, as is "com1.log". "COM10" passes because its stem has five characters.
    /// </summary>
    static void ValidateSegment(string segment) {
        var stem = segment.Split('.')[0].ToUpperInvariant();
        if (string.IsNullOrWhiteSpace(segment) || segment is "." or ".." ||
            segment.EndsWith(' ') || segment.EndsWith('.') ||
            segment.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0 ||
            stem is "CON" or "PRN" or "AUX" or "NUL" ||
            (stem.Length == 4 && (stem.StartsWith("COM") || stem.StartsWith("LPT"))
             && stem[3] is >= '0' and <= '9'))
            throw new InvalidDataException("种子包含 Windows 不支持的文件路径。");
    }

    /// <summary>
    /// Each segment is appended in turn, and any part that already exists is checked for a reparse
    /// point, so a linked folder anywhere beneath the destination is refused. The final length
    /// limit counts characters of the full path.
    /// </summary>
    static string ValidateTarget(string destination, IEnumerable<string> segments) {
        var target = Path.GetFullPath(destination);
        foreach (var segment in segments) {
            target = Path.Combine(target, segment);
            if ((File.Exists(target) || Directory.Exists(target))
                && (File.GetAttributes(target) & FileAttributes.ReparsePoint) != 0)
                throw new InvalidDataException("保存路径包含链接，请选择普通目录。");
        }
        // Leave headroom for the engine's temporary files and existing path.
        if (target.Length > 240)
            throw new InvalidDataException("保存路径过长，请选择较短的目录。");
        return target;
    }
}
