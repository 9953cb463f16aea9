// Stand-in for DevExtreme.AspNet.Mvc (no registry serves it): the data grid builder, its columns, editing and
// edit form, with the options the views set.
using DevExtreme.AspNet.Mvc.Factories;
using Microsoft.AspNetCore.Mvc.Rendering;

namespace DevExtreme.AspNet.Mvc.Builders;

public class DataGridBuilder<T> : WidgetBuilder<DataGridBuilder<T>>
{
    internal DataGridBuilder(IHtmlHelper html) : base(html, "dxDataGrid") { }

    public DataGridBuilder<T> AllowColumnReordering(bool value) => Set(value);
    public DataGridBuilder<T> AllowColumnResizing(bool value) => Set(value);
    public DataGridBuilder<T> ColumnAutoWidth(bool value) => Set(value);
    public DataGridBuilder<T> ColumnChooser(Action<GridOptionsBuilder> configure) => Nested(new GridOptionsBuilder(Html), configure);
    public DataGridBuilder<T> ColumnFixing(Action<GridOptionsBuilder> configure) => Nested(new GridOptionsBuilder(Html), configure);
    public DataGridBuilder<T> ColumnHidingEnabled(bool value) => Set(value);
    public DataGridBuilder<T> ColumnResizingMode(ColumnResizingMode value) => Set(value);
    public DataGridBuilder<T> Columns(Action<DataGridColumnCollectionFactory<T>> configure) => Nested(new DataGridColumnCollectionFactory<T>(Html), configure);
    public DataGridBuilder<T> DataSource(Func<DataSourceFactory, object> configure) => Set(configure(new DataSourceFactory(Html)));
    public DataGridBuilder<T> DataSource(JS value) => Set(value);
    public DataGridBuilder<T> Editing(Action<DataGridEditingBuilder<T>> configure) => Nested(new DataGridEditingBuilder<T>(Html), configure);
    public DataGridBuilder<T> FilterBuilderPopup(Action<PopupOptionsBuilder> configure) => Nested(new PopupOptionsBuilder(Html), configure);
    public DataGridBuilder<T> FilterPanel(Action<GridOptionsBuilder> configure) => Nested(new GridOptionsBuilder(Html), configure);
    public DataGridBuilder<T> FilterRow(Action<GridOptionsBuilder> configure) => Nested(new GridOptionsBuilder(Html), configure);
    public DataGridBuilder<T> FocusedRowEnabled(bool value) => Set(value);
    public DataGridBuilder<T> FocusedRowIndex(int value) => Set(value);
    public DataGridBuilder<T> GroupPanel(Action<GridOptionsBuilder> configure) => Nested(new GridOptionsBuilder(Html), configure);
    public DataGridBuilder<T> Grouping(Action<GridOptionsBuilder> configure) => Nested(new GridOptionsBuilder(Html), configure);
    public DataGridBuilder<T> HeaderFilter(Action<GridOptionsBuilder> configure) => Nested(new GridOptionsBuilder(Html), configure);
    public DataGridBuilder<T> HoverStateEnabled(bool value) => Set(value);
    public DataGridBuilder<T> LoadPanel(Action<GridOptionsBuilder> configure) => Nested(new GridOptionsBuilder(Html), configure);
    public DataGridBuilder<T> OnCellPrepared(RazorBlock value) => Set(new Handler(value));
    public DataGridBuilder<T> OnContentReady(string value) => Set(new JS(value));
    public DataGridBuilder<T> OnEditorPreparing(RazorBlock value) => Set(new Handler(value));
    public DataGridBuilder<T> OnRowUpdating(RazorBlock value) => Set(new Handler(value));
    public DataGridBuilder<T> OnSelectionChanged(string value) => Set(new JS(value));
    public DataGridBuilder<T> Pager(Action<GridOptionsBuilder> configure) => Nested(new GridOptionsBuilder(Html), configure);
    public DataGridBuilder<T> Paging(Action<GridOptionsBuilder> configure) => Nested(new GridOptionsBuilder(Html), configure);
    public DataGridBuilder<T> RemoteOperations(bool value) => Set(value);
    public DataGridBuilder<T> RowAlternationEnabled(bool value) => Set(value);
    public DataGridBuilder<T> Scrolling(Action<GridOptionsBuilder> configure) => Nested(new GridOptionsBuilder(Html), configure);
    public DataGridBuilder<T> SelectedRowKeys(JS value) => Set(value);
    public DataGridBuilder<T> Selection(Action<GridOptionsBuilder> configure) => Nested(new GridOptionsBuilder(Html), configure);
    public DataGridBuilder<T> ShowBorders(bool value) => Set(value);
    public DataGridBuilder<T> StateStoring(Action<GridOptionsBuilder> configure) => Nested(new GridOptionsBuilder(Html), configure);
    public DataGridBuilder<T> Toolbar(Action<GridOptionsBuilder> configure) => Nested(new GridOptionsBuilder(Html), configure);
    public DataGridBuilder<T> WordWrapEnabled(bool value) => Set(value);
}

