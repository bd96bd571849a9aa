// Stand-in for the site's Atlas service: markers with their audiences (in memory), each player's sharing
// settings, and map tiles generated from the explored regions listed in data/atlas.json.
using System.Text;

namespace Ixvonor.Site;

public record AtlasPlayer(string Nick, string Dimension, int X, int Z, bool Visible, bool Explore);
/// <summary>An explored rectangle of chunks; Ground and Water are six-digit hex colours.</summary>
public record Region(string By, string Dimension, int MinX, int MaxX, int MinZ, int MaxZ, string Ground, string? Water);
public record Marker(int Id, string Name, string Description, string Dimension, int X, int Y, int Z, string Author, string Audience, string[] Recipients);
public record AtlasData(AtlasPlayer[] Players, Region[] Regions, List<Marker> Markers);

public static class Atlas
{
    static readonly string[] Dimensions = ["minecraft:overworld", "minecraft:the_nether", "minecraft:the_end"];
    public record MarkerBody(int? Id, string? Name, string? Description, string? Dimension, int X, int Y, int Z, string? Audience, string[]? Recipients);
    public record IdBody(int Id);
    public record SettingsBody(bool Visible, bool Explore);

    static bool Sees(Marker m, string nick) =>
        m.Audience == "public" || Store.Same(m.Author, nick) || m.Audience == "selected" && m.Recipients.Any(r => Store.Same(r, nick));

