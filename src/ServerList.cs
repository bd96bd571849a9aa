/*
 * Reads and rewrites the NBT-encoded servers.dat in a game directory. A Reader walks the top-level
 * compound, and Compound turns it into a flat list of Tag records whose payloads are the raw bytes
 * each value spanned, so nested values pass through untouched. Set replaces or appends tags, and
 * Encode writes the list back. Ensure loads the file and an embedded icon and hands them to
 * Update. It writes the result only when the bytes differ, backing up the first original and going
 * through a temporary file.
 */
using System.Buffers.Binary;
using System.IO;
using System.Text;

namespace Ixvonor.Launcher;

/// <summary>Maintains the managed server entry with a focused NBT reader/writer, without broad serializer dependencies.</summary>
public static partial class ServerList
{
    /// <summary>
    /// Type is the NBT tag id; Payload is the encoded value without the type byte or the name.
    /// </summary>
    private record Tag(byte Type, string Name, byte[] Payload);
    private sealed class Reader(byte[] bytes)
    {
        public int Position;
        public int Length => bytes.Length;
        /// <summary>
        /// A read past the end throws InvalidDataException instead of an index error, so a
        /// truncated file is reported as corrupt data.
        /// </summary>
        public byte Byte() => Position < bytes.Length ? bytes[Position++]
            : throw new InvalidDataException("Повреждён servers.dat.");
        public byte[] Take(int count)
        {
            // The subtraction form cannot overflow when Position plus count would exceed
            // int.MaxValue, and a negative length from corrupt data fails here too.
            if (count < 0 || count > bytes.Length - Position)
                throw new InvalidDataException("Повреждён servers.dat.");
            var raw = bytes.AsSpan(Position, count).ToArray(); Position += count; return raw;
        }
        public int Int() => BinaryPrimitives.ReadInt32BigEndian(Take(4));
        /// <summary>
        /// A string is a big-endian unsigned 16-bit byte length followed by that many UTF-8 bytes,
        /// so it holds at most 65535 bytes.
        /// </summary>
        public string String() => Encoding.UTF8.GetString(Take(BinaryPrimitives.ReadUInt16BigEndian(Take(2))));
        /// <summary>
        /// Skips one value of the given NBT type and returns a copy of exactly the bytes it
        /// covered; depth counts list and compound nesting and stops past 64.
        /// </summary>
        public byte[] Payload(byte type, int depth = 0)
        {
            if (depth > 64) throw new InvalidDataException("Слишком сложный servers.dat.");
            var start = Position;
            switch (type)
            {
                case 1: Take(1); break;
                case 2: Take(2); break;
                case 3 or 5: Take(4); break;
                case 4 or 6: Take(8); break;
                case 7: Take(Int()); break;
                case 8: String(); break;
                case 9:
                {
                    var element = Byte();
                    var count = Int();
                    // Lists with more than 100000 elements, an element type above 12, or end-type
                    // elements with a nonzero count are rejected.
                    if (count is < 0 or > 100000 || element > 12 || element == 0 && count != 0)
                        throw new InvalidDataException();
                    for (var i = 0; i < count; i++) Payload(element, depth + 1);
                    break;
                }
                case 10:
                {
                    var seen = 0;
                    // Children run until a zero type byte; each child is a type, a name and a
                    // payload, and more than 100000 children throw.
                    for (byte child = Byte(); child != 0; child = Byte())
                    {
                        if (++seen > 100000) throw new InvalidDataException();
                        String(); Payload(child, depth + 1);
                    }
                    break;
                }
                // checked turns a huge count into an OverflowException, which Ensure catches; a
                // count of 3 here reads 12 bytes.
                case 11: Take(checked(Int() * 4)); break;
                case 12: Take(checked(Int() * 8)); break;
                default: throw new InvalidDataException("Неизвестный тег servers.dat.");
            }
            return bytes.AsSpan(start, Position - start).ToArray();
        }
    }

