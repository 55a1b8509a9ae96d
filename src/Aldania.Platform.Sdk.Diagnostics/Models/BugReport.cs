namespace Aldania.Platform.Sdk.Diagnostics.Models;

/// <summary>
/// A user-submitted bug report.
/// </summary>
public class BugReport
{
    /// <summary>
    /// The user's description of the problem.
    /// </summary>
    public string Description { get; set; } = string.Empty;

    /// <summary>
    /// How significant the user judges the problem.
    /// </summary>
    public BugSeverity Severity { get; set; }

    /// <summary>
    /// Optional screenshots to attach.
    /// </summary>
    public IReadOnlyList<BugReportImage>? Images { get; set; }
}

/// <summary>
/// An image attached to a bug report.
/// </summary>
public class BugReportImage
{
    /// <summary>
    /// The original file name of the image.
    /// </summary>
    public string FileName { get; set; } = string.Empty;

    /// <summary>
    /// The MIME type of the image, for example <c>image/png</c>.
    /// </summary>
    public string ContentType { get; set; } = string.Empty;

    /// <summary>
    /// The image content.
    /// </summary>
    public Stream Content { get; set; } = Stream.Null;
}
