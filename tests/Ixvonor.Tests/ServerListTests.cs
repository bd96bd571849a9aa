/*
 * Checks ServerList.Ensure, which puts the build's entry into servers.dat and returns null. If the
 * file cannot be read, it returns a message and leaves the file as it was. The helpers build the
 * expected bytes by hand. Tag is a type byte, a name and a payload. Entry is a run of tags ended
 * by a zero byte. Servers is a type-9 tag holding element type 10, a four-byte count and the
 * entries. Root is a type-10 tag with an empty name around an Entry.
 */
using System.Text;

namespace Ixvonor.Launcher.Tests;

public class ServerListTests
{
    static readonly BuildSpec Build = new("main", "Копайка", "", "1", "1.21", "0.16", "play.ixvonor.example",
        new RuntimeSpec(21, "https://x.example/j.zip", new string('a', 64), 1), []);
    static readonly byte[] Other = Entry(S("name", "Чужой"), S("ip", "other.example"), Tag(1, "hidden", [1]));

    static byte[] Str(string value)
    {
        var raw = Encoding.UTF8.GetBytes(value);
        // The length is two bytes, big-endian, followed by the UTF-8 bytes, so "ip" becomes [0, 2,
        // 'i', 'p'].
        return [(byte)(raw.Length >> 8), (byte)raw.Length, .. raw];
    }
    static byte[] Tag(byte type, string name, byte[] payload) => [type, .. Str(name), .. payload];
    static byte[] S(string name, string value) => Tag(8, name, Str(value));
    static byte[] Entry(params byte[][] tags) => [.. tags.SelectMany(t => t), 0];
    static byte[] Servers(params byte[][] entries) =>
        Tag(9, "servers", [10, 0, 0, 0, (byte)entries.Length, .. entries.SelectMany(e => e)]);
    static byte[] Root(params byte[][] tags) => Tag(10, "", Entry(tags));

    static string Icon()
    {
        using var stream = typeof(ServerList).Assembly.GetManifestResourceStream("Ixvonor.Assets.server-icon.png")!;
        using var buffer = new MemoryStream();
        stream.CopyTo(buffer);
        return Convert.ToBase64String(buffer.ToArray());
    }
    static byte[] Ours(params byte[][] extra) =>
        Entry([S("name", Build.Name), S("ip", Build.Server), .. extra, S("icon", Icon())]);

    [Fact]
    public void NewEntryGoesFirstAndOthersStay()
    {
        var game = TestEnvironment.Temp();
        var path = Path.Combine(game, "servers.dat");
        Assert.Null(ServerList.Ensure(game, Build));
        Assert.Equal(Root(Servers(Ours())), File.ReadAllBytes(path));

        File.WriteAllBytes(path, Root(Servers(Other)));
        Assert.Null(ServerList.Ensure(game, Build));
        // An existing list keeps its entries, and ours is inserted in front.
        Assert.Equal(Root(Servers(Ours(), Other)), File.ReadAllBytes(path));
    }

    [Fact]
    public void OursIsUpdatedInPlaceAndSecondRunWritesNothing()
    {
        var game = TestEnvironment.Temp();
        var path = Path.Combine(game, "servers.dat");
        var backup = Path.Combine(game, ".ixvonor", "servers.before-ixvonor.dat");
        // The leading space, different letter case and explicit port still match the build's
        // server, so this counts as our old entry.
        var old = Entry(S("name", "Старое"), S("ip", " Play.IXVONOR.example:25565"), Tag(1, "acceptTextures", [1]));
        var original = Root(Servers(Other, old), Tag(3, "extra", [0, 0, 0, 7]));
        File.WriteAllBytes(path, original);

        Assert.Null(ServerList.Ensure(game, Build));
        // The entry is replaced in place after Other: name and icon are rewritten, its extra tag
        // is kept, and the root's trailing tag stays.
        var updated = Root(Servers(Other, Ours(Tag(1, "acceptTextures", [1]))), Tag(3, "extra", [0, 0, 0, 7]));
        Assert.Equal(updated, File.ReadAllBytes(path));
        // The first change saves the untouched bytes as a backup.
        Assert.Equal(original, File.ReadAllBytes(backup));

        var past = new DateTime(2020, 1, 1, 0, 0, 0, DateTimeKind.Utc);
        File.SetLastWriteTimeUtc(path, past);
        File.SetLastWriteTimeUtc(backup, past);
        // The content already matches, so neither file is written and both keep the write times
        // set above.
        Assert.Null(ServerList.Ensure(game, Build));
        Assert.Equal(updated, File.ReadAllBytes(path));
        Assert.Equal(past, File.GetLastWriteTimeUtc(path));
        Assert.Equal(past, File.GetLastWriteTimeUtc(backup));
    }

    public static TheoryData<byte[]> Damaged() => new()
    {
        Root(Servers(Other))[..^3],
        Root(Servers(Other)).Append((byte)0).ToArray(),
        S("", "не составной"),
        Root(Tag(3, "servers", [0, 0, 0, 1])),
        Root(Tag(9, "servers", [8, 0, 0, 0, 1, .. Str("x")])),
        Root(Tag(9, "servers", [8, 0, 0, 0, 0])),
        Array.Empty<byte>(),
    };

    [Theory, MemberData(nameof(Damaged))]
    public void DamagedFileIsLeftAsItWas(byte[] bytes)
    {
        var game = TestEnvironment.Temp();
        var path = Path.Combine(game, "servers.dat");
        File.WriteAllBytes(path, bytes);
        Assert.StartsWith("Список серверов оставлен без изменений: ", ServerList.Ensure(game, Build));
        Assert.Equal(bytes, File.ReadAllBytes(path));
        // A refused file also gets no backup.
        Assert.False(File.Exists(Path.Combine(game, ".ixvonor", "servers.before-ixvonor.dat")));
    }
}
