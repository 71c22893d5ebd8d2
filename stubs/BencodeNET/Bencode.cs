/*
 * Stand-in for the BencodeNET package, which NuGet does not serve here: the bencode objects, the
 * parser and the encoder that TorrentManifest calls, and nothing more. Dictionaries encode their
 * keys in raw byte order, as bencoding requires, so the SHA-1 of a re-encoded info dictionary is a
 * torrent's real info hash.
 */
using System.Text;
using BencodeNET.Exceptions;
using BencodeNET.Objects;

namespace BencodeNET.Exceptions
{
    public class BencodeException(string message) : Exception(message);
}

namespace BencodeNET.Objects
{
    /// <summary>
    /// This stub's interface declares no members, so only BDictionary can encode itself. In
    /// BencodeNET every bencode object gets EncodeAsBytes through IBObject.
    /// </summary>
    public interface IBObject;

    public sealed class BString(byte[] value) : IBObject
    {
        public BString(string text) : this(Encoding.UTF8.GetBytes(text)) { }
        public byte[] Value { get; } = value;
        public override string ToString() => Encoding.UTF8.GetString(Value);
        public override bool Equals(object? other) => other is BString text && text.Value.SequenceEqual(Value);
        public override int GetHashCode() => Value.Aggregate(17, (hash, b) => hash * 31 + b);
    }

    public sealed class BNumber(long value) : IBObject
    {
        public long Value { get; } = value;
    }

    public sealed class BList : List<IBObject>, IBObject;

    public sealed class BDictionary : Dictionary<BString, IBObject>, IBObject
    {
        public byte[] EncodeAsBytes()
        {
            using MemoryStream output = new();
            Encoder.Write(output, this);
            return output.ToArray();
        }
    }

    static class Encoder
    {
        public static void Write(Stream output, IBObject value)
        {
            switch (value)
            {
                case BString text:
                    Ascii(output, text.Value.Length + ":");
                    output.Write(text.Value, 0, text.Value.Length);
                    break;
                case BNumber number:
                    Ascii(output, "i" + number.Value + "e");
                    break;
                case BList list:
                    output.WriteByte((byte)'l');
                    foreach (IBObject item in list) Write(output, item);
                    output.WriteByte((byte)'e');
                    break;
                case BDictionary dictionary:
                    output.WriteByte((byte)'d');
                    foreach (KeyValuePair<BString, IBObject> pair in dictionary.OrderBy(p => p.Key.Value, RawOrder.Instance))
                    {
                        Write(output, pair.Key);
                        Write(output, pair.Value);
                    }
                    output.WriteByte((byte)'e');
                    break;
            }
        }

        static void Ascii(Stream output, string text) => output.Write(Encoding.ASCII.GetBytes(text), 0, text.Length);
    }

    sealed class RawOrder : IComparer<byte[]>
    {
        public static readonly RawOrder Instance = new();
        public int Compare(byte[]? x, byte[]? y)
        {
            for (int i = 0; i < Math.Min(x!.Length, y!.Length); i++)
                if (x[i] != y[i]) return x[i].CompareTo(y[i]);
            return x.Length.CompareTo(y.Length);
        }
    }
}

namespace BencodeNET.Parsing
{
    public sealed class BencodeParser
    {
        public T Parse<T>(byte[] data) where T : class, IBObject
        {
            int position = 0;
            IBObject value = Read(data, ref position);
            if (position != data.Length) throw new BencodeException("Unexpected data after the bencoded value.");
            return value as T ?? throw new BencodeException($"The bencoded value is not a {typeof(T).Name}.");
        }

        static IBObject Read(byte[] data, ref int position)
        {
            if (position >= data.Length) throw new BencodeException("Unexpected end of bencoded data.");
            switch ((char)data[position])
            {
                case 'i':
                    position++;
                    return new BNumber(Number(data, ref position, 'e'));
                case 'l':
                    position++;
                    BList list = [];
                    while (Peek(data, position) != 'e') list.Add(Read(data, ref position));
                    position++;
                    return list;
                case 'd':
                    position++;
                    BDictionary dictionary = [];
                    while (Peek(data, position) != 'e')
                    {
                        if (Read(data, ref position) is not BString key) throw new BencodeException("A dictionary key must be a string.");
                        dictionary[key] = Read(data, ref position);
                    }
                    position++;
                    return dictionary;
                case >= '0' and <= '9':
                    long length = Number(data, ref position, ':');
                    if (length > data.Length - position) throw new BencodeException("A bencoded string runs past the end of the data.");
                    byte[] text = new byte[length];
                    Array.Copy(data, position, text, 0, length);
                    position += (int)length;
                    return new BString(text);
                default:
                    throw new BencodeException($"Invalid bencode character at position {position}.");
            }
        }

        static char Peek(byte[] data, int position) =>
            position < data.Length ? (char)data[position] : throw new BencodeException("Unexpected end of bencoded data.");

        static long Number(byte[] data, ref int position, char end)
        {
            int start = position;
            while (Peek(data, position) != end) position++;
            string digits = Encoding.ASCII.GetString(data, start, position++ - start);
            if (!long.TryParse(digits, System.Globalization.NumberStyles.AllowLeadingSign, System.Globalization.CultureInfo.InvariantCulture, out long value))
                throw new BencodeException($"Invalid bencoded number '{digits}'.");
            return value;
        }
    }
}
