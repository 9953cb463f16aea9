// Stand-in for DevExtreme.AspNet.Mvc (no registry serves it): the widget builders the views use other than the
// data grid, with the options the views set.
using System.Collections;
using System.Text.Encodings.Web;
using DevExtreme.AspNet.Mvc.Factories;
using Microsoft.AspNetCore.Mvc.Rendering;

namespace DevExtreme.AspNet.Mvc.Builders;

/// <summary>
/// Fluent builders for the widgets the views use, and for the option objects nested inside them,
/// turn view calls into devextreme option values. Each widget builder names its client widget and
/// records options through the base Set, Nested and Add calls; the base WriteTo then renders the
/// element and its creation script. Position, scheduler editing and item collections are built by
/// the view's lambda and serialized as nested objects or arrays. A select box given
/// DataSourceOptions is written with a dataSource object that holds those options and puts the
/// configured source under store. Its Key reaches only a server data source that was set before the
/// call. A toolbar item given a widget records that widget's name and its options as the item's
/// widget and options.
/// </summary>
public class ButtonBuilder : WidgetBuilder<ButtonBuilder>
{
    internal ButtonBuilder(IHtmlHelper html) : base(html, "dxButton") { }

    public ButtonBuilder Hint(string value) => Set(value);
    public ButtonBuilder Icon(string value) => Set(value);
    public ButtonBuilder OnClick(string value) => Set(new JS(value));
    public ButtonBuilder OnClick(RazorBlock value) => Set(new Handler(value));
    public ButtonBuilder StylingMode(ButtonStylingMode value) => Set(value);
    public ButtonBuilder Text(string value) => Set(value);
    public ButtonBuilder Type(ButtonType value) => Set(value);
    public ButtonBuilder UseSubmitBehavior(bool value) => Set(value);
    public ButtonBuilder ValidationGroup(string value) => Set(value);
}

public class CheckBoxBuilder : WidgetBuilder<CheckBoxBuilder>
{
    internal CheckBoxBuilder(IHtmlHelper html) : base(html, "dxCheckBox") { }

    public CheckBoxBuilder OnValueChanged(string value) => Set(new JS(value));
    public CheckBoxBuilder Text(string value) => Set(value);
    public CheckBoxBuilder Value(bool? value) => Set(value);
}

public class DateBoxBuilder : WidgetBuilder<DateBoxBuilder>
{
    internal DateBoxBuilder(IHtmlHelper html) : base(html, "dxDateBox") { }

    public DateBoxBuilder OnValueChanged(string value) => Set(new JS(value));
    public DateBoxBuilder Type(DateBoxType value) => Set(value);
    public DateBoxBuilder Value(DateTime value) => Set(value);
}

public class DropDownBoxBuilder : WidgetBuilder<DropDownBoxBuilder>
{
    internal DropDownBoxBuilder(IHtmlHelper html) : base(html, "dxDropDownBox") { }

    public DropDownBoxBuilder ContentTemplate(TemplateName value) => Set(value);
    public DropDownBoxBuilder ContentTemplate(RazorBlock value) => Set(value);
    public DropDownBoxBuilder DataSource(Func<DataSourceFactory, object> configure) => Set(configure(new DataSourceFactory(Html)));
    public DropDownBoxBuilder DisplayExpr(string value) => Set(value);
    public DropDownBoxBuilder IsValid(bool value) => Set(value);
    public DropDownBoxBuilder Placeholder(string value) => Set(value);
    public DropDownBoxBuilder ShowClearButton(bool value) => Set(value);
    public DropDownBoxBuilder ValidationMessageMode(ValidationMessageMode value) => Set(value);
    public DropDownBoxBuilder Value(IEnumerable value) => Set(value);
    public DropDownBoxBuilder ValueExpr(string value) => Set(value);
}

public class ListBuilder : WidgetBuilder<ListBuilder>
{
    internal ListBuilder(IHtmlHelper html) : base(html, "dxList") { }

