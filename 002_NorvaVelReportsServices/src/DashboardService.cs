/*
 * Builds the DataTable a dashboard binds to for one data source, loading a DataSet either from
 * stored data by source id or from memory by short URL, as the parsed dashboard identifier
 * directs. It then always reads the dashboard layout XML, assembled from the view's Visualize
 * fragments, and collects the column names that the layout's matching DataSources entries and
 * Items refer to. Any expected column the table lacks is added empty with an inferred type, and a
 * missing table is created, so callers get a table rather than null. Layout lookup or parse
 * failures are logged and only skip the column step.
 */
namespace NorvaVel.Reports.Services
{
    using NorvaVel.Reports.Core.Interfaces;
    using NorvaVel.Reports.Core.Models;
    using NorvaVel.Reports.Core.Models.Views;
    using Microsoft.Extensions.Logging;
    using System.Data;
    using System.Text;
    using System.Xml.Linq;

    public class DashboardService : IDashboardService
    {
        private readonly IDataStoragesService dataStoragesService;
        private readonly IView viewService;
        private readonly ILogger<DashboardService> logger;

        public DashboardService(
            IDataStoragesService dataStoragesService,
            IView viewService,
            ILogger<DashboardService> logger)
        {
            this.dataStoragesService = dataStoragesService;
            this.viewService = viewService;
            this.logger = logger;
        }

        /// <summary>
        /// The table name is derived from datasource, for example an empty value becomes
        /// "DashboardData" and "Detail" becomes "Details", and both forms are passed on because
        /// layout matching uses each of them as a key.
        /// </summary>
        public DataTable GetDashboardDataSource(string dashboardId, string datasource)
        {
            DataSet dataset = new DataSet();
            ReportIdentifier content = new ReportIdentifier(dashboardId);
            string tableName = GetDashboardTableName(datasource);

            // InMemory picks the lookup: the in-memory store is queried by ShortUrl, persisted
            // storage by SourceId.
            if (!content.InMemory)
            {
                dataset = dataStoragesService.GetStorageDataTable(content.SourceId);
            }
            else
            {
                dataset = dataStoragesService.GetStorageDataTableFromMemory(content.ShortUrl);
            }

            return EnsureDashboardTable(dataset, dashboardId, datasource, tableName);
        }

        /// <summary>
        /// Returns the named table from the loaded DataSet, or a new empty one added to that
        /// DataSet, then appends every expected column it does not yet have. Existing columns are
        /// never removed or retyped; for example, if the table has Region and the layout expects
        /// Region and Amount, only Amount is added, typed from the layout, and one warning names
        /// it.
        /// </summary>
        private DataTable EnsureDashboardTable(DataSet dataSet, string dashboardId, string datasource, string tableName)
        {
            DataTable? dataTable = dataSet.Tables[tableName];
            bool createdEmptyTable = false;

            if (dataTable == null)
            {
                dataTable = new DataTable(tableName);
                dataSet.Tables.Add(dataTable);
                // Marks the table as new so that the missing-columns warning below is not logged
                // as well; a new table already had its own warning and every column on it comes
                // from the layout.
                createdEmptyTable = true;

                logger.LogWarning("Dashboard data table {TableName} was not available for dashboard {DashboardId}. Returning an empty dashboard table.", tableName, dashboardId);
            }

            var addedColumns = new List<string>();
            // The expected list is built from the layout on every call, even when the table came
            // back complete, so the layout is fetched and parsed each time.
            foreach (var column in GetExpectedDashboardColumns(dashboardId, datasource, tableName, dataSet))
            {
                if (!dataTable.Columns.Contains(column.Name))
                {
                    dataTable.Columns.Add(column.Name, column.Type);
                    addedColumns.Add(column.Name);
                }
            }

            if (!createdEmptyTable && addedColumns.Count > 0)
            {
                logger.LogWarning("Dashboard data table {TableName} for dashboard {DashboardId} was missing columns: {ColumnNames}. Empty dashboard columns were added.", tableName, dashboardId, string.Join(", ", addedColumns));
            }

            return dataTable;
        }

