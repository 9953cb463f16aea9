/*
 * Gives derived controllers the SessionTimeOut and IsRegistered attributes and a helper that reads
 * a named request value as a typed object.
 */
using NorvaVel.Reports.Core.Interfaces;
using NorvaVel.Reports.Web.Attributes;
using global::NorvaVel.Reports.Web.Services;
using Microsoft.AspNetCore.Mvc;
using System;
using System.ComponentModel;
using System.Linq;

namespace NorvaVel.Reports.Web.Controllers.Base
{
	[SessionTimeOut]
	[IsRegistered]
	public class BaseController : Controller
	{
		/// <summary>
		/// Reads the query string first and falls back to form fields only for non-GET form
		/// requests. For example, ?id=abc with T as string returns "abc", while ?id= or an unknown
		/// name returns null. Of the conversion errors, only NotSupportedException is caught.
		/// </summary>
		public T GetParameter<T>(string name) where T : class
		{
			if (string.IsNullOrEmpty(name))
				return null;

			try
			{
				TypeConverter tc = TypeDescriptor.GetConverter(typeof(T));

				// If not in query string, check Form
				string value = null;
				if (this.Request.Query.Keys.Contains(name))
				{
					value = this.Request.Query[name].ToString();
				}
				else if (this.Request.Method != "GET" && this.Request.HasFormContentType && this.Request.Form.Keys.Contains(name))
				{
					value = this.Request.Form[name].ToString();
				}
				else value = null;

				if (tc == null || string.IsNullOrEmpty(value))
					return null;

				return (T)tc.ConvertFromString(value);
			}
			catch (NotSupportedException)
			{
				return null;
			}
		}
	}
}
