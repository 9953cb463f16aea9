/*
 * Inspects the SQL text of a dynamic parameter query to tidy the DataTable that the query
 * returned. The first two columns become Value and Description unless the query gives them an
 * explicit alias. Rows are sorted by the first column when the query has no ORDER BY. The analysis
 * works on the text, not a parse tree. Quoted text, bracketed or backtick identifiers and comments
 * are first blanked to spaces of the same length, and only keywords outside parentheses count.
 * Positions are found in the masked copy and text is cut from the original, which works because
 * masking keeps every index aligned.
 */
using System.Data;
using System.Text.RegularExpressions;

namespace NorvaVel.Reports.Services
{
	internal static class DynamicParameterQueryMetadata
	{
		/// <summary>
		/// An unquoted trailing word from this set is not an alias. An example is the END that
		/// closes a CASE expression.
		/// </summary>
		private static readonly HashSet<string> AliasStopWords = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
		{
			"AND", "AS", "ASC", "BETWEEN", "BY", "COLLATE", "DESC", "ELSE", "END", "FROM",
			"IN", "IS", "LIKE", "NOT", "NULLS", "OR", "OVER", "THEN", "WHEN", "WHERE"
		};

		internal static bool ContainsOrderBy(string query)
		{
			// Masking means an ORDER BY inside a literal or comment is ignored. Depth is not
			// checked here, so an ORDER BY inside a subquery still counts.
			return Regex.IsMatch(MaskQuotedTextAndComments(query ?? string.Empty), @"\bORDER\s+BY\b", RegexOptions.IgnoreCase);
		}

		internal static bool HasExplicitAlias(string query, int columnIndex)
		{
			if (columnIndex < 0) { return false; }

			var selectItems = GetTopLevelSelectItems(query);
			// An index past the parsed items counts as having no alias. For example, "SELECT *"
			// yields one item, so column 1 has no alias.
			return columnIndex < selectItems.Count && HasExplicitAlias(selectItems[columnIndex]);
		}

		internal static DataTable PrepareValues(DataTable values, string query)
		{
			if (values == null || values.Columns.Count == 0) { return values; }

			// Only the first two columns are considered. Any further columns keep their names.
			if (values.Columns.Count > 1 && !HasExplicitAlias(query, 1))
			{
				TryRenameColumn(values.Columns[1], "Description");
			}

			if (!HasExplicitAlias(query, 0))
			{
				TryRenameColumn(values.Columns[0], "Value");
			}

			if (!ContainsOrderBy(query))
			{
				SortByFirstColumn(values);
			}

			// The sort exists only on DefaultView, so ToTable copies the rows in view order into a
			// new table. The renames above still change the input table's column names.
			return values.DefaultView.ToTable();
		}

		internal static string GetColumnCaption(string query, DataTable values, int columnIndex, string defaultCaption)
		{
			if (values == null || columnIndex < 0 || columnIndex >= values.Columns.Count)
			{
				return defaultCaption;
			}

			// Without an alias the caller's default caption is used, even if the column was
			// renamed. With an alias, the returned column name is used.
			if (!HasExplicitAlias(query, columnIndex))
			{
				return defaultCaption;
			}

			return values.Columns[columnIndex].ColumnName;
		}

		private static void TryRenameColumn(DataColumn column, string columnName)
		{
			if (column == null || string.Equals(column.ColumnName, columnName, StringComparison.OrdinalIgnoreCase))
			{
				return;
			}

			// Giving a column a name another column already holds would throw, so the rename is
			// skipped.
			if (column.Table.Columns.Contains(columnName))
			{
				return;
			}

			column.ColumnName = columnName;
		}

		private static void SortByFirstColumn(DataTable values)
		{
			var originalName = values.Columns[0].ColumnName;
			// Sorting through a generated name that no column uses means the sort expression never
			// has to escape the name the query produced, such as one with spaces or brackets.
			var tempName = "__WEBREPORTS_DYNAMIC_PARAMETER_SORT_VALUE__";
			var tempNameIndex = 1;
			while (values.Columns.Contains(tempName))
			{
				tempName = $"__WEBREPORTS_DYNAMIC_PARAMETER_SORT_VALUE_{tempNameIndex}__";
				tempNameIndex++;
			}

			try
			{
				values.Columns[0].ColumnName = tempName;
				values.DefaultView.Sort = tempName + " ASC";
			}
			finally
			{
				// Restoring the name in finally keeps the original name even when setting the sort
				// throws.
				values.Columns[0].ColumnName = originalName;
			}
		}

