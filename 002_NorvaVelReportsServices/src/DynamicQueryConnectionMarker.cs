namespace NorvaVel.Reports.Services
{
	/// <summary>
	/// Reads the optional connection profile marker of a parameter's dynamic query: a first line
	/// "-- ConnectionProfile: Name" runs the rest of the query on that profile.
	/// </summary>
	internal static class DynamicQueryConnectionMarker
	{
		private const string Prefix = "-- ConnectionProfile:";

		internal static (bool HasConnectionProfile, string ConnectionProfile, string Query) Parse(string dynamicQuery)
		{
			var text = (dynamicQuery ?? string.Empty).TrimStart();
			if (!text.StartsWith(Prefix, StringComparison.OrdinalIgnoreCase))
			{
				return (false, null, dynamicQuery);
			}

			int end = text.IndexOf('\n');
			var name = (end < 0 ? text.Substring(Prefix.Length) : text.Substring(Prefix.Length, end - Prefix.Length)).Trim();
			return (true, name, end < 0 ? string.Empty : text.Substring(end + 1));
		}
	}
}
