namespace PdfStudio.Core.Writing;

/// <summary>User/owner passwords and permission flags for output encryption.</summary>
public sealed class Protection
{
    public string? UserPassword { get; set; }
    public string? OwnerPassword { get; set; }
    /// <summary>
    /// All three permissions default to allowed, so a new instance restricts nothing until a flag
    /// is cleared.
    /// </summary>
    public bool AllowPrint { get; set; } = true;
    public bool AllowCopy { get; set; } = true;
    public bool AllowEdit { get; set; } = true;
}
