/*
 * Turns free text into a search query of uppercase word tokens joined by single spaces, marking
 * longer words as prefixes with a trailing "*".
 */
namespace Storage.Server.Services.Impl.Helpers;

using System.Collections.Generic;
using System.Text.RegularExpressions;

public static class SearchHelper
{
    /// <summary>
    /// Tokens are runs of word characters plus ? and *, and any other character only separates
    /// them.
    /// </summary>
    private static readonly Regex RegexWord = new(@"(?<word>[\w\d\?\*]+)", RegexOptions.Compiled);

    public static string GetQuery(this string query, int symb = 3)
    {
        if (string.IsNullOrWhiteSpace(query))
        {
            return string.Empty;
        }

        query = Regex.Replace(query, @"\s+", " ");
        var queryUpper = query.ToUpperInvariant();

        var matchCollection = RegexWord.Matches(queryUpper);
        var matchWordCollection = new List<string>(matchCollection.Count);
        foreach (Match match in matchCollection)
        {
            if (match.Success)
            {
                var word = match.Groups["word"].Value;
                word = Regex.Replace(word, @"(^[-/])|([-/]\z)", " ");

                // Only words longer than symb get "*", and existing wildcards are kept: with symb
                // 3, "report re* abc" becomes "REPORT* RE* ABC".
                if (word.Length > symb && !word.EndsWith('*') && !word.EndsWith('?'))
                {
                    word += "*";
                }

                matchWordCollection.Add(word);
            }
        }

        return string.Join(" ", matchWordCollection);
    }
}
