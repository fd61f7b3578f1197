/*
 * Immutable outcome record with a success flag, an error message and a count; use the factories so
 * the flag and message agree.
 */
namespace Inverter.UI.ViewModel;

public sealed record ProjectSaveParameterRefreshResult(
    bool Success,
    string? ErrorMessage,
    int RefreshedCount)
{
    public static ProjectSaveParameterRefreshResult Succeeded(int refreshedCount) => new(true, null, refreshedCount);

    /// <summary>
    /// A failure still carries the count passed in alongside its message, while Succeeded leaves
    /// the message null.
    /// </summary>
    public static ProjectSaveParameterRefreshResult Failed(string errorMessage, int refreshedCount)
        => new(false, errorMessage, refreshedCount);
}