/// <summary>
/// The grid's small option objects: column chooser and fixing, filter panel and row, group panel, grouping,
/// header filter, load panel, pager, paging, scrolling, selection, state storing and toolbar.
/// </summary>
public class GridOptionsBuilder : OptionsBuilder<GridOptionsBuilder>
{
    /// <summary>
    /// The library gives each of these options its own builder type, such as one for the pager and
    /// one for paging, and each offers only its own options; this single type offers all of the
    /// methods below to every nested option object, so a view can set an option that the widget
    /// does not read there.
    /// </summary>
    internal GridOptionsBuilder(IHtmlHelper html) : base(html) { }

    public GridOptionsBuilder AllowCollapsing(bool value) => Set(value);
    public GridOptionsBuilder AllowedPageSizes(int[] value) => Set(value);
    public GridOptionsBuilder AllowSearch(bool value) => Set(value);
    public GridOptionsBuilder Disabled(bool value) => Set(value);
    public GridOptionsBuilder Enabled(bool value) => Set(value);
    public GridOptionsBuilder Items(DataGridToolbarItem[] value) => Set(value.Where(item => item != null).ToArray());
    public GridOptionsBuilder Mode(GridScrollingMode value) => Set(value);
    public GridOptionsBuilder Mode(SelectionMode value) => Set(value);
    public GridOptionsBuilder PageSize(int value) => Set(value);
    public GridOptionsBuilder RowRenderingMode(GridRowRenderingMode value) => Set(value);
    public GridOptionsBuilder ShowInfo(bool value) => Set(value);
    public GridOptionsBuilder ShowNavigationButtons(bool value) => Set(value);
    public GridOptionsBuilder ShowPageSizeSelector(bool value) => Set(value);
    public GridOptionsBuilder StorageKey(string value) => Set(value);
    public GridOptionsBuilder Type(StateStoringType value) => Set(value);
    public GridOptionsBuilder Visible(bool value) => Set(value);
}

public class DataGridColumnBuilder<T> : OptionsBuilder<DataGridColumnBuilder<T>>
{
    internal DataGridColumnBuilder(IHtmlHelper html) : base(html) { }

    public DataGridColumnBuilder<T> AllowEditing(bool value) => Set(value);
    public DataGridColumnBuilder<T> AllowFiltering(bool value) => Set(value);
    public DataGridColumnBuilder<T> AllowReordering(bool value) => Set(value);
    public DataGridColumnBuilder<T> AllowSearch(bool value) => Set(value);
    public DataGridColumnBuilder<T> AllowSorting(bool value) => Set(value);
    public DataGridColumnBuilder<T> Buttons(Action<CollectionFactory<DataGridColumnButtonBuilder>> configure) =>
        Nested(new CollectionFactory<DataGridColumnButtonBuilder>(() => new DataGridColumnButtonBuilder(Html), Html), configure);
    public DataGridColumnBuilder<T> Caption(string value) => Set(value);
    public DataGridColumnBuilder<T> CellTemplate(JS value) => Set(value);
    public DataGridColumnBuilder<T> DataField(string value) => Set(value);
    public DataGridColumnBuilder<T> Fixed(bool value) => Set(value);
    public DataGridColumnBuilder<T> Format(string value) => Set(value);
    public DataGridColumnBuilder<T> FormItem(Action<FormSimpleItemBuilder<T>> configure) => Nested(new FormSimpleItemBuilder<T>(Html), configure);
    public DataGridColumnBuilder<T> HeaderCellTemplate(JS value) => Set(value);
    public DataGridColumnBuilder<T> HidingPriority(int value) => Set(value);
    public DataGridColumnBuilder<T> MinWidth(int value) => Set(value);
    public DataGridColumnBuilder<T> Name(string value) => Set(value);
    public DataGridColumnBuilder<T> ShowInColumnChooser(bool value) => Set(value);
    public DataGridColumnBuilder<T> SortOrder(SortOrder value) => Set(value);
    public DataGridColumnBuilder<T> Type(GridCommandColumnType value) => Set(value);
    public DataGridColumnBuilder<T> Visible(bool value) => Set(value);
    public DataGridColumnBuilder<T> Width(int value) => Set(value);
    public DataGridColumnBuilder<T> Width(string value) => Set(value);

