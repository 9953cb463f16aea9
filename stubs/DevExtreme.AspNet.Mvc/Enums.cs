// Stand-in for DevExtreme.AspNet.Mvc (no registry serves it): the option values the views pass. Each is written
// into the widget options as its camel-cased name, the form the devextreme client takes.
namespace DevExtreme.AspNet.Mvc;

public enum ButtonStylingMode { Contained, Text }

public enum ButtonType { Default, Normal, Success }

public enum CollectionSearchMode { Contains }

public enum ColumnResizingMode { NextColumn, Widget }

public enum DataSourceLoadMode { Raw }

/// <summary>Written as "date" and "datetime".</summary>
public enum DateBoxType { Date, DateTime }

public enum DropDownSearchMode { Contains }

public enum EditorLabelMode { Floating }

public enum GridColumnButtonName { Delete }

public enum GridCommandColumnType { Buttons }

public enum GridEditMode { Cell, Form, Popup, Row }

public enum GridRowRenderingMode { Standard, Virtual }

public enum GridScrollingMode { Infinite, Virtual }

public enum HorizontalAlignment { Center }

public enum ListPageLoadMode { NextButton, ScrollBottom }

public enum ListSelectionMode { All, Multiple, Single }

public enum SelectionMode { Multiple, Single }

public enum ShowScrollbarMode { Always, OnHover }

public enum SortOrder { Asc, Desc }

public enum StateStoringType { LocalStorage }

public enum TextBoxMode { Email, Password, Text }

public enum ToolbarItemLocateInMenuMode { Always, Auto, Never }

public enum ToolbarItemLocation { After, Before, Center }

public enum ValidationMessageMode { Always, Auto }

public enum VerticalAlignment { Bottom, Center, Top }
