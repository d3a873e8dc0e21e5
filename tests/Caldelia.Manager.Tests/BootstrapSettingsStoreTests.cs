/*
 * Checks that BootstrapSettingsStore.Save normalises values before writing a camelCase JSON file
 * without HasRequiredValues, and that Load reads such files back, accepting other property casing
 * and filling blanks with defaults.
 */
namespace Caldelia.Manager.Tests;

public sealed class BootstrapSettingsStoreTests
{
    [Fact]
    public void SaveWritesNormalisedCamelCaseFileThatLoadsBack()
    {
        var dir = Path.Combine(Support.TempDir(), "web");
        BootstrapSettingsStore.Save(dir, new BootstrapSettings
        {
            AppUrl = " 127.0.0.1:9000 ",
            OpenAiModel = " ",
            OpenAiApiKey = " sk-1 ",
            RhApiKey = " rh-1 ",
            RhApiPrivKeyB64 = " ab\\u002Bcd/\\U002b== ",
            AdminEmail = " me@example.com ",
            AdminPassword = " pw ",
            LiveTrade = true
        });

        var json = File.ReadAllText(BootstrapSettingsStore.GetPath(dir));
        Assert.Contains("\"appUrl\": \"http://127.0.0.1:9000/\"", json);
        Assert.Contains("\"openAiModel\": \"gpt-5.4\"", json);
        Assert.Contains("\"rhApiKey\": \"rh-1\"", json);
        Assert.Contains("\"liveTrade\": true", json);
        Assert.DoesNotContain("hasRequiredValues", json);

        var loaded = BootstrapSettingsStore.Load(dir);
        Assert.Equal("ab+cd/+==", loaded.RhApiPrivKeyB64);
        // The password keeps its spaces while the other strings are trimmed.
        Assert.Equal(("sk-1", "me@example.com", " pw ", true), (loaded.OpenAiApiKey, loaded.AdminEmail, loaded.AdminPassword, loaded.LiveTrade));
        Assert.True(loaded.HasRequiredValues);
    }

    [Fact]
    public void LoadReadsOtherCasingAndFallsBackToDefaults()
    {
        var dir = Support.TempDir();
        var missing = BootstrapSettingsStore.Load(dir);
        Assert.Equal(("http://127.0.0.1:8080/", "gpt-5.4", "admin@local", false), (missing.AppUrl, missing.OpenAiModel, missing.AdminEmail, missing.HasRequiredValues));

        // Property names in any casing are read; an https URL keeps its scheme but gains a
        // trailing slash, and an empty model falls back to the default.
        File.WriteAllText(BootstrapSettingsStore.GetPath(dir), """{"OPENAIAPIKEY":" k ","AppUrl":"https://bot.example","OpenAiModel":"","LiveTrade":true}""");
        var loaded = BootstrapSettingsStore.Load(dir);

        Assert.Equal(("k", "https://bot.example/", "gpt-5.4", true, "admin@local"), (loaded.OpenAiApiKey, loaded.AppUrl, loaded.OpenAiModel, loaded.LiveTrade, loaded.AdminEmail));
    }
}
