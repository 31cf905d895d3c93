/*
 * Keeps a local cache of imported gists under one root folder, with a library.json manifest
 * listing each bookmark. AddOrRefresh checks the input through ParseId, downloads the metadata and
 * any clipped file bodies through Fetch, writes each file to a hashed path from FilePath beside a
 * .remote copy, and then rewrites the manifest through Save. Items mirrors the manifest after the
 * constructor loads it and after every Save.
 */
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace WorldClient.EditorServices;

/// <summary>An imported GitHub gist bookmark.</summary>
public sealed record GistBookmark(string Id, string Description, string[] Files);

/// <summary>Stores and synchronizes GitHub gist imports.</summary>
public sealed class GistLibrary
{
    private readonly string root;
    private readonly HttpClient http;
    public List<GistBookmark> Items { get; private set; } = new();

    public GistLibrary(string root, HttpClient? http = null)
    {
        this.root = Path.GetFullPath(root);
        this.http = http ?? new HttpClient { Timeout = TimeSpan.FromSeconds(30) };
        // GitHub's API rejects requests that carry no User-Agent header.
        this.http.DefaultRequestHeaders.UserAgent.ParseAdd("WorldClient-Gists/1.0");
        Directory.CreateDirectory(root);
        string manifest = Path.Combine(root, "library.json");
        if (File.Exists(manifest))
        {
            // A manifest holding JSON null yields an empty list, and malformed JSON throws out of
            // the constructor.
            var loaded = JsonSerializer.Deserialize<List<GistBookmark>>(File.ReadAllText(manifest));
            Items = loaded ?? new();
        }
    }

    /// <summary>Accepts a full gist URL or plain ID.</summary>
    public static string ParseId(string input)
    {
        string value = input.Trim();
        if (Uri.TryCreate(value, UriKind.Absolute, out var uri))
        {
            // Only https on exactly gist.github.com with the default port is accepted.
            if (uri.Scheme != "https" || uri.Host != "gist.github.com" || !uri.IsDefaultPort)
                throw new ArgumentException("Enter a gist.github.com URL or a gist ID.");
            var parts = uri.AbsolutePath.Split('/', StringSplitOptions.RemoveEmptyEntries);
            value = parts.Length == 1 ? parts[0] : parts.Length >= 2 ? parts[1] : "";
        }
        if (!Regex.IsMatch(value, @"^[0-9a-fA-F]{5,64}$"))
            throw new ArgumentException("That is not a valid GitHub gist ID.");
        // Lowercasing means "ABC12" and "abc12" share one folder and one bookmark.
        return value.ToLowerInvariant();
    }

    public string FilePath(string id, string filename)
    {
        // The id is checked again here so it cannot carry path separators.
        string safeId = ParseId(id);
        // Any gist filename, including one with slashes or dots, becomes 64 hex characters plus
        // ".lua", which keeps every file inside the id folder.
        string safeName = Convert.ToHexString(System.Security.Cryptography.SHA256
            .HashData(Encoding.UTF8.GetBytes(filename))) + ".lua";
        return Path.Combine(root, safeId, safeName);
    }

    private void Save(List<GistBookmark> next)
    {
        string manifest = Path.Combine(root, "library.json");
        // The manifest is written to a temp file and then moved over the old one, so an
        // interrupted write leaves the previous library.json in place.
        File.WriteAllText(manifest + ".tmp", JsonSerializer.Serialize(next));
        File.Move(manifest + ".tmp", manifest, true);
        Items = next;
    }

    /// <summary>
    /// Only the manifest entry is dropped, and the cached files stay on disk.
    /// </summary>
    public void Remove(string id) => Save(Items.Where(i => i.Id != id).ToList());

    private async Task<string> Fetch(string url)
    {
        // Reading headers first lets the body stream, so the size cap applies before the whole
        // body is held.
        using var response = await http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead);
        if (!response.IsSuccessStatusCode)
            throw new IOException($"GitHub returned {(int)response.StatusCode}. Check the gist URL and try again later if rate limited.");
        await using var stream = await response.Content.ReadAsStreamAsync();
        using var buffer = new MemoryStream();
        byte[] chunk = new byte[8192];
        // This gives the body read its own 30-second budget.
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(30));
        int read;
        while ((read = await stream.ReadAsync(chunk, timeout.Token)) > 0)
        {
            // The check runs before each write, so the buffer never grows past 8 MiB.
            if (buffer.Length + read > 8_388_608)
                throw new IOException("This gist is too large to open in the editor (8 MB limit).");
            buffer.Write(chunk, 0, read);
        }
        return Encoding.UTF8.GetString(buffer.ToArray());
    }

    /// <summary>Downloads/syncs a gist. Local edits aside from unchanged cache are preserved.</summary>
    public async Task<GistBookmark> AddOrRefresh(string input)
    {
        string id = ParseId(input);
        string metadata = await Fetch("https://api.github.com/gists/" + id);
        using var json = JsonDocument.Parse(metadata);
        var data = json.RootElement;
        // Gists whose file list the API clipped are rejected rather than imported in part.
        if (data.TryGetProperty("truncated", out var truncated) && truncated.GetBoolean())
            throw new IOException("The gist contains too many files to import completely.");

        var files = new Dictionary<string, string>();
        long total = 0;
        foreach (var property in data.GetProperty("files").EnumerateObject())
        {
            var file = property.Value;
            // Missing or null content becomes an empty string.
            string content = file.TryGetProperty("content", out var raw) ? raw.GetString() ?? "" : "";
            if (file.TryGetProperty("truncated", out var clipped) && clipped.GetBoolean())
            {
                var contentUrl = new Uri(file.GetProperty("raw_url").GetString()!);
                // Clipped bodies are fetched only from https gist.githubusercontent.com on the
                // default port.
                if (contentUrl.Scheme != "https" || contentUrl.Host != "gist.githubusercontent.com" || !contentUrl.IsDefaultPort)
                    throw new IOException("Unexpected gist content URL.");
                content = await Fetch(contentUrl.AbsoluteUri);
            }
            // This caps the combined size of all files, beyond the per-download cap in Fetch.
            total += Encoding.UTF8.GetByteCount(content);
            if (total > 8_388_608) throw new IOException("This gist exceeds the 8 MB limit.");
            files.Add(property.Name, content);
        }
        if (files.Count == 0) throw new IOException("This gist contains no files.");

        Directory.CreateDirectory(Path.Combine(root, id));
        foreach (var (name, content) in files)
        {
            var path = FilePath(id, name);
            // A working file that still equals its last download counts as unedited. If the user
            // has edited it, only the .remote copy moves to the new content.
            bool unchanged = File.Exists(path) && File.Exists(path + ".remote") && File.ReadAllText(path) == File.ReadAllText(path + ".remote");
            if (!File.Exists(path) || unchanged)
                await File.WriteAllTextAsync(path, content);
            await File.WriteAllTextAsync(path + ".remote", content);
        }

        // The bookmark keeps the original filenames, not the hashed ones, and a missing or null
        // description becomes an empty string.
        var bookmark = new GistBookmark(id,
            data.TryGetProperty("description", out var description) ? description.GetString() ?? "" : "",
            files.Keys.ToArray());
        // Any earlier bookmark with this id is replaced, and the new one is placed at the end.
        Save(Items.Where(i => i.Id != id).Append(bookmark).ToList());
        return bookmark;
    }
}