		private static List<string> GetTopLevelSelectItems(string query)
		{
			var items = new List<string>();
			if (string.IsNullOrWhiteSpace(query)) { return items; }

			var masked = MaskQuotedTextAndComments(query);
			// Keywords inside parentheses are skipped, so a SELECT inside a CTE or subquery is
			// passed over in favour of the first top-level SELECT.
			var selectIndex = FindTopLevelKeyword(masked, "SELECT", 0);
			if (selectIndex < 0) { return items; }

			var start = selectIndex + "SELECT".Length;
			// The select list ends at the earliest top-level clause keyword. For "SELECT a, b FROM
			// t ORDER BY a", FROM comes first and the list is " a, b ".
			var end = query.Length;
			foreach (var keyword in new[] { "FROM", "UNION", "INTERSECT", "EXCEPT", "ORDER", "FETCH", "LIMIT" })
			{
				var index = FindTopLevelKeyword(masked, keyword, start);
				if (index >= 0 && index < end) { end = index; }
			}

			if (end <= start) { return items; }

			var selectList = query.Substring(start, end - start);
			// Leading DISTINCT or ALL is stripped first and then TOP, so "DISTINCT TOP 5 a" leaves
			// "a" as the first item.
			selectList = Regex.Replace(selectList, @"^\s*(?:(?:DISTINCT|DISTINCTROW|ALL)\s+)?", string.Empty, RegexOptions.IgnoreCase);
			selectList = Regex.Replace(selectList, @"^\s*TOP\s*(?:\(\s*\d+\s*\)|\d+)(?:\s+PERCENT)?(?:\s+WITH\s+TIES)?\s+", string.Empty, RegexOptions.IgnoreCase);
			// The stripping changed the offsets, so the list is masked again to line up with the
			// new text.
			var maskedSelectList = MaskQuotedTextAndComments(selectList);

			var itemStart = 0;
			var depth = 0;
			for (var index = 0; index < maskedSelectList.Length; index++)
			{
				switch (maskedSelectList[index])
				{
					case '(':
						depth++;
						break;
					case ')':
						if (depth > 0) { depth--; }
						break;
					// Only commas outside parentheses split items, so "COALESCE(a, b) AS x" stays
					// one item.
					case ',' when depth == 0:
						items.Add(selectList.Substring(itemStart, index - itemStart).Trim());
						itemStart = index + 1;
						break;
				}
			}

			if (itemStart < selectList.Length)
			{
				// Adds the part after the last comma and drops a final semicolon. A trailing comma
				// leaves nothing to add.
				items.Add(selectList.Substring(itemStart).Trim().TrimEnd(';'));
			}

			return items;
		}

		private static bool HasExplicitAlias(string selectItem)
		{
			var value = (selectItem ?? string.Empty).Trim().TrimEnd(';');
			if (value.Length == 0) { return false; }

			var maskedValue = MaskQuotedTextAndComments(value);
			// A top-level AS anywhere in the item counts, as in "a AS x". The AS in "CAST(a AS
			// int)" is inside parentheses and is skipped.
			if (FindTopLevelKeyword(maskedValue, "AS", 0) >= 0) { return true; }

			var assignmentIndex = FindTopLevelCharacter(maskedValue, '=');
			// Handles the "Total = a + b" form: the text before the first top-level '=' must be a
			// single identifier. An index of 0 rules out a leading '='.
			if (assignmentIndex > 0 && IsIdentifier(value.Substring(0, assignmentIndex).Trim())) { return true; }

			// Handles the "expr alias" form: a lazy expression followed by one last token, which
			// may be bare, bracketed, double-quoted or backtick-quoted. "price p" splits into
			// "price" and "p". A lone "price" does not match.
			var trailingAliasMatch = Regex.Match(
				value,
				@"^(?<expression>.+?)\s+(?<alias>\[[^\]]+\]|""(?:""""|[^""])+""|`(?:``|[^`])+`|[A-Za-z_@#][A-Za-z0-9_@$#]*)\s*$",
				RegexOptions.Singleline);
			if (!trailingAliasMatch.Success) { return false; }

			var alias = trailingAliasMatch.Groups["alias"].Value.Trim();
			// A quoted alias is accepted even if it spells a stop word.
			if (!(alias.StartsWith("[") || alias.StartsWith("\"") || alias.StartsWith("`"))
				&& AliasStopWords.Contains(alias))
			{
				return false;
			}

			// Rejects cases like "a + b" and "x IS NULL", where the last word is the right-hand
			// operand and not an alias.
			return !ExpressionRequiresAnotherOperand(trailingAliasMatch.Groups["expression"].Value.TrimEnd());
		}

		private static bool ExpressionRequiresAnotherOperand(string expression)
		{
			if (string.IsNullOrWhiteSpace(expression)) { return true; }

			if (Regex.IsMatch(expression, @"(?:[+\-*/%<>=|&^~]|::)\s*$")) { return true; }

			return Regex.IsMatch(expression, @"\b(?:AND|BETWEEN|COLLATE|IN|IS|LIKE|NOT|OR|THEN|WHEN)\s*$", RegexOptions.IgnoreCase);
		}

		private static bool IsIdentifier(string value)
		{
			var text = (value ?? string.Empty).Trim();
			if (text.Length == 0) { return false; }
			return Regex.IsMatch(text, @"^(?:\[[^\]]+\]|""(?:""""|[^""])+""|`(?:``|[^`])+`|[A-Za-z_@#][A-Za-z0-9_@$#]*)$");
		}

