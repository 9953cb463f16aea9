// Stand-in for DevExtreme.AspNet.Mvc (no registry serves it): writes option values as script. JS values and
// handlers go in as they are; Razor blocks become template functions (or, as handlers, their text); enums their
// camel-cased names; anonymous objects object literals; other objects their JSON.
using System.Collections;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;
using Microsoft.AspNetCore.Mvc.Rendering;

namespace DevExtreme.AspNet.Mvc.Builders;

internal static class Script
{
    static readonly JsonSerializerOptions Data = new() { ReferenceHandler = ReferenceHandler.IgnoreCycles };

    internal static string Camel(string name) => char.ToLowerInvariant(name[0]) + name[1..];

    /// <summary>A script string literal; "&lt;" and "&gt;" are escaped, so it is safe inside a script element.</summary>
    internal static string String(string text) => JsonSerializer.Serialize(text);

    internal static string Of(object value, IHtmlHelper html)
    {
        var script = new StringBuilder();
        Write(script, value, html);
        return script.ToString();
    }

    static void Write(StringBuilder script, object value, IHtmlHelper html)
    {
        switch (value)
        {
            case null:
                script.Append("null");
                return;
            case JS js:
                script.Append(js.Value);
                return;
            case Handler handler:
                script.Append(TemplateScope.Render(handler.Block));
                return;
            case RazorBlock block:
                script.Append(TemplateScope.Function(block, html));
                return;
            case TemplateName template:
                script.Append("function(){return __dxTemplates[" + String(template.Name) + "].apply(this,arguments);}");
                return;
            case OptionsBuilder builder:
                script.Append(builder.ToScript());
                return;
            case string text:
                script.Append(String(text));
                return;
            case bool flag:
                script.Append(flag ? "true" : "false");
                return;
            case DateBoxType.DateTime:
                script.Append("\"datetime\"");
                return;
            case Enum member:
                script.Append(String(Camel(member.ToString())));
                return;
            case DateTime d:
                script.Append($"new Date({d.Year},{d.Month - 1},{d.Day},{d.Hour},{d.Minute},{d.Second},{d.Millisecond})");
                return;
            case IDictionary<string, object> entries:
                Object(script, entries.Select(e => (e.Key, e.Value)), html);
                return;
            case IEnumerable items:
                script.Append('[');
                foreach (var item in items)
                {
                    Write(script, item, html);
                    script.Append(',');
                }
                if (script[^1] == ',')
                    script.Length--;
                script.Append(']');
                return;
        }
        var type = value.GetType();
        if (type.IsDefined(typeof(CompilerGeneratedAttribute), false) && type.Name.Contains("AnonymousType"))
            Object(script, type.GetProperties().Select(p => (p.Name, p.GetValue(value))), html);
        else
            script.Append(JsonSerializer.Serialize(value, type, Data));
    }

    static void Object(StringBuilder script, IEnumerable<(string Key, object Value)> entries, IHtmlHelper html)
    {
        script.Append('{');
        foreach (var (key, value) in entries)
        {
            script.Append(String(key)).Append(':');
            Write(script, value, html);
            script.Append(',');
        }
        if (script[^1] == ',')
            script.Length--;
        script.Append('}');
    }

    /// <summary>
    /// A template in the &lt;%= %&gt; (raw), &lt;%- %&gt; (HTML-encoded), &lt;% %&gt; (code) syntax as a function returning
    /// its markup, with the fields of the item in scope.
    /// </summary>
    internal static string Template(string template)
    {
        var body = new StringBuilder("function(d){var p=\"\",h=function(v){return String(v==null?\"\":v)"
            + ".replace(/[&<>\"']/g,function(c){return \"&#\"+c.charCodeAt(0)+\";\";});};with(d||{}){");
        var last = 0;
        foreach (Match part in Regex.Matches(template, @"<%([=-]?)([\s\S]+?)%>"))
        {
            var code = part.Groups[2].Value;
            body.Append("p+=" + String(template[last..part.Index]) + ";");
            body.Append(part.Groups[1].Value switch { "=" => "p+=(" + code + ");", "-" => "p+=h(" + code + ");", _ => code + "\n" });
            last = part.Index + part.Length;
        }
        return body.Append("p+=" + String(template[last..]) + ";}return p;}").ToString();
    }
}

/// <summary>A Razor block given as an event handler: its text is the handler's script.</summary>
internal sealed class Handler
{
    internal Handler(RazorBlock block)
    {
        Block = block;
    }

    internal RazorBlock Block { get; }
}
