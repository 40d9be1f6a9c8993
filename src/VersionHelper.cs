using System.Net.Http;
using System.Text.Json;

namespace EmoDownloader;

/// <summary>
/// Reads the version list from the download server.
/// </summary>
public static class VersionHelper
{
    /// <summary>
    /// The download server's address: the environment variable EMO_SERVER_URL, else
    /// http://localhost:8000/. Read on every use.
    /// </summary>
    public static string ServerUrl =>
        Environment.GetEnvironmentVariable("EMO_SERVER_URL") ?? "http://localhost:8000/";

    /// <summary>
    /// Returns the server's versions, newest first as the server lists them, or an empty list
    /// when the fetch fails.
    /// </summary>
    public static List<string> FetchVersions()
    {
        try
        {
            using var client = new HttpClient();
            string json = client.GetStringAsync(ServerUrl + "versions.json").GetAwaiter().GetResult();
            return JsonSerializer.Deserialize<List<string>>(json) ?? new List<string>();
        }
        catch (Exception)
        {
            return new List<string>();
        }
    }
}
