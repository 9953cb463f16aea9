/*
 * Builds the query text for a report view against one named connection and returns it. It rewinds
 * and parses the report's XML tree streams, settles parameter values, then takes one of three
 * paths. The first uses the report's own advanced SQL with parameter names substituted. The second
 * builds an MDX SELECT over a cube for the two cube connection types. The third assembles a SELECT
 * from report fields, tables, links, filters, sorts and groups. Reserved-word matches are then
 * expanded, native wrapping is applied if asked, and the text usually goes through
 * ProcessQueryOverrides. Parameters are placed by plain string replacement of each parameter Name,
 * so replacement order matters and parameter objects on the report are changed in place.
 */
#region Using directives
using System;
using System.Collections;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using NorvaVel.Reports.Core.Interfaces;
using NorvaVel.Reports.Core.Models;
using NorvaVel.Reports.Core.Models.Connections;
using NorvaVel.Reports.Core.Models.Parameters;
using NorvaVel.Reports.Core.Models.Tables;
using NorvaVel.Reports.Core.Models.TreeList;
using NorvaVel.Reports.Core.Models.Views;
using Microsoft.Extensions.Logging;
#endregion

namespace NorvaVel.Reports.Services;
public partial class ViewService : IView
{

	/// <summary>
	/// Returns the finished query text, but also changes the report it is given: stream positions,
	/// each parameter's QueryValue, and for one connection type UseAliasInQuery. With
	/// processQueryOverrides false the text is returned before ProcessQueryOverrides runs. Errors
	/// in the reserved-word step are logged and skipped; any other exception propagates to the
	/// caller.
	/// </summary>
	public string GetQuery(ViewInfo report, string connectionName, bool processQueryOverrides = true)
	{
		string sQL = "";
		string criteria = "";
		string sortStatement = "";
		string fromStatement = "";
		string joinStatement = "";
		string sortStatementCS = "";
		string filterStatement = "";
		// Set once the link statement contains JOIN. From then on, the later steps keep the
		// join-based FROM clause instead of replacing it with the comma-separated table list.
		bool sqlLimit = false;
		bool oracleDriver = false;
		// This list is shared by CreateFilterStatement and the ReturnParameterType lookups. On the
		// advanced-query path it is still empty when looked up, because CreateFilterStatement runs
		// only on the assembled-SQL path.
		List<ParameterOperator> myParameterOperators = new();
		// additionalFields gathers distinct Value() texts of Expression fields. reportFields
		// gathers every included field's Value(), and only on the assembled-SQL path.
		ArrayList additionalFields = new ArrayList();
		ArrayList reportFields = new ArrayList();
		// Each stream is set back to the start so that each ImportFromXml call begins at the
		// beginning, even if an earlier read on the same report left the position elsewhere.
		report.FilterInfo.Position = 0L;
		report.SummaryInfo.Position = 0L;
		report.GroupInfo.Position = 0L;
		report.SortingInfo.Position = 0L;
		report.MDXColumnInfo.Position = 0L;
		report.MDXRowInfo.Position = 0L;
		report.MDXMeasureInfo.Position = 0L;
		// The filter, summary, group and sort trees feed the assembled-SQL path. The three MDX
		// trees feed only the cube path.
		TreeList filterTree = TreeList.ImportFromXml(report.FilterInfo);
		TreeList summaryTree = TreeList.ImportFromXml(report.SummaryInfo);
		TreeList groupTree = TreeList.ImportFromXml(report.GroupInfo);
		TreeList sortTree = TreeList.ImportFromXml(report.SortingInfo);
		TreeList mdxColumnTree = TreeList.ImportFromXml(report.MDXColumnInfo);
		TreeList mdxRowTree = TreeList.ImportFromXml(report.MDXRowInfo);
		TreeList mdxMeasureTree = TreeList.ImportFromXml(report.MDXMeasureInfo);
        // The profile's ConnectionType string picks the branch below and sets dialect details such
        // as the oracleDriver flag, which drops the "As" keyword before command-table aliases.
        ConnectionProfileViewModel connection = connectionProfileService.GetConnectionProfile(connectionName);

        if (connection.ConnectionType == "Oracle")
		{
			oracleDriver = true;
		}
		try
		{
			sQL = "";
			string sqlFields = "";
			string sqlTables = "";
			string sqlFilter = "";
			string sqlGroup = "";
			UpdateReportDatabase(report, connectionName);
			additionalFields.Clear();
			// All parameters are first passed through SetUnusedParametersDefaultValue. Then each
			// parameter flagged VariableFilter takes its QueryValue from the first VariableFilter
			// whose Name equals the parameter's Value. If no filter matches, QueryValue is left as
			// it was.
			foreach (Parameter par in report.Parameters)
			{
				SetUnusedParametersDefaultValue(par);
			}
			foreach (Parameter dmpar in report.Parameters)
			{
				if (!dmpar.VariableFilter)
				{
					continue;
				}
				foreach (VariableFilter vf in report.VariableFilters)
				{
					if (dmpar.Value == vf.Name)
					{
						dmpar.QueryValue = vf.Statement;
						break;
					}
				}
			}
			// Advanced path. If AdvancedDetails is empty, sQL stays "" and none of the other
			// branches run, so the reserved-word and override steps receive an empty string.
			if (report.UseAdvancedQuery)
			{
				if (report.AdvancedDetails != "")
				{
					sQL = report.AdvancedDetails;
					additionalFields.Clear();
					// Collects each Expression field's Value() once. Duplicates are caught by
					// ArrayList.Contains.
					for (int af = 0; af <= report.ReportFields.Count - 1; af++)
					{
						if (report.ReportFields[af].Type == "Expression" && !additionalFields.Contains(report.ReportFields[af].Value()))
						{
							additionalFields.Add(report.ReportFields[af].Value());
						}
					}
					// For each parameter in list order: the value is formatted with its operator
					// when ReturnParameterType finds one, '#' characters are stripped if the value
					// matches any reserved-word pattern, and then the name is substituted. For
					// example, Name "@Region" with AllowSuppressSQL set and QueryValue equal to
					// SuppressValue removes every "@Region". Otherwise "@Region" becomes
					// SQLStatement, and any "@Region" inside that statement is then filled with
					// QueryValue.
					for (int i1 = 0; i1 <= report.Parameters.Count - 1; i1++)
					{
						Parameter r = new Parameter();
						r = report.Parameters[i1];
						string getParameterType = ReturnParameterType(r.Name, myParameterOperators);
						if (getParameterType != "")
						{
							r.QueryValue = ReturnParameterWithOperator(r.QueryValue, getParameterType);
						}
						// The ReservedWords list is built for every parameter from the current
						// request's scheme and host. If there is no HttpContext, the interpolation
						// yields just "://".
						NorvaVel.Reports.Core.Models.ReservedWords res = new NorvaVel.Reports.Core.Models.ReservedWords($"{httpContext?.HttpContext?.Request.Scheme}://{httpContext?.HttpContext?.Request.Host}", connectionName, null);
						if (r.QueryValue != null)
						{
							for (int i = 0; i <= res.ReservedWordsList.Count - 1; i++)
							{
								// The first pattern that matches removes every '#' from QueryValue
								// and ends the check. Later patterns are not tried.
								if (Regex.Match(r.QueryValue, res.ReservedWordsList[i], RegexOptions.IgnoreCase).Success)
								{
									r.QueryValue = r.QueryValue.Replace("#", "");
									break;
								}
							}
						}
						// When QueryOverride_Enabled is set, the parameter name is left in the
						// text here unless suppression removes it.
						if (r.AllowSuppressSQL)
						{
							if (r.QueryValue == r.SuppressValue)
							{
								sQL = sQL.Replace(r.Name, "");
							}
							else
							{
								sQL = sQL.Replace(r.Name, r.SQLStatement);
								if (!r.QueryOverride_Enabled)
								{
									sQL = sQL.Replace(r.Name, r.QueryValue);
								}
							}
						}
						else if (!r.QueryOverride_Enabled)
						{
							sQL = sQL.Replace(r.Name, r.QueryValue);
						}
					}
					// A second pass over names containing '?'. It changes the text only in the
					// non-suppressible case and in the suppressed case without an override; other
					// combinations leave sQL as it is.
					for (int j1 = 0; j1 <= report.Parameters.Count - 1; j1++)
					{
						Parameter p = new Parameter();
						p = report.Parameters[j1];
						if (p.Name.Contains("?"))
						{
							if (p.AllowSuppressSQL)
							{
								if (p.QueryValue == p.SuppressValue)
								{
									if (!p.QueryOverride_Enabled)
									{
										sQL = sQL.Replace(p.Name, "");
									}
									else
									{
										sQL = sQL.Replace(p.Name, p.SQLStatement);
										if (!p.QueryOverride_Enabled)
										{
											sQL = sQL.Replace(p.Name, p.QueryValue);
										}
									}
								}
							}
							else if (!p.QueryOverride_Enabled)
							{
								sQL = sQL.Replace(p.Name, p.QueryValue);
							}
						}
					}
					// Every "@VDMEX." prefix left in the advanced SQL is shortened to "@EX".
					sQL = sQL.Replace("@VDMEX.", "@EX");
				}
			}
			else if (connection.ConnectionType == "InterSystems DeepSee" || connection.ConnectionType == "InterSystems IRIS BI")
			{
				// Cube path. Columns come from the column and measure trees, rows from the row
				// tree with " ON 1" appended. For example, columns "X" with rows "R" give "SELECT
				// X ON 0, R ON 1 FROM [Cube]". Empty columns with rows present give "SELECT R ON 1
				// FROM [Cube]".
				string selectColumns = GetColumnsStatement(mdxColumnTree, mdxMeasureTree);
				string rowColumns = GetRowGroupsStatement(mdxRowTree) + " ON 1";
				if (selectColumns == "")
				{
					if (mdxRowTree.Nodes.Count > 0)
					{
						sQL = "SELECT " + rowColumns + " FROM [" + report.MDXCube + "]";
					}
					else
					{
						sQL = "SELECT " + selectColumns + " ON 0 FROM [" + report.MDXCube + "]";
					}
				}
				else if (mdxRowTree.Nodes.Count > 0)
				{
					sQL = "SELECT " + selectColumns + " ON 0, " + rowColumns + " FROM [" + report.MDXCube + "]";
				}
				else
				{
					sQL = "SELECT " + selectColumns + " ON 0 FROM [" + report.MDXCube + "]";
				}
			}
			else
			{
				if (connection.ConnectionType == "Rocket U2")
				{
					// Aliases are turned off for this connection type on the report object itself,
					// so the change also holds for later calls with the same report.
					report.UseAliasInQuery = false;
				}
				// The generated WHERE text comes from the filter tree, with expression fields left
				// out and table names used instead of aliases.
				filterStatement = CreateFilterStatement(report, myParameterOperators, ExcludeExpressions: true, UseTableName: true, connectionName, ExcludeConnection: true, filterTree);
				List<string> checkTables = new List<string>();
				// With no VDMSourceTables, builds a comma-separated table list from ReportTables
				// that are on this connection or have a null or empty connection. A command table
				// renders as "(CommandText) alias", with " As " before the alias except under
				// oracleDriver. A comma follows every table except the one at the last index.
				if (report.VDMSourceTables.Count == 0)
				{
					for (int i2 = 0; i2 <= report.ReportTables.Count - 1; i2++)
					{
						if (report.ReportTables[i2].Connection == connectionName)
						{
							if (i2 == report.ReportTables.Count - 1)
							{
								if (report.ReportTables[i2].CommandTable)
								{
									if (oracleDriver)
									{
										sqlTables = sqlTables + "(" + report.ReportTables[i2].CommandText + ") " + report.ReportTables[i2].TableAlias;
									}
									else
									{
										sqlTables = sqlTables + "(" + report.ReportTables[i2].CommandText + ") As " + report.ReportTables[i2].TableAlias;
									}
								}
								else
								{
									sqlTables += SetTableNameAlias(report.ReportTables[i2].TableName, report.ReportTables[i2].TableAlias, report.UseAliasInQuery);
								}
							}
							else if (report.ReportTables[i2].CommandTable)
							{
								if (oracleDriver)
								{
									sqlTables = sqlTables + "(" + report.ReportTables[i2].CommandText + ") " + report.ReportTables[i2].TableAlias + ",";
								}
								else
								{
									sqlTables = sqlTables + "(" + report.ReportTables[i2].CommandText + ") As " + report.ReportTables[i2].TableAlias + ",";
								}
							}
							else
							{
								sqlTables = sqlTables + SetTableNameAlias(report.ReportTables[i2].TableName, report.ReportTables[i2].TableAlias, report.UseAliasInQuery) + ",";
							}
						}
						else
						{
							// Tables tied to some other non-empty connection are skipped entirely.
							if ((report.ReportTables[i2].Connection != null) & !(report.ReportTables[i2].Connection == ""))
							{
								continue;
							}
							if (i2 == report.ReportTables.Count - 1)
							{
								if (report.ReportTables[i2].CommandTable)
								{
									if (oracleDriver)
									{
										sqlTables = sqlTables + "(" + report.ReportTables[i2].CommandText + ") " + report.ReportTables[i2].TableAlias;
									}
									else
									{
										sqlTables = sqlTables + "(" + report.ReportTables[i2].CommandText + ") As " + report.ReportTables[i2].TableAlias;
									}
								}
								else
								{
									sqlTables += SetTableNameAlias(report.ReportTables[i2].TableName, report.ReportTables[i2].TableAlias, report.UseAliasInQuery);
								}
							}
							else if (report.ReportTables[i2].CommandTable)
							{
								if (oracleDriver)
								{
									sqlTables = sqlTables + "(" + report.ReportTables[i2].CommandText + ") " + report.ReportTables[i2].TableAlias + ",";
								}
								else
								{
									sqlTables = sqlTables + "(" + report.ReportTables[i2].CommandText + ") As " + report.ReportTables[i2].TableAlias + ",";
								}
							}
							else
							{
								sqlTables = sqlTables + SetTableNameAlias(report.ReportTables[i2].TableName, report.ReportTables[i2].TableAlias, report.UseAliasInQuery) + ",";
							}
						}
					}
				}
				else
				{
					// With VDMSourceTables, each source table and each link destination (looked up
					// by alias through ReturnTableByAlias) is rendered. Only same-connection or
					// blank-connection tables are kept, and duplicates are dropped by comparing
					// the rendered text, so the same table reached through two links appears once.
					for (int j2 = 0; j2 <= report.VDMSourceTables.Count - 1; j2++)
					{
						if (report.VDMSourceTables[j2].CommandTable)
						{
							if (oracleDriver)
							{
								if (report.VDMSourceTables[j2].Connection == connectionName)
								{
									if (!checkTables.Contains("(" + report.VDMSourceTables[j2].CommandText + ") " + report.VDMSourceTables[j2].TableAlias))
									{
										checkTables.Add("(" + report.VDMSourceTables[j2].CommandText + ") " + report.VDMSourceTables[j2].TableAlias);
									}
								}
								else if ((report.VDMSourceTables[j2].Connection == null | report.VDMSourceTables[j2].Connection == "") && !checkTables.Contains("(" + report.VDMSourceTables[j2].CommandText + ") " + report.VDMSourceTables[j2].TableAlias))
								{
									checkTables.Add("(" + report.VDMSourceTables[j2].CommandText + ") " + report.VDMSourceTables[j2].TableAlias);
								}
							}
							else if (report.VDMSourceTables[j2].Connection == connectionName)
							{
								if (!checkTables.Contains("(" + report.VDMSourceTables[j2].CommandText + ") As " + report.VDMSourceTables[j2].TableAlias))
								{
									checkTables.Add("(" + report.VDMSourceTables[j2].CommandText + ") As " + report.VDMSourceTables[j2].TableAlias);
								}
							}
							else if ((report.VDMSourceTables[j2].Connection == null | report.VDMSourceTables[j2].Connection == "") && !checkTables.Contains("(" + report.VDMSourceTables[j2].CommandText + ") As " + report.VDMSourceTables[j2].TableAlias))
							{
								checkTables.Add("(" + report.VDMSourceTables[j2].CommandText + ") As " + report.VDMSourceTables[j2].TableAlias);
							}
						}
						else if (!checkTables.Contains(SetTableNameAlias(report.VDMSourceTables[j2].TableName, report.VDMSourceTables[j2].TableAlias, report.UseAliasInQuery)))
						{
							if (report.VDMSourceTables[j2].Connection == connectionName)
							{
								checkTables.Add(SetTableNameAlias(report.VDMSourceTables[j2].TableName, report.VDMSourceTables[j2].TableAlias, report.UseAliasInQuery));
							}
							else if ((report.VDMSourceTables[j2].Connection == null) | (report.VDMSourceTables[j2].Connection == ""))
							{
								checkTables.Add(SetTableNameAlias(report.VDMSourceTables[j2].TableName, report.VDMSourceTables[j2].TableAlias, report.UseAliasInQuery));
							}
						}
						// Link destinations are rendered with the same command-table and alias
						// rules as the source tables, so the duplicate check compares like with
						// like.
						for (int k2 = 0; k2 <= report.VDMSourceTables[j2].Links.Count - 1; k2++)
						{
							Table respTable = ReturnTableByAlias(report, report.VDMSourceTables[j2].Links[k2].DestinationTable);
							if (respTable.CommandTable)
							{
								if (oracleDriver)
								{
									if (respTable.Connection == connectionName)
									{
										if (!checkTables.Contains("(" + respTable.CommandText + ") " + respTable.TableAlias))
										{
											checkTables.Add("(" + respTable.CommandText + ") " + respTable.TableAlias);
										}
									}
									else if ((respTable.Connection == null | respTable.Connection == "") && !checkTables.Contains("(" + respTable.CommandText + ") " + respTable.TableAlias))
									{
										checkTables.Add("(" + respTable.CommandText + ") " + respTable.TableAlias);
									}
								}
								else if (respTable.Connection == connectionName)
								{
									if (!checkTables.Contains("(" + respTable.CommandText + ") As " + respTable.TableAlias))
									{
										checkTables.Add("(" + respTable.CommandText + ") As " + respTable.TableAlias);
									}
								}
								else if ((respTable.Connection == null | respTable.Connection == "") && !checkTables.Contains("(" + respTable.CommandText + ") As " + respTable.TableAlias))
								{
									checkTables.Add("(" + respTable.CommandText + ") As " + respTable.TableAlias);
								}
							}
							else if (!checkTables.Contains(SetTableNameAlias(respTable.TableName, respTable.TableAlias, report.UseAliasInQuery)))
							{
								if (respTable.Connection == connectionName)
								{
									checkTables.Add(SetTableNameAlias(respTable.TableName, respTable.TableAlias, report.UseAliasInQuery));
								}
								else if ((respTable.Connection == null | respTable.Connection == "") && !checkTables.Contains(SetTableNameAlias(respTable.TableName, respTable.TableAlias, report.UseAliasInQuery)))
								{
									checkTables.Add(SetTableNameAlias(respTable.TableName, respTable.TableAlias, report.UseAliasInQuery));
								}
							}
						}
					}
					// Joins the collected table texts with commas and no trailing comma. For
					// example, ["A a","B b"] becomes "A a,B b".
					for (int i3 = 0; i3 <= checkTables.Count - 1; i3++)
					{
						if (i3 == checkTables.Count - 1)
						{
							sqlTables += checkTables[i3];
						}
						else
						{
							sqlTables = sqlTables + checkTables[i3] + ",";
						}
					}
				}
				// Builds the select list from fields whose Connection equals this connection name
				// or is empty. Each field adds ProcessVDMReportFields(text) + ", ". A Database
				// Function field renders as "(CustomFunction) As Field" instead of its Value().
				additionalFields.Clear();
				for (int j3 = 0; j3 <= report.ReportFields.Count - 1; j3++)
				{
					if (report.ReportFields[j3].Connection != "" && report.ReportFields[j3].Connection == connectionName)
					{
						string field = report.ReportFields[j3].Value();
						if (report.ReportFields[j3].Type == "Expression")
						{
							if (!additionalFields.Contains(field))
							{
								additionalFields.Add(field);
							}
							reportFields.Add(field);
						}
						else
						{
							reportFields.Add(field);
						}
						if (report.ReportFields[j3].Type == "Database Function")
						{
							field = "(" + report.ReportFields[j3].CustomFunction + ") As " + report.ReportFields[j3].Field;
						}
						sQL = sQL + ProcessVDMReportFields(field) + ", ";
					}
					else if (report.ReportFields[j3].Connection == "")
					{
						string field2 = report.ReportFields[j3].Value();
						if (report.ReportFields[j3].Type == "Expression")
						{
							if (!additionalFields.Contains(field2))
							{
								additionalFields.Add(field2);
							}
							reportFields.Add(field2);
						}
						else
						{
							reportFields.Add(field2);
						}
						if (report.ReportFields[j3].Type == "Database Function")
						{
							field2 = "(" + report.ReportFields[j3].CustomFunction + ") As " + report.ReportFields[j3].Field;
						}
						sQL = sQL + ProcessVDMReportFields(field2) + ", ";
					}
				}
				// Linked fields on this connection are appended as well, unless ReportFields
				// already contains the same object according to List.Contains.
				for (int k3 = 0; k3 <= report.MDSLinkedFields.Count - 1; k3++)
				{
					if (report.MDSLinkedFields[k3].Connection == connectionName && !report.ReportFields.Contains(report.MDSLinkedFields[k3]))
					{
						sQL = sQL + report.MDSLinkedFields[k3].Value() + ", ";
					}
				}
				// Drops the final ", " left by the loops above. For example, "a, b, " becomes "a,
				// b".
				if (sQL.EndsWith(", "))
				{
					sQL = sQL.Substring(0, sQL.Length - 2);
				}
				if (sqlTables.StartsWith(", "))
				{
					sqlTables = sqlTables.Substring(3, sqlTables.Length);
				}
				// The criteria come either from the user-written advanced filter or from the
				// generated filter. Line breaks become spaces so the text stays on one SQL line.
				if (report.AdvancedFilteringOption)
				{
					criteria = report.AdvancedFiltering.Replace("\r\n", " ");
				}
				else
				{
					criteria = filterStatement.Replace("\r\n", " ");
				}
				// Substitutes parameters into the criteria. Parameters with an override enabled
				// are skipped entirely here. On this path a reserved-word match strips single
				// quotes rather than '#'.
				for (int j4 = 0; j4 <= report.Parameters.Count - 1; j4++)
				{
					Parameter p2 = new Parameter();
					p2 = report.Parameters[j4];
					if (p2.QueryOverride_Enabled)
					{
						continue;
					}
					string getParameterType2 = ReturnParameterType(p2.Name, myParameterOperators);
					if (getParameterType2 != "")
					{
						p2.QueryValue = ReturnParameterWithOperator(p2.QueryValue, getParameterType2);
					}
					NorvaVel.Reports.Core.Models.ReservedWords res2 = new NorvaVel.Reports.Core.Models.ReservedWords($"{httpContext?.HttpContext?.Request.Scheme}://{httpContext?.HttpContext?.Request.Host}", connectionName, null);
					if (p2.QueryValue != null)
					{
						for (int i4 = 0; i4 <= res2.ReservedWordsList.Count - 1; i4++)
						{
							if (Regex.Match(p2.QueryValue, res2.ReservedWordsList[i4], RegexOptions.IgnoreCase).Success)
							{
								p2.QueryValue = p2.QueryValue.Replace("'", "");
								break;
							}
						}
					}
					if (p2.AllowSuppressSQL)
					{
						if (p2.QueryValue == p2.SuppressValue)
						{
							criteria = criteria.Replace(p2.Name, "");
						}
						else
						{
							criteria = criteria.Replace(p2.Name, p2.SQLStatement);
							criteria = criteria.Replace(p2.Name, p2.QueryValue);
						}
					}
					else
					{
						criteria = criteria.Replace(p2.Name, p2.QueryValue);
					}
				}
				// When aliases are not used, alias references in the link text become table names.
				// For example, " FROM Orders o JOIN Cust c ON o.Id = c.Id" becomes " FROM Orders
				// JOIN Cust ON Orders.Id = Cust.Id". The leading and trailing spaces in the search
				// text keep the replacement limited to whole tokens bounded by spaces.
				joinStatement = CreateLinkStatement(connectionName, report);
				List<string> Tables = new List<string>();
				if (!report.UseAliasInQuery || connection.ConnectionType == "Rocket U2")
				{
					for (int l4 = 0; l4 <= report.ReportTables.Count - 1; l4++)
					{
						if (((report.ReportTables[l4].Connection == connectionName) | (report.ReportTables[l4].Connection == "")) && !Tables.Contains(report.ReportTables[l4].TableName))
						{
							joinStatement = joinStatement.Replace(" " + report.ReportTables[l4].TableAlias + " ", " ");
							joinStatement = joinStatement.Replace(" " + report.ReportTables[l4].TableAlias + ".", " " + report.ReportTables[l4].TableName + ".");
							Tables.Add(report.ReportTables[l4].TableName);
						}
					}
				}
				// If the link text contains JOIN, it becomes the FROM clause: its leading " FROM "
				// is removed and then added back. Because fromStatement is still empty at this
				// point, the result is " FROM " followed by the joins. Without JOIN, the
				// comma-separated table list is used, and the link text is appended to the
				// criteria as an AND condition.
				if (joinStatement.Contains("JOIN"))
				{
					if (joinStatement.StartsWith(" FROM "))
					{
						joinStatement = joinStatement.Substring(" FROM ".Length);
					}
					sqlLimit = true;
					if (sqlTables.StartsWith(", "))
					{
						sqlTables = sqlTables.Substring(3, sqlTables.Length);
					}
					if (sqlTables.StartsWith(" FROM "))
					{
						sqlTables = sqlTables.Substring(7, sqlTables.Length);
					}
					fromStatement = " FROM " + fromStatement + joinStatement;
				}
				else
				{
					fromStatement = sqlTables;
					criteria = criteria + " AND " + joinStatement;
				}
				// Removes a trailing " AND " (five characters) that the link text can leave
				// behind.
				if (fromStatement.EndsWith(" AND "))
				{
					fromStatement = fromStatement.Substring(0, fromStatement.Length - 5);
				}
				// Puts "%INORDER " right after each " FROM " when the report asks for it.
				if (report.INORDER)
				{
					fromStatement = fromStatement.Replace(" FROM ", " FROM %INORDER ");
				}
				// Only one of the two sort strings is filled. The other stays empty, so the
				// trimming steps below leave it unchanged.
				if (report.CSSorting)
				{
					sortStatementCS = CreateClientSideSortStatement(sortTree);
				}
				else
				{
					sortStatement = CreateSortStatement(sortTree);
				}
				if (sortStatement.EndsWith(", "))
				{
					sortStatement = sortStatement.Substring(0, sortStatement.Length - 2);
					sortStatementCS = sortStatementCS.Length >= 2 ? sortStatementCS.Substring(0, sortStatementCS.Length - 2) : sortStatementCS;
				}
				if (sortStatement.StartsWith(", "))
				{
					sortStatement = sortStatement.Substring(2);
				}
				if (sortStatementCS.EndsWith(", "))
				{
					sortStatementCS = sortStatementCS.Substring(0, sortStatementCS.Length - 2);
				}
				if (sortStatementCS.StartsWith(", "))
				{
					sortStatementCS = sortStatementCS.Substring(2);
				}
				// Only the server-side sort gets an " Order By " prefix and goes into the query
				// text.
				if (sortStatement.Length > 0)
				{
					sortStatement = " Order By " + sortStatement;
				}
				// For the two ManageMedOption values, the matching fixed RP_Member_Type condition
				// is added, but only when the table list text contains one of the two account
				// table names. The EndsWith("AND ") check avoids writing a second AND.
				if (report.ManageMedOption == "Selfpay" || report.ManageMedOption == "Insurance")
				{
					if (sqlTables.Contains("ACCOUNT_SELFPAY") || sqlTables.Contains("ACCOUNT_INSURANCE"))
					{
						if (report.ManageMedOption == "Selfpay")
						{
							if (criteria.EndsWith("AND "))
							{
								criteria += "(RP_Member_Type = 'P' or RP_Member_Type is Null)";
							}
							else
							{
								criteria += " AND (RP_Member_Type = 'P' or RP_Member_Type is Null)";
							}
						}
						if (report.ManageMedOption == "Insurance")
						{
							if (criteria.EndsWith("AND "))
							{
								criteria += "(RP_Member_Type = 'S')";
							}
							else
							{
								criteria += " AND (RP_Member_Type = 'S')";
							}
						}
					}
				}
				// Trims a stray " AND " from both ends. For example, " AND a=1 AND " becomes " AND
				// a=1", then "a=1", and finally " WHERE a=1".
				if (criteria.EndsWith(" AND "))
				{
					criteria = criteria.Substring(0, criteria.Length - 5);
				}
				if (criteria.StartsWith(" AND "))
				{
					criteria = criteria.Substring(5, criteria.Length - 5);
				}
				if (criteria.Length > 0)
				{
					// Criteria that already contain "WHERE", for example from advanced filtering,
					// get only a leading space.
					if (criteria.Contains("WHERE"))
					{
						criteria = " " + criteria;
					}
					else
					{
						criteria = " WHERE " + criteria;
					}
				}
				if (sqlTables.StartsWith(", "))
				{
					sqlTables = sqlTables.Substring(3, sqlTables.Length);
				}
				// On the non-JOIN path, the FROM clause is built from the comma-separated table
				// list.
				if (!sqlLimit && !sqlTables.StartsWith(" FROM "))
				{
					fromStatement = " FROM " + sqlTables;
				}
				// Fields with a CustomFunction have their Value() text replaced everywhere it
				// appears. In the select list it becomes "(CustomFunction) As Field"; in the
				// criteria it becomes "(CustomFunction)" with no alias, since an alias is not
				// allowed in a WHERE clause.
				for (int i5 = 0; i5 <= report.ReportFields.Count - 1; i5++)
				{
					if (report.ReportFields[i5].CustomFunction != "")
					{
						sQL = sQL.Replace(report.ReportFields[i5].Value(), "(" + report.ReportFields[i5].CustomFunction + ") As " + report.ReportFields[i5].Field);
					}
				}
				for (int j5 = 0; j5 <= report.ReportFields.Count - 1; j5++)
				{
					if (report.ReportFields[j5].CustomFunction != "")
					{
						criteria = criteria.Replace(report.ReportFields[j5].Value(), "(" + report.ReportFields[j5].CustomFunction + ")");
					}
				}
				// When aliases are used, each distinct table name is replaced by its alias in the
				// select list, criteria and sort. This is plain substring replacement, so the name
				// is replaced wherever it appears, not only before a dot.
				List<string> Tables2 = new List<string>();
				for (int k4 = 0; k4 <= report.ReportTables.Count - 1; k4++)
				{
					if (report.UseAliasInQuery && ((report.ReportTables[k4].Connection == connectionName) | (report.ReportTables[k4].Connection == "") | (report.ReportTables[k4].Connection == null)) && !Tables2.Contains(report.ReportTables[k4].TableName))
					{
						sQL = sQL.Replace(report.ReportTables[k4].TableName, report.ReportTables[k4].TableAlias);
						criteria = criteria.Replace(report.ReportTables[k4].TableName, report.ReportTables[k4].TableAlias);
						sortStatement = sortStatement.Replace(report.ReportTables[k4].TableName, report.ReportTables[k4].TableAlias);
						Tables2.Add(report.ReportTables[k4].TableName);
					}
				}
				// Final assembly: "SELECT " (with DISTINCT when asked) + fields + FROM clause +
				// WHERE clause + ORDER BY.
				if (report.SelectDistinct)
				{
					sQL = "SELECT DISTINCT " + sQL + fromStatement + criteria + sortStatement;
				}
				else
				{
					sQL = "SELECT " + sQL + fromStatement + criteria + sortStatement;
				}
				// A last substitution pass over non-override parameters whose names contain '?'.
				// It runs on the fully assembled text and on sqlFilter.
				for (int l5 = 0; l5 <= report.Parameters.Count - 1; l5++)
				{
					Parameter p3 = new Parameter();
					p3 = report.Parameters[l5];
					if (!p3.QueryOverride_Enabled && p3.Name.Contains("?"))
					{
						if (p3.AllowSuppressSQL)
						{
							if (p3.QueryValue == p3.SuppressValue)
							{
								sQL = sQL.Replace(p3.Name, "");
								sqlFilter = sqlFilter.Replace(p3.Name, "");
							}
							else
							{
								sQL = sQL.Replace(p3.Name, p3.SQLStatement);
								sQL = sQL.Replace(p3.Name, p3.QueryValue);
								sqlFilter = sqlFilter.Replace(p3.Name, p3.SQLStatement);
								sqlFilter = sqlFilter.Replace(p3.Name, p3.QueryValue);
							}
						}
						else
						{
							sQL = sQL.Replace(p3.Name, p3.QueryValue);
							sqlFilter = sqlFilter.Replace(p3.Name, p3.QueryValue);
						}
					}
				}
				// A separate grouped query is built in sqlFields, but only when both the group and
				// the summary statements are non-empty. For example, group "t.A,t.B," and summary
				// "SUM(t.C)," give "SELECT t.A,t.B,SUM(t.C) FROM ... WHERE ... Group By t.A,t.B"
				// followed by HavingStatement.
				sqlGroup = "";
				sqlFields = "";
				sqlGroup = CreateGroupStatement(groupTree, report);
				// Keeps the raw group column text, without "Group By", so the same columns can
				// also start the select list of the grouped query.
				string groupClausePrefix = sqlGroup;
				sqlFields = CreateSummaryStatement(summaryTree, report);
				if (sqlGroup != "" & sqlFields != "")
				{
					if (!sqlLimit && !sqlTables.StartsWith(" FROM "))
					{
						fromStatement = " FROM " + sqlTables;
					}
					if (sqlGroup.Length > 0)
					{
						sqlGroup = "Group By " + sqlGroup;
					}
					if (sqlGroup.EndsWith(","))
					{
						sqlGroup = sqlGroup.Substring(0, sqlGroup.Length - 1);
					}
					if (sqlFields.EndsWith(","))
					{
						sqlFields = sqlFields.Substring(0, sqlFields.Length - 1);
					}
					// In the grouped query, table names are replaced by aliases whatever
					// UseAliasInQuery says. Each distinct table name is handled once.
					List<string> Tables3 = new List<string>();
					for (int m5 = 0; m5 <= report.ReportTables.Count - 1; m5++)
					{
						if (((report.ReportTables[m5].Connection == connectionName) | (report.ReportTables[m5].Connection == "")) && !Tables3.Contains(report.ReportTables[m5].TableName))
						{
							sqlFields = sqlFields.Replace(report.ReportTables[m5].TableName, report.ReportTables[m5].TableAlias);
							criteria = criteria.Replace(report.ReportTables[m5].TableName, report.ReportTables[m5].TableAlias);
							sortStatement = sortStatement.Replace(report.ReportTables[m5].TableName, report.ReportTables[m5].TableAlias);
							sqlGroup = sqlGroup.Replace(report.ReportTables[m5].TableName, report.ReportTables[m5].TableAlias);
							groupClausePrefix = groupClausePrefix.Replace(report.ReportTables[m5].TableName, report.ReportTables[m5].TableAlias);
							Tables3.Add(report.ReportTables[m5].TableName);
						}
					}
					if (report.SelectDistinct)
					{
						sqlFields = "SELECT DISTINCT " + groupClausePrefix + sqlFields + fromStatement + " " + criteria + " " + sqlGroup + "  " + report.HavingStatement;
					}
					else
					{
						sqlFields = "SELECT " + groupClausePrefix + sqlFields + fromStatement + " " + criteria + " " + sqlGroup + "  " + report.HavingStatement;
					}
				}
				else
				{
					sqlFields = "";
				}
			}
			// Expands reserved words. For each pattern, while it still matches sQL, the parameter
			// whose Value equals the matched text is found (a new empty Parameter if none
			// matches), and NonRangeReservedWords rewrites sQL, sqlFields and sqlFilter. The loop
			// advances only if that call changes the matched text.
			try
			{
				NorvaVel.Reports.Core.Models.ReservedWords res3 = new NorvaVel.Reports.Core.Models.ReservedWords($"{httpContext?.HttpContext?.Request.Scheme}://{httpContext?.HttpContext?.Request.Host}", connectionName, null);
				for (int n5 = 0; n5 <= res3.ReservedWordsList.Count - 1; n5++)
				{
					while (Regex.Match(sQL, res3.ReservedWordsList[n5], RegexOptions.IgnoreCase) != Match.Empty)
					{
						Match resMatch2 = Regex.Match(sQL, res3.ReservedWordsList[n5], RegexOptions.IgnoreCase);
						if (resMatch2.Success)
						{
							Parameter p4 = new Parameter();
							for (int i6 = 0; i6 <= report.Parameters.Count - 1; i6++)
							{
								Parameter par2 = report.Parameters[i6];
								if (resMatch2.Value == par2.Value)
								{
									p4 = par2;
									break;
								}
							}
							sQL = NorvaVel.Reports.Core.Models.ReservedWords.NonRangeReservedWords(res3.ReservedWordsList[n5], resMatch2.Value, p4, sQL, DoNotSetValue: false, connectionName, currentUserId, userManager, roleManager);
							sqlFields = NorvaVel.Reports.Core.Models.ReservedWords.NonRangeReservedWords(res3.ReservedWordsList[n5], resMatch2.Value, p4, sqlFields, DoNotSetValue: false, connectionName, currentUserId, userManager, roleManager);
							sqlFilter = NorvaVel.Reports.Core.Models.ReservedWords.NonRangeReservedWords(res3.ReservedWordsList[n5], resMatch2.Value, p4, sqlFilter, DoNotSetValue: false, connectionName, currentUserId, userManager, roleManager);
						}
					}
				}
			}
			catch (Exception e)
			{
				// A failure here is logged with the view name and otherwise ignored. The query
				// keeps whatever rewrites were done before the failure.
				logger.LogApplication($"{nameof(ViewService)} | Error executing report: {report.ViewName}. {e.Message}", "Executions", null, currentUserId, 0, report.ViewName);
			}
			// The native form wraps the whole text in {NATIVE "..."} and writes out LEFT and RIGHT
			// joins as LEFT OUTER and RIGHT OUTER.
			if (report.NativeSQL)
			{
				sQL = "{NATIVE \"" + sQL + "\"}";
				sQL = sQL.Replace(" LEFT ", " LEFT OUTER ");
				sQL = sQL.Replace(" RIGHT ", " RIGHT OUTER ");
			}
		}
		catch (Exception)
		{
			// Rethrows with the original stack trace.
			throw;
		}
		// Callers that pass false receive the query without override processing.
		if (!processQueryOverrides)
		{
			return sQL;
		}
		return ProcessQueryOverrides(report, sQL, connectionName);
	}

