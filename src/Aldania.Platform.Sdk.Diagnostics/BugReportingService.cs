using System.Net.Http.Headers;
using Aldania.Platform.Sdk.Diagnostics.Models;

namespace Aldania.Platform.Sdk.Diagnostics;

/// <summary>
/// Uploads a bug report as a multipart form. Failures reach the caller as
/// <see cref="HttpRequestException"/>; bug reports are never kept for later.
/// </summary>
internal sealed class BugReportingService(IHttpClientFactory httpClientFactory) : IBugReportingService
{
    public async Task ReportBugAsync(BugReport report)
    {
        using var client = httpClientFactory.CreateClient(PlatformEndpoints.ClientName);
        using var form = new MultipartFormDataContent();
        form.Add(new StringContent(report.Description), "description");
        form.Add(new StringContent(report.Severity.ToString()), "severity");
        foreach (var image in report.Images ?? [])
        {
            var content = new StreamContent(image.Content);
            if (MediaTypeHeaderValue.TryParse(image.ContentType, out var contentType))
            {
                content.Headers.ContentType = contentType;
            }
            form.Add(content, "images", image.FileName);
        }
        using var response = await client.PostAsync(PlatformEndpoints.Bugs, form);
        response.EnsureSuccessStatusCode();
    }
}
