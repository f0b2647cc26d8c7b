namespace Hellmets.Services.Interfaces
{
    /// <summary>
    /// Styling of a confirmation dialog; Error also marks the confirm button as dangerous.
    /// </summary>
    public enum ConfirmationSeverity
    {
        Info,
        Warning,
        Error
    }
}
