using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Markdig;
using Markdig.Syntax;

namespace Aldania.Agents.Components.Transcript;

/// <summary>
/// Renders markdown source as sanitized HTML — Markdig with raw HTML disabled,
/// and inline-link URL schemes restricted to http, https, and mailto.
/// </summary>
/// <remarks>
/// The conversation transport is browser-independent: any integration can feed
/// text containing HTML or a `javascript:` URL into a transcript.
/// Markdig's default renderer passes raw HTML blocks and all link URLs through
/// verbatim, so this component hardens the pipeline against that boundary
/// rather than trusting its producers.
/// </remarks>
public class AgentMarkdown : ComponentBase
{
    // The pipeline is immutable and shared across instances (advanced extensions,
    // with raw HTML disabled). The rendered HTML is emitted as raw markup — DisableHtml
    // is what stops producer markup from becoming HTML in the DOM, and the link
    // rewrite below is what stops a `javascript:` URL surviving as an href.
    private static readonly MarkdownPipeline Pipeline = new MarkdownPipelineBuilder()
        .UseAdvancedExtensions()
        .DisableHtml()
        .Build();

    // Schemes an agent's links may use. `javascript:` / `data:` / `vbscript:` anchors
    // fail absolute-URI parsing or the allow-list and render as an inert href="#".
    private static readonly HashSet<string> SafeLinkSchemes = new(StringComparer.OrdinalIgnoreCase) { "http", "https", "mailto" };

    private string? _source;
    private MarkupString _rendered;

    /// <summary>
    /// Markdown source.
    /// </summary>
    [Parameter] public string? Text { get; set; }

    /// <inheritdoc />
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "agent-markdown");
        builder.AddContent(2, _rendered);
        builder.CloseElement();
    }

    /// <inheritdoc />
    protected override void OnParametersSet()
    {
        // Skip re-parsing when the source is unchanged — OnParametersSet also runs
        // on parents' (often timer-driven) re-renders.
        if (Text != _source || _rendered.Value is null)
        {
            // The source is stored with the output, so the next unchanged parameter pass reuses
            // this HTML without parsing again.
            _source = Text;
            _rendered = new MarkupString(ToHtml(Text));
        }
    }

    internal static string ToHtml(string? text)
    {
        var document = Markdown.Parse(text ?? string.Empty, Pipeline);

        // Render image syntax as plain links so no <img> is emitted from a
        // producer-controlled destination.
        foreach (var link in document.Descendants<Markdig.Syntax.Inlines.LinkInline>())
        {
            // Clearing IsImage turns image syntax into an ordinary anchor, so its destination
            // still runs through RewriteUnsafeLink.
            link.IsImage = false;
        }

        using var writer = new StringWriter();
        var renderer = new Markdig.Renderers.HtmlRenderer(writer)
        {
            // HTML is disabled, so link destinations are the remaining
            // producer-controlled sink for javascript:/data: URLs.
            LinkRewriter = RewriteUnsafeLink,
        };
        // Setup attaches the pipeline's extension renderers; without it content from the advanced
        // extensions would not be written as HTML.
        Pipeline.Setup(renderer);
        renderer.Render(document);
        writer.Flush();
        return writer.ToString();
    }

    private static string RewriteUnsafeLink(string url)
    {
        // Relative links and bare fragments fail the absolute-URI parse, so they also collapse to
        // "#".
        if (!Uri.TryCreate(url, UriKind.Absolute, out var uri) || !SafeLinkSchemes.Contains(uri.Scheme))
        {
            return "#";
        }

        return AgentLinks.ToHref(url);
    }
}
