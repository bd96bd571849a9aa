/*
 * Produces 8 by 8 head icons from player skins for the atlas. Key turns a player JSON object into
 * a skin hash or "default"; Get returns a task per key from a cache, downloading through Api.Skin
 * and cropping the face. Failed loads fall back to the bundled default head.
 */
using System.IO;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
namespace Ixvonor.Launcher;

static class AtlasHeads
{
    public static BitmapSource Default { get; } = Compose(new BitmapImage(
        new Uri("pack://application:,,,/Assets/default-skin.png")));

    static readonly Dictionary<string, Task<BitmapSource>> cache = new();
    /// <summary>
    /// Accepts only 32 lowercase hex characters; anything else, a missing property or a non-string
    /// maps to "default".
    /// </summary>
    public static string Key(JsonElement player) =>
        player.TryGetProperty("skin", out var skin) && skin.ValueKind == JsonValueKind.String &&
        Regex.IsMatch(skin.GetString()!, "^[a-f0-9]{32}$") ? skin.GetString()! : "default";
    public static Task<BitmapSource> Get(string key)
    {
        if (key == "default") return Task.FromResult(Default);
        // Storing the task rather than the bitmap lets concurrent requests for one key share a
        // single download.
        if (cache.TryGetValue(key, out var task)) return task;
        // At 256 entries the whole cache is dropped rather than evicting single keys.
        if (cache.Count >= 256) cache.Clear();
        return cache[key] = Load(key);
    }
    static async Task<BitmapSource> Load(string key)
    {
        try
        {
            using var stream = new MemoryStream(await Api.Skin($"/skins/{key}.png"));
            return Compose(new PngBitmapDecoder(stream, BitmapCreateOptions.PreservePixelFormat, BitmapCacheOption.OnLoad).Frames[0]);
        }
        catch { return Default; }
    }
    static BitmapSource Compose(BitmapSource skin)
    {
        // Accepts both the 64 by 32 and 64 by 64 layouts, whose head areas share coordinates.
        if (skin.PixelWidth != 64 || skin.PixelHeight is not (32 or 64)) throw new InvalidDataException("Invalid skin size");
        var visual = new DrawingVisual();
        using (var draw = visual.RenderOpen())
        {
            draw.DrawImage(new CroppedBitmap(skin, new Int32Rect(8, 8, 8, 8)), new Rect(0, 0, 8, 8));
            // The overlay layer at x 40 is drawn over the base face at x 8, keeping transparent
            // overlay pixels.
            draw.DrawImage(new CroppedBitmap(skin, new Int32Rect(40, 8, 8, 8)), new Rect(0, 0, 8, 8));
        }
        var bitmap = new RenderTargetBitmap(8, 8, 96, 96, PixelFormats.Pbgra32);
        bitmap.Render(visual);
        // Freezing makes the bitmap usable from threads other than the one that rendered it.
        bitmap.Freeze();
        return bitmap;
    }
}
