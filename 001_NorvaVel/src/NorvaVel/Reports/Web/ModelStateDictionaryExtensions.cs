/*
 * Extension methods that move error text between MVC model state and a Result. They flatten
 * model-state errors into one string, copy a result's errors into model state, and render a result
 * as an HTML list.
 */
using NorvaVel.Reports.Core.Models;
using Microsoft.AspNetCore.Html;
using Microsoft.AspNetCore.Mvc.ModelBinding;

using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace NorvaVel.Reports.Web;

public static class ModelStateDictionaryExtensions
{
    /// <summary>
    /// Messages from all entries are joined with single spaces in enumeration order; no errors give
    /// an empty string.
    /// </summary>
    public static string GetFullErrorMessage(this ModelStateDictionary modelState)
    {
        var messages = new List<string>();

        foreach (var entry in modelState)
        {
            foreach (var error in entry.Value.Errors)
            {
                messages.Add(error.ErrorMessage);
            }
        }

        return string.Join(" ", messages);
    }

    public static void AddErrorsMessages(this ModelStateDictionary modelState, Result result)
    {
        if (result is null)
        {
            return;
        }

        // Errors go under the empty key, which makes them model-level; when Errors is null or
        // empty, Message is added instead.
        if (result.Errors != null && result.Errors.Any())
        {
            foreach (var error in result.Errors)
            {
                modelState.AddModelError(string.Empty, error);
            }
        }
        else
        {
            modelState.AddModelError(string.Empty, result.Message);
        }
    }

    public static string ToWebHtml(this Result result)
    {
        if (result is null)
        {
            return string.Empty;
        }

        var text = new StringBuilder();
        text.Append("<ul>");
        // Only a failed result with non-null Errors lists them, and empty Errors then gives just
        // "<ul></ul>"; every other case shows Message.
        if (!result.Succeeded && result.Errors is not null)
        {
            foreach (var error in result.Errors)
            {
                text.Append($"<li>{error}</li>");
            }
        }
        else
        {
            text.Append($"<li>{result!.Message}</li>");
        }
        text.Append("</ul>");

        HtmlString output = new HtmlString(text.ToString());
        return output.Value;
    }
}
