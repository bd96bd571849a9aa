/*
 * Drives the site fixture through Api, which returns a JSON element on success and otherwise
 * throws ApiException carrying the HTTP status and the site's message. It covers sign-in and
 * sign-out, error mapping, the signed catalog with a download, skin upload, and marker audience.
 * Each step uses the token of the account it signed in as.
 */
using System.Text.Json;

namespace Ixvonor.Launcher.Tests;

/// <summary>The stand-in site through the launcher's own classes.</summary>
[Collection("site")]
public class SiteTests(SiteFixture site)
{
    /// <summary>
    /// Returns the thrown exception so the caller can check its Status and Message.
    /// </summary>
    static async Task<ApiException> Refused(Func<Task> call) => await Assert.ThrowsAsync<ApiException>(call);

    [Fact]
    public async Task SignInByNickOrMailAndRefusals()
    {
        // The mail matches regardless of letter case and yields the account's nick.
        var login = await Api.Call("/api/launcher/login", new { login = "BUILDER@ixvonor.example", password = "stone-42" });
        Assert.Equal("Builder_1", login.GetProperty("nick").GetString());
        // The token is at least 32 lowercase hex characters.
        Assert.Matches("^[a-f0-9]{32,}$", login.GetProperty("token").GetString());
        var wrong = await Refused(() => Api.Call("/api/launcher/login", new { login = "Builder_1", password = "nope" }));
        Assert.Equal((401, "Неверный ник, почта или пароль."), (wrong.Status, wrong.Message));
        Assert.Equal(400, (await Refused(() => Api.Call("/api/launcher/login", new { login = "", password = "x" }))).Status);
    }

    // Login_Click tells a site without the launcher API by the JsonException of a non-JSON answer.
    [Fact]
    public async Task ApiMapsErrorsAndNonJsonAnswers()
    {
        var missing = await Refused(() => Api.Call("/files/nothing.jar", null));
        Assert.Equal((404, "Файл не найден."), (missing.Status, missing.Message));
        // This path is a real jar, so a successful answer whose body is not JSON makes the parser
        // throw.
        await Assert.ThrowsAnyAsync<JsonException>(() => Api.Call("/files/libraries/fabric-loader.jar", null));
    }

    [Fact]
    public async Task MeThenRefusedAfterSignOut()
    {
        var token = await site.SignIn(SiteFixture.Miner);
        Assert.Equal("Miner_3", (await Api.Call("/api/launcher/me", null, token)).GetProperty("nick").GetString());
        // Sign-out ends the token. A later call with it gets 401, and so does a call with no token
        // at all.
        await Api.Call("/api/launcher/logout", new { }, token);
        var e = await Refused(() => Api.Call("/api/launcher/me", null, token));
        Assert.Equal(401, e.Status);
        Assert.False(string.IsNullOrEmpty(e.Message));
        Assert.Equal(401, (await Refused(() => Api.Call("/api/launcher/me", null))).Status);
    }

    [Fact]
    public async Task CatalogIsSignedAndItsFilesDownload()
    {
        var catalog = await site.Catalog();
        // The catalog states the same launcher version as this build.
        Assert.Equal(BuildInfo.Version, catalog.Launcher.Version);
        var build = catalog.Builds.Single(b => b.Id == "ixvonor");
        Assert.Equal(2, build.Shaders!.Length);
        var chosen = new GamePreferences { Shader = "soft", Acceleration = true }.Selected(build);
        // zoom comes from the catalog's defaults, and shader plus acceleration add ggtu and iris.
        // The list is sorted by id.
        Assert.Equal(["ggtu", "iris", "zoom"], chosen);
        var file = build.Files[0];
        var path = Path.Combine(TestEnvironment.Temp(), file.Path);
        // The download is checked against the catalog's size and SHA-256, with no progress sink
        // and the default cancellation token.
        await Download.FileAsync(file.Url, path, file.Sha256, file.Size, null, default);
        Assert.Equal(file.Size, new FileInfo(path).Length);
    }

    [Fact]
    public async Task SkinUploadIsServedAndNamed()
    {
        var token = await site.SignIn(SiteFixture.Wanderer);
        var png = File.ReadAllBytes(Path.Combine(AppContext.BaseDirectory, "skin.png"));
        await Api.Call("/api/launcher/skin", new { skin = Convert.ToBase64String(png), model = "slim" }, token);
        var me = await Api.Call("/api/launcher/me", null, token);
        Assert.Equal("slim", me.GetProperty("skin_model").GetString());
        var path = me.GetProperty("skin").GetString()!;
        // Skins are stored under a 32-hex-character name, and the file fetched by this path is the
        // uploaded PNG.
        Assert.Matches("^/skins/[a-f0-9]{32}\\.png$", path);
        Assert.Equal(png, await Api.Skin(path));
        var roster = await Api.Call("/api/atlas/roster", null, token);
        // The roster gives the skin as the bare name, which expands to the same path.
        Assert.Contains(roster.GetProperty("players").EnumerateArray(), p => p.GetProperty("nick").GetString() == "Wanderer_2" && $"/skins/{p.GetProperty("skin").GetString()}.png" == path);
        // A different payload with the unknown model "wide" is refused with 400.
        Assert.Equal(400, (await Refused(() => Api.Call("/api/launcher/skin", new { skin = "bm90IGEgcG5n", model = "wide" }, token))).Status);
    }

    [Fact]
    public async Task MarkersKeepTheirAudience()
    {
        var (author, other) = (await site.SignIn(SiteFixture.Builder), await site.SignIn(SiteFixture.Wanderer));
        // A null id creates a marker, and an existing id edits it. The recipient is written in
        // lower case yet still matches Wanderer_2.
        async Task<int> Save(int? id, string name, string audience, string token) => (await Api.Call("/api/atlas/marker", new
        {
            id, name, description = "", dimension = "minecraft:overworld", x = 5, y = 64, z = 7, audience, recipients = new[] { "wanderer_2" }
        }, token)).GetProperty("id").GetInt32();
        await Save(null, "Тайник", "private", author);
        var shared = await Save(null, "Для друга", "selected", author);
        // x and z each span -1..1, which is 3 × 3, the nine tiles checked below.
        var state = await Api.Call("/api/atlas/state?dimension=minecraft%3Aoverworld&minx=-1&maxx=1&minz=-1&maxz=1", null, other);
        var seen = JsonSerializer.Deserialize<List<AtlasMarker>>(state.GetProperty("markers"), Api.Json)!;
        Assert.DoesNotContain(seen, m => m.Name == "Тайник");
        // The selected marker reaches its recipient read-only, and the private one does not.
        Assert.Contains(seen, m => m.Id == shared && m.Author == "Builder_1" && !m.Editable);
        Assert.Equal(9, state.GetProperty("tiles").GetArrayLength());
        // Editing another account's marker is refused with 403.
        var e = await Refused(() => Save(shared, "Моё", "public", other));
        Assert.Equal(403, e.Status);
    }
}
