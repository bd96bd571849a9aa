/*
 * Wraps the community site's HTTP endpoints around one shared HttpClient with a 30-second timeout
 * and a base address taken from the environment. Send builds a GET when there is no body and a
 * JSON POST when there is one, and adds a bearer token when one is given. Any non-success reply
 * becomes an ApiException that carries the status and the site's error text. Call parses the reply
 * into a detached JsonElement, CatalogEnvelope returns the raw catalog text for signature
 * checking, and Skin reads a body of at most 1 MB into a byte array.
 */
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;

namespace Ixvonor.Launcher;

public sealed class ApiException(int status, string message) : Exception(message)
{
    public int Status { get; } = status;
}

/// <summary>Every call to the community site; the base address comes from IXVONOR_SITE.</summary>
public static class Api
{
    /// <summary>
    /// Web defaults mean camelCase names and case-insensitive reading; SignedCatalog deserializes
    /// with these same options.
    /// </summary>
    public static JsonSerializerOptions Json { get; } = new(JsonSerializerDefaults.Web);

    static readonly HttpClient client = new()
    {
        BaseAddress = new Uri(Environment.GetEnvironmentVariable("IXVONOR_SITE") is { Length: > 0 } site ? site : "https://ixvonor.example"),
        Timeout = TimeSpan.FromSeconds(30)
    };

    /// <summary>
    /// On success the caller owns the response and must dispose it; on failure it is disposed here
    /// before the exception is thrown.
    /// </summary>
    static async Task<HttpResponseMessage> Send(string path, object? body, string? token, CancellationToken ct)
    {
        using var request = new HttpRequestMessage(body is null ? HttpMethod.Get : HttpMethod.Post, path);
        if (body is not null) request.Content = new StringContent(JsonSerializer.Serialize(body, Json), Encoding.UTF8, "application/json");
        if (token is not null) request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
        var response = await client.SendAsync(request, ct);
        if (response.IsSuccessStatusCode) return response;
        using (response)
        {
            var text = await response.Content.ReadAsStringAsync(ct);
            string? message = null;
            try
            {
                using var error = JsonDocument.Parse(text);
                // Only a JSON object with a string property "error" supplies the message; any
                // other JSON, or text that is not JSON, falls back to the generic status message
                // below.
                if (error.RootElement.ValueKind == JsonValueKind.Object && error.RootElement.TryGetProperty("error", out var e) && e.ValueKind == JsonValueKind.String)
                    message = e.GetString();
            }
            catch (JsonException) { }
            throw new ApiException((int)response.StatusCode, message ?? $"Сайт ответил ошибкой {(int)response.StatusCode}. Попробуй позже.");
        }
    }

    public static async Task<JsonElement> Call(string path, object? body, string? token = null, CancellationToken ct = default)
    {
        using var response = await Send(path, body, token, ct);
        using var document = JsonDocument.Parse(await response.Content.ReadAsStringAsync(ct));
        // Clone copies the root out of the document, so the element stays usable after the
        // document is disposed at the end of this method.
        return document.RootElement.Clone();
    }

    public static async Task<string> CatalogEnvelope(CancellationToken ct)
    {
        using var response = await Send("/api/launcher/catalog", null, null, ct);
        return await response.Content.ReadAsStringAsync(ct);
    }

    public static async Task<byte[]> Skin(string path)
    {
        using var response = await Send(path, null, null, default);
        using var stream = await response.Content.ReadAsStreamAsync();
        using var buffer = new MemoryStream();
        var chunk = new byte[81920];
        for (int read; (read = await stream.ReadAsync(chunk)) > 0;)
        {
            // The size is checked before each write, so the limit is exact: a body of 1,048,576
            // bytes passes, and one more byte throws.
            if (buffer.Length + read > 1024 * 1024) throw new InvalidDataException("Скин больше 1 МБ.");
            buffer.Write(chunk, 0, read);
        }
        return buffer.ToArray();
    }
}
