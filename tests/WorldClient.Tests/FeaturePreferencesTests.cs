/*
 * Checks that FeaturePreferences.Snapshot keeps saved values that are valid and replaces the
 * others. The test expects a Voice.Rate of 50 to come back as 10, a tab size of 0 as 1, an unknown
 * gender to fall back to Female, and a string timeout to fall back to 5000. Keys missing from the
 * saved JSON still appear with their defaults.
 */
using System.Text.Json;
using WorldClient.EditorServices;

namespace WorldClient.Tests;

public class FeaturePreferencesTests
{
    [Fact]
    public void SnapshotTakesValidSavedValuesAndFallsBackOtherwise()
    {
        var saved = JsonSerializer.Deserialize<Dictionary<string, JsonElement>>("""
            {"Voice.Rate": 50, "Editor.TabSize": 0, "Voice.Gender": "Robot", "Appearance.Mode": "Dark",
             "Hub.Timeout": "fast", "Voice.Dictation": true,
             "Appearance.Accent": "#3366ff", "Home.HeroImage": "hero.png"}
            """)!;

        var snapshot = FeaturePreferences.Snapshot(saved);

        Assert.Equal(10, snapshot["Voice.Rate"]);
        Assert.Equal(1, snapshot["Editor.TabSize"]);
        Assert.Equal("Female", snapshot["Voice.Gender"]);
        Assert.Equal("Dark", snapshot["Appearance.Mode"]);
        Assert.Equal(5000, snapshot["Hub.Timeout"]);
        Assert.Equal(true, snapshot["Voice.Dictation"]);
        Assert.Equal("#3366ff", snapshot["Appearance.Accent"]);
        Assert.Equal("hero.png", snapshot["Home.HeroImage"]);
        // Layout.ConsoleHeight and Velocity.Key are absent from the saved JSON, yet the snapshot
        // still holds them.
        Assert.Equal(180, snapshot["Layout.ConsoleHeight"]);
        Assert.Equal("FREEWEEK,FREEDAY", snapshot["Velocity.Key"]);
    }
}
