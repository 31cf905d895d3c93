/*
 * Drives GistLibrary against a fake HTTP handler that serves pages from a dictionary, so no real
 * network is touched. Publish stages a two-file gist in the API format. One file has its content
 * inline; the other is marked truncated, so its text must be fetched from its raw_url. The tests
 * cover importing, refreshing, removing, and refusing bad ids, missing gists and raw URLs on
 * another host.
 */
using System.Net;
using WorldClient.EditorServices;

namespace WorldClient.Tests;

public sealed class GistLibraryTests : IDisposable
{
    private readonly string root = Path.Combine(Path.GetTempPath(), "gists-" + Guid.NewGuid().ToString("N"));
    /// <summary>
    /// Maps absolute URLs to response bodies; Publish fills it and FakeGitHub reads it, so
    /// republishing changes what the next request returns.
    /// </summary>
    private readonly Dictionary<string, string> github = new();

    public void Dispose() => Directory.Delete(root, true);

    // Answers each URL with its body from the dictionary, and 404 for any other.
    private sealed class FakeGitHub(Dictionary<string, string> pages) : HttpMessageHandler
    {
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
            => Task.FromResult(pages.TryGetValue(request.RequestUri!.AbsoluteUri, out var body)
                ? new HttpResponseMessage(HttpStatusCode.OK) { Content = new StringContent(body) }
                : new HttpResponseMessage(HttpStatusCode.NotFound));
    }

    /// <summary>
    /// Every call builds a new library over the same root, so checking Items on a fresh instance
    /// shows what was persisted to disk.
    /// </summary>
    private GistLibrary Library() => new(root, new HttpClient(new FakeGitHub(github)));

    private void Publish(string a, string b, string rawHost = "gist.githubusercontent.com")
    {
        var rawUrl = $"https://{rawHost}/alice/abc123/raw/b.lua";
        github["https://api.github.com/gists/abc123"] = $$"""
            {"description": "tools", "files": {
              "a.lua": {"content": "{{a}}"},
              "b.lua": {"content": "cut", "truncated": true, "raw_url": "{{rawUrl}}"} } }
            """;
        github[rawUrl] = b;
    }

    [Fact]
    public async Task ImportRefreshAndRemove()
    {
        Publish("print(1)", "print(2)");
        var library = Library();

        // A full gist page URL is accepted here, and a bare id is accepted at the refresh call.
        var bookmark = await library.AddOrRefresh("https://gist.github.com/alice/abc123");

        Assert.Equal("abc123", bookmark.Id);
        Assert.Equal("print(1)", File.ReadAllText(library.FilePath("abc123", "a.lua")));
        Assert.Equal("print(2)", File.ReadAllText(library.FilePath("abc123", "b.lua")));
        Assert.Equal(["a.lua", "b.lua"], Assert.Single(Library().Items).Files);

        File.WriteAllText(library.FilePath("abc123", "a.lua"), "my edit");
        Publish("print(10)", "print(20)");
        await library.AddOrRefresh("abc123");

        // The refresh keeps the local edit to a.lua but replaces b.lua with the newly published
        // raw content.
        Assert.Equal("my edit", File.ReadAllText(library.FilePath("abc123", "a.lua")));
        Assert.Equal("print(20)", File.ReadAllText(library.FilePath("abc123", "b.lua")));
        Assert.Single(library.Items);

        library.Remove("abc123");
        Assert.Empty(library.Items);
        Assert.Empty(Library().Items);
    }

    [Fact]
    public async Task RefusesBadInput()
    {
        // Both a host other than the gist site and an id containing a hyphen are rejected.
        Assert.Throws<ArgumentException>(() => GistLibrary.ParseId("https://example.com/alice/abc123"));
        Assert.Throws<ArgumentException>(() => GistLibrary.ParseId("abc-123"));

        var library = Library();
        // Nothing has been published yet, so the API request gets a 404, which surfaces as an
        // IOException.
        await Assert.ThrowsAsync<IOException>(() => library.AddOrRefresh("abc123"));

        // The raw_url now points at another host, and a failed import must leave no bookmark
        // behind.
        Publish("print(1)", "print(2)", rawHost: "example.com");
        await Assert.ThrowsAsync<IOException>(() => library.AddOrRefresh("abc123"));
        Assert.Empty(library.Items);
    }
}
