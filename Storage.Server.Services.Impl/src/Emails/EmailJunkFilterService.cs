/*
 * Scores email messages as likely junk using per-mailbox token statistics kept by the repository,
 * and records labelled training examples there. Both Train and Classify reduce a message to a
 * sorted set of distinct lowercase tokens taken from the subject, the sender address and the body
 * text. Train passes those tokens with the spam or ham label. Classify loads the mailbox's corpus
 * counts once, then the stored counts for each message's tokens. Score turns each token into a
 * spam probability, keeps the 15 farthest from 0.5 and combines them into one value between 0 and
 * 1.
 */
using System.Text.RegularExpressions;
using Storage.Server.Contracts.Entities.Email;
using Storage.Server.Dal.Emails;
using Storage.Server.Dal.Emails.Entities;
using Storage.Server.Services.Emails;

namespace Storage.Server.Services.Impl.Emails;

public sealed class EmailJunkFilterService : IEmailJunkFilterService
{
    /// <summary>
    /// These caps bound the work per message: at most 500 tokens are kept and at most 20,000 body
    /// characters are scanned.
    /// </summary>
    private const int MaxTokensPerMessage = 500;
    private const int MaxTextLength = 20_000;
    private const int DecisiveTokens = 15;
    /// <summary>
    /// A token is 3 to 40 letters, decimal digits, underscores or dollar signs. Longer runs are cut
    /// into successive matches of at most 40, and a leftover piece shorter than 3 characters is
    /// dropped.
    /// </summary>
    private static readonly Regex TokenRegex = new(@"[\p{L}\p{Nd}_$]{3,40}", RegexOptions.Compiled);
    private static readonly Regex HtmlTagRegex = new(@"<[^>]+>", RegexOptions.Compiled);

    private readonly IEmailJunkRepository _repository;

    public EmailJunkFilterService(IEmailJunkRepository repository)
    {
        _repository = repository ?? throw new ArgumentNullException(nameof(repository));
    }

    public bool Train(long userEmailId, EmailMessage message, bool isSpam)
    {
        ArgumentNullException.ThrowIfNull(message, nameof(message));

        List<string> tokens = Tokenize(message);
        // A message with no usable tokens never reaches the repository and reports false.
        if (tokens.Count == 0)
        {
            return false;
        }

        return _repository.Train(userEmailId, message.Id, isSpam, tokens);
    }

    public IReadOnlyDictionary<long, double> Classify(long userEmailId, IReadOnlyCollection<EmailMessage> messages)
    {
        ArgumentNullException.ThrowIfNull(messages, nameof(messages));

        Dictionary<long, double> result = new();
        if (messages.Count == 0)
        {
            return result;
        }

        EmailJunkCorpus corpus = _repository.GetCorpus(userEmailId);
        // Without at least one spam and one ham example, the likelihood ratios would divide by
        // zero, so nothing is scored and the result is empty.
        if (corpus.SpamCount <= 0 || corpus.HamCount <= 0)
        {
            return result;
        }

        foreach (EmailMessage message in messages)
        {
            List<string> tokens = Tokenize(message);
            if (tokens.Count == 0)
            {
                // A message without tokens gets no entry in the result instead of a score.
                continue;
            }

            // Stats are fetched per message, only for that message's tokens. Tokens with no stored
            // row fall back to the default probability in Score.
            Dictionary<string, EmailJunkToken> stats = _repository
                .GetTokens(userEmailId, tokens)
                .ToDictionary(x => x.Token, StringComparer.Ordinal);

            result[message.Id] = Score(corpus, stats, tokens);
        }

        return result;
    }

    internal static double Score(EmailJunkCorpus corpus, IReadOnlyDictionary<string, EmailJunkToken> stats,
        IReadOnlyCollection<string> tokens)
    {
        if (corpus.SpamCount <= 0 || corpus.HamCount <= 0 || tokens.Count == 0)
        {
            return 0.0;
        }

        List<double> probabilities = new(tokens.Count);
        foreach (string token in tokens)
        {
            // A token that has never been seen gets 0.4, leaning slightly towards ham.
            double probability = 0.4;
            if (stats.TryGetValue(token, out EmailJunkToken stat) && stat.HamCount + stat.SpamCount > 0)
            {
                double spamLikelihood = Math.Min(1.0, (double)stat.SpamCount / corpus.SpamCount);
                // Ham occurrences count double, which pulls probabilities toward ham. Example:
                // with a corpus of 10 spam and 20 ham, a token seen in 5 spam and 2 ham gives spam
                // 0.5 and ham min(1, 4/20) = 0.2, so its probability is 0.5/0.7 ≈ 0.714. The clamp
                // keeps any single token from reaching 0 or 1.
                double hamLikelihood = Math.Min(1.0, 2.0 * stat.HamCount / corpus.HamCount);
                probability = spamLikelihood + hamLikelihood <= 0
                    ? 0.4
                    : Math.Clamp(spamLikelihood / (spamLikelihood + hamLikelihood), 0.01, 0.99);
            }

            probabilities.Add(probability);
        }

        // Only the up to 15 probabilities farthest from a neutral 0.5 are used, so many weak
        // tokens in a long message do not drown out strong ones.
        List<double> decisive = probabilities
            .OrderByDescending(p => Math.Abs(p - 0.5))
            .Take(DecisiveTokens)
            .ToList();

        double product = 1.0;
        double complement = 1.0;
        foreach (double p in decisive)
        {
            product *= p;
            complement *= 1.0 - p;
        }

        // The result is the product divided by the product plus the product of complements. For
        // example, 0.9 and 0.2 give 0.18 / (0.18 + 0.08) ≈ 0.692.
        double denominator = product + complement;
        return denominator <= 0 ? 0.0 : product / denominator;
    }

    internal static List<string> Tokenize(EmailMessage message)
    {
        // The ordinal set removes duplicates, so each token counts once per message however often
        // it occurs.
        HashSet<string> tokens = new(StringComparer.Ordinal);
        AddTokens(tokens, message.Subject);
        // FromAddress is used when it is set; otherwise the parsed From address is used.
        AddTokens(tokens, message.FromAddress ?? message.From?.Address);
        AddTokens(tokens, ExtractText(message));

        // Sorting before the cap makes the result deterministic: the 500 tokens kept are the first
        // in ordinal order.
        return tokens.OrderBy(x => x, StringComparer.Ordinal).Take(MaxTokensPerMessage).ToList();
    }

    private static void AddTokens(HashSet<string> set, string value)
    {
        if (string.IsNullOrEmpty(value))
        {
            return;
        }

        // Text is lowercased with the invariant culture so that case variants share one token.
        MatchCollection matches = TokenRegex.Matches(value.ToLowerInvariant());
        foreach (Match match in matches)
        {
            set.Add(match.Value);
        }
    }

    private static string ExtractText(EmailMessage message)
    {
        string text;
        // The plain body takes priority, and the HTML body is used only when the plain body is
        // empty or whitespace.
        if (!string.IsNullOrWhiteSpace(message.Body))
        {
            text = message.Body;
        }
        else if (!string.IsNullOrWhiteSpace(message.HtmlBody))
        {
            // Tags become spaces so that text on either side of a tag does not merge into one
            // token.
            text = HtmlTagRegex.Replace(message.HtmlBody, " ");
        }
        else
        {
            return string.Empty;
        }

        // Truncation can cut the last word, which then yields a shorter token.
        return text.Length <= MaxTextLength ? text : text[..MaxTextLength];
    }
}