        /// <summary>
        /// Collects the expected columns in two passes over the layout: schema entries under
        /// matching DataSources first, then DataMember references inside matching Items. Because
        /// AddColumn keeps the first definition for a name, a column found in both places takes its
        /// type from the schema pass.
        /// </summary>
        private IEnumerable<DashboardColumnDefinition> GetExpectedDashboardColumns(
            string dashboardId,
            string datasource,
            string tableName,
            DataSet dataSet)
        {
            XDocument dashboardLayout;
            try
            {
                dashboardLayout = GetDashboardLayout(dashboardId);
            }
            catch (Exception exception)
            {
                // Any failure in fetching the view or parsing its XML ends here with no expected
                // columns, so the caller still returns the table as loaded or empty instead of
                // throwing.
                logger.LogWarning(exception, "Unable to inspect dashboard layout for {DashboardId}. Empty dashboard table {TableName} will be created without schema.", dashboardId, tableName);
                return Enumerable.Empty<DashboardColumnDefinition>();
            }

            // Keys ignore case, so Amount from a schema and amount from an item yield one column.
            var columns = new Dictionary<string, DashboardColumnDefinition>(StringComparer.OrdinalIgnoreCase);
            HashSet<string> dataSourceKeys = GetDashboardDataSourceKeys(dashboardLayout, datasource, tableName);

            foreach (XElement sourceElement in GetMatchingDataSourceElements(dashboardLayout, dataSourceKeys))
            {
                AddSchemaColumns(sourceElement, dataSet, columns);
            }

            foreach (XElement itemElement in GetMatchingDashboardItems(dashboardLayout, dataSourceKeys, tableName))
            {
                AddDataItemColumns(itemElement, tableName, dataSourceKeys, dataSet, columns);
            }

            return columns.Values;
        }

        /// <summary>
        /// Gathers every name that can identify the requested source: the raw datasource, the table
        /// name, Detail when the table is Details, and then the identity attributes of each
        /// DataSources child that matches one of those. For example, datasource Sales with a child
        /// having Name="Sales" and ComponentName="ds1" adds ds1, which later lets items with
        /// DataSource="ds1" match.
        /// </summary>
        private static HashSet<string> GetDashboardDataSourceKeys(XDocument dashboardLayout, string datasource, string tableName)
        {
            var keys = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            AddKey(keys, datasource);
            AddKey(keys, tableName);

            if (string.Equals(tableName, "Details", StringComparison.OrdinalIgnoreCase))
            {
                AddKey(keys, "Detail");
            }

            // Only the first DataSources element in the document is used, matched by local name so
            // a namespace on the element does not hide it.
            XElement? dataSourcesElement = dashboardLayout.Descendants().FirstOrDefault(element => element.Name.LocalName == "DataSources");
            if (dataSourcesElement == null)
            {
                return keys;
            }

            // The set grows inside this loop, so a sibling can match through a key added by an
            // earlier sibling, but not the other way round; there is only one pass.
            foreach (XElement sourceElement in dataSourcesElement.Elements())
            {
                if (GetDataSourceIdentityValues(sourceElement).ToList().Any(key => keys.Contains(key)))
                {
                    // Only the source's own attributes become keys; names of its nested Table,
                    // View or Query elements help matching but are not added.
                    foreach (string key in GetElementIdentityValues(sourceElement))
                    {
                        AddKey(keys, key);
                    }
                }
            }

            return keys;
        }

        /// <summary>
        /// Returns the DataSources children whose own or nested Table/View/Query identity values
        /// hit a key, materialized so the caller does not re-run the query.
        /// </summary>
        private static IEnumerable<XElement> GetMatchingDataSourceElements(XDocument dashboardLayout, HashSet<string> dataSourceKeys)
        {
            XElement? dataSourcesElement = dashboardLayout.Descendants().FirstOrDefault(element => element.Name.LocalName == "DataSources");
            if (dataSourcesElement == null)
            {
                return Enumerable.Empty<XElement>();
            }

            return dataSourcesElement.Elements()
                .Where(element => GetDataSourceIdentityValues(element).Any(value => dataSourceKeys.Contains(value)))
                .ToList();
        }