    /// <summary>The client's data type for a property type, so that dates, numbers and flags show and filter as such.</summary>
    internal DataGridColumnBuilder<T> DataType(Type type)
    {
        type = Nullable.GetUnderlyingType(type) ?? type;
        return type == typeof(DateTime) || type == typeof(DateTimeOffset) ? Set("datetime")
            : type == typeof(bool) ? Set("boolean")
            : type.IsPrimitive || type == typeof(decimal) ? Set("number")
            : type == typeof(string) ? Set("string")
            : this;
    }
}

public class DataGridColumnButtonBuilder : OptionsBuilder<DataGridColumnButtonBuilder>
{
    internal DataGridColumnButtonBuilder(IHtmlHelper html) : base(html) { }

    public DataGridColumnButtonBuilder Hint(string value) => Set(value);
    public DataGridColumnButtonBuilder Icon(string value) => Set(value);
    public DataGridColumnButtonBuilder Name(GridColumnButtonName value) => Set(value);
    public DataGridColumnButtonBuilder OnClick(string value) => Set(new JS(value));
}

public class DataGridEditingBuilder<T> : OptionsBuilder<DataGridEditingBuilder<T>>
{
    internal DataGridEditingBuilder(IHtmlHelper html) : base(html) { }

    public DataGridEditingBuilder<T> AllowAdding(bool value) => Set(value);
    public DataGridEditingBuilder<T> AllowDeleting(bool value) => Set(value);
    public DataGridEditingBuilder<T> AllowUpdating(bool value) => Set(value);
    public DataGridEditingBuilder<T> ConfirmDelete(bool value) => Set(value);
    public DataGridEditingBuilder<T> Form(Action<FormBuilder<T>> configure) => Nested(new FormBuilder<T>(Html), configure);
    public DataGridEditingBuilder<T> Mode(GridEditMode value) => Set(value);
    public DataGridEditingBuilder<T> Popup(Action<PopupOptionsBuilder> configure) => Nested(new PopupOptionsBuilder(Html), configure);
    public DataGridEditingBuilder<T> UseIcons(bool value) => Set(value);
}

public class FormBuilder<T> : OptionsBuilder<FormBuilder<T>>
{
    internal FormBuilder(IHtmlHelper html) : base(html) { }

    public FormBuilder<T> Items(Action<FormItemCollectionFactory<T>> configure) => Nested(new FormItemCollectionFactory<T>(Html), configure);
    public FormBuilder<T> Visible(bool value) => Set(value);
}

public class FormGroupItemBuilder<T> : OptionsBuilder<FormGroupItemBuilder<T>>
{
    internal FormGroupItemBuilder(IHtmlHelper html) : base(html)
    {
        Options["itemType"] = "group";
    }

    public FormGroupItemBuilder<T> ColCount(int value) => Set(value);
    public FormGroupItemBuilder<T> ColSpan(int value) => Set(value);
    public FormGroupItemBuilder<T> Items(Action<FormItemCollectionFactory<T>> configure) => Nested(new FormItemCollectionFactory<T>(Html), configure);
}

public class FormSimpleItemBuilder<T> : OptionsBuilder<FormSimpleItemBuilder<T>>
{
    internal FormSimpleItemBuilder(IHtmlHelper html) : base(html) { }

    internal FormSimpleItemBuilder<T> DataField(string value) => Set(value);

    /// <summary>The item's editor: the widget's name and its options.</summary>
    public FormSimpleItemBuilder<T> Editor(Func<WidgetFactory, OptionsBuilder> configure)
    {
        var editor = configure(new WidgetFactory(Html));
        Set(editor.WidgetName, "EditorType");
        return Set(editor, "EditorOptions");
    }

    public FormSimpleItemBuilder<T> IsRequired(bool value) => Set(value);
    public FormSimpleItemBuilder<T> Label(Action<FormItemLabelBuilder> configure) => Nested(new FormItemLabelBuilder(Html), configure);
}

public class FormItemLabelBuilder : OptionsBuilder<FormItemLabelBuilder>
{
    internal FormItemLabelBuilder(IHtmlHelper html) : base(html) { }

    public FormItemLabelBuilder Text(string value) => Set(value);
}
