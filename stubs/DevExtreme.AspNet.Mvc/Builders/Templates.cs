// Stand-in for DevExtreme.AspNet.Mvc (no registry serves it): templates. A template is a script function that
// returns its markup as nodes and creates the widgets in it; the fields of the template's data object (such as
// a drop-down box's component) are in scope for their options. Named templates are kept in window.__dxTemplates.
using System.Text;
using System.Text.Encodings.Web;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc.Rendering;

namespace DevExtreme.AspNet.Mvc.Builders;

/// <summary>While a template is written, widgets written into it leave their creation to it.</summary>
internal sealed class TemplateScope : IDisposable
{
    const string Key = "DevExtreme.AspNet.Mvc.TemplateScope";
    readonly HttpContext _http;
    readonly object _outer;

    /// <summary>Script creating the widgets of the markup, found in $t.</summary>
    internal readonly StringBuilder Init = new();

    internal TemplateScope(IHtmlHelper html)
    {
        _http = html.ViewContext.HttpContext;
        _outer = _http.Items[Key];
        _http.Items[Key] = this;
    }

    internal static TemplateScope Current(IHtmlHelper html) => html.ViewContext.HttpContext.Items[Key] as TemplateScope;

    public void Dispose() => _http.Items[Key] = _outer;

    /// <summary>The template function; devextreme calls it with (data, index, container) or just (container).</summary>
    internal string Function(string markup) =>
        "function(){var d=arguments.length>1?arguments[0]:null,$t=$(\"<div>\").html(" + Script.String(markup)
        + ").contents();with(d&&typeof d==\"object\"?d:{}){" + Init + "}return $t;}";

    internal static string Function(RazorBlock block, IHtmlHelper html)
    {
        using var scope = new TemplateScope(html);
        return scope.Function(Render(block));
    }

    internal static string Render(RazorBlock block)
    {
        var writer = new StringWriter();
        block.Template(null).WriteTo(writer, HtmlEncoder.Default);
        return writer.ToString();
    }
}

/// <summary>Takes what the view writes inside its using block as the template of that name.</summary>
internal sealed class NamedTemplate : IDisposable
{
    readonly ViewContext _view;
    readonly TextWriter _page;
    readonly TemplateScope _scope;
    readonly string _name;

    internal NamedTemplate(IHtmlHelper html, string name)
    {
        _view = html.ViewContext;
        _page = _view.Writer;
        _view.Writer = new StringWriter();
        _scope = new TemplateScope(html);
        _name = name;
    }

    public void Dispose()
    {
        var markup = _view.Writer.ToString();
        _view.Writer = _page;
        _scope.Dispose();
        _page.Write("<script>(window.__dxTemplates=window.__dxTemplates||{})[" + Script.String(_name) + "]="
            + _scope.Function(markup) + ";</script>");
    }
}

/// <summary>Wraps what the view writes inside its using block in an element.</summary>
internal sealed class Enclosure : IDisposable
{
    readonly TextWriter _writer;

    internal Enclosure(TextWriter writer)
    {
        _writer = writer;
        _writer.Write("<div>");
    }

    public void Dispose() => _writer.Write("</div>");
}