	/// <summary>
	/// Substitutes parameter names in an override query using each parameter's override value. That
	/// value is formatted with its operator when a type is found. If it matches a reserved-word
	/// pattern, it is copied into QueryValue with '#' removed, which changes the parameter on the
	/// report. Suppression and SQLStatement handling then follow the same rules as the criteria
	/// pass in GetQuery. The operator list is created empty for each parameter.
	/// </summary>
	private string UpdateParametersForOverride(ViewInfo report, string query, string conName)
	{
		NorvaVel.Reports.Core.Models.ReservedWords res = new NorvaVel.Reports.Core.Models.ReservedWords($"{httpContext?.HttpContext?.Request.Scheme}://{httpContext?.HttpContext?.Request.Host}", conName, null);
		for (int i = 0; i <= report.Parameters.Count - 1; i++)
		{
			List<ParameterOperator> myParameterOperators = new();
			Parameter r = new Parameter();
			r = report.Parameters[i];
			string getParameterType = ReturnParameterType(r.Name, myParameterOperators);
			if (getParameterType != "")
			{
				r.QueryOverride_ParameterOverrideValue = ReturnParameterWithOperator(r.QueryOverride_ParameterOverrideValue, getParameterType);
			}
			if (r.QueryOverride_ParameterOverrideValue != null)
			{
				for (int j = 0; j <= res.ReservedWordsList.Count - 1; j++)
				{
					if (Regex.Match(r.QueryOverride_ParameterOverrideValue, res.ReservedWordsList[j], RegexOptions.IgnoreCase).Success)
					{
						r.QueryValue = r.QueryOverride_ParameterOverrideValue.Replace("#", "");
						break;
					}
				}
			}
			if (r.AllowSuppressSQL)
			{
				if (r.QueryValue == r.SuppressValue)
				{
					query = query.Replace(r.Name, "");
				}
				else
				{
					query = query.Replace(r.Name, r.SQLStatement);
					query = query.Replace(r.Name, r.QueryValue);
				}
			}
			else
			{
				query = query.Replace(r.Name, r.QueryValue);
			}
		}
		return query;
	}
}
