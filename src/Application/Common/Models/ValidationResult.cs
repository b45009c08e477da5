namespace Application.Common.Models;

/// <summary>
/// The outcome of a check; an invalid result carries the reason.
/// </summary>
public class ValidationResult
{
    public ValidationResult(bool isValid, string? message = null)
    {
        IsValid = isValid;
        Message = message;
    }

    public bool IsValid { get; }
    public string? Message { get; }
}
