/*
 * Turns a typed-text string with escapes into a list of input tokens and builds a short glyph
 * preview of it. Parse scans once from left to right. Backslash pairs are handled first, then
 * braced names through TryParseSpecial. Anything unrecognised falls through as a literal
 * character, so parsing never fails.
 */
namespace EvvoVio.Core;

/// <summary>
/// Text with typewriter escapes: \B → Backspace, \N → Enter, \T → Tab, {Left}, {Clear}, {SelectAll}, {Esc}, \\ → backslash.
/// </summary>
public static class InputSequence
{
    public static IReadOnlyList<InputToken> Parse(string text)
    {
        if (string.IsNullOrEmpty(text))
            return Array.Empty<InputToken>();

        // Each source character yields at most one token, so the text length is an upper bound on
        // the token count.
        var tokens = new List<InputToken>(text.Length);
        for (var i = 0; i < text.Length; i++)
        {
            var c = text[i];
            // A backslash before any other character types that character, so \{ gives a literal
            // brace. A trailing lone backslash fails the length check and is typed as itself.
            if (c == '\\' && i + 1 < text.Length)
            {
                // The pre-increment consumes the escaped character, so the loop's i++ then moves
                // past the whole pair.
                var next = text[++i];
                tokens.Add(next switch
                {
                    'B' or 'b' => new InputToken(InputTokenKind.Backspace),
                    'N' or 'n' => new InputToken(InputTokenKind.Enter),
                    'T' or 't' => new InputToken(InputTokenKind.Tab),
                    _ => new InputToken(InputTokenKind.Char, next),
                });
                continue;
            }

            if (c == '{')
            {
                // The nearest closing brace is used. For example, "{a{Left}" makes the first brace
                // literal (the name A{LEFT is unknown), then types a, then gives a Left token.
                // With no closing brace, IndexOf returns -1 and the brace is literal.
                var end = text.IndexOf('}', i + 1);
                if (end > i && TryParseSpecial(text[(i + 1)..end], out var token))
                {
                    tokens.Add(token);
                    // Jumps to the closing brace, and the loop increment resumes after it.
                    i = end;
                    continue;
                }
            }

            // Unknown braced names also land here. Only the opening brace is emitted, and the rest
            // of the name is typed character by character on later iterations.
            tokens.Add(new InputToken(InputTokenKind.Char, c));
        }

        return tokens;
    }

    public static string Describe(string text)
    {
        var tokens = Parse(text);
        if (tokens.Count == 0)
            return "пусто";

        var sample = string.Concat(tokens.Select(DescribeToken));
        // The preview is capped at 28 characters: a 30-character description keeps its first 27
        // plus the ellipsis.
        return sample.Length > 28 ? sample[..27] + "…" : sample;
    }

    private static bool TryParseSpecial(string token, out InputToken value)
    {
        // Names are matched after trimming, removing inner spaces and uppercasing, so "{ select
        // all }" and "{SelectAll}" are the same.
        var name = token.Trim().Replace(" ", string.Empty, StringComparison.Ordinal).ToUpperInvariant();
        value = name switch
        {
            "BS" or "BACK" or "BACKSPACE" => new InputToken(InputTokenKind.Backspace),
            "CR" or "ENTER" or "RETURN" => new InputToken(InputTokenKind.Enter),
            "TAB" => new InputToken(InputTokenKind.Tab),
            "ESCAPE" or "ESC" => new InputToken(InputTokenKind.Escape),
            "DELETE" or "DEL" => new InputToken(InputTokenKind.Delete),
            "LEFT" or "ARROWLEFT" => new InputToken(InputTokenKind.Left),
            "RIGHT" or "ARROWRIGHT" => new InputToken(InputTokenKind.Right),
            "UP" or "ARROWUP" => new InputToken(InputTokenKind.Up),
            "DOWN" or "ARROWDOWN" => new InputToken(InputTokenKind.Down),
            "HOME" => new InputToken(InputTokenKind.Home),
            "END" => new InputToken(InputTokenKind.End),
            "CLEAR" => new InputToken(InputTokenKind.Clear),
            "SELECTALL" or "CTRL+A" => new InputToken(InputTokenKind.SelectAll),
            "SP" or "SPACE" => new InputToken(InputTokenKind.Char, ' '),
            _ => default
        };
        // The result comes from this name list, not from the value, so the list must hold exactly
        // the names in the switch above. A name added only to the switch would return false and be
        // typed literally.
        return name is "BS" or "BACK" or "BACKSPACE" or "CR" or "ENTER" or "RETURN" or "TAB" or "ESCAPE" or "ESC"
            or "DELETE" or "DEL" or "LEFT" or "ARROWLEFT" or "RIGHT" or "ARROWRIGHT" or "UP" or "ARROWUP"
            or "DOWN" or "ARROWDOWN" or "HOME" or "END" or "CLEAR" or "SELECTALL" or "CTRL+A" or "SP" or "SPACE";
    }

    /// <summary>
    /// Gives one compact glyph per token for the preview. Clear and SelectAll use whole words,
    /// which take up much of the 28-character cap.
    /// </summary>
    private static string DescribeToken(InputToken token) => token.Kind switch
    {
        InputTokenKind.Char => token.Char.ToString(),
        InputTokenKind.Backspace => "⌫",
        InputTokenKind.Enter => "↵",
        InputTokenKind.Tab => "⇥",
        InputTokenKind.Escape => "Esc",
        InputTokenKind.Delete => "⌦",
        InputTokenKind.Left => "←",
        InputTokenKind.Right => "→",
        InputTokenKind.Up => "↑",
        InputTokenKind.Down => "↓",
        InputTokenKind.Home => "⇤",
        InputTokenKind.End => "⇥|",
        InputTokenKind.Clear => "Очистить",
        InputTokenKind.SelectAll => "Выделить всё",
        _ => "?"
    };
}
