// Stand-in for DevGroup.CardDav (not served by any registry): vCard text escaping, folding and line splitting.
using System.Text;

namespace DevGroup.CardDav.Model.VCard;

/// <summary>
/// Escaping rules of RFC 6350 3.4 and line folding of RFC 6350 3.2.
/// </summary>
public static class VCardText
{
    public static string Escape(string? value)
    {
        if (string.IsNullOrEmpty(value))
        {
            return string.Empty;
        }

        var sb = new StringBuilder(value.Length + 8);
        foreach (var ch in value)
        {
            switch (ch)
            {
                case '\\': sb.Append("\\\\"); break;
                case ';': sb.Append("\\;"); break;
                case ',': sb.Append("\\,"); break;
                case '\n': sb.Append("\\n"); break;
                case '\r': break;
                default: sb.Append(ch); break;
            }
        }

        return sb.ToString();
    }

    public static string Unescape(string? value)
    {
        if (string.IsNullOrEmpty(value))
        {
            return string.Empty;
        }

        var sb = new StringBuilder(value.Length);
        for (var i = 0; i < value.Length; i++)
        {
            var ch = value[i];
            if (ch == '\\' && i + 1 < value.Length)
            {
                var next = value[++i];
                sb.Append(next switch
                {
                    'n' or 'N' => '\n',
                    _ => next,
                });
            }
            else
            {
                sb.Append(ch);
            }
        }

        return sb.ToString();
    }

    /// <summary>Splits on a separator that is not escaped by a backslash; escapes are kept.</summary>
    public static List<string> SplitComponents(string value, char separator)
    {
        var result = new List<string>();
        var current = new StringBuilder();
        for (var i = 0; i < value.Length; i++)
        {
            var ch = value[i];
            if (ch == '\\' && i + 1 < value.Length)
            {
                current.Append(ch).Append(value[++i]);
            }
            else if (ch == separator)
            {
                result.Add(current.ToString());
                current.Clear();
            }
            else
            {
                current.Append(ch);
            }
        }

        result.Add(current.ToString());
        return result;
    }

    /// <summary>Joins physical lines: a line starting with a space or tab continues the previous one.</summary>
    public static IEnumerable<string> Unfold(string text)
    {
        var lines = text.Replace("\r\n", "\n").Replace('\r', '\n').Split('\n');
        StringBuilder? current = null;
        foreach (var line in lines)
        {
            if (line.Length > 0 && (line[0] == ' ' || line[0] == '\t') && current != null)
            {
                current.Append(line, 1, line.Length - 1);
                continue;
            }

            if (current != null)
            {
                yield return current.ToString();
            }

            current = new StringBuilder(line);
        }

        if (current != null && current.Length > 0)
        {
            yield return current.ToString();
        }
    }

    /// <summary>Folds a content line at 75 UTF-8 octets, continuation lines starting with a space.</summary>
    public static void AppendFolded(StringBuilder sb, string line)
    {
        var octets = 0;
        for (var i = 0; i < line.Length; i++)
        {
            var ch = line[i];
            var size = Encoding.UTF8.GetByteCount(line.AsSpan(i, char.IsHighSurrogate(ch) && i + 1 < line.Length ? 2 : 1));
            if (octets + size > 75)
            {
                sb.Append("\r\n ");
                octets = 1;
            }

            sb.Append(ch);
            if (char.IsHighSurrogate(ch) && i + 1 < line.Length)
            {
                sb.Append(line[++i]);
            }

            octets += size;
        }

        sb.Append("\r\n");
    }
}
