// Stand-in for DevExtreme.AspNet.Mvc (no registry serves it): the base of every builder. A fluent call records
// one option, named after the method in camel case, with its value; the options are written out as a script
// object literal for the devextreme client library. Widget builders write their element and the script that
// creates the widget, jQuery plugin style: $(element).dxButton({...}).
using System.Runtime.CompilerServices;
using System.Text.Encodings.Web;
using Microsoft.AspNetCore.Html;
using Microsoft.AspNetCore.Mvc.Rendering;

namespace DevExtreme.AspNet.Mvc.Builders;

public abstract class OptionsBuilder
{
    internal readonly IHtmlHelper Html;
    internal readonly Dictionary<string, object> Options = new();

    /// <summary>The devextreme widget the options create ("dxButton"), for builders that make one.</summary>
    internal string WidgetName;

    private protected OptionsBuilder(IHtmlHelper html)
    {
        Html = html;
    }

    internal virtual string ToScript() => Script.Of(Options, Html);
}

public abstract class OptionsBuilder<TSelf> : OptionsBuilder where TSelf : OptionsBuilder<TSelf>
{
    private protected OptionsBuilder(IHtmlHelper html) : base(html)
    {
    }

    /// <summary>Sets the option named after the calling method.</summary>
    private protected TSelf Set(object value, [CallerMemberName] string name = null)
    {
        Options[Script.Camel(name)] = value;
        return (TSelf)this;
    }

    /// <summary>Sets an option whose value is built by the view's lambda: an options object or a list of items.</summary>
    private protected TSelf Nested<TBuilder>(TBuilder builder, Action<TBuilder> configure, [CallerMemberName] string name = null)
        where TBuilder : OptionsBuilder
    {
        configure(builder);
        return Set(builder, name);
    }

    /// <summary>Adds one entry to an options object such as elementAttr.</summary>
    private protected TSelf Add(string key, object value, [CallerMemberName] string name = null)
    {
        name = Script.Camel(name);
        if (Options.GetValueOrDefault(name) is not Dictionary<string, object> entries)
            Options[name] = entries = new();
        entries[key] = value;
        return (TSelf)this;
    }
}

public abstract class WidgetBuilder<TSelf> : OptionsBuilder<TSelf>, IHtmlContent where TSelf : WidgetBuilder<TSelf>
{
    private protected WidgetBuilder(IHtmlHelper html, string widget) : base(html)
    {
        WidgetName = widget;
    }

    /// <summary>The element's id; a widget given as an editor or toolbar item gets it through elementAttr.</summary>
    public TSelf ID(string value) => string.IsNullOrEmpty(value) ? (TSelf)this : Add("id", value, nameof(ElementAttr));

    public TSelf ElementAttr(string name, string value) => Add(name, value);

    public TSelf ElementAttr(object attributes)
    {
        foreach (var property in attributes.GetType().GetProperties())
            Add(property.Name, property.GetValue(attributes));
        return (TSelf)this;
    }

    public TSelf Width(string value) => Set(value);

    public TSelf Width(int value) => Set(value);

    public TSelf Height(string value) => Set(value);

    public TSelf Height(int value) => Set(value);

    public TSelf Disabled(bool value) => Set(value);

    public TSelf Visible(bool value) => Set(value);

    /// <summary>
    /// Writes the element and a script creating the widget right after it (the layout loads the client libraries
    /// first), so the view's own scripts that follow find it. Inside a template the widget is created by the
    /// template function instead, on the element in the markup it returns.
    /// </summary>
    public void WriteTo(TextWriter writer, HtmlEncoder encoder)
    {
        var scope = TemplateScope.Current(Html);
        var id = (Options.GetValueOrDefault("elementAttr") as Dictionary<string, object>)?.GetValueOrDefault("id") as string
            ?? "dx" + Guid.NewGuid().ToString("N");
        writer.Write("<div id=\"" + encoder.Encode(id) + "\">");
        WriteContent(writer, encoder);
        writer.Write("</div>");
        var create = "." + WidgetName + "(" + ToScript() + ");";
        if (scope != null)
            scope.Init.Append("$t.find(\"*\").addBack().filter(function(){return this.id===" + Script.String(id) + "})" + create);
        else
            writer.Write("<script>$(document.getElementById(" + Script.String(id) + "))" + create + "</script>");
    }

    private protected virtual void WriteContent(TextWriter writer, HtmlEncoder encoder)
    {
    }
}
