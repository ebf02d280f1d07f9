/*
 * Checks that every verbatim SQL string in the listed repository sources is valid T-SQL, by
 * parsing it with ScriptDom without any database. The test walks up to the solution folder and
 * pulls each @ or $@ literal out with a regex. It undoubles the quotes, fills the interpolation
 * holes, and hands the text to Parses, which tries it as a full statement and inside several
 * wrapping queries. All literals that parse in no form are reported together. A minimum count
 * guards against the regex finding nothing and the test passing anyway.
 */
using System.Text.RegularExpressions;
using Microsoft.SqlServer.TransactSql.ScriptDom;
using Xunit;

namespace Storage.Server.Tests.Dal;

/// <summary>
/// The T-SQL of the part 011 repositories written from their PostgreSQL counterparts parses (no SQL Server runs here).
/// Each verbatim string of those files is a statement, a condition, or a clause put after a query; holes of
/// interpolation are left empty, or 0 where a value stands.
/// </summary>
public class SqlServerStatementsTests
{
    [Fact]
    public void EveryStatementParses()
    {
        var root = AppContext.BaseDirectory;
        // Walks up from the test output folder until Storage.sln is found. If no ancestor holds
        // it, GetDirectoryName returns null at the filesystem root and Path.Combine throws.
        while (!File.Exists(Path.Combine(root, "Storage.sln")))
        {
            root = Path.GetDirectoryName(root)!;
        }

        var files = new[]
        {
            "Groups/GroupRepository.cs", "Files/MigratedFilesRepository.cs", "Files/StorageConfigurationRepository.cs",
            "Users/UserPositionsRepository.cs", "Projects/ProjectAttachmentRepository.cs", "Projects/ProjectFlexibleTableLinkRepository.cs",
            "Projects/ProjectLabelRepository.cs", "Projects/ProjectRepository.cs", "Projects/ProjectSettingsRepository.cs",
            "Projects/ProjectSprintRepository.cs", "Projects/ProjectTaskActivityRepository.cs", "Projects/ProjectTaskAttributeRepository.cs",
            "Projects/ProjectTaskLabelLinkRepository.cs", "Projects/ProjectTaskRepository.cs"
        };
        // The argument turns on quoted identifiers, so double-quoted names parse as identifiers.
        var parser = new TSql160Parser(true);
        var failures = new List<string>();
        var count = 0;
        foreach (var file in files)
        {
            var source = File.ReadAllText(Path.Combine(root, "Storage.Server.Dal.Impl/src", file));
            // Matches @"..." and $@"..." literals, allowing doubled quotes inside. Group 1 is the
            // body.
            foreach (Match literal in Regex.Matches(source, @"\$?@""((?:[^""]|"""")*)"""))
            {
                var sql = literal.Groups[1].Value.Replace("\"\"", "\"");
                // Holes where a value stands become 0: after =, a comma, < or >, alone inside
                // parentheses, or before a comma. For example, [id] = {id} becomes [id] = 0, and
                // IN ({ids}) becomes IN (0).
                sql = Regex.Replace(sql, @"(?<=[=,<>]\s*)\{[^}]*\}|(?<=\(\s*)\{[^}]*\}(?=\s*[,)])|\{[^}]*\}(?=\s*,)", "0");
                // Any remaining holes, such as an inserted clause, are removed.
                sql = Regex.Replace(sql, @"\{[^}]*\}", string.Empty);
                count++;
                if (!Parses(parser, sql))
                {
                    failures.Add($"{file}: {sql.Trim()}");
                }
            }
        }

        // A count of 200 or fewer would mean the files or the regex matched far less than
        // expected.
        Assert.True(count > 200, $"{count} statements");
        Assert.True(failures.Count == 0, string.Join("\n\n", failures));
    }

    private static bool Parses(TSqlParser parser, string sql)
    {
        // The first wrapping that parses without errors wins. The forms tried are the text alone,
        // the text followed by a condition, a select list, text after a FROM with alias entity,
        // text after WHERE, text in or after ORDER BY and OFFSET, and text after an UPDATE SET.
        foreach (var text in new[]
                 {
                     sql, sql + " 1 = 1", sql + " [a] = 1", "SELECT " + sql, "SELECT 1 FROM [t] entity " + sql, "SELECT 1 FROM [t] entity " + sql + " 1", "SELECT 1 FROM [t] entity WHERE 1 = 1" + sql,
                     "SELECT 1 FROM [t] entity ORDER BY " + sql, "SELECT 1 FROM [t] ORDER BY 1" + sql, "SELECT 1 FROM [t] ORDER BY 1 OFFSET 0 ROWS" + sql,
                     "UPDATE [t] SET [a] = 1" + sql
                 })
        {
            parser.Parse(new StringReader(text), out var errors);
            if (errors.Count == 0)
            {
                return true;
            }
        }

        // Last, the text is tried as a bare condition, e.g. [a] = 0 AND [b] IS NULL.
        parser.ParseBooleanExpression(new StringReader(sql), out var conditionErrors);
        return conditionErrors.Count == 0;
    }
}
