using System;
using Markdig;
using Markdig.Syntax;
using Markdig.Syntax.Inlines;

namespace NorvaVel.Reports.Web.Utilities;

/// <summary>
/// Renders the markdown answer of the viewer chat as HTML the page can insert. Raw HTML in the
/// markdown is escaped, not rendered; only the &lt;br&gt; the chat instructions ask for inside table
/// cells is kept as a line break. Links and images keep only absolute http, https and mailto
/// addresses; any other address becomes "#".
/// </summary>
public static class ViewerChatMarkdownRenderer
{
    private static readonly MarkdownPipeline Pipeline = new MarkdownPipelineBuilder()
        .DisableHtml()
        .UsePipeTables()
        .Build();

    public static string ToHtml(string markdown)
    {
        if (string.IsNullOrWhiteSpace(markdown))
            return string.Empty;

        MarkdownDocument document = Markdown.Parse(markdown, Pipeline);
        foreach (LinkInline link in document.Descendants<LinkInline>())
        {
            link.GetDynamicUrl = null;
            if (!IsSafeUrl(link.Url))
                link.Url = "#";
        }
        foreach (AutolinkInline link in document.Descendants<AutolinkInline>())
        {
            if (!link.IsEmail && !IsSafeUrl(link.Url))
                link.Url = "#";
        }

        return Markdown.ToHtml(document, Pipeline)
            .Replace("&lt;br&gt;", "<br />")
            .Replace("&lt;br/&gt;", "<br />")
            .Replace("&lt;br /&gt;", "<br />");
    }

    private static bool IsSafeUrl(string url)
    {
        return Uri.TryCreate(url, UriKind.Absolute, out Uri uri)
            && (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps || uri.Scheme == Uri.UriSchemeMailto);
    }
}
