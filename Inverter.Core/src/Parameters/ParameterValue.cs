/*
 * Result of reading one parameter: a key and value on success, or, through Failed, an error code
 * and message with IsSuccess false.
 */
namespace Inverter.Core.Parameters;

public sealed record ParameterValue(string Key, long Value)
{
    public bool IsSuccess { get; init; } = true;

    public int ErrorCode { get; init; }

    public string ErrorMessage { get; init; } = string.Empty;

    /// <summary>
    /// Failed results carry Value 0, so callers must check IsSuccess before trusting the value.
    /// </summary>
    public static ParameterValue Failed(string key, int errorCode, string errorMessage) =>
        new(key, 0)
        {
            IsSuccess = false,
            ErrorCode = errorCode,
            ErrorMessage = errorMessage,
        };
}
