/*
 * Converts between objects and name-keyed dictionaries by reflection. ToObject builds a new T and
 * sets one property per entry, while AsDictionary and AsStringDictionary read properties back out,
 * the string form turning each non-null value into its ToString text.
 */
namespace NorvaVel.Reports.Web.Extensions;

using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

public static class ObjectExtensions
{
    // Convert dictionary to object
    public static T ToObject<T>(this IDictionary<string, object> source)
        where T : class, new()
    {
        T someObject = new T();
        Type someObjectType = someObject.GetType();

        foreach (KeyValuePair<string, object> item in source)
        {
            // A key with no matching public property makes GetProperty return null, so this line
            // throws NullReferenceException; a value whose type the property cannot take makes
            // SetValue throw ArgumentException.
            someObjectType.GetProperty(item.Key).SetValue(someObject, item.Value, null);
        }

        return someObject;
    }

    // Convert object to dictionary
    public static IDictionary<string, object> AsDictionary(this object source, BindingFlags bindingAttr = BindingFlags.DeclaredOnly | BindingFlags.Instance | BindingFlags.Public)
    {
        // The default flags take only public instance properties declared on the object's runtime
        // type, so inherited properties are left out.
        return source.GetType().GetProperties(bindingAttr).ToDictionary
        (
            propInfo => propInfo.Name,
            propInfo => propInfo.GetValue(source, null)
        );
    }

    // Convert object to dictionary
    public static IDictionary<string, string> AsStringDictionary(this object source, BindingFlags bindingAttr = BindingFlags.DeclaredOnly | BindingFlags.Instance | BindingFlags.Public)
    {
        return source.GetType().GetProperties(bindingAttr).ToDictionary
        (
            propInfo => propInfo.Name,
            propInfo => propInfo.GetValue(source, null) == null ? null : propInfo.GetValue(source, null).ToString()
        );
    }

}
