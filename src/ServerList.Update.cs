/*
 * Rewrites Minecraft's servers.dat, an NBT file with a compound root that holds a list named
 * "servers" of compound entries. Update parses the existing bytes and finds the entry whose
 * address matches the server. It sets that entry's name, ip and icon, then re-encodes the root
 * with the list rebuilt. When there is no previous file, it starts from an empty root.
 */
using System.Buffers.Binary;
using System.IO;

namespace Ixvonor.Launcher;

public static partial class ServerList
{
    /// <summary>
    /// Returns the whole new servers.dat: the entry for the server is updated in place or put
    /// first; other entries keep their raw bytes.
    /// </summary>
    private static byte[] Update(byte[]? before, string name, string server, byte[] icon)
    {
        var rootName = "";
        var root = new List<Tag>();
        var entries = new List<byte[]>();
        if (before is not null)
        {
            var reader = new Reader(before);
            // Tag type 10 is a compound, 9 is a list and 8 is a string, and these codes are used
            // throughout this method.
            if (reader.Byte() != 10) throw new InvalidDataException("Корень servers.dat не составной тег.");
            rootName = reader.String();
            root = Compound(reader);
            if (reader.Position != reader.Length) throw new InvalidDataException("Лишние данные в конце servers.dat.");
            if (root.FirstOrDefault(t => t.Name == "servers") is { } list)
            {
                if (list.Type != 9) throw new InvalidDataException("В servers.dat «servers» не список.");
                // A list payload is one element-type byte, then a big-endian count, then that many
                // element payloads, which are kept as raw bytes.
                var servers = new Reader(list.Payload);
                var element = servers.Byte();
                var count = servers.Int();
                // An empty list may carry the end type; any other element type is not a server.
                if (element != 10 && !(element == 0 && count == 0))
                    throw new InvalidDataException("В servers.dat «servers» не список серверов.");
                for (; count > 0; count--) entries.Add(servers.Payload(10));
            }
        }

        var target = Address(server);
        // Both addresses pass through Address before they are compared; only the first matching
        // entry is updated.
        var index = entries.FindIndex(raw => Address(Text(Compound(new Reader(raw)), "ip")) == target);
        List<Tag> entry = index < 0 ? [] : Compound(new Reader(entries[index]));
        Set(entry, 8, "name", StringPayload(name));
        Set(entry, 8, "ip", StringPayload(server));
        Set(entry, 8, "icon", StringPayload(Convert.ToBase64String(icon)));
        // A new entry goes in at index 0, so with two servers already saved it becomes the first
        // of three.
        if (index < 0) entries.Insert(0, Encode(entry)); else entries[index] = Encode(entry);

        using var payload = new MemoryStream();
        // The list is rebuilt in the layout read above: the compound element type, the count, then
        // the bytes of each entry.
        payload.WriteByte(10);
        Span<byte> length = stackalloc byte[4];
        BinaryPrimitives.WriteInt32BigEndian(length, entries.Count);
        payload.Write(length);
        foreach (var raw in entries) payload.Write(raw);
        Set(root, 9, "servers", payload.ToArray());

        using var file = new MemoryStream();
        file.WriteByte(10);
        String(file, rootName);
        file.Write(Encode(root));
        return file.ToArray();
    }
}
