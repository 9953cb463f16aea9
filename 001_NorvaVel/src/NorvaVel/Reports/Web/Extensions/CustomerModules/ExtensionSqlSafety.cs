/*
 * Checks customer-written SQL with regular expressions before it runs, and refuses by throwing.
 * Runtime queries (ValidateReadOnly), module commands (ValidateModuleDatabaseSql) and migration
 * batches (ValidateMigrationBatch) each check the leading keyword, scan for refused keywords and,
 * for the last two, compare every table name found against a module prefix. The runtime paths
 * first go through NormalizeSingleStatement, which rejects comments and second statements. All
 * keyword and table searches run on the output of RemoveStringLiterals, so quoted values cannot
 * trigger or hide a match. RenderReadOnlyTemplate fills {{name}} placeholders with formatted
 * literals and then sends the result through ValidateReadOnly. The only shared state is the
 * keyword array and the generated regexes.
 */
namespace NorvaVel.Reports.Web.Extensions.CustomerModules;

using System.Text;
using System.Text.RegularExpressions;

/// <summary>
/// Provides a conservative parser/filter for customer-authored migration and runtime SQL.
/// </summary>
public static partial class ExtensionSqlSafety
{
    /// <summary>
    /// Matched as whole words anywhere outside string literals, so a column such as UPDATED_AT
    /// passes but a bare COPY column is refused; INTO is listed so a SELECT ... INTO is refused
    /// even though it starts with SELECT.
    /// </summary>
    private static readonly string[] ReadOnlyForbiddenKeywords =
    [
        "INSERT", "UPDATE", "DELETE", "MERGE", "DROP", "ALTER", "CREATE",
        "TRUNCATE", "EXEC", "EXECUTE", "CALL", "GRANT", "REVOKE", "COPY", "INTO"
    ];

    /// <summary>
    /// Substitutes named template values after applying SQL literal formatting.
    /// </summary>
    /// <param name="sqlTemplate">The SQL template containing named parameters.</param>
    /// <param name="parameters">The named parameter values.</param>
    /// <returns>A single approved SQL string.</returns>
    public static string RenderReadOnlyTemplate(
        string sqlTemplate,
        IReadOnlyDictionary<string, object?> parameters
    )
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(sqlTemplate);
        // A null dictionary is treated as empty, so any placeholder in the template then fails the
        // supplied-parameter check below.
        parameters ??= new Dictionary<string, object?>();

