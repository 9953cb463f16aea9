// Stand-in for DevExtreme.AspNet.Mvc (no registry serves it): the Html.DevExtreme() entry point and the values
// views hand to the builders.
using DevExtreme.AspNet.Mvc.Factories;
using Microsoft.AspNetCore.Mvc.Razor;
using Microsoft.AspNetCore.Mvc.Rendering;

/// <summary>
/// Html.DevExtreme(). It is in the global namespace: view classes call it importing no DevExtreme namespace, and
/// one imports DevExtreme.AspNet.Mvc but not the namespace of IHtmlHelper.
/// </summary>
public static class DevExtremeHtmlHelperExtensions
{
    public static WidgetFactory<TModel> DevExtreme<TModel>(this IHtmlHelper<TModel> html) => new(html);
}

namespace DevExtreme.AspNet.Mvc
{
    /// <summary>Script written into the widget options as it is, not as a string.</summary>
    public class JS
    {
        public JS(string value)
        {
            Value = value;
        }

        public string Value { get; }
    }

    /// <summary>
    /// Razor markup. Given as a template it becomes a template function returning the markup; given as an event
    /// handler its text is the handler's script.
    /// </summary>
    public class RazorBlock
    {
        public RazorBlock(Func<object, HelperResult> template)
        {
            Template = template;
        }

        internal Func<object, HelperResult> Template { get; }
    }

    /// <summary>Refers to a template written by NamedTemplate(name).</summary>
    public class TemplateName
    {
        public TemplateName(string name)
        {
            Name = name;
        }

        internal string Name { get; }
    }

    /// <summary>An item of a grid's toolbar; the views only pass empty arrays of them.</summary>
    public class DataGridToolbarItem
    {
    }
}
