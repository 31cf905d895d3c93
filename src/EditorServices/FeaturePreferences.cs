/*
 * Hands file text to the editor page hosted in WebView2 and defines the preference catalog with a
 * validated lookup. SendAsync opens a new editor tab through a page function. Large content is
 * split into pieces, staged in a page-side array and joined there, so no single script carries all
 * of it. Catalog gives every setting its section, group, key, label, default and, where relevant,
 * its choices or numeric range. Read returns a saved JSON value only when it fits the default's
 * type and the entry's limits, and the default otherwise. Snapshot runs Read over the whole
 * catalog.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;

namespace WorldClient.EditorServices;

public static class EditorFileTransfer
{
    /// <summary>
    /// Returns the result string of the final CreateNewTabWithFile call. The name and every piece
    /// go through JsonSerializer.Serialize, which turns them into quoted string literals, so
    /// quotes, backslashes and line breaks in the text are escaped instead of ending the literal.
    /// </summary>
    public static async Task<string> SendAsync(Microsoft.Web.WebView2.Core.CoreWebView2 view, string name, string content)
    {
        // The limit counts UTF-16 chars of content, not the length of the finished script, which
        // escapes can make longer. Content of up to 131072 chars goes in a single call.
        const int maximumScript = 128 * 1024;
        if (content.Length <= maximumScript) return await view.ExecuteScriptAsync($"window.CreateNewTabWithFile({JsonSerializer.Serialize(name)}, {JsonSerializer.Serialize(content)});");
        var id = "file" + Guid.NewGuid().ToString("N");
        var key = JsonSerializer.Serialize(id);
        // ??= creates the shared holder only on first use, so arrays that other transfers are
        // staging stay intact. This id's array starts empty before any push.
        await view.ExecuteScriptAsync($"window.worldFileTransfers ??= {{}}; window.worldFileTransfers[{key}] = [];");
        // The finally block removes the staged pieces even when a push, the final call or the page
        // throws.
        try
        {
            for (var offset = 0; offset < content.Length;)
            {
                // Example: 300000 chars gives pieces of 131072, 131072 and 37856, unless the next
                // line shortens one.
                var length = Math.Min(maximumScript, content.Length - offset);
                // If a piece would end on the high half of a surrogate pair, it is cut one char
                // short, so the pair goes together in the next piece instead of being split across
                // two string literals. The last piece is never cut, because nothing follows it.
                if (offset + length < content.Length && char.IsHighSurrogate(content[offset + length - 1])) length--;
                await view.ExecuteScriptAsync($"window.worldFileTransfers[{key}].push({JsonSerializer.Serialize(content.Substring(offset, length))});");
                // Advancing by the possibly shortened length makes a held-back char start the next
                // piece.
                offset += length;
            }
            // join('') rebuilds the full text on the page before it reaches the same function the
            // short path calls.
            return await view.ExecuteScriptAsync($"window.CreateNewTabWithFile({JsonSerializer.Serialize(name)}, window.worldFileTransfers[{key}].join(''));");
        }
        finally
        {
            // Optional chaining stops this delete from throwing when the holder does not exist.
            await view.ExecuteScriptAsync($"delete window.worldFileTransfers?.[{key}];");
        }
    }
}

/// <summary>
/// The runtime type of Default (int, bool or string) decides how Read checks a saved value. Min and
/// Max apply only to int defaults. Choices, when set, limits a string to those exact entries.
/// </summary>
public sealed record FeaturePreference(string Section, string Group, string Key, string Label, object Default, string[]? Choices = null, double Min = 0, double Max = 100);

public static class FeaturePreferences
{
    /// <summary>
    /// Keys must be unique, because Read takes the first match and Snapshot's ToDictionary throws
    /// on a duplicate key. A string entry without Choices accepts any saved string.
    /// </summary>
    public static readonly FeaturePreference[] Catalog =
    [
        new("Accessibility", "Voice", "Voice.Dictation", "Voice dictation", false),
        new("Accessibility", "Voice", "Voice.Gender", "Narration voice", "Female", new[] { "Female", "Male" }),
        new("Accessibility", "Voice", "Voice.Rate", "Speech rate", 5, null, 0, 10),
        new("Accessibility", "Voice", "Voice.ReadUI", "Read controls aloud", true),
        new("Accessibility", "Voice", "Voice.Commands", "Voice commands", true),
        new("Appearance", "Seasonal themes", "Theme.Effects", "Animate seasonal theme backgrounds", true),
        new("Appearance", "Seasonal themes", "Theme.Density", "Particle amount", "Normal", new[] { "Low", "Normal", "High" }),
        new("Layout", "Panel defaults", "Layout.TabIconSize", "Navigation tab icon size (px)", 16, null, 12, 40),
        new("Layout", "Panel defaults", "Layout.ExplorerWidth", "Default explorer width (px)", 270, null, 160, 600),
        new("Layout", "Panel defaults", "Layout.FilterWidth", "Default ScriptHub filter width (px)", 180, null, 160, 600),
        new("Layout", "Panel defaults", "Layout.ConsoleHeight", "Console height (px)", 180, null, 80, 500),
        new("Layout", "Panel defaults", "Layout.RememberSizes", "Remember resized panel widths", true),
        new("Layout", "Panel defaults", "Layout.RememberCategories", "Remember collapsed settings categories", true),
        new("Appearance", "Mode", "Appearance.Mode", "Appearance mode", "Theme", new[] { "Theme", "Dark", "Light", "Auto" }),
        new("Appearance", "Accent", "Appearance.Accent", "Accent color", ""),
        new("Appearance", "Accent", "Appearance.Tint", "Tint surfaces", false),
        new("Appearance", "Wallpaper", "Appearance.Wallpaper", "Wallpaper", ""),
        new("Appearance", "Wallpaper", "Appearance.WallpaperPalette", "Wallpaper colors", ""),
        new("Appearance", "Wallpaper", "Appearance.WallpaperAdapt", "Theme from wallpaper", true),
        new("Appearance", "Wallpaper", "Appearance.WallpaperBlur", "Wallpaper blur", 0, null, 0, 40),
        new("Appearance", "Wallpaper", "Appearance.WallpaperDim", "Wallpaper shade", 35, null, 0, 90),
        new("Appearance", "Surfaces", "Appearance.Material", "Surface style", "Solid", new[] { "Solid", "Frosted", "Glass", "Clear" }),
        new("Appearance", "Surfaces", "Appearance.Opacity", "Surface opacity", 100, null, 40, 100),
        new("Appearance", "Surfaces", "Appearance.Blur", "Background blur", 0, null, 0, 60),
        new("Appearance", "Surfaces", "Appearance.Grain", "Grain", 0, null, 0, 100),
        new("Appearance", "Surfaces", "Appearance.Acrylic", "Acrylic window", false),
        new("Appearance", "Surfaces", "Appearance.AcrylicTint", "Acrylic tint", 55, null, 0, 95),
        new("Appearance", "Effects", "Theme.Particles", "Particles on regular themes", "None", new[] { "None", "Snow", "Stars", "Fireflies", "Petals", "Leaves", "Hearts", "Confetti", "Rain", "Sparkles", "Clovers", "Lights" }),
        new("Appearance", "Text & icons", "Appearance.Font", "App font", "Inter", new[] { "Inter", "System", "Atkinson Hyperlegible", "Lexend", "OpenDyslexic" }),
        new("Appearance", "Text & icons", "Appearance.ReadingAid", "Dyslexia-friendly spacing", false),
        new("Appearance", "Text & icons", "Appearance.TextSize", "Text size", 100, null, 80, 140),
        new("Appearance", "Text & icons", "Appearance.UiScale", "Interface scale", 100, null, 70, 150),
        new("Appearance", "Text & icons", "Appearance.IconSize", "Icon size", 100, null, 70, 160),
        new("Appearance", "Text & icons", "Appearance.IconStyle", "Icon style", "Regular", new[] { "Thin", "Regular", "Bold", "Duotone" }),
        new("Appearance", "Text & icons", "Appearance.AppIcon", "App icon", "classic"),
        new("Appearance", "Text & icons", "Appearance.IconTheme", "Icon colors", "Default", new[] { "Default", "Accent", "Colorful", "Holiday" }),
        new("Appearance", "Home", "Home.HeroArt", "Hero art", "Game art", new[] { "Game art", "Custom image", "None" }),
        new("Appearance", "Home", "Home.HeroImage", "Hero image", ""),
        new("Appearance", "Home", "Home.HeroBlur", "Hero blur", 6, null, 0, 60),
        new("Appearance", "Home", "Home.HeroShade", "Hero shade", 0, null, 0, 90),
        new("Appearance", "Home", "Home.HeroZoom", "Hero zoom", 100, null, 100, 250),
        new("Appearance", "Home", "Home.HeroFocus", "Hero focus", "Center", new[] { "Top", "Center", "Bottom" }),
        new("Appearance", "Home", "Home.ActivityColors", "Activity colors", "Accent", new[] { "Mono", "Accent" }),
        new("Application", "Window", "Window.RememberBounds", "Remember window size and position", true),
        new("Application", "Window", "Window.TitleMenus", "Title bar menus", true),
        new("Application", "In game", "Game.UnlockFps", "Unlock FPS", false),
        new("Application", "In game", "Game.DisableRendering", "Disable rendering", false),
        new("Application", "Velocity", "Velocity.AutoKey", "Apply Velocity key automatically", false),
        new("Application", "Velocity", "Velocity.Key", "Velocity key", "FREEWEEK,FREEDAY"),
        new("Editor", "Suggestions", "Editor.AutoSurround", "Surround selections", true),
        new("Editor", "Suggestions", "Editor.Hover", "Hover details", true),
        new("Editor", "Suggestions", "Editor.AiComplete", "World AI ghost-text completions", false),
        new("Editor", "Suggestions", "Editor.FormatOnSave", "Format on save", false),
        new("Editor", "Suggestions", "Editor.TrimOnSave", "Trim trailing spaces on save", false),
        new("Editor", "Indentation & editing", "Editor.TabSize", "Tab size", 4, null, 1, 8),
        new("Editor", "Indentation & editing", "Editor.InsertSpaces", "Indent with spaces", true),
        new("Editor", "Indentation & editing", "Editor.AutoBrackets", "Automatically pair brackets", true),
        new("Editor", "Indentation & editing", "Editor.IndentGuides", "Show indentation guides", true),
        new("Editor", "Indentation & editing", "Editor.MatchBrackets", "Highlight matching brackets", true),
        new("Editor", "Indentation & editing", "Editor.Whitespace", "Show whitespace", "None", new[] { "None", "Selection", "All" }),
        new("Editor", "Indentation & editing", "Editor.CurrentLine", "Highlight current line", true),
        new("Editor", "Animations", "Editor.LineAnimation", "Current line animation", "Wave", new[] { "Off", "Wave", "Pulse", "Aurora", "Comet", "Neon" }),
        new("Editor", "Animations", "Editor.ClickAnimation", "Click animation", "Ripple", new[] { "Off", "Ripple", "Sweep", "Spark", "Underline", "Flash" }),
        new("Editor", "Animations", "Editor.TypingAnimation", "Typing animation", "Rise", new[] { "Off", "Fade", "Rise", "Drop", "Glow", "Blur" }),
        new("Editor", "Saving & recovery", "Editor.AutosaveDelay", "Autosave delay (ms)", 1000, null, 250, 10000),
        new("Editor", "Saving & recovery", "Editor.SaveOnBlur", "Save when editor loses focus", false),
        new("Editor", "Language server", "Lsp.Diagnostics", "Show Luau diagnostics", true),
        new("Editor", "Language server", "Lsp.Errors", "Show type errors", true),
        new("Editor", "Language server", "Lsp.Warnings", "Show warnings", true),
        new("Editor", "Language server", "Lsp.Hints", "Show hints", true),
        new("Explorer", "Sections", "Explorer.Workspace", "Show Workspace", true),
        new("Explorer", "Sections", "Explorer.Autoexecute", "Show Autoexecute", true),
        new("Explorer", "Sections", "Explorer.Gists", "Show GitHub Gists", true),
        new("Explorer", "Sections", "Explorer.Order", "Section order", "Workspace, Autoexecute, Gists", ["Workspace, Autoexecute, Gists", "Autoexecute, Workspace, Gists", "Gists, Workspace, Autoexecute"]),
        new("Explorer", "Files & folders", "Explorer.Extensions", "Show file extensions", true),
        new("ScriptHub", "Filters", "Hub.FilterLayout", "Filter layout", "Sidebar", new[] { "Sidebar", "Top bar", "Popover" }),
        new("ScriptHub", "Filters", "Hub.FilterIcons", "Show filter icons", true),
        new("Application", "Notifications", "Notifications.Enabled", "Enable notifications", true),
        new("Application", "Notifications", "Notifications.Executions", "Notify on script executions", true),
        new("Application", "Notifications", "Notifications.Errors", "Notify on script errors", true),
        new("Roblox", "Privacy", "Roblox.HideFriendNames", "Hide friend names", false),
        new("Roblox", "Friends", "Roblox.FriendAlerts", "Friend activity", true),
        new("Roblox", "Friends", "Roblox.FriendToasts", "Pop-up when a friend joins a game", false),
        new("ScriptHub", "Requests & cache", "Hub.Backups", "Enable backup proxies", true),
        new("ScriptHub", "Requests & cache", "Hub.ProxyOrder", "Proxy order", "CorsProxy, AllOrigins", ["CorsProxy, AllOrigins", "AllOrigins, CorsProxy"]),
        new("ScriptHub", "Requests & cache", "Hub.Timeout", "Request timeout (ms)", 5000, null, 1000, 15000),
        new("ScriptHub", "Requests & cache", "Hub.CacheSeconds", "Cache duration (seconds)", 20, null, 0, 600),
        new("Optimization", "Refresh & cache limits", "Optimization.HubCache", "ScriptHub request cache limit", 100, null, 10, 1000),
        new("Optimization", "Refresh & cache limits", "Optimization.ConsoleLimit", "Console message limit", 10000, null, 100, 50000),
        new("Console", "Scope & filters", "Console.Scope", "Default refresh scope", "Last place", new[] { "Last place", "Whole instance" }),
        new("Console", "Scope & filters", "Console.Clients", "Show output from", "All", new[] { "All", "Selected", "Single" }),
        new("Console", "Scope & filters", "Console.Pid", "Single client PID (0 selects first)", 0, null, 0, int.MaxValue),
        new("Console", "Scope & filters", "Console.Prints", "Show prints", true),
        new("Console", "Scope & filters", "Console.Warnings", "Show warnings", true),
        new("Console", "Scope & filters", "Console.Errors", "Show errors", true),
        new("Console", "Scope & filters", "Console.Status", "Show World status messages", true),
        new("Console", "Display & history", "Console.Follow", "Follow new output when scrolled to bottom", true),
        new("Console", "Display & history", "Console.Collapse", "Collapse repeated messages", false),
        new("Console", "Display & history", "Console.Username", "Show username", true),
        new("Console", "Display & history", "Console.ShowPid", "Show client PID", false),
        new("Console", "Display & history", "Console.Place", "Show place session", false),
        new("Console", "Display & history", "Console.Timestamp", "Show original log timestamp", false),
        new("Console", "Display & history", "Console.Preserve", "Keep captured history when clearing console", true),
        new("Music", "Island", "Music.Enabled", "Show the music island", true),
        new("Music", "Island", "Music.HideIdle", "Hide the island when nothing is playing", false),
        new("Music", "Island", "Music.PeekOnChange", "Expand briefly when the track changes", true),
        new("Music", "Island", "Music.AlbumTint", "Tint the island with album art colors", true),
        new("Music", "Soundwave", "Music.Visualizer", "Soundwave style", "Orbit", new[] { "Orbit", "Bars", "Wave", "Off" }),
        new("Music", "Soundwave", "Music.Sensitivity", "Soundwave sensitivity (%)", 100, null, 40, 200),
        new("Music", "Controls & lyrics", "Music.VolumeTarget", "Volume slider controls", "Playing app", new[] { "Playing app", "System" }),
        new("Music", "Controls & lyrics", "Music.Lyrics", "Fetch synced lyrics from LRCLIB", true)
    ];

    /// <summary>
    /// T must suit the default's type, because every path ends by deserializing into T. Example:
    /// Editor.TabSize saved as 12 returns 8 after clamping to 1..8, while a string "4" saved for it
    /// passes no branch and returns the default 4.
    /// </summary>
    public static T Read<T>(IReadOnlyDictionary<string, JsonElement> values, string key)
    {
        // First throws InvalidOperationException for a key that is not in the catalog. This runs
        // outside the try, so the caller gets that exception.
        var definition = Catalog.First(d => d.Key == key);
        // A saved value that passes no branch, or whose read throws JsonException or
        // InvalidOperationException, falls through to the default. TryGetInt32 throws
        // InvalidOperationException when the element is not a number, so a string saved for an int
        // setting ends up here.
        if (values.TryGetValue(key, out var saved)) try
            {
                // TryGetInt32 also fails for fractions and for values past the int range, such as
                // 5.5 or 3000000000. These fall back to the default instead of being clamped.
                if (definition.Default is int && saved.TryGetInt32(out var number))
                {
                    // The clamp is done in double and then cast back. Console.Pid saved as -5
                    // becomes 0, and Layout.ExplorerWidth saved as 900 becomes 600.
                    var bounded = (int)Math.Clamp(number, definition.Min, definition.Max);
                    return JsonSerializer.Deserialize<T>(JsonSerializer.SerializeToElement(bounded))!;
                }
                // The pattern reads as ValueKind is (True or False), so only JSON booleans are
                // accepted. A number, or a string such as "true", falls back to the default.
                if (definition.Default is bool && saved.ValueKind is JsonValueKind.True or JsonValueKind.False) return JsonSerializer.Deserialize<T>(saved)!;
                // Array.IndexOf compares strings exactly and case-sensitively, so Music.Visualizer
                // saved as "bars" is rejected and returns "Orbit".
                if (saved.ValueKind == JsonValueKind.String && (definition.Choices == null ? definition.Default is string : Array.IndexOf(definition.Choices, saved.GetString()) >= 0)) return JsonSerializer.Deserialize<T>(saved)!;
            }
            catch (Exception exception) when (exception is JsonException or InvalidOperationException) { }
        // Converts the boxed catalog default into T. If T does not match the default's type, the
        // JsonException reaches the caller, since this line is outside the try.
        return JsonSerializer.Deserialize<T>(JsonSerializer.SerializeToElement(definition.Default))!;
    }

    /// <summary>
    /// Each entry's default type picks the Read&lt;T&gt; call, so values come back boxed as int,
    /// bool or string, never as JsonElement. The result has exactly one entry per catalog key and
    /// ignores any extra keys in values.
    /// </summary>
    public static Dictionary<string, object> Snapshot(IReadOnlyDictionary<string, JsonElement> values)
        => Catalog.ToDictionary(d => d.Key, d => d.Default is int ? (object)Read<int>(values, d.Key) : d.Default is bool ? Read<bool>(values, d.Key) : Read<string>(values, d.Key));
}
