/*
 * Immutable bootstrap settings holding API credentials, admin login, live-trade flag, model name
 * and app URL, plus a setup-completeness check.
 */
namespace Caldelia.Core.Config;

public sealed record AppBootstrapSettings(
    string OpenAiApiKey,
    string RobinhoodApiKey,
    string RobinhoodPrivateKeyBase64,
    string AdminEmail,
    string AdminPassword,
    bool LiveTrade,
    string OpenAiModel,
    string AppUrl)
{
    /// <summary>
    /// True only when all five credential fields contain non-whitespace text; LiveTrade,
    /// OpenAiModel and AppUrl are ignored.
    /// </summary>
    public bool IsInitialSetupComplete =>
        !string.IsNullOrWhiteSpace(OpenAiApiKey) &&
        !string.IsNullOrWhiteSpace(RobinhoodApiKey) &&
        !string.IsNullOrWhiteSpace(RobinhoodPrivateKeyBase64) &&
        !string.IsNullOrWhiteSpace(AdminEmail) &&
        !string.IsNullOrWhiteSpace(AdminPassword);

    /// <summary>
    /// Builds a new instance on each access, with live trading off.
    /// </summary>
    public static AppBootstrapSettings Empty => new(
        OpenAiApiKey: "",
        RobinhoodApiKey: "",
        RobinhoodPrivateKeyBase64: "",
        AdminEmail: "",
        AdminPassword: "",
        LiveTrade: false,
        OpenAiModel: "gpt-5.4",
        AppUrl: "http://127.0.0.1:8080/");
}