    public ListBuilder DataSource(JS value) => Set(value);
    public ListBuilder DisplayExpr(string value) => Set(value);
    public ListBuilder ItemTemplate(string value) => Set(new JS(Script.Template(value)));
    public ListBuilder KeyExpr(string value) => Set(value);
    public ListBuilder OnSelectionChanged(string value) => Set(new JS(value));
    public ListBuilder PageLoadMode(ListPageLoadMode value) => Set(value);
    public ListBuilder ScrollByContent(bool value) => Set(value);
    public ListBuilder ScrollingEnabled(bool value) => Set(value);
    public ListBuilder SearchEnabled(bool value) => Set(value);
    public ListBuilder SearchExpr(string value) => Set(value);
    public ListBuilder SearchMode(CollectionSearchMode value) => Set(value);
    public ListBuilder SelectedItemKeys(JS value) => Set(value);
    public ListBuilder SelectionMode(ListSelectionMode value) => Set(value);
    public ListBuilder ShowScrollbar(ShowScrollbarMode value) => Set(value);
    public ListBuilder ShowSelectionControls(bool value) => Set(value);
    public ListBuilder UseNativeScrolling(bool value) => Set(value);
}

public class LoadPanelBuilder : WidgetBuilder<LoadPanelBuilder>
{
    internal LoadPanelBuilder(IHtmlHelper html) : base(html, "dxLoadPanel") { }

    public LoadPanelBuilder HideOnOutsideClick(bool value) => Set(value);
    public LoadPanelBuilder Shading(bool value) => Set(value);
    public LoadPanelBuilder ShowIndicator(bool value) => Set(value);
    public LoadPanelBuilder ShowPane(bool value) => Set(value);
}

public class NumberBoxBuilder : WidgetBuilder<NumberBoxBuilder>
{
    internal NumberBoxBuilder(IHtmlHelper html) : base(html, "dxNumberBox") { }

    public NumberBoxBuilder Label(string value) => Set(value);
    public NumberBoxBuilder LabelMode(EditorLabelMode value) => Set(value);
    public NumberBoxBuilder Max(int value) => Set(value);
    public NumberBoxBuilder Min(int value) => Set(value);
    public NumberBoxBuilder Name(string value) => Set(value);
    public NumberBoxBuilder Placeholder(string value) => Set(value);
    public NumberBoxBuilder ShowClearButton(bool value) => Set(value);
    public NumberBoxBuilder ShowSpinButtons(bool value) => Set(value);
    public NumberBoxBuilder Step(int value) => Set(value);
    public NumberBoxBuilder ValidationMessageMode(ValidationMessageMode value) => Set(value);
    public NumberBoxBuilder Value(int? value) => Set(value);
}

public class PopupBuilder : WidgetBuilder<PopupBuilder>
{
    internal PopupBuilder(IHtmlHelper html) : base(html, "dxPopup") { }

    public PopupBuilder CloseOnOutsideClick(bool value) => Set(value);
    public PopupBuilder DragEnabled(bool value) => Set(value);
    public PopupBuilder HideOnOutsideClick(bool value) => Set(value);
    public PopupBuilder Position(Action<PositionConfigBuilder> configure) => Nested(new PositionConfigBuilder(Html), configure);
    public PopupBuilder Shading(bool value) => Set(value);
    public PopupBuilder ShowCloseButton(bool value) => Set(value);
    public PopupBuilder ShowTitle(bool value) => Set(value);
    public PopupBuilder Title(string value) => Set(value);
    public PopupBuilder TitleTemplate(RazorBlock value) => Set(value);
}

/// <summary>The options of a popup a widget opens (a grid's edit form, its filter builder).</summary>
public class PopupOptionsBuilder : OptionsBuilder<PopupOptionsBuilder>
{
    internal PopupOptionsBuilder(IHtmlHelper html) : base(html) { }

    public PopupOptionsBuilder Height(int value) => Set(value);
    public PopupOptionsBuilder Position(Action<PositionConfigBuilder> configure) => Nested(new PositionConfigBuilder(Html), configure);
    public PopupOptionsBuilder ShowTitle(bool value) => Set(value);
    public PopupOptionsBuilder Title(string value) => Set(value);
    public PopupOptionsBuilder Width(int value) => Set(value);
}

public class PositionConfigBuilder : OptionsBuilder<PositionConfigBuilder>
{
    internal PositionConfigBuilder(IHtmlHelper html) : base(html) { }

