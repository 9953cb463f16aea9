// Stand-in for DevExtreme.AspNet.Mvc (no registry serves it): the factories the views call: widgets (from
// Html.DevExtreme(), an editor or a toolbar item), data sources and the items of collections.
using System.Linq.Expressions;
using DevExtreme.AspNet.Mvc.Builders;
using Microsoft.AspNetCore.Mvc.Rendering;

namespace DevExtreme.AspNet.Mvc.Factories;

public class WidgetFactory
{
    private protected readonly IHtmlHelper Html;

    internal WidgetFactory(IHtmlHelper html)
    {
        Html = html;
    }

    public ButtonBuilder Button() => new(Html);
    public CheckBoxBuilder CheckBox() => new(Html);
    public DataGridBuilder<object> DataGrid() => new(Html);
    public DataGridBuilder<T> DataGrid<T>() => new(Html);
    public DateBoxBuilder DateBox() => new(Html);
    public DropDownBoxBuilder DropDownBox() => new(Html);
    public ListBuilder List() => new(Html);
    public LoadPanelBuilder LoadPanel() => new(Html);
    public NumberBoxBuilder NumberBox() => new(Html);
    public PopupBuilder Popup() => new(Html);
    public SchedulerBuilder Scheduler() => new(Html);
    public ScrollViewBuilder ScrollView() => new(Html);
    public SelectBoxBuilder SelectBox() => new(Html);
    public SwitchBuilder Switch() => new(Html);
    public TabPanelBuilder TabPanel() => new(Html);
    public TextAreaBuilder TextArea() => new(Html);
    public TextBoxBuilder TextBox() => new(Html);
    public ToolbarBuilder Toolbar() => new(Html);

    /// <summary>What the view writes inside the using block becomes the template of this name.</summary>
    public IDisposable NamedTemplate(string name) => new NamedTemplate(Html, name);

    /// <summary>Wraps what the view writes inside the using block; its editors have no validators to group.</summary>
    public IDisposable ValidationGroup(string name) => new Enclosure(Html.ViewContext.Writer);
}

public class WidgetFactory<TModel> : WidgetFactory
{
    readonly IHtmlHelper<TModel> _html;

    internal WidgetFactory(IHtmlHelper<TModel> html) : base(html)
    {
        _html = html;
    }

    public TextBoxBuilder TextBoxFor<TValue>(Expression<Func<TModel, TValue>> expression) => For(TextBox(), expression);
    public DropDownBoxBuilder DropDownBoxFor<TValue>(Expression<Func<TModel, TValue>> expression) => For(DropDownBox(), expression);

    // The editor posts the model member under its name, starts with its value, and has the name as its id.
    TBuilder For<TBuilder, TValue>(TBuilder builder, Expression<Func<TModel, TValue>> expression) where TBuilder : WidgetBuilder<TBuilder>
    {
        var name = Member.Path(expression);
        object value;
        try
        {
            value = expression.Compile()(_html.ViewData.Model);
        }
        catch (NullReferenceException)
        {
            value = null;
        }
        builder.Options["name"] = name;
        builder.Options["value"] = value;
        return builder.ID(name);
    }
}

public class DataSourceFactory
{
    readonly IHtmlHelper _html;

    internal DataSourceFactory(IHtmlHelper html)
    {
        _html = html;
    }

    public MvcDataSourceBuilder Mvc() => new(_html);
    public ArrayDataSourceBuilder Array() => new(_html);
}

/// <summary>The items of a collection option, such as columns or toolbar items, in the order added.</summary>
public class CollectionFactory<TItem> : OptionsBuilder where TItem : OptionsBuilder
{
    readonly Func<TItem> _create;
    private protected readonly List<OptionsBuilder> Items = new();

    internal CollectionFactory(Func<TItem> create, IHtmlHelper html) : base(html)
    {
        _create = create;
    }

    public TItem Add() => Added(_create());

    private protected TAdded Added<TAdded>(TAdded item) where TAdded : OptionsBuilder
    {
        Items.Add(item);
        return item;
    }

    internal override string ToScript() => Script.Of(Items, Html);
}

public class DataGridColumnCollectionFactory<T> : CollectionFactory<DataGridColumnBuilder<T>>
{
    internal DataGridColumnCollectionFactory(IHtmlHelper html) : base(() => new DataGridColumnBuilder<T>(html), html) { }

    /// <summary>A column bound to the member, with the client data type of its type.</summary>
    public DataGridColumnBuilder<T> AddFor<TValue>(Expression<Func<T, TValue>> expression) =>
        Add().DataField(Member.Path(expression)).DataType(typeof(TValue));
}

public class FormItemCollectionFactory<T> : CollectionFactory<FormSimpleItemBuilder<T>>
{
    internal FormItemCollectionFactory(IHtmlHelper html) : base(() => new FormSimpleItemBuilder<T>(html), html) { }

    public FormGroupItemBuilder<T> AddGroup() => Added(new FormGroupItemBuilder<T>(Html));

    public FormSimpleItemBuilder<T> AddSimpleFor<TValue>(Expression<Func<T, TValue>> expression) =>
        Add().DataField(Member.Path(expression));
}

internal static class Member
{
    /// <summary>The member path of m => m.User.UserName: "User.UserName".</summary>
    internal static string Path(LambdaExpression expression)
    {
        var names = new List<string>();
        var body = expression.Body is UnaryExpression { NodeType: ExpressionType.Convert } convert ? convert.Operand : expression.Body;
        for (; body is MemberExpression member; body = member.Expression)
            names.Insert(0, member.Member.Name);
        return string.Join(".", names);
    }
}
