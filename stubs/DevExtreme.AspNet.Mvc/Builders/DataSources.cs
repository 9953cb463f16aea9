// Stand-in for DevExtreme.AspNet.Mvc (no registry serves it): data sources. Mvc() becomes a devextreme-aspnet-data
// store, DevExpress.data.AspNet.createStore({...}), whose URLs come from the controller and actions through the
// view's URL helper; Array() is the items themselves.
using System.Collections;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Rendering;
using Microsoft.AspNetCore.Mvc.Routing;
using Microsoft.Extensions.DependencyInjection;

namespace DevExtreme.AspNet.Mvc.Builders;

public class MvcDataSourceBuilder : OptionsBuilder<MvcDataSourceBuilder>
{
    string _controller;

    internal MvcDataSourceBuilder(IHtmlHelper html) : base(html) { }

    public MvcDataSourceBuilder Controller(string value)
    {
        _controller = value;
        return this;
    }

    public MvcDataSourceBuilder DeleteAction(string value) => Set(value);
    public MvcDataSourceBuilder DeleteMethod(string value) => Set(value);
    public MvcDataSourceBuilder InsertAction(string value) => Set(value);
    public MvcDataSourceBuilder InsertMethod(string value) => Set(value);

    /// <summary>One key field, or the fields of a compound key.</summary>
    public MvcDataSourceBuilder Key(params string[] value) => Set(value.Length == 1 ? value[0] : value);

    public MvcDataSourceBuilder LoadAction(string value) => Set(value);
    public MvcDataSourceBuilder LoadMethod(string value) => Set(value);
    public MvcDataSourceBuilder LoadMode(DataSourceLoadMode value) => Set(value);

    /// <summary>Extra request fields; JS values are functions jQuery calls for the value at each request.</summary>
    public MvcDataSourceBuilder LoadParams(object value) => Set(value);

    public MvcDataSourceBuilder OnBeforeSend(string value) => Set(new JS(value));
    public MvcDataSourceBuilder OnLoaded(string value) => Set(new JS(value));
    public MvcDataSourceBuilder OnRemoved(string value) => Set(new JS(value));
    public MvcDataSourceBuilder UpdateAction(string value) => Set(value);
    public MvcDataSourceBuilder UpdateMethod(string value) => Set(value);

    internal override string ToScript()
    {
        var urls = Html.ViewContext.HttpContext.RequestServices.GetRequiredService<IUrlHelperFactory>().GetUrlHelper(Html.ViewContext);
        var options = Options.ToDictionary(
            o => o.Key.EndsWith("Action") ? o.Key[..^"Action".Length] + "Url" : o.Key,
            o => o.Key.EndsWith("Action") ? urls.Action((string)o.Value, _controller) : o.Value);
        return "DevExpress.data.AspNet.createStore(" + Script.Of(options, Html) + ")";
    }
}

public class ArrayDataSourceBuilder : OptionsBuilder<ArrayDataSourceBuilder>
{
    IEnumerable _data;

    internal ArrayDataSourceBuilder(IHtmlHelper html) : base(html) { }

    public ArrayDataSourceBuilder Data(IEnumerable value)
    {
        _data = value;
        return this;
    }

    internal override string ToScript() => Script.Of(_data, Html);
}

/// <summary>Options of a data source around its store.</summary>
public class DataSourceOptionsBuilder : OptionsBuilder<DataSourceOptionsBuilder>
{
    internal DataSourceOptionsBuilder(IHtmlHelper html) : base(html) { }

    public DataSourceOptionsBuilder PageSize(int value) => Set(value);
    public DataSourceOptionsBuilder Paginate(bool value) => Set(value);
}
