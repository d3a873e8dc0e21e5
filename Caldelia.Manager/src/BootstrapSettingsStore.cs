/*
 * Reads, normalizes and writes the bootstrap settings file in the web host folder. Load and Save
 * both pass the data through Normalize, so callers always get trimmed values with defaults filled
 * in. Invalid JSON is not caught here; the exception goes to the caller.
 */
using System.Text.Json;
using System.Text.RegularExpressions;

namespace Caldelia.Manager;

internal sealed class BootstrapSettings
{
    public string OpenAiApiKey { get; set; } = "";

    public string RhApiKey { get; set; } = "";

    public string RhApiPrivKeyB64 { get; set; } = "";

    public string AdminEmail { get; set; } = "admin@local";

    public string AdminPassword { get; set; } = "";

    public string AppUrl { get; set; } = "http://127.0.0.1:8080/";

    public string OpenAiModel { get; set; } = "gpt-5.4";

    public bool LiveTrade { get; set; }

    /// <summary>
    /// Excluded from the JSON file; it is computed from the five values the app cannot run without.
    /// </summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public bool HasRequiredValues =>
        !string.IsNullOrWhiteSpace(OpenAiApiKey)
        && !string.IsNullOrWhiteSpace(RhApiKey)
        && !string.IsNullOrWhiteSpace(RhApiPrivKeyB64)
        && !string.IsNullOrWhiteSpace(AdminEmail)
        && !string.IsNullOrWhiteSpace(AdminPassword);
}

internal static class BootstrapSettingsStore
{
    /// <summary>
    /// Property names are written in camelCase, and reading ignores case, so a file with PascalCase
    /// names still loads.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true,
        PropertyNamingPolicy = System.Text.Json.JsonNamingPolicy.CamelCase,
        PropertyNameCaseInsensitive = true
    };

    public static string GetPath(string webHostDirectory)
    {
        return System.IO.Path.Combine(webHostDirectory, "bootstrap_settings.json");
    }

    /// <summary>
    /// A missing file yields a new instance holding the defaults. A file containing only the JSON
    /// literal null also falls back to defaults instead of returning null.
    /// </summary>
    public static BootstrapSettings Load(string webHostDirectory)
    {
        var path = GetPath(webHostDirectory);
        if (!System.IO.File.Exists(path))
            return new BootstrapSettings();

        var json = System.IO.File.ReadAllText(path);
        return Normalize(JsonSerializer.Deserialize<BootstrapSettings>(json, JsonOptions) ?? new BootstrapSettings());
    }

    /// <summary>
    /// The folder is created first so that a folder path that does not exist yet still gets the
    /// file.
    /// </summary>
    public static void Save(string webHostDirectory, BootstrapSettings settings)
    {
        System.IO.Directory.CreateDirectory(webHostDirectory);
        var path = GetPath(webHostDirectory);
        var normalized = Normalize(settings);
        var json = JsonSerializer.Serialize(normalized, JsonOptions);
        System.IO.File.WriteAllText(path, json);
    }

    /// <summary>
    /// Changes the given instance in place and returns that same object. The admin password is only
    /// made non-null and is never trimmed, so leading or trailing spaces stay part of it. LiveTrade
    /// is left as it is.
    /// </summary>
    public static BootstrapSettings Normalize(BootstrapSettings settings)
    {
        settings.OpenAiApiKey = settings.OpenAiApiKey?.Trim() ?? "";
        settings.RhApiKey = settings.RhApiKey?.Trim() ?? "";
        settings.RhApiPrivKeyB64 = NormalizeRobinhoodPrivateKey(settings.RhApiPrivKeyB64);
        settings.AdminEmail = settings.AdminEmail?.Trim() ?? "";
        settings.AdminPassword = settings.AdminPassword ?? "";
        settings.OpenAiModel = string.IsNullOrWhiteSpace(settings.OpenAiModel) ? "gpt-5.4" : settings.OpenAiModel.Trim();
        settings.AppUrl = NormalizeAppUrl(settings.AppUrl);
        return settings;
    }

    public static string NormalizeAppUrl(string value)
    {
        var url = string.IsNullOrWhiteSpace(value) ? "http://127.0.0.1:8080/" : value.Trim();
        if (!url.Contains("://", StringComparison.Ordinal))
            url = "http://" + url;
        if (!url.EndsWith("/", StringComparison.Ordinal))
            url += "/";
        return url;
    }

    private static string NormalizeRobinhoodPrivateKey(string value)
    {
        var normalized = value?.Trim() ?? "";
        if (string.IsNullOrEmpty(normalized))
            return normalized;

        return Regex.Replace(
            normalized,
            @"\\u002B",
            "+",
            RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
    }
}