    public static void Map(RouteGroupBuilder signed, Store store)
    {
        var data = store.Atlas;
        int next = data.Markers.Select(m => m.Id).DefaultIfEmpty().Max();
        object Preferences(Account a) => new { visible = a.Visible ? 1 : 0, explore = a.Explore ? 1 : 0 };

        signed.MapGet("/api/atlas/roster", () =>
        {
            lock (store) return Results.Json(new { players = store.Accounts.Select(a => new { nick = a.Nick, skin = a.Skin }).ToArray() });
        });

        signed.MapGet("/api/atlas/state", (HttpContext c, string? dimension, int? minx, int? maxx, int? minz, int? maxz) =>
        {
            var me = Program.Who(c);
            if (!Dimensions.Contains(dimension)) return Program.Error(400, "Неизвестное измерение.");
            if (minx is not { } x1 || maxx is not { } x2 || minz is not { } z1 || maxz is not { } z2 || x1 > x2 || z1 > z2)
                return Program.Error(400, "Некорректные границы карты.");
            lock (store)
            {
                var markers = data.Markers.Where(m => m.Dimension == dimension && Sees(m, me.Nick)).Select(m => new
                {
                    id = m.Id, name = m.Name, description = m.Description, dimension = m.Dimension, x = m.X, y = m.Y, z = m.Z,
                    author = m.Author, audience = m.Audience, editable = Store.Same(m.Author, me.Nick),
                    // Only the author learns who else a marker is addressed to.
                    recipients = Store.Same(m.Author, me.Nick) ? m.Recipients : []
                }).ToArray();
                // Tiles of regions explored by the caller or by players who share their exploration.
                var seen = new HashSet<(int, int)>();
                var tiles = new List<object>();
                foreach (var r in data.Regions.Where(r => r.Dimension == dimension && (Store.Same(r.By, me.Nick) || store.Find(r.By)?.Explore == true)))
                    for (int cz = Math.Max(z1, r.MinZ); cz <= Math.Min(z2, r.MaxZ); cz++)
                        for (int cx = Math.Max(x1, r.MinX); cx <= Math.Min(x2, r.MaxX); cx++)
                            if (seen.Add((cx, cz))) tiles.Add(new { cx, cz, colors = Colors(r, cx, cz) });
                var players = store.Accounts.Where(a => a.Visible && a.Dimension == dimension)
                    .Select(a => new { nick = a.Nick, x = a.X, z = a.Z, skin = a.Skin }).ToArray();
                return Results.Json(new { nick = me.Nick, markers, preferences = Preferences(me), tiles, players });
            }
        });

        signed.MapPost("/api/atlas/marker", (HttpContext c, MarkerBody b) =>
        {
            var me = Program.Who(c);
            var name = b.Name?.Trim() ?? "";
            var description = b.Description?.Trim() ?? "";
            if (name.Length is 0 or > 32) return Program.Error(400, "Название метки: от 1 до 32 символов.");
            if (description.Length > 160) return Program.Error(400, "Описание метки: до 160 символов.");
            if (!Dimensions.Contains(b.Dimension)) return Program.Error(400, "Неизвестное измерение.");
            if (Math.Abs(b.X) > 30_000_000 || Math.Abs(b.Z) > 30_000_000 || b.Y is < -64 or > 320) return Program.Error(400, "Координаты за пределами мира.");
            if (b.Audience is not ("private" or "public" or "selected")) return Program.Error(400, "Выбери, кому видна метка.");
            // Recipients are kept lower-cased, as the launcher keeps its ticks.
            var recipients = b.Audience == "selected" ? (b.Recipients ?? []).Select(r => r.Trim().ToLowerInvariant()).Distinct().ToArray() : [];
            if (b.Audience == "selected" && recipients.Length == 0) return Program.Error(400, "Выбери хотя бы одного игрока.");
            if (recipients.FirstOrDefault(r => store.Find(r) is null) is { } unknown) return Program.Error(400, $"Игрок {unknown} не найден.");
            lock (store)
            {
                var old = b.Id is { } id ? data.Markers.FirstOrDefault(m => m.Id == id) : null;
                if (b.Id is not null && old is null) return Program.Error(404, "Метка не найдена.");
                if (old is not null && !Store.Same(old.Author, me.Nick)) return Program.Error(403, "Изменить метку может только её автор.");
                var marker = new Marker(old?.Id ?? ++next, name, description, b.Dimension!, b.X, b.Y, b.Z, me.Nick, b.Audience, recipients);
                if (old is not null) data.Markers[data.Markers.IndexOf(old)] = marker; else data.Markers.Add(marker);
                return Results.Json(new { id = marker.Id });
            }
        });

        signed.MapPost("/api/atlas/delete", (HttpContext c, IdBody b) =>
        {
            lock (store)
            {
                var marker = data.Markers.FirstOrDefault(m => m.Id == b.Id);
                if (marker is null) return Program.Error(404, "Метка не найдена.");
                if (!Store.Same(marker.Author, Program.Who(c).Nick)) return Program.Error(403, "Удалить метку может только её автор.");
                data.Markers.Remove(marker);
                return Results.Json(new { });
            }
        });

        signed.MapPost("/api/atlas/settings", (HttpContext c, SettingsBody b) =>
        {
            var me = Program.Who(c);
            lock (store) { me.Visible = b.Visible; me.Explore = b.Explore; return Results.Json(Preferences(me)); }
        });
    }

    /// <summary>256 colours, row by row: a winding river (when the region has water) on shaded ground.</summary>
    static string Colors(Region r, int cx, int cz)
    {
        var text = new StringBuilder(256 * 6);
        for (int lz = 0; lz < 16; lz++)
            for (int lx = 0; lx < 16; lx++)
            {
                int x = cx * 16 + lx, z = cz * 16 + lz;
                bool water = r.Water is not null && Math.Abs(x + 25 * Math.Sin(z / 22.0)) < 8;
                int colour = Convert.ToInt32(water ? r.Water : r.Ground, 16), shade = ((x * 73 ^ z * 151) & 7) * 3 - 10;
                int Channel(int shift) => Math.Clamp((colour >> shift & 255) + shade, 0, 255) << shift;
                text.Append((Channel(16) | Channel(8) | Channel(0)).ToString("x6"));
            }
        return text.ToString();
    }
}
