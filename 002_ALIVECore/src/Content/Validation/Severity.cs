namespace ALIVE.Core.Content.Validation
{
    /// <summary>How bad a diagnostic is.</summary>
    public enum Severity
    {
        Info,
        Warning,
        Error,
    }

    /// <summary>What a whole report comes to.</summary>
    public enum ValidationVerdict
    {
        Clean,
        Warnings,
        Errors,
    }
}
