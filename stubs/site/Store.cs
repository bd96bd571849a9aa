// Stand-in for the site's accounts, sign-in sessions, skins and launch tickets. Accounts (with plain-text
// passwords: this is a stand-in) and Atlas data come from data/*.json; everything else lives in memory.
using System.Security.Cryptography;
using System.Text.Json;

namespace Ixvonor.Site;

public sealed class Account
{
    public string Nick { get; init; } = "";
    public string Email { get; init; } = "";
    public string Password { get; init; } = "";
    public string? Skin { get; set; }
    public string Model { get; set; } = "wide";
    // Atlas: where the player stands and what they share.
    public string Dimension { get; set; } = "minecraft:overworld";
    public int X { get; set; }
    public int Z { get; set; }
    public bool Visible { get; set; }
    public bool Explore { get; set; }
}

public sealed class Store
{
    static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);
    record AccountsFile(Account[] Accounts);
    public record Session(string Token, Account Account);

    public Account[] Accounts { get; }
    public AtlasData Atlas { get; }
    readonly Dictionary<string, Account> tokens = [];
    readonly Dictionary<string, byte[]> skins = [];

    public Store(string data)
    {
        Accounts = JsonSerializer.Deserialize<AccountsFile>(File.ReadAllText(Path.Combine(data, "accounts.json")), Json)!.Accounts;
        Atlas = JsonSerializer.Deserialize<AtlasData>(File.ReadAllText(Path.Combine(data, "atlas.json")), Json)!;
        foreach (var p in Atlas.Players)
            if (Find(p.Nick) is { } a) { a.Dimension = p.Dimension; a.X = p.X; a.Z = p.Z; a.Visible = p.Visible; a.Explore = p.Explore; }
    }

    public static string Random() => Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(24));
    public static bool Same(string a, string b) => string.Equals(a, b, StringComparison.OrdinalIgnoreCase);
    public Account? Find(string nick) => Accounts.FirstOrDefault(a => Same(a.Nick, nick));

    public Session? SignIn(string login, string password)
    {
        var account = Accounts.FirstOrDefault(a => Same(a.Nick, login) || Same(a.Email, login));
        if (account is null || account.Password != password) return null;
        var token = Random();
        lock (this) tokens[token] = account;
        return new(token, account);
    }

    public Account? ByToken(string token) { lock (this) return tokens.GetValueOrDefault(token); }
    public void SignOut(string token) { lock (this) tokens.Remove(token); }

    public void SetSkin(Account a, byte[] png, string model)
    {
        // The key is the first 16 bytes of the PNG's SHA-256: 32 lowercase hex characters.
        var key = Convert.ToHexStringLower(SHA256.HashData(png)[..16]);
        lock (this) { skins[key] = png; a.Skin = key; a.Model = model; }
    }

    public byte[]? Skin(string key) { lock (this) return skins.GetValueOrDefault(key); }

    public static object Ticket() => new { ticket = Random(), session = Random() };
}
