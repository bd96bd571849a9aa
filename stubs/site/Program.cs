// Stand-in for the community site: the launcher API, skins, launch tickets, the Atlas and the signed
// catalog with the files it lists. Start: dotnet bin/Debug/net10.0/Site.dll --urls http://127.0.0.1:5080
using System.Reflection;
using System.Text.Encodings.Web;
using System.Text.Unicode;

namespace Ixvonor.Site;

public static class Program
{
    public record LoginBody(string? Login, string? Password);
    public record SkinBody(string? Skin, string? Model);
    public record TicketBody(string? Server);

    public static IResult Error(int status, string message) => Results.Json(new { error = message }, statusCode: status);
    public static Account Who(HttpContext c) => (Account)c.Items["account"]!;

    public static void Main(string[] args)
    {
        var meta = typeof(Program).Assembly.GetCustomAttributes<AssemblyMetadataAttribute>().ToDictionary(a => a.Key, a => a.Value!);
        var root = meta["Root"];
        var store = new Store(Path.Combine(root, "data"));
        var publisher = new Publisher(root, meta["Game"]);

        var builder = WebApplication.CreateBuilder(new WebApplicationOptions { Args = args, ContentRootPath = root });
        builder.Logging.AddFilter("Microsoft.AspNetCore", LogLevel.Warning);
        builder.Services.ConfigureHttpJsonOptions(o => o.SerializerOptions.Encoder = JavaScriptEncoder.Create(UnicodeRanges.All));
        var app = builder.Build();
        // Any error answer without a body (bad JSON, unknown route) still gets a Russian "error".
        app.UseStatusCodePages(async c =>
        {
            var status = c.HttpContext.Response.StatusCode;
            await Error(status, status == 404 ? "Не найдено." : "Некорректный запрос.").ExecuteAsync(c.HttpContext);
        });

        app.MapGet("/api/launcher/catalog", (HttpRequest r) => Results.Text(publisher.Envelope($"{r.Scheme}://{r.Host}"), "application/json"));
        app.MapGet("/files/{**path}", (string path) =>
            publisher.Files.TryGetValue(path, out var bytes) ? Results.Bytes(bytes, "application/octet-stream") : Error(404, "Файл не найден."));
        app.MapGet("/skins/{name}", (string name) =>
            name.EndsWith(".png") && store.Skin(name[..^4]) is { } png ? Results.Bytes(png, "image/png") : Error(404, "Скин не найден."));

        app.MapPost("/api/launcher/login", (LoginBody b) =>
        {
            if (string.IsNullOrWhiteSpace(b.Login) || string.IsNullOrEmpty(b.Password)) return Error(400, "Введи ник или почту и пароль.");
            return store.SignIn(b.Login.Trim(), b.Password) is { } s ? Results.Json(new { token = s.Token, nick = s.Account.Nick })
                : Error(401, "Неверный ник, почта или пароль.");
        });

        // Every endpoint below needs "Authorization: Bearer <token>".
        var signed = app.MapGroup("").AddEndpointFilter(async (c, next) =>
        {
            var header = c.HttpContext.Request.Headers.Authorization.ToString();
            if (!header.StartsWith("Bearer ")) return Error(401, "Войди в аккаунт.");
            if (store.ByToken(header[7..].Trim()) is not { } account) return Error(401, "Вход устарел. Войди снова.");
            c.HttpContext.Items["account"] = account;
            return await next(c);
        });
        signed.MapGet("/api/launcher/me", (HttpContext c) =>
        {
            var a = Who(c);
            lock (store) return Results.Json(new { nick = a.Nick, skin = a.Skin is null ? null : $"/skins/{a.Skin}.png", skin_model = a.Model });
        });
        signed.MapPost("/api/launcher/logout", (HttpContext c) =>
        {
            store.SignOut(c.Request.Headers.Authorization.ToString()[7..].Trim());
            return Results.Json(new { });
        });
        signed.MapPost("/api/launcher/skin", (HttpContext c, SkinBody b) =>
        {
            if (b.Model is not ("wide" or "slim")) return Error(400, "Модель скина: wide или slim.");
            byte[] png;
            try { png = Convert.FromBase64String(b.Skin ?? ""); }
            catch (FormatException) { return Error(400, "Скин должен быть PNG в base64."); }
            if (png.Length > 1024 * 1024) return Error(400, "Скин больше 1 МБ.");
            if (png.Length < 24 || !png.AsSpan(0, 8).SequenceEqual(Signature) || !png.AsSpan(12, 4).SequenceEqual("IHDR"u8))
                return Error(400, "Нужен PNG-файл.");
            if (Big(png, 16) != 64 || Big(png, 20) is not (32 or 64)) return Error(400, "Размер скина: 64×64 или 64×32.");
            store.SetSkin(Who(c), png, b.Model);
            return Results.Json(new { });
        });
        signed.MapPost("/api/launcher/ticket", (HttpContext c, TicketBody b) =>
            string.IsNullOrWhiteSpace(b.Server) ? Error(400, "Не указан сервер.")
                : Results.Json(Store.Ticket()));
        Atlas.Map(signed, store);

        app.Run();
    }

    static readonly byte[] Signature = [137, 80, 78, 71, 13, 10, 26, 10];
    static int Big(byte[] b, int at) => b[at] << 24 | b[at + 1] << 16 | b[at + 2] << 8 | b[at + 3];
}
