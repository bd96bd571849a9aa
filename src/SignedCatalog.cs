/*
 * Turns the catalog envelope from the site into a checked Catalog. The envelope JSON supplies the
 * catalog text and a Base64 signature. The signature is verified against the embedded public key
 * over the UTF-8 bytes of that exact text, and only then is the text deserialized and its fields
 * checked. Parse and check failures reach the player as InvalidDataException with a readable
 * message.
 */
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace Ixvonor.Launcher;

/// <summary>Reads the catalog envelope: ECDSA P-256 with SHA-256 over the catalog text.</summary>
public static class SignedCatalog
{
    const string PublicKey = "MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAEprnJGsV6qpENnS62+VdI8wYYejKByVa2p2XlFQCmN13CMk2h3Uie+VPQXA2/21fzRtiC90gtjw7eyC2TLsfJRQ==";

    record Envelope(string Catalog, string Signature);

    public static Catalog Read(string envelope)
    {
        Envelope signed;
        byte[] signature;
        try
        {
            signed = JsonSerializer.Deserialize<Envelope>(envelope, Api.Json) ?? throw new InvalidDataException();
            // Decoding the signature sits inside the try, so malformed Base64 or a missing field
            // is reported as a damaged catalog.
            signature = Convert.FromBase64String(signed.Signature);
        }
        catch (Exception e) when (e is JsonException or FormatException or ArgumentNullException)
        {
            throw new InvalidDataException("Каталог сборок повреждён.");
        }
        using var key = ECDsa.Create();
        key.ImportSubjectPublicKeyInfo(Convert.FromBase64String(PublicKey), out _);
        // The signature is checked over the text before it is parsed, so no field of an unsigned
        // catalog is ever read. VerifyData expects the IEEE P1363 form here: r followed by s, 64
        // bytes for P-256.
        if (signed.Catalog is null || !key.VerifyData(Encoding.UTF8.GetBytes(signed.Catalog), signature, HashAlgorithmName.SHA256))
            throw new InvalidDataException("Подпись каталога сборок не совпала.");
        Catalog catalog;
        try { catalog = JsonSerializer.Deserialize<Catalog>(signed.Catalog, Api.Json) ?? throw new InvalidDataException(); }
        catch (JsonException) { throw new InvalidDataException("Каталог сборок повреждён."); }
        Check(catalog);
        return catalog;
    }

    static void Check(Catalog c)
    {
        if (c.Schema != 1) throw new InvalidDataException("Неизвестная версия каталога. Обнови лаунчер.");
        // ExeSha256 must be 64 lowercase hex digits, the same form that Hash produces.
        if (c.Launcher is null || !Version.TryParse(c.Launcher.Version, out _) || !Regex.IsMatch(c.Launcher.ExeSha256 ?? "", "^[a-f0-9]{64}$"))
            throw new InvalidDataException("Некорректная версия лаунчера в каталоге.");
        Download.Validate(c.Launcher.Url, c.Launcher.Sha256, c.Launcher.Size);
        var ids = new HashSet<string>();
        foreach (var b in c.Builds ?? throw new InvalidDataException("Каталог сборок повреждён."))
        {
            // An id must be 1 to 40 characters of lowercase letters, digits and hyphens, and must
            // be unique; ids.Add returns false on a duplicate.
            if (!Regex.IsMatch(b.Id ?? "", "^[a-z0-9-]{1,40}$") || !ids.Add(b.Id!) || b.Java is null || b.Files is null)
                throw new InvalidDataException("Некорректная сборка в каталоге.");
            Download.Validate(b.Java.Url, b.Java.Sha256, b.Java.Size);
            foreach (var f in b.Files)
            {
                // The resolved path is discarded; the call is here only to throw for a file path
                // that is rooted or climbs out of Home.
                Paths.Safe(Paths.Home, f.Path);
                Download.Validate(f.Url, f.Sha256, f.Size);
            }
            GamePreferences.ValidateCatalog(b);
        }
    }
}
