using System;
using System.Text.Json.Serialization;

namespace Storage.Server.Services.Impl.Projects;

/// <summary>
/// Помощники для фильтрации входящих GitLab-событий по репозиторию и ветке.
/// </summary>
public static class GitLabHookFilters
{
    private const string BranchRefPrefix = "refs/heads/";

    private static readonly char[] BranchSeparators = { ',', ';', ' ', '\n', '\r', '\t' };

    /// <summary>
    /// Возвращает <c>true</c> если репозиторий события соответствует фильтру
    /// хука. Пустой фильтр считается универсальным — хук тогда принимает события
    /// из всех репозиториев GitLab.
    /// </summary>
    public static bool MatchesRepository(string? filter, string? pathWithNamespace)
    {
        if (string.IsNullOrWhiteSpace(filter))
        {
            return true;
        }

        // Leading and trailing slashes and spaces are ignored and case is not, so "/Group/Repo/"
        // matches "group/repo"; a null path never matches a non-empty filter.
        return string.Equals(
            filter.Trim().Trim('/'),
            pathWithNamespace?.Trim().Trim('/'),
            StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Возвращает <c>true</c> если ветка события соответствует фильтру хука.
    /// Пустой фильтр принимает любую ветку. Поддерживаются точные имена и
    /// wildcard с префиксом через <c>*</c> (например <c>release/*</c>),
    /// разделители — запятая, точка с запятой или пробельные символы.
    /// </summary>
    public static bool MatchesBranch(string? filter, string? gitRef)
    {
        if (string.IsNullOrWhiteSpace(filter))
        {
            return true;
        }

        // Only branch refs lose the "refs/heads/" prefix; any other ref, such as a tag, is
        // compared as written.
        string branch = gitRef?.StartsWith(BranchRefPrefix, StringComparison.Ordinal) == true
            ? gitRef[BranchRefPrefix.Length..]
            : gitRef ?? string.Empty;

        // With a non-empty filter, a missing ref never matches.
        if (string.IsNullOrEmpty(branch))
        {
            return false;
        }

        foreach (string pattern in filter.Split(BranchSeparators, StringSplitOptions.RemoveEmptyEntries))
        {
            if (pattern.EndsWith("*", StringComparison.Ordinal))
            {
                // A trailing "*" makes a case-sensitive prefix match; a lone "*" matches every
                // branch.
                if (branch.StartsWith(pattern[..^1], StringComparison.Ordinal))
                {
                    return true;
                }

                continue;
            }

            // Branch names are compared exactly, with case, unlike repository paths.
            if (string.Equals(pattern, branch, StringComparison.Ordinal))
            {
                return true;
            }
        }

        return false;
    }
}