        /// <summary>
        /// Scans every element at any depth under the first Items element. An element matches when
        /// its DataSource or DataSourceName is a key or its DataMember equals the table name; a
        /// nested element can match in addition to its ancestor, so some elements are visited more
        /// than once, and AddColumn drops the repeats.
        /// </summary>
        private static IEnumerable<XElement> GetMatchingDashboardItems(XDocument dashboardLayout, HashSet<string> dataSourceKeys, string tableName)
        {
            XElement? itemsElement = dashboardLayout.Descendants().FirstOrDefault(element => element.Name.LocalName == "Items");
            if (itemsElement == null)
            {
                return Enumerable.Empty<XElement>();
            }

            return itemsElement.Descendants()
                .Where(element =>
                    ContainsKey(dataSourceKeys, GetAttributeValue(element, "DataSource")) ||
                    ContainsKey(dataSourceKeys, GetAttributeValue(element, "DataSourceName")) ||
                    string.Equals(GetAttributeValue(element, "DataMember"), tableName, StringComparison.OrdinalIgnoreCase))
                .ToList();
        }

        /// <summary>
        /// Takes Column, Field and Property elements at any depth under a matched source and names
        /// each from Name, else ColumnName, else FieldName; elements with none of these produce
        /// nothing.
        /// </summary>
        private static void AddSchemaColumns(
            XElement sourceElement,
            DataSet dataSet,
            IDictionary<string, DashboardColumnDefinition> columns)
        {
            foreach (XElement element in sourceElement.Descendants())
            {
                string localName = element.Name.LocalName;
                if (!string.Equals(localName, "Column", StringComparison.OrdinalIgnoreCase) &&
                    !string.Equals(localName, "Field", StringComparison.OrdinalIgnoreCase) &&
                    !string.Equals(localName, "Property", StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                string? columnName = FirstNonEmptyAttributeValue(element, "Name", "ColumnName", "FieldName");
                AddColumn(columns, columnName, InferColumnType(element, columnName, dataSet));
            }
        }

        /// <summary>
        /// Each descendant of an item with a usable DataMember becomes a column; the item element
        /// itself is not checked because Descendants excludes it. For example, a nested Measure
        /// with DataMember="Amount" and no DataType adds Amount as decimal unless the loaded
        /// DataSet already has an Amount column.
        /// </summary>
        private static void AddDataItemColumns(
            XElement itemElement,
            string tableName,
            HashSet<string> dataSourceKeys,
            DataSet dataSet,
            IDictionary<string, DashboardColumnDefinition> columns)
        {
            foreach (XElement element in itemElement.Descendants())
            {
                string dataMember = GetAttributeValue(element, "DataMember") ?? string.Empty;
                if (!IsDashboardColumnDataMember(dataMember, tableName, dataSourceKeys))
                {
                    continue;
                }

                AddColumn(columns, dataMember, InferColumnType(element, dataMember, dataSet));
            }
        }

        /// <summary>
        /// Rejects blank members and members that name the table or the source itself, such as
        /// DataMember="Details" on a nested element, since those refer to the data source rather
        /// than a field.
        /// </summary>
        private static bool IsDashboardColumnDataMember(string dataMember, string tableName, HashSet<string> dataSourceKeys)
        {
            return !string.IsNullOrWhiteSpace(dataMember) &&
                   !string.Equals(dataMember, tableName, StringComparison.OrdinalIgnoreCase) &&
                   !dataSourceKeys.Contains(dataMember);
        }

        /// <summary>
        /// First registration wins and blank names are ignored.
        /// </summary>
        private static void AddColumn(IDictionary<string, DashboardColumnDefinition> columns, string? columnName, Type columnType)
        {
            if (string.IsNullOrWhiteSpace(columnName) || columns.ContainsKey(columnName))
            {
                return;
            }

            columns.Add(columnName, new DashboardColumnDefinition(columnName, columnType ?? typeof(string)));
        }

        /// <summary>
        /// Picks a type in fixed precedence: an existing column of that name anywhere in the
        /// DataSet, then a DataType or Type attribute that TryMapDashboardType knows, then decimal
        /// for element names containing Measure, then DateTime when DateTimeGroupInterval is set,
        /// else string. For example, a Dimension with DataMember="OrderDate",
        /// DateTimeGroupInterval="Year" and no other hint becomes DateTime.
        /// </summary>
        private static Type InferColumnType(XElement element, string? columnName, DataSet dataSet)
        {
            Type? existingType = FindExistingColumnType(columnName, dataSet);
            if (existingType != null)
            {
                return existingType;
            }

            Type? mappedType = TryMapDashboardType(FirstNonEmptyAttributeValue(element, "DataType", "Type"));
            if (mappedType != null)
            {
                return mappedType;
            }

            // Substring match ignoring case, so any element name containing Measure qualifies.
            if (element.Name.LocalName.IndexOf("Measure", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return typeof(decimal);
            }

            if (!string.IsNullOrWhiteSpace(GetAttributeValue(element, "DateTimeGroupInterval")))
            {
                return typeof(DateTime);
            }

            return typeof(string);
        }

        /// <summary>
        /// Searches tables in DataSet order and returns the first match, so when two tables both
        /// have the column the earlier table decides the type.
        /// </summary>
        private static Type? FindExistingColumnType(string? columnName, DataSet dataSet)
        {
            if (string.IsNullOrWhiteSpace(columnName) || dataSet == null)
            {
                return null;
            }

            foreach (DataTable table in dataSet.Tables)
            {
                if (table.Columns.Contains(columnName))
                {
                    return table.Columns[columnName]!.DataType;
                }
            }

            return null;
        }

        /// <summary>
        /// Trims and lowercases before matching, so " System.Int32 " maps to int; unknown names
        /// return null so the caller moves on to its heuristics rather than failing.
        /// </summary>
        private static Type? TryMapDashboardType(string? typeName)
        {
            if (string.IsNullOrWhiteSpace(typeName))
            {
                return null;
            }

            switch (typeName.Trim().ToLowerInvariant())
            {
                case "bool":
                case "boolean":
                case "system.boolean":
                    return typeof(bool);
                case "byte":
                case "system.byte":
                    return typeof(byte);
                case "short":
                case "int16":
                case "system.int16":
                    return typeof(short);
                case "integer":
                case "int32":
                case "system.int32":
                case "int":
                    return typeof(int);
                case "long":
                case "int64":
                case "system.int64":
                    return typeof(long);
                case "float":
                case "single":
                case "system.single":
                    return typeof(float);
                case "double":
                case "system.double":
                    return typeof(double);
                case "decimal":
                case "system.decimal":
                    return typeof(decimal);
                case "date":
                case "datetime":
                case "system.datetime":
                    return typeof(DateTime);
                case "string":
                case "system.string":
                    return typeof(string);
                default:
                    return null;
            }
        }

        /// <summary>
        /// Blank input falls back to the default table name, and Detail is normalized to Details;
        /// anything else is used unchanged.
        /// </summary>
        private static string GetDashboardTableName(string datasource)
        {
            if (string.IsNullOrWhiteSpace(datasource))
            {
                return "DashboardData";
            }

            if (string.Equals(datasource, "Detail", StringComparison.OrdinalIgnoreCase))
            {
                return "Details";
            }

            return datasource;
        }

        /// <summary>
        /// Lazily yields the source's own identity attributes, then those of any Table, View or
        /// Query element at any depth below it. Values can repeat, which does not change the Any
        /// checks that consume this.
        /// </summary>
        private static IEnumerable<string> GetDataSourceIdentityValues(XElement sourceElement)
        {
            foreach (string value in GetElementIdentityValues(sourceElement))
            {
                yield return value;
            }

            foreach (XElement child in sourceElement.Descendants())
            {
                string localName = child.Name.LocalName;
                if (!string.Equals(localName, "Table", StringComparison.OrdinalIgnoreCase) &&
                    !string.Equals(localName, "View", StringComparison.OrdinalIgnoreCase) &&
                    !string.Equals(localName, "Query", StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                foreach (string value in GetElementIdentityValues(child))
                {
                    yield return value;
                }
            }
        }

        /// <summary>
        /// Yields, in this order, whichever of the four attributes are present and not blank.
        /// </summary>
        private static IEnumerable<string> GetElementIdentityValues(XElement element)
        {
            string[] names = { "Name", "ComponentName", "DataMember", "TableName" };
            foreach (string name in names)
            {
                string? value = GetAttributeValue(element, name);
                if (!string.IsNullOrWhiteSpace(value))
                {
                    yield return value;
                }
            }
        }

        /// <summary>
        /// Returns the first non-blank value in argument order, for example Name="" with
        /// ColumnName="Qty" gives Qty; null when none qualifies.
        /// </summary>
        private static string? FirstNonEmptyAttributeValue(XElement element, params string[] attributeNames)
        {
            foreach (string attributeName in attributeNames)
            {
                string? value = GetAttributeValue(element, attributeName);
                if (!string.IsNullOrWhiteSpace(value))
                {
                    return value;
                }
            }

            return null;
        }

        /// <summary>
        /// Matches attribute local names ignoring case, so a namespace prefix or different casing
        /// still finds the attribute; a null element yields null.
        /// </summary>
        private static string? GetAttributeValue(XElement? element, string attributeName)
        {
            if (element == null)
            {
                return null;
            }

            return element.Attributes()
                .FirstOrDefault(attribute => string.Equals(attribute.Name.LocalName, attributeName, StringComparison.OrdinalIgnoreCase))
                ?.Value;
        }

        private static void AddKey(ISet<string> keys, string? key)
        {
            if (!string.IsNullOrWhiteSpace(key))
            {
                keys.Add(key);
            }
        }

        /// <summary>
        /// Blank keys never match, mirroring AddKey, which never stores them.
        /// </summary>
        private static bool ContainsKey(ISet<string> keys, string? key)
        {
            return !string.IsNullOrWhiteSpace(key) && keys.Contains(key);
        }

        private sealed class DashboardColumnDefinition
        {
            public DashboardColumnDefinition(string name, Type type)
            {
                Name = name;
                Type = type;
            }

            public string Name { get; }

            public Type Type { get; }
        }

        /// <summary>
        /// Resolves the id through ReportIdentifier to a view name, joins the view's Visualize
        /// fragments in order and parses them as one XML document; Parse throws when the joined
        /// text is not well-formed, which GetExpectedDashboardColumns catches.
        /// </summary>
        public XDocument GetDashboardLayout(string dashboardId)
        {
            ReportIdentifier content = new ReportIdentifier(dashboardId);
            ViewInfo view = viewService.GetView(content.ViewName, null, false, "");
            StringBuilder sb = new StringBuilder();
            foreach (var item in view.Visualize)
            {
                sb.Append(item);
            }
            return XDocument.Parse(sb.ToString());
        }

        /// <summary>
        /// Same as GetDashboardLayout except the id is passed to the view service as the view name
        /// without parsing.
        /// </summary>
        public XDocument GetCustomDashboardLayout(string dashboardId)
        {
            ViewInfo view = viewService.GetView(dashboardId, null, false, "");
            StringBuilder sb = new StringBuilder();
            foreach (var item in view.Visualize)
            {
                sb.Append(item);
            }
            return XDocument.Parse(sb.ToString());
        }
    }
}