    public PositionConfigBuilder At(HorizontalAlignment x, VerticalAlignment y) => Set(new { x, y });
    public PositionConfigBuilder My(HorizontalAlignment x, VerticalAlignment y) => Set(new { x, y });
    public PositionConfigBuilder Of(JS value) => Set(value);
    public PositionConfigBuilder Offset(int x, int y) => Set(new { x, y });
}

public class SchedulerBuilder : WidgetBuilder<SchedulerBuilder>
{
    internal SchedulerBuilder(IHtmlHelper html) : base(html, "dxScheduler") { }

    public SchedulerBuilder DataSource(Func<DataSourceFactory, object> configure) => Set(configure(new DataSourceFactory(Html)));
    public SchedulerBuilder Editing(Action<SchedulerEditingBuilder> configure) => Nested(new SchedulerEditingBuilder(Html), configure);
}

public class SchedulerEditingBuilder : OptionsBuilder<SchedulerEditingBuilder>
{
    internal SchedulerEditingBuilder(IHtmlHelper html) : base(html) { }

    public SchedulerEditingBuilder AllowAdding(bool value) => Set(value);
    public SchedulerEditingBuilder AllowDeleting(bool value) => Set(value);
    public SchedulerEditingBuilder AllowDragging(bool value) => Set(value);
    public SchedulerEditingBuilder AllowResizing(bool value) => Set(value);
    public SchedulerEditingBuilder AllowUpdating(bool value) => Set(value);
}

public class ScrollViewBuilder : WidgetBuilder<ScrollViewBuilder>
{
    RazorBlock _content;

    internal ScrollViewBuilder(IHtmlHelper html) : base(html, "dxScrollView") { }

    /// <summary>The markup inside the scroll view, written into its element.</summary>
    public ScrollViewBuilder Content(RazorBlock value)
    {
        _content = value;
        return this;
    }

    public ScrollViewBuilder ScrollByContent(bool value) => Set(value);
    public ScrollViewBuilder ScrollByThumb(bool value) => Set(value);
    public ScrollViewBuilder ShowScrollbar(ShowScrollbarMode value) => Set(value);

    private protected override void WriteContent(TextWriter writer, HtmlEncoder encoder) => _content?.Template(null).WriteTo(writer, encoder);
}

public class SelectBoxBuilder : WidgetBuilder<SelectBoxBuilder>
{
    DataSourceOptionsBuilder _dataSourceOptions;

    internal SelectBoxBuilder(IHtmlHelper html) : base(html, "dxSelectBox") { }

    public SelectBoxBuilder DataSource(Func<DataSourceFactory, object> configure) => Set(configure(new DataSourceFactory(Html)));
    public SelectBoxBuilder DataSource(IEnumerable value) => Set(value);

    /// <summary>Options of the data source around the store, such as paging.</summary>
    public SelectBoxBuilder DataSourceOptions(Action<DataSourceOptionsBuilder> configure)
    {
        configure(_dataSourceOptions = new DataSourceOptionsBuilder(Html));
        return this;
    }

    public SelectBoxBuilder DeferRendering(bool value) => Set(value);
    public SelectBoxBuilder DisplayExpr(string value) => Set(value);
    public SelectBoxBuilder IsValid(bool value) => Set(value);

    /// <summary>The key of the server data source's store.</summary>
    public SelectBoxBuilder Key(string value)
    {
        (Options.GetValueOrDefault("dataSource") as MvcDataSourceBuilder)?.Key(value);
        return this;
    }

    public SelectBoxBuilder MinSearchLength(int value) => Set(value);
    public SelectBoxBuilder OnInitialized(string value) => Set(new JS(value));
    public SelectBoxBuilder OnValueChanged(string value) => Set(new JS(value));
    public SelectBoxBuilder Placeholder(string value) => Set(value);
    public SelectBoxBuilder SearchEnabled(bool value) => Set(value);
    public SelectBoxBuilder SearchMode(DropDownSearchMode value) => Set(value);
    public SelectBoxBuilder ShowClearButton(bool value) => Set(value);
    public SelectBoxBuilder ShowDataBeforeSearch(bool value) => Set(value);
    public SelectBoxBuilder ValidationMessageMode(ValidationMessageMode value) => Set(value);
    public SelectBoxBuilder Value(string value) => Set(value);
    public SelectBoxBuilder ValueExpr(string value) => Set(value);