		private static int FindTopLevelKeyword(string text, string keyword, int startIndex)
		{
			var depth = 0;
			// Scanning stops at the last position where the keyword still fits.
			var lastStart = text.Length - keyword.Length;
			for (var index = Math.Max(0, startIndex); index <= lastStart; index++)
			{
				switch (text[index])
				{
					case '(':
						depth++;
						break;
					case ')':
						if (depth > 0) { depth--; }
						break;
					default:
						if (depth == 0
							&& string.Equals(text.Substring(index, keyword.Length), keyword, StringComparison.OrdinalIgnoreCase))
						{
							// Both neighbours must be non-identifier characters, so "FROM" is not
							// found inside a name such as "DATEFROM".
							var beforeIsBoundary = index == 0 || !IsIdentifierCharacter(text[index - 1]);
							var afterIndex = index + keyword.Length;
							var afterIsBoundary = afterIndex >= text.Length || !IsIdentifierCharacter(text[afterIndex]);
							if (beforeIsBoundary && afterIsBoundary)
							{
								return index;
							}
						}
						break;
				}
			}

			return -1;
		}

		private static int FindTopLevelCharacter(string text, char character)
		{
			var depth = 0;
			for (var index = 0; index < text.Length; index++)
			{
				switch (text[index])
				{
					case '(':
						depth++;
						break;
					case ')':
						if (depth > 0) { depth--; }
						break;
					default:
						if (text[index] == character && depth == 0)
						{
							return index;
						}
						break;
				}
			}

			return -1;
		}

		private static bool IsIdentifierCharacter(char character)
		{
			return char.IsLetterOrDigit(character) || character == '_' || character == '$'
				|| character == '@' || character == '#' || character == '?';
		}

		private static string MaskQuotedTextAndComments(string sql)
		{
			// Works on a copy of the same length, so every index stays valid against the original
			// text.
			var characters = (sql ?? string.Empty).ToCharArray();
			var index = 0;
			while (index < characters.Length)
			{
				// Comments are checked before quotes, so a quote inside a comment does not open a
				// literal.
				if (characters[index] == '-' && index + 1 < characters.Length && characters[index + 1] == '-')
				{
					MaskLineComment(characters, ref index);
					continue;
				}

				if (characters[index] == '/' && index + 1 < characters.Length && characters[index + 1] == '*')
				{
					MaskBlockComment(characters, ref index);
					continue;
				}

				switch (characters[index])
				{
					case '\'':
						MaskDelimitedValue(characters, ref index, '\'');
						break;
					case '"':
						MaskDelimitedValue(characters, ref index, '"');
						break;
					// A bracketed identifier closes at ']'. A doubled closer such as "]]" or "''"
					// is an escape and stays inside the masked run.
					case '[':
						MaskDelimitedValue(characters, ref index, ']');
						break;
					case '`':
						MaskDelimitedValue(characters, ref index, '`');
						break;
					default:
						index++;
						break;
				}
			}

			return new string(characters);
		}

		private static void MaskDelimitedValue(char[] characters, ref int index, char closingCharacter)
		{
			MaskCharacter(characters, index);
			index++;
			// An unterminated literal is masked to the end of the text.
			while (index < characters.Length)
			{
				var character = characters[index];
				MaskCharacter(characters, index);
				if (character == closingCharacter)
				{
					// For 'it''s', both quotes of the pair are masked and scanning continues
					// inside the literal.
					if (index + 1 < characters.Length && characters[index + 1] == closingCharacter)
					{
						MaskCharacter(characters, index + 1);
						index += 2;
					}
					else
					{
						index++;
						return;
					}
				}
				else
				{
					index++;
				}
			}
		}

		private static void MaskLineComment(char[] characters, ref int index)
		{
			// The line break is left for the caller, which steps past it as an ordinary character.
			while (index < characters.Length && characters[index] != '\r' && characters[index] != '\n')
			{
				MaskCharacter(characters, index);
				index++;
			}
		}

		private static void MaskBlockComment(char[] characters, ref int index)
		{
			MaskCharacter(characters, index);
			if (index + 1 < characters.Length) { MaskCharacter(characters, index + 1); }
			index += 2;
			// An unclosed block comment is masked to the end of the text.
			while (index < characters.Length)
			{
				if (characters[index] == '*' && index + 1 < characters.Length && characters[index + 1] == '/')
				{
					MaskCharacter(characters, index);
					MaskCharacter(characters, index + 1);
					index += 2;
					return;
				}

				MaskCharacter(characters, index);
				index++;
			}
		}

		private static void MaskCharacter(char[] characters, int index)
		{
			// Line breaks survive and every other character becomes a space, so the length stays
			// the same.
			if (characters[index] != '\r' && characters[index] != '\n') { characters[index] = ' '; }
		}
	}
}