        var matches = TemplateParameterRegex().Matches(sqlTemplate);
        // Names are collected case-insensitively, so {{Id}} and {{ID}} in one template count as a
        // single parameter.
        var referencedNames = matches
            .Select(match => match.Groups[1].Value)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);

        foreach (var name in referencedNames)
        {
            // TryGetValue falls back to a case-insensitive scan, so a key "id" satisfies a
            // placeholder {{Id}} even when the dictionary's own comparer is case-sensitive.
            if (!TryGetValue(parameters, name, out _))
                throw new ArgumentException(
                    $"SQL template parameter '{name}' was not supplied.",
                    nameof(parameters)
                );
        }

        // Extra keys are refused as well, so the caller's parameter set must match the template
        // exactly.
        foreach (var name in parameters.Keys)
        {
            if (!referencedNames.Contains(name))
                throw new ArgumentException($"SQL parameter '{name}' is not used by the template.", nameof(parameters));
        }

        // Every placeholder is known to be present at this point; for example, "WHERE n =
        // {{name}}" with name "O'Brien" becomes "WHERE n = 'O''Brien'".
        var rendered = TemplateParameterRegex()
            .Replace(sqlTemplate, match =>
            {
                TryGetValue(parameters, match.Groups[1].Value, out var value);
                return FormatSqlLiteral(value);
            });

        // Validation runs on the rendered text; the quoted values are blanked by
        // RemoveStringLiterals there, so a value such as 'DELETE' does not trip the keyword scan.
        ValidateReadOnly(rendered);
        return rendered;
    }

    /// <summary>
    /// Verifies that a connection-profile query is a single statement and free of data-modifying keywords.
    /// </summary>
    /// <param name="sql">The rendered or raw SQL text to validate.</param>
    public static void ValidateReadOnly(string sql)
    {
        // Throws on blank input, on any comment marker, and on a semicolon outside literals other
        // than one trailing semicolon.
        var statement = NormalizeSingleStatement(sql);
        var searchable = RemoveStringLiterals(statement);
        if (!Regex.IsMatch(
            searchable,
            @"^\s*(SELECT|WITH)\b",
            RegexOptions.IgnoreCase | RegexOptions.CultureInvariant
        ))
            throw new InvalidOperationException(
                "Extension Connection Profile queries must begin with SELECT or WITH."
            );

        // Each keyword is tested as a whole word, so it is refused anywhere in the statement,
        // including inside a subquery or CTE body.
        foreach (var keyword in ReadOnlyForbiddenKeywords)
        {
            if (Regex.IsMatch(
                searchable,
                $@"\b{keyword}\b",
                RegexOptions.IgnoreCase | RegexOptions.CultureInvariant
            ))
            {
                throw new InvalidOperationException(
                    $"Extension Connection Profile queries cannot contain {keyword}."
                );
            }
        }
    }

    /// <summary>
    /// Constrains module-owned database queries to extension-managed objects and read/write statements.
    /// </summary>
    /// <param name="sql">The SQL text to validate.</param>
    /// <param name="tablePrefix">The module-specific table prefix prepared by migrations.</param>
    /// <param name="allowWrites">Whether INSERT, UPDATE, DELETE, and MERGE statements are permitted.</param>
    public static void ValidateModuleDatabaseSql(string sql, string tablePrefix, bool allowWrites)
    {
        // The prefix must be non-blank; with an empty prefix every table name would pass the
        // StartsWith check below.
        ArgumentException.ThrowIfNullOrWhiteSpace(tablePrefix);
        var statement = NormalizeSingleStatement(sql);
        var searchable = RemoveStringLiterals(statement);

        // The statement kind comes only from its first keyword, after whitespace.
        var readStatement = Regex.IsMatch(
            searchable,
            @"^\s*(SELECT|WITH)\b",
            RegexOptions.IgnoreCase | RegexOptions.CultureInvariant
        );
        var writeStatement = Regex.IsMatch(
            searchable,
            @"^\s*(INSERT|UPDATE|DELETE|MERGE)\b",
            RegexOptions.IgnoreCase | RegexOptions.CultureInvariant
        );
        // With allowWrites false, "UPDATE mod_x SET a = 1" gives readStatement false and throws
        // the "must begin with SELECT or WITH" message; with allowWrites true it passes this step.
        if (!readStatement && !(allowWrites && writeStatement))
        {
            throw new InvalidOperationException(
                allowWrites
                    ? "Extension database commands are limited to SELECT, WITH, INSERT, UPDATE, DELETE, or MERGE."
                    : "Extension database queries must begin with SELECT or WITH."
            );
        }

        // In read-only mode a SELECT containing INTO, or a WITH whose body holds a DELETE, is
        // refused here even though it began with a read keyword.
        if (!allowWrites && Regex.IsMatch(
            searchable,
            @"\b(INSERT|UPDATE|DELETE|MERGE|INTO)\b",
            RegexOptions.IgnoreCase | RegexOptions.CultureInvariant
        ))
        {
            throw new InvalidOperationException(
                "Extension database queries cannot contain data-changing operations."
            );
        }

        // SQL Server runs a second statement that follows the first without a semicolon, so
        // statements other than reads and writes are refused whether writes are allowed or not.
        var otherStatement = Regex.Match(
            searchable,
            @"\b(DROP|ALTER|CREATE|TRUNCATE|EXEC|EXECUTE|GRANT|REVOKE)\b",
            RegexOptions.IgnoreCase | RegexOptions.CultureInvariant
        );
        if (otherStatement.Success)
            throw new InvalidOperationException(
                $"Extension database commands cannot contain {otherStatement.Value.ToUpperInvariant()}."
            );

        // CTE names are collected so that "WITH recent AS (SELECT * FROM mod_orders) SELECT * FROM
        // recent" does not reject recent as an unprefixed table.
        var commonTableExpressionNames = CteNameRegex()
            .Matches(searchable)
            .Select(match => match.Groups[1].Value)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);

        foreach (Match match in TableReferenceRegex().Matches(searchable))
        {
            // Only the last dotted part is kept, without delimiters, so "dbo.[mod_orders]" is
            // compared as "mod_orders" and the schema name takes no part in the check.
            var identifier = NormalizeIdentifier(match.Groups[1].Value);
            // A reference passes if it is empty after normalizing, a CTE name, an OPENJSON call,
            // or starts with the prefix (compared case-insensitively); any other name throws.
            if (string.IsNullOrWhiteSpace(identifier) ||
                commonTableExpressionNames.Contains(identifier) ||
                IsAllowedBuiltInRowsetSource(identifier, match, searchable) ||
                identifier.StartsWith(tablePrefix, StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            throw new InvalidOperationException(
                $"Extension SQL may access only tables beginning with '{tablePrefix}'. Found '{identifier}'."
            );
        }
    }

    /// <summary>
    /// OPENJSON counts as a rowset function only when an opening parenthesis follows it, so a table
    /// that is merely named OPENJSON is still checked against the prefix.
    /// </summary>
    private static bool IsAllowedBuiltInRowsetSource(string identifier, Match match, string sql)
    {
        if (!string.Equals(identifier, "OPENJSON", StringComparison.OrdinalIgnoreCase))
            return false;

        // The captured name cannot contain "(", so in "FROM OPENJSON(@json)" the character just
        // past the match is "(" and the source is allowed.
        var afterSource = match.Index + match.Length;
        return afterSource < sql.Length
            && Regex.IsMatch(sql[afterSource..], @"^\s*\(", RegexOptions.CultureInvariant);
    }

    /// <summary>
    /// Returns the named command parameters referenced by an approved runtime command.
    /// </summary>
    /// <param name="sql">The SQL command.</param>
    /// <returns>The parameter names without the provider prefix.</returns>
    public static IReadOnlyCollection<string> GetParameterNames(string sql) =>
        CommandParameterRegex()
            .Matches(RemoveStringLiterals(sql ?? string.Empty))
            .Select(match => match.Groups[1].Value)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Validates a single migration batch before execution.
    /// </summary>
    /// <param name="sql">The migration batch.</param>
    /// <param name="tablePrefix">The module-specific table prefix.</param>
    public static void ValidateMigrationBatch(string sql, string tablePrefix)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(sql);
        ArgumentException.ThrowIfNullOrWhiteSpace(tablePrefix);

        // One trailing semicolon is dropped before any check, so "CREATE TABLE mod_a (id int);" is
        // treated as a single statement.
        var trimmed = sql.Trim();
        if (trimmed.EndsWith(';'))
            trimmed = trimmed[..^1].TrimEnd();

        // The rename form is matched on the raw text because its names sit inside quotes; the
        // regex is anchored at both ends, so nothing may follow it, and it returns early. For
        // example, EXEC sp_rename 'dbo.mod_a', 'mod_b' checks "mod_a" and "mod_b".
        var sqlServerRename = SqlServerTableRenameRegex().Match(trimmed);
        if (sqlServerRename.Success)
        {
            ValidateOwnedIdentifier(sqlServerRename.Groups[1].Value, tablePrefix);
            ValidateOwnedIdentifier(sqlServerRename.Groups[2].Value, tablePrefix);
            return;
        }

        var searchable = RemoveStringLiterals(trimmed);
        // Comments are looked for only outside string literals here, so "--" inside a quoted value
        // is accepted in a migration, unlike in NormalizeSingleStatement, which checks the raw
        // text.
        if (searchable.Contains("--", StringComparison.Ordinal) ||
            searchable.Contains("/*", StringComparison.Ordinal) ||
            searchable.Contains("*/", StringComparison.Ordinal))
        {
            throw new InvalidOperationException("SQL comments are not allowed in extension migrations.");
        }

        // Any semicolon left outside literals means a second statement.
        if (searchable.Contains(';'))
            throw new InvalidOperationException(
                "Each extension migration batch must contain exactly one SQL statement."
            );

        // Only these statement kinds may open a batch; other DDL such as CREATE VIEW is refused
        // here.
        if (!Regex.IsMatch(
            searchable,
            @"^\s*(CREATE\s+TABLE|ALTER\s+TABLE|DROP\s+TABLE|CREATE\s+(?:UNIQUE\s+)?INDEX|INSERT|UPDATE|DELETE|MERGE)\b",
            RegexOptions.IgnoreCase | RegexOptions.CultureInvariant
        ))
        {
            throw new InvalidOperationException(
                "Extension migration batches are limited to table, index, and data-migration statements."
            );
        }

        // SQL Server runs a second statement that follows the first without a semicolon, so
        // statements that no table, index or data migration contains are refused.
        var otherStatement = Regex.Match(
            searchable,
            @"\b(TRUNCATE|EXEC|EXECUTE|GRANT|REVOKE|DROP\s+DATABASE)\b",
            RegexOptions.IgnoreCase | RegexOptions.CultureInvariant
        );
        if (otherStatement.Success)
            throw new InvalidOperationException(
                $"Extension migration batches cannot contain {otherStatement.Value.ToUpperInvariant()}."
            );

        // DML and REFERENCES targets come from TableReferenceRegex and DDL targets from
        // MigrationTableReferenceRegex; for example, "ALTER TABLE mod_a ADD FOREIGN KEY (x)
        // REFERENCES mod_b(id)" yields mod_a and mod_b.
        var identifiers = TableReferenceRegex().Matches(searchable)
            .Concat(MigrationTableReferenceRegex().Matches(searchable))
            .Select(match => NormalizeIdentifier(match.Groups[1].Value))
            .Where(identifier => !string.IsNullOrWhiteSpace(identifier))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToArray();
        // A statement in which neither regex finds a table name is refused rather than passed
        // unchecked.
        if (identifiers.Length == 0)
            throw new InvalidOperationException(
                "The extension migration batch does not identify a module-owned table."
            );

        foreach (var identifier in identifiers)
            ValidateOwnedIdentifier(identifier, tablePrefix);
    }

    /// <summary>
    /// Shared by the rename path and the general migration path; an identifier that normalizes to
    /// empty fails, since the prefix is non-blank.
    /// </summary>
    private static void ValidateOwnedIdentifier(string rawIdentifier, string tablePrefix)
    {
        var identifier = NormalizeIdentifier(rawIdentifier);
        if (!identifier.StartsWith(tablePrefix, StringComparison.OrdinalIgnoreCase))
            throw new InvalidOperationException(
                $"Extension migrations may modify only tables beginning with '{tablePrefix}'. Found '{identifier}'."
            );
    }

    /// <summary>
    /// Comment markers are checked on the raw text, so "--" inside a string literal is also refused
    /// here.
    /// </summary>
    private static string NormalizeSingleStatement(string sql)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(sql);
        if (sql.Contains("--", StringComparison.Ordinal) ||
            sql.Contains("/*", StringComparison.Ordinal) ||
            sql.Contains("*/", StringComparison.Ordinal))
        {
            throw new InvalidOperationException("SQL comments are not allowed in extension runtime commands.");
        }

        var trimmed = sql.Trim();
        if (trimmed.EndsWith(';'))
            trimmed = trimmed[..^1].TrimEnd();
        // Semicolons inside literals are ignored, so "WHERE a = 'x;y'" counts as one statement.
        if (RemoveStringLiterals(trimmed).Contains(';'))
            throw new InvalidOperationException("Only one SQL statement may be executed at a time.");

        return trimmed;
    }

    /// <summary>
    /// Each input character maps to exactly one output character, so offsets match the input;
    /// quoted text becomes spaces, for example "a = 'it''s'" becomes "a = " followed by seven
    /// spaces.
    /// </summary>
    private static string RemoveStringLiterals(string sql)
    {
        var builder = new StringBuilder(sql.Length);
        var inString = false;
        for (var index = 0; index < sql.Length; index++)
        {
            var current = sql[index];
            if (current == '\'')
            {
                // Inside a literal, two apostrophes are an escaped apostrophe and do not close it;
                // outside one, a pair opens and closes an empty literal, which gives the same
                // spaces.
                if (inString && index + 1 < sql.Length && sql[index + 1] == '\'')
                {
                    builder.Append("  ");
                    index++;
                }
                else
                {
                    inString = !inString;
                    builder.Append(' ');
                }
            }
            // A bracketed, double-quoted or backtick identifier is copied as it is, so an apostrophe
            // inside it does not open a literal; a doubled closing delimiter stays inside it.
            else if (!inString && current is '[' or '"' or '`')
            {
                var closer = current == '[' ? ']' : current;
                var apostrophes = 0;
                builder.Append(current);
                // An identifier with no closing delimiter runs to the end of the text without
                // error.
                while (++index < sql.Length)
                {
                    builder.Append(sql[index]);
                    apostrophes += sql[index] == '\'' ? 1 : 0;
                    if (sql[index] != closer)
                        continue;
                    // A doubled closer, as in [a]]b], is copied whole and the identifier
                    // continues.
                    if (index + 1 < sql.Length && sql[index + 1] == closer)
                        builder.Append(sql[++index]);
                    else
                        break;
                }

                // Some dialects read [ as a subscript that can hold a literal, where an odd number of
                // apostrophes puts the closing bracket inside that literal; as either reading could
                // hide text from the other, such a bracket is refused.
                if (closer == ']' && apostrophes % 2 == 1)
                    throw new InvalidOperationException("The SQL statement contains a bracketed name with an unpaired apostrophe.");
            }
            else
            {
                builder.Append(inString ? ' ' : current);
            }
        }

        // An odd count of unescaped apostrophes leaves inString set at the end and is refused.
        if (inString)
            throw new InvalidOperationException("The SQL statement contains an unterminated string literal.");

        return builder.ToString();
    }

    /// <summary>
    /// Numbers use the invariant culture, so 1.5 is written "1.5" and not "1,5"; booleans become 1
    /// or 0; DateTime values go through ToUniversalTime, which treats an Unspecified kind as local
    /// time; enums are written as their underlying integer; any other type throws.
    /// </summary>
    private static string FormatSqlLiteral(object? value) =>
        value switch
        {
            null or DBNull => "NULL",
            string text => $"'{text.Replace("'", "''", StringComparison.Ordinal)}'",
            char single => $"'{single.ToString().Replace("'", "''", StringComparison.Ordinal)}'",
            bool boolean => boolean ? "1" : "0",
            sbyte or byte or short or ushort or int or uint or long or ulong or float or double or decimal => Convert.ToString(value, System.Globalization.CultureInfo.InvariantCulture)!,
            DateTime dateTime => $"'{dateTime.ToUniversalTime():yyyy-MM-ddTHH:mm:ss.fffffffZ}'",
            DateTimeOffset dateTimeOffset => $"'{dateTimeOffset.UtcDateTime:yyyy-MM-ddTHH:mm:ss.fffffffZ}'",
            Guid guid => $"'{guid:D}'",
            Enum enumValue => Convert.ToInt64(enumValue, System.Globalization.CultureInfo.InvariantCulture)
                .ToString(System.Globalization.CultureInfo.InvariantCulture),
            _ => throw new ArgumentException(
                $"SQL parameter type '{value.GetType().Name}' is not supported."
            )
        };

    /// <summary>
    /// An exact lookup with the dictionary's own comparer comes first; the linear case-insensitive
    /// scan runs only when that misses, and the first key in enumeration order that differs only by
    /// case wins.
    /// </summary>
    private static bool TryGetValue(
        IReadOnlyDictionary<string, object?> values,
        string name,
        out object? value
    )
    {
        if (values.TryGetValue(name, out value))
            return true;

        foreach (var item in values)
        {
            if (!string.Equals(item.Key, name, StringComparison.OrdinalIgnoreCase))
                continue;

            value = item.Value;
            return true;
        }

        value = null;
        return false;
    }

    /// <summary>
    /// "[dbo].[mod_x]" becomes "mod_x"; input made only of dots gives an empty string, which
    /// callers skip or refuse.
    /// </summary>
    private static string NormalizeIdentifier(string raw)
    {
        var parts = raw.Split('.', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        return parts.Length == 0
            ? string.Empty
            : parts[^1].Trim('[', ']', '`', '"');
    }

    /// <summary>
    /// A placeholder name must start with a letter, so "{{1x}}" is not replaced and stays in the
    /// text.
    /// </summary>
    [GeneratedRegex(@"\{\{([A-Za-z][A-Za-z0-9_]*)\}\}", RegexOptions.CultureInvariant)]
    private static partial Regex TemplateParameterRegex();

    /// <summary>
    /// The word after DELETE, INSERT or MERGE is taken as a table even without FROM or INTO, unless
    /// it is a modifier or keyword, or an alias that FROM or a comma follows; a foreign key's ON
    /// DELETE is skipped. Every table of a comma-separated FROM list is captured.
    /// </summary>
    [GeneratedRegex(
        @"(?:(?:FROM|JOIN|UPDATE|INTO|REFERENCES|(?<![A-Za-z_]|\bON\s+)(?:DELETE|INSERT|MERGE)"
        + @"(?!\s+(?:(?:FROM|INTO|TOP|IGNORE|LOW_PRIORITY|QUICK|DELAYED|HIGH_PRIORITY|VALUES|DEFAULT|OUTPUT|WHEN|ALL|FIRST)\b"
        + @"|[A-Za-z0-9_$\.\[\]`""]+(?:\s*,|\s+FROM\b))))\s+"
        + @"|,(?<=FROM\s+[A-Za-z0-9_$\.\[\]`""]+(?:\s+(?:AS\s+)?[A-Za-z0-9_$\.\[\]`""]+)?(?:\s*,\s*[A-Za-z0-9_$\.\[\]`""]+(?:\s+(?:AS\s+)?[A-Za-z0-9_$\.\[\]`""]+)?)*\s*,)\s*)([A-Za-z0-9_$\.\[\]`""]+)",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant
    )]
    private static partial Regex TableReferenceRegex();

    /// <summary>
    /// For CREATE INDEX the index name is skipped and the table after ON is captured, so "CREATE
    /// UNIQUE INDEX ix_a ON mod_a (col)" yields mod_a.
    /// </summary>
    [GeneratedRegex(
        @"(?:CREATE\s+TABLE|ALTER\s+TABLE|DROP\s+TABLE|CREATE\s+(?:UNIQUE\s+)?INDEX\s+[A-Za-z0-9_$\.\[\]`""]+\s+ON)\s+([A-Za-z0-9_$\.\[\]`""]+)",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant
    )]
    private static partial Regex MigrationTableReferenceRegex();

    /// <summary>
    /// Accepts only the two-argument form with an optional N prefix on each quoted name; the new
    /// name cannot contain a dot.
    /// </summary>
    [GeneratedRegex(
        @"^\s*EXEC(?:UTE)?\s+(?:sys\.)?sp_rename\s+N?'([A-Za-z0-9_$\.\[\]]+)'\s*,\s*N?'([A-Za-z0-9_$\[\]]+)'\s*$",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant
    )]
    private static partial Regex SqlServerTableRenameRegex();

    /// <summary>
    /// The name may come after WITH or after a comma, so every CTE in "WITH a AS (...), b AS (...)"
    /// is captured.
    /// </summary>
    [GeneratedRegex(
        @"(?:\bWITH\s+|,)\s*([A-Za-z][A-Za-z0-9_]*)\s+AS\s*\(",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant
    )]
    private static partial Regex CteNameRegex();

    [GeneratedRegex(@"[@:]([A-Za-z][A-Za-z0-9_]*)", RegexOptions.CultureInvariant)]
    private static partial Regex CommandParameterRegex();
}