    internal override string ToScript()
    {
        if (_dataSourceOptions == null)
            return base.ToScript();
        var options = new Dictionary<string, object>(Options)
        {
            ["dataSource"] = new Dictionary<string, object>(_dataSourceOptions.Options) { ["store"] = Options.GetValueOrDefault("dataSource") }
        };
        return Script.Of(options, Html);
    }
}

public class SwitchBuilder : WidgetBuilder<SwitchBuilder>
{
    internal SwitchBuilder(IHtmlHelper html) : base(html, "dxSwitch") { }

    public SwitchBuilder Name(string value) => Set(value);
    public SwitchBuilder ValidationMessageMode(ValidationMessageMode value) => Set(value);
    public SwitchBuilder Value(bool value) => Set(value);
}

public class TabPanelBuilder : WidgetBuilder<TabPanelBuilder>
{
    internal TabPanelBuilder(IHtmlHelper html) : base(html, "dxTabPanel") { }

    public TabPanelBuilder AnimationEnabled(bool value) => Set(value);
    public TabPanelBuilder Items(Action<CollectionFactory<TabPanelItemBuilder>> configure) =>
        Nested(new CollectionFactory<TabPanelItemBuilder>(() => new TabPanelItemBuilder(Html), Html), configure);
    public TabPanelBuilder Loop(bool value) => Set(value);
    public TabPanelBuilder OnSelectionChanged(string value) => Set(new JS(value));
    public TabPanelBuilder SelectedIndex(int value) => Set(value);
    public TabPanelBuilder SwipeEnabled(bool value) => Set(value);
}

public class TabPanelItemBuilder : OptionsBuilder<TabPanelItemBuilder>
{
    internal TabPanelItemBuilder(IHtmlHelper html) : base(html) { }

    public TabPanelItemBuilder TabTemplate(RazorBlock value) => Set(value);
    public TabPanelItemBuilder Template(RazorBlock value) => Set(value);
}

public class TextAreaBuilder : WidgetBuilder<TextAreaBuilder>
{
    internal TextAreaBuilder(IHtmlHelper html) : base(html, "dxTextArea") { }

    public TextAreaBuilder Placeholder(string value) => Set(value);
    public TextAreaBuilder Value(string value) => Set(value);
}

public class TextBoxBuilder : WidgetBuilder<TextBoxBuilder>
{
    internal TextBoxBuilder(IHtmlHelper html) : base(html, "dxTextBox") { }

    public TextBoxBuilder InputAttr(string name, string value) => Add(name, value);
    public TextBoxBuilder IsValid(bool value) => Set(value);
    public TextBoxBuilder Mode(TextBoxMode value) => Set(value);
    public TextBoxBuilder Placeholder(string value) => Set(value);
    public TextBoxBuilder ShowClearButton(bool value) => Set(value);
    public TextBoxBuilder ValidationMessageMode(ValidationMessageMode value) => Set(value);
    public TextBoxBuilder Value(string value) => Set(value);
}

public class ToolbarBuilder : WidgetBuilder<ToolbarBuilder>
{
    internal ToolbarBuilder(IHtmlHelper html) : base(html, "dxToolbar") { }

    public ToolbarBuilder Items(Action<CollectionFactory<ToolbarItemBuilder>> configure) =>
        Nested(new CollectionFactory<ToolbarItemBuilder>(() => new ToolbarItemBuilder(Html), Html), configure);
}

public class ToolbarItemBuilder : OptionsBuilder<ToolbarItemBuilder>
{
    internal ToolbarItemBuilder(IHtmlHelper html) : base(html) { }

    public ToolbarItemBuilder LocateInMenu(ToolbarItemLocateInMenuMode value) => Set(value);
    public ToolbarItemBuilder Location(ToolbarItemLocation value) => Set(value);
    public ToolbarItemBuilder Template(RazorBlock value) => Set(value);

    /// <summary>A widget as the item: its name and its options.</summary>
    public ToolbarItemBuilder Widget(Func<WidgetFactory, OptionsBuilder> configure)
    {
        var widget = configure(new WidgetFactory(Html));
        Set(widget.WidgetName);
        return Set(widget, "Options");
    }
}
