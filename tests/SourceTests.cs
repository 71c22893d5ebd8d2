/*
 * Tests DownloadSource.Parse, which turns a link into a source and a file name. Also tests
 * TorrentManifest, which reads a magnet's info hash and a .torrent file's name, size, target paths
 * and hash. Torrent files are written to a temp folder from hand-built bencoded text, and the
 * expected hash is recomputed here with SHA-1 over that same info text.
 */
using System.Security.Cryptography;
using System.Text;

namespace SimpleDownloader;

public class SourceTests
{
    [Fact]
    public void ParseNamesTheFileDecodesThunderLinksAndRefusesBadOnes()
    {
        // The name is the last path segment, percent-decoded and without the query. An empty path
        // gives the default name, and a name passed in takes precedence.
        Assert.Equal("My File.zip", DownloadSource.Parse("https://example.test/dir/My%20File.zip?x=1").FileName);
        Assert.Equal("download", DownloadSource.Parse("https://example.test/").FileName);
        Assert.Equal("chosen.bin", DownloadSource.Parse("ftp://example.test/a.zip", "chosen.bin").FileName);

        // The wrapped text puts AA before the address and ZZ after it; the next cases show that
        // plain Base64 without these markers is refused.
        string thunder = "thunder://" + Convert.ToBase64String(Encoding.UTF8.GetBytes("AAhttp://example.test/a.zipZZ"));
        Assert.Equal(new DownloadSource("http://example.test/a.zip", false, false, "a.zip"), DownloadSource.Parse(thunder));

        Assert.Throws<ArgumentException>(() => DownloadSource.Parse("thunder://%%%"));
        Assert.Throws<ArgumentException>(() => DownloadSource.Parse("thunder://" + Convert.ToBase64String(Encoding.UTF8.GetBytes("http://example.test/a.zip"))));
        // A reserved device name as the file name is refused, and so is the file scheme.
        Assert.Throws<ArgumentException>(() => DownloadSource.Parse("http://example.test/x", "nul.txt"));
        Assert.Throws<ArgumentException>(() => DownloadSource.Parse("file:///etc/passwd"));
    }

    [Fact]
    public void MagnetHashReadsHexAndBase32()
    {
        // A hex hash and the Base32 form both come back as the same lowercase hex, and a hash of
        // the wrong length is refused.
        Assert.Equal("c12fe1c06bba254a9dc9f519b335aa7c1367a88a", TorrentManifest.MagnetHash("magnet:?dn=x&xt=urn:btih:C12FE1C06BBA254A9DC9F519B335AA7C1367A88A"));
        Assert.Equal("c12fe1c06bba254a9dc9f519b335aa7c1367a88a", TorrentManifest.MagnetHash("magnet:?xt=urn:btih:YEX6DQDLXISUVHOJ6UM3GNNKPQJWPKEK"));
        Assert.Throws<ArgumentException>(() => TorrentManifest.MagnetHash("magnet:?xt=urn:btih:1234"));
    }

    /// <summary>
    /// Bencoded tail of an info dictionary: a piece length of 16384 and a 20-byte pieces string,
    /// one hash's worth.
    /// </summary>
    private const string Pieces = "12:piece lengthi16384e6:pieces20:aaaaaaaaaaaaaaaaaaaae";

    private static string Torrent(string folder, string info)
    {
        string path = Path.Combine(folder, Guid.NewGuid().ToString("N") + ".torrent");
        // Wraps the info text in an outer dictionary with an announce URL, so the info bytes on
        // disk are exactly the text passed in.
        File.WriteAllBytes(path, Encoding.UTF8.GetBytes("d8:announce14:http://t.test/4:info" + info + "e"));
        return path;
    }

    private static string Sha1(string text)
    {
        using SHA1 sha1 = SHA1.Create();
        // Lowercase hex without dashes, the form the manifest reports.
        return BitConverter.ToString(sha1.ComputeHash(Encoding.UTF8.GetBytes(text))).Replace("-", "").ToLowerInvariant();
    }

    [Fact]
    public void ReadGivesNameSizeTargetsAndTheRealInfoHash()
    {
        string folder = Ui.TempFolder(), single = "d6:lengthi5e4:name5:a.txt" + Pieces;
        TorrentManifest one = TorrentManifest.Read(Torrent(folder, single), folder);
        // The info hash is the SHA-1 of the info dictionary's bytes. one.Files is passed through
        // because the next line checks it separately.
        Assert.Equal(new TorrentManifest(Sha1(single), "a.txt", 5, one.Files), one);
        Assert.Equal([Path.Combine(folder, "a.txt")], one.Files);

        string multiple = "d5:filesld6:lengthi3e4:pathl3:sub5:x.bineed6:lengthi4e4:pathl5:y.txteee4:name3:dir" + Pieces;
        // The expected hash is given in upper case, so the match is case-insensitive. The size 7
        // is 3 plus 4, and each path list is joined under the torrent's name.
        TorrentManifest many = TorrentManifest.Read(Torrent(folder, multiple), folder, Sha1(multiple).ToUpperInvariant());
        Assert.Equal((Sha1(multiple), "dir", 7UL), (many.InfoHash, many.Name, many.TotalSize));
        Assert.Equal([Path.Combine(folder, "dir", "sub", "x.bin"), Path.Combine(folder, "dir", "y.txt")], many.Files);
    }

    [Fact]
    public void ReadRefusesAHashThatDiffersFromTheMagnetAndAnUnsafePath()
    {
        string folder = Ui.TempFolder();
        string single = Torrent(folder, "d6:lengthi5e4:name5:a.txt" + Pieces);
        // A 40-character expected hash that differs from the file's real hash is refused.
        Assert.Throws<InvalidDataException>(() => TorrentManifest.Read(single, folder, new string('0', 40)));

        // A path component of .. would leave the target folder and is refused.
        string escaping = Torrent(folder, "d5:filesld6:lengthi3e4:pathl2:..5:x.bineee4:name3:dir" + Pieces);
        Assert.Throws<InvalidDataException>(() => TorrentManifest.Read(escaping, folder));
    }
}
