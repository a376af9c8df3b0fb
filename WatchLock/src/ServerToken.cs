using System.Text.Json;

namespace WatchLock;

/// <summary>Reads the activation server's reply body.</summary>
internal static class ServerToken
{
    /// <summary>
    /// The reply as a JSON document, or null when the body is not a JSON object, which the caller
    /// treats as a failed request.
    /// </summary>
    internal static JsonDocument? ExtractResponse(string body)
    {
        try
        {
            var document = JsonDocument.Parse(body);
            if (document.RootElement.ValueKind == JsonValueKind.Object)
                return document;
            document.Dispose();
        }
        catch (JsonException)
        {
        }
        return null;
    }
}
