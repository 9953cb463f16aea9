// Stand-in for DevExtreme.AspNet.Mvc (no registry serves it): load options bound from the query or form fields a
// devextreme-aspnet-data client store sends (skip, take, sort, group, filter, ... with the arrays as JSON text).
using System.Text.Json;
using DevExtreme.AspNet.Data;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.ModelBinding;

namespace DevExtreme.AspNet.Mvc;

[ModelBinder(typeof(DataSourceLoadOptionsBinder))]
public class DataSourceLoadOptions : DataSourceLoadOptionsBase
{
}

internal sealed class DataSourceLoadOptionsBinder : IModelBinder
{
    static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    public Task BindModelAsync(ModelBindingContext bindingContext)
    {
        string Field(string name) => bindingContext.ValueProvider.GetValue(name).FirstValue;
        T Parse<T>(string name) => Field(name) is { Length: > 0 } text ? JsonSerializer.Deserialize<T>(text, Json) : default;

        bindingContext.Result = ModelBindingResult.Success(new DataSourceLoadOptions
        {
            Skip = Parse<int>("skip"),
            Take = Parse<int>("take"),
            RequireTotalCount = Parse<bool>("requireTotalCount"),
            RequireGroupCount = Parse<bool>("requireGroupCount"),
            IsCountQuery = Parse<bool>("isCountQuery"),
            Sort = Parse<SortingInfo[]>("sort"),
            Group = Parse<GroupingInfo[]>("group"),
            Filter = Parse<JsonElement?>("filter")
        });
        return Task.CompletedTask;
    }
}