    /// <summary>
    /// Reads named tags until a zero type byte, so it parses a compound body and not a root header.
    /// </summary>
    private static List<Tag> Compound(Reader reader)
    {
        var tags = new List<Tag>();
        for (byte type = reader.Byte(); type != 0; type = reader.Byte())
        {
            var name = reader.String();
            tags.Add(new(type, name, reader.Payload(type)));
        }
        return tags;
    }

    private static void String(Stream stream, string value)
    {
        var raw = Encoding.UTF8.GetBytes(value);
        if (raw.Length > ushort.MaxValue) throw new InvalidDataException();
        Span<byte> length = stackalloc byte[2];
        BinaryPrimitives.WriteUInt16BigEndian(length, (ushort)raw.Length);
        stream.Write(length); stream.Write(raw);
    }
    private static byte[] StringPayload(string value)
    {
        using var stream = new MemoryStream(); String(stream, value); return stream.ToArray();
    }
    /// <summary>
    /// Finds the first string-typed tag with that name and decodes its stored length-prefixed
    /// payload, or returns an empty string when none matches.
    /// </summary>
    private static string Text(List<Tag> list, string name) =>
        list.FirstOrDefault(t => t.Name == name && t.Type == 8) is { } tag
            ? new Reader(tag.Payload).String() : "";
    /// <summary>
    /// Reverses Compound: type byte, length-prefixed name and raw payload for each tag, then a zero
    /// end byte.
    /// </summary>
    private static byte[] Encode(List<Tag> tags)
    {
        using var stream = new MemoryStream();
        foreach (var tag in tags)
        {
            stream.WriteByte(tag.Type); String(stream, tag.Name); stream.Write(tag.Payload);
        }
        stream.WriteByte(0);
        return stream.ToArray();
    }
    private static void Set(List<Tag> tags, byte type, string name, byte[] payload)
    {
        // Matching is by name only, so a tag of another type with the same name is replaced;
        // existing order is kept and new tags go last.
        var index = tags.FindIndex(t => t.Name == name); var tag = new Tag(type, name, payload);
        if (index < 0) tags.Add(tag); else tags[index] = tag;
    }
    /// <summary>
    /// For example, " Play.Example:25565 " becomes "play.example"; any other port is kept.
    /// </summary>
    private static string Address(string value) =>
        value.Trim().ToLowerInvariant().Replace(":25565", "");
    /// <summary>
    /// Writes the build's server entry with its icon. The whole file's bytes (including the icon)
    /// drive change detection, so an icon-only change still rewrites; the first original is backed up.
    /// </summary>
    public static string? Ensure(string game, BuildSpec build)
    {
        var path = Paths.Safe(game, "servers.dat");
        try
        {
            var before = File.Exists(path) ? File.ReadAllBytes(path) : null;
            using var iconStream = typeof(ServerList).Assembly.GetManifestResourceStream(
                "Ixvonor.Assets.server-icon.png") ?? throw new InvalidOperationException("Нет иконки сервера.");
            using var iconBuffer = new MemoryStream();
            iconStream.CopyTo(iconBuffer);
            var icon = iconBuffer.ToArray();
            var after = Update(before, build.Name, build.Server, icon);
            // Identical bytes mean nothing is written; a missing file always goes on to writing.
            if (before is not null && before.AsSpan().SequenceEqual(after)) return null;
            var backup = Paths.Safe(game, ".ixvonor/servers.before-ixvonor.dat");
            Directory.CreateDirectory(Path.GetDirectoryName(backup)!);
            // The backup is written only when none exists, so it keeps the earliest file seen.
            if (before is not null && !File.Exists(backup)) File.WriteAllBytes(backup, before);
            // The complete file is written to the temporary path first, so the target is swapped
            // in one move rather than rewritten in place.
            var temp = Paths.Safe(game, ".ixvonor/servers.updated.dat"); File.WriteAllBytes(temp, after);
            File.Move(temp, path, true);
            return null;
        }
        catch (Exception exception) when (exception is IOException or InvalidDataException or OverflowException)
        {
            return "Список серверов оставлен без изменений: " + exception.Message;
        }
    }
}
