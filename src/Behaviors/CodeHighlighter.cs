/*
 * Turns source text into WPF inline elements for syntax-highlighted display. BuildInlines asks
 * Tokenize for a flat token sequence; Tokenize picks a tokenizer by language (SQL, JSON, XML,
 * otherwise C#). Each token's text is a slice of the input, and the regex-based tokenizers emit
 * the gaps between matches as Text tokens, so their output reassembles the source. BuildInlines
 * then splits tokens at newlines into Runs and LineBreaks and colors each Run through a dynamic
 * resource reference. The brush key comes from token type plus a language map chosen separately
 * from the tokenizer.
 */
namespace TalkRemind_WPF.Behaviors;

using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Documents;

public static class CodeHighlighter
{
    /// <summary>
    /// Works lazily, one token at a time. Carriage returns are stripped and each token is split on
    /// '\n'. For example, the token "a\r\nb" yields Run "a", LineBreak, Run "b". A token "\n"
    /// splits into two empty parts and yields a single LineBreak.
    /// </summary>
    public static IEnumerable<Inline> BuildInlines(string? code, string language)
    {
        if (string.IsNullOrEmpty(code)) yield break;

        foreach (var tok in Tokenize(code, language))
        {
            // Empty tokens would produce no Run and no LineBreak, so they are dropped early.
            if (tok.Text.Length == 0) continue;
            var t = tok.Text.Replace("\r", "");
            var parts = t.Split('\n');
            for (int i = 0; i < parts.Length; i++)
            {
                // A LineBreak goes before every part after the first, so a token with n newlines
                // gives exactly n breaks even when a part is empty.
                if (i > 0) yield return new LineBreak();
                if (parts[i].Length == 0) continue;
                var run = new Run(parts[i]);
                // A null key leaves the Run with its inherited foreground; Text tokens get no key
                // in any map.
                var key = TokenResourceKey(tok.Type, language);
                if (key != null)
                {
                    // Because this is a resource reference rather than a fixed brush, the color is
                    // resolved through the element's resource lookup. A brush replaced later under
                    // the same key recolors existing runs.
                    run.SetResourceReference(TextElement.ForegroundProperty, key);
                    // Extra styling is applied only when a brush key exists. Keywords and booleans
                    // are bold, comments italic, and SQL aliases (Property) italic.
                    if (tok.Type == TokenType.Keyword || tok.Type == TokenType.Boolean)
                        run.FontWeight = System.Windows.FontWeights.Bold;
                    else if (tok.Type == TokenType.Comment)
                        run.FontStyle = FontStyles.Italic;
                    else if (tok.Type == TokenType.Property && string.Equals(language, "sql", StringComparison.OrdinalIgnoreCase))
                        run.FontStyle = FontStyles.Italic;
                }
                yield return run;
            }
        }
    }

    /// <summary>
    /// A null language is treated as "". This map differs from Tokenize's switch: "" and "code" use
    /// C# brushes. "json", "xml" and any unknown language use the generic Code brushes, even though
    /// unknown languages are tokenized as C#.
    /// </summary>
    private static string? TokenResourceKey(TokenType t, string language) => (language ?? "").ToLowerInvariant() switch
    {
        "sql"                       => SqlKey(t),
        ""                          => CsKey(t),
        "code"                      => CsKey(t),
        "csharp"                    => CsKey(t),
        "cs"                        => CsKey(t),
        _                           => DefaultKey(t),
    };

    /// <summary>
    /// Tag, Attribute and Value have no C# brush. Punctuation here only ever comes from braces,
    /// because the C# tokenizer emits nothing else as Punctuation.
    /// </summary>
    private static string? CsKey(TokenType t) => t switch
    {
        TokenType.Keyword     => "CsKeywordBrush",
        TokenType.Boolean     => "CsKeywordBrush",
        TokenType.String      => "CsStringBrush",
        TokenType.Number      => "CsNumberBrush",
        TokenType.Comment     => "CsCommentBrush",
        TokenType.Operator    => "CsOperatorBrush",
        TokenType.Function    => "CsFunctionBrush",
        TokenType.Type        => "CsTypeBrush",
        TokenType.Property    => "CsVariableBrush",
        TokenType.Punctuation => "CsBraceBrush",
        _ => null,
    };

    /// <summary>
    /// Token types carry SQL-specific meanings assigned by TokenizeSql: Type is a column, Property
    /// an alias, Tag a table and Value a schema. Boolean and Punctuation get no brush.
    /// </summary>
    private static string? SqlKey(TokenType t) => t switch
    {
        TokenType.Keyword     => "SqlKeywordBrush",
        TokenType.String      => "SqlStringBrush",
        TokenType.Number      => "SqlNumberBrush",
        TokenType.Comment     => "SqlCommentBrush",
        TokenType.Operator    => "SqlOperatorBrush",
        TokenType.Function    => "SqlFunctionBrush",
        TokenType.Type        => "SqlColumnBrush",
        TokenType.Property    => "SqlAliasBrush",
        TokenType.Tag         => "SqlTableBrush",
        TokenType.Value       => "SqlSchemaBrush",
        _ => null,
    };

    /// <summary>
    /// Covers every token type except Text.
    /// </summary>
    private static string? DefaultKey(TokenType t) => t switch
    {
        TokenType.Keyword     => "CodeKeywordBrush",
        TokenType.String      => "CodeStringBrush",
        TokenType.Number      => "CodeNumberBrush",
        TokenType.Boolean     => "CodeBooleanBrush",
        TokenType.Comment     => "CodeCommentBrush",
        TokenType.Operator    => "CodeOperatorBrush",
        TokenType.Function    => "CodeFunctionBrush",
        TokenType.Type        => "CodeTypeBrush",
        TokenType.Property    => "CodePropertyBrush",
        TokenType.Tag         => "CodeTagBrush",
        TokenType.Attribute   => "CodeAttrBrush",
        TokenType.Value       => "CodeValueBrush",
        TokenType.Punctuation => "CodePunctuationBrush",
        _ => null,
    };

    /// <summary>
    /// Text is the exact substring of the input covered by the token.
    /// </summary>
    public readonly record struct Token(TokenType Type, string Text);

    /// <summary>
    /// Text means uncolored. Some members are reused with per-language meanings, e.g. Tag is an XML
    /// element name but a SQL table name.
    /// </summary>
    public enum TokenType { Text, Keyword, String, Number, Boolean, Comment, Operator, Function, Type, Property, Tag, Attribute, Value, Punctuation }

    /// <summary>
    /// The language match is case-insensitive. Null, empty and unrecognized languages all use the
    /// C# tokenizer.
    /// </summary>
    public static IEnumerable<Token> Tokenize(string? code, string language)
    {
        if (string.IsNullOrEmpty(code)) yield break;

        IEnumerable<Token> tokens = (language ?? "").ToLowerInvariant() switch
        {
            "sql"    => TokenizeSql(code!),
            "json"   => TokenizeJson(code!),
            "xml"    => TokenizeXml(code!),
            _        => TokenizeCSharp(code!),
        };
        foreach (var t in tokens) yield return t;
    }

    /// <summary>
    /// Case-insensitive, so "select" and "Select" are keywords too.
    /// </summary>
    private static readonly HashSet<string> _sqlKeywords = new(StringComparer.OrdinalIgnoreCase)
    {
        "SELECT","FROM","WHERE","INSERT","UPDATE","DELETE","JOIN","LEFT","RIGHT","INNER","OUTER",
        "GROUP","ORDER","BY","HAVING","LIMIT","OFFSET","CREATE","ALTER","DROP","TABLE","VIEW","INDEX",
        "AND","OR","NOT","NULL","LIKE","IN","EXISTS","AS","ON","SET","VALUES","INTO","DISTINCT","UNION",
        "ALL","CASE","WHEN","THEN","ELSE","END","IS","BETWEEN","FULL","PRIMARY","KEY","FOREIGN","REFERENCES",
        "DEFAULT","CHECK","UNIQUE","CONSTRAINT","WITH"
    };

    private static readonly Regex _sqlRx = new(
        @"(?<comment>--[^\n]*|/\*[\s\S]*?\*/)" +
        @"|(?<string>'(?:[^']|'')*')" +
        @"|(?<number>\b\d+(?:\.\d+)?\b)" +
        @"|(?<word>\b[A-Za-z_][A-Za-z_0-9]*\b)" +
        @"|(?<op>[=<>!]+|[+\-*/%])",
        RegexOptions.Compiled);

    /// <summary>
    /// Keeps a small context state, ctx, to tell tables, schemas, aliases and columns apart. Trace
    /// "SELECT u.name FROM dbo.users x": u and name become Type, FROM sets after_from, dbo
    /// (followed by a dot) becomes Value, users becomes Tag and x becomes Property.
    /// </summary>
    private static IEnumerable<Token> TokenizeSql(string code)
    {
        int lastEnd = 0;
        var ctx = "default";
        foreach (Match m in _sqlRx.Matches(code))
        {
            if (m.Index > lastEnd)
            {
                var gap = code[lastEnd..m.Index];
                // Only the gap text moves the state. A comma resets it, so in "FROM a, b" the b
                // becomes Type. A dot after a table name switches to after_table_dot.
                // Whitespace-only gaps leave the state unchanged.
                if (gap.IndexOf(',') >= 0) ctx = "default";
                else if (gap.IndexOf('.') >= 0) { if (ctx == "after_table") ctx = "after_table_dot"; else if (ctx != "after_from") ctx = "default"; }
                yield return new Token(TokenType.Text, gap);
            }

            if (m.Groups["comment"].Success)
            { yield return new Token(TokenType.Comment, m.Value); ctx = "default"; }
            else if (m.Groups["string"].Success)
            { yield return new Token(TokenType.String, m.Value); ctx = "default"; }
            else if (m.Groups["number"].Success)
            { yield return new Token(TokenType.Number, m.Value); ctx = "default"; }
            else if (m.Groups["word"].Success)
            {
                var next = m.Index + m.Length;
                if (_sqlKeywords.Contains(m.Value))
                {
                    var up = m.Value.ToUpperInvariant();
                    // Table-introducing keywords make the next word a table name; AS makes the
                    // next word an alias. Every other keyword resets the state.
                    ctx = (up is "FROM" or "JOIN" or "INTO" or "UPDATE" or "TABLE") ? "after_from" : up == "AS" ? "after_as" : "default";
                    yield return new Token(TokenType.Keyword, m.Value);
                }
                else if (IsFollowedByParen(code, next))
                { yield return new Token(TokenType.Function, m.Value); ctx = "default"; }
                else if (ctx is "after_from" or "after_table_dot")
                {
                    // Only the first dotted segment directly after FROM is a schema. In "FROM
                    // a.b.c" the a is Value, then b and c are both Tag, since each dot puts the
                    // state back to after_table_dot.
                    bool beforeDot = ctx == "after_from" && IsFollowedByDot(code, next);
                    yield return new Token(beforeDot ? TokenType.Value : TokenType.Tag, m.Value);
                    ctx = "after_table";
                }
                else if (ctx is "after_table" or "after_as")
                { yield return new Token(TokenType.Property, m.Value); ctx = "default"; }
                else
                { yield return new Token(TokenType.Type, m.Value); ctx = "default"; }
            }
            else if (m.Groups["op"].Success)
            { yield return new Token(TokenType.Operator, m.Value); ctx = "default"; }

            lastEnd = m.Index + m.Length;
        }
        // Any text after the last match is kept as a trailing Text token.
        if (lastEnd < code.Length) yield return new Token(TokenType.Text, code[lastEnd..]);
    }

    /// <summary>
    /// A key is a string followed by optional whitespace and a colon. The colon is only looked
    /// ahead at, so it is matched next as punctuation. The bool group also takes null, and numbers
    /// may carry a minus sign and an exponent.
    /// </summary>
    private static readonly Regex _jsonRx = new(
        @"(?<key>""(?:\\.|[^""\\])*"")(?=\s*:)" +
        @"|(?<string>""(?:\\.|[^""\\])*"")" +
        @"|(?<number>-?\d+(?:\.\d+)?(?:[eE][+-]?\d+)?)" +
        @"|(?<bool>\b(?:true|false|null)\b)" +
        @"|(?<punct>[{}\[\]:,])",
        RegexOptions.Compiled);

    private static IEnumerable<Token> TokenizeJson(string code)
    {
        int lastEnd = 0;
        foreach (Match m in _jsonRx.Matches(code))
        {
            if (m.Index > lastEnd) yield return new Token(TokenType.Text, code[lastEnd..m.Index]);
            if      (m.Groups["key"].Success)    yield return new Token(TokenType.Property, m.Value);
            else if (m.Groups["string"].Success)  yield return new Token(TokenType.String,   m.Value);
            else if (m.Groups["number"].Success)  yield return new Token(TokenType.Number,   m.Value);
            else if (m.Groups["bool"].Success)    yield return new Token(TokenType.Boolean,  m.Value);
            else if (m.Groups["punct"].Success)   yield return new Token(TokenType.Punctuation, m.Value);
            lastEnd = m.Index + m.Length;
        }
        if (lastEnd < code.Length) yield return new Token(TokenType.Text, code[lastEnd..]);
    }

    /// <summary>
    /// A hand-written scanner that checks constructs in this order at each position: "&lt;!--"
    /// comment, "&lt;?" instruction, other "&lt;!" (CDATA or a declaration), element tags, then
    /// text. A construct with no closing marker runs to the end of the input.
    /// </summary>
    private static IEnumerable<Token> TokenizeXml(string code)
    {
        int i = 0, n = code.Length;
        while (i < n)
        {
            int absEnd;
            // This must come before the general "<!" branch, or comments would be split up as
            // tags.
            if (i + 4 <= n && code[i] == '<' && code[i + 1] == '!' && code[i + 2] == '-' && code[i + 3] == '-')
            {
                int closeIdx = code.IndexOf("-->", i + 4, StringComparison.Ordinal);
                absEnd = closeIdx < 0 ? n : closeIdx + 3;
                yield return new Token(TokenType.Comment, code[i..absEnd]);
                i = absEnd;
            }
            else if (i + 2 <= n && code[i] == '<' && code[i + 1] == '?')
            {
                int closeIdx = code.IndexOf("?>", i + 2, StringComparison.Ordinal);
                absEnd = closeIdx < 0 ? n : closeIdx + 2;
                foreach (var t2 in TokenizeXmlTag(code[i..absEnd])) yield return t2;
                i = absEnd;
            }
            else if (i + 2 <= n && code[i] == '<' && code[i + 1] == '!')
            {
                // CDATA sections are emitted whole and colored as comments, not split into tag
                // tokens.
                if (i + 9 <= n && code[i..(i + 9)] == "<![CDATA[")
                {
                    int closeIdx = code.IndexOf("]]>", i + 9, StringComparison.Ordinal);
                    int absEnd2 = closeIdx < 0 ? n : closeIdx + 3;
                    yield return new Token(TokenType.Comment, code[i..absEnd2]);
                    i = absEnd2;
                    continue;
                }
                // Declarations such as DOCTYPE end at the first '>' after the opener.
                int gt = code.IndexOf('>', i + 2);
                absEnd = gt < 0 ? n : gt + 1;
                foreach (var t2 in TokenizeXmlTag(code[i..absEnd])) yield return t2;
                i = absEnd;
            }
            else if (code[i] == '<' && i + 1 < n && (char.IsLetter(code[i + 1]) || code[i + 1] == '/'))
            {
                int gt = code.IndexOf('>', i + 1);
                absEnd = gt < 0 ? n : gt + 1;
                foreach (var t2 in TokenizeXmlTag(code[i..absEnd])) yield return t2;
                i = absEnd;
            }
            else
            {
                // Text runs up to the next '<'.
                int textEnd = code.IndexOf('<', i);
                if (textEnd < 0) textEnd = n;
                // When the current '<' starts none of the recognized constructs, such as "< " or
                // "<1", textEnd equals i. Emitting that one character and advancing keeps the loop
                // moving forward.
                if (textEnd > i) { yield return new Token(TokenType.Text, code[i..textEnd]); i = textEnd; }
                else { yield return new Token(TokenType.Text, code[i..(i + 1)]); i++; }
            }
        }
    }

    /// <summary>
    /// Splits one tag slice. For example, `&lt;a href="x"/&gt;` yields "&lt;" Punctuation, "a" Tag,
    /// " " Text, "href" Attribute, "=" Operator, "\"x\"" Value and "/&gt;" Punctuation.
    /// </summary>
    private static IEnumerable<Token> TokenizeXmlTag(string tag)
    {
        var n = tag.Length;
        if (n == 0) yield break;
        int i = 0;
        int openLen = 1;
        // "</", "<?" and "<!" form a two-character opener, so in "<?xml" the name "xml" becomes
        // the Tag.
        if (i + 1 < n && (tag[i + 1] == '/' || tag[i + 1] == '?' || tag[i + 1] == '!')) openLen = 2;
        yield return new Token(TokenType.Punctuation, tag[i..(i + openLen)]);
        i += openLen;

        int nameStart = i;
        while (i < n && IsXmlNameChar(tag[i])) i++;
        if (i > nameStart) yield return new Token(TokenType.Tag, tag[nameStart..i]);

        while (i < n)
        {
            int wsStart = i;
            while (i < n && char.IsWhiteSpace(tag[i])) i++;
            if (i > wsStart) yield return new Token(TokenType.Text, tag[wsStart..i]);
            if (i >= n) yield break;

            if (tag[i] == '>') { yield return new Token(TokenType.Punctuation, ">"); i++; }
            else if (i + 1 < n && tag[i] == '/' && tag[i + 1] == '>') { yield return new Token(TokenType.Punctuation, "/>"); i += 2; }
            else if (i + 1 < n && tag[i] == '?' && tag[i + 1] == '>') { yield return new Token(TokenType.Punctuation, "?>"); i += 2; }
            else if (IsXmlNameChar(tag[i]))
            {
                int attrStart = i;
                while (i < n && IsXmlNameChar(tag[i])) i++;
                yield return new Token(TokenType.Attribute, tag[attrStart..i]);

                int eqWsStart = i;
                while (i < n && char.IsWhiteSpace(tag[i])) i++;
                if (i > eqWsStart) yield return new Token(TokenType.Text, tag[eqWsStart..i]);

                if (i < n && tag[i] == '=')
                {
                    yield return new Token(TokenType.Operator, "=");
                    i++;
                    int eqWsStart2 = i;
                    while (i < n && char.IsWhiteSpace(tag[i])) i++;
                    if (i > eqWsStart2) yield return new Token(TokenType.Text, tag[eqWsStart2..i]);

                    // An unquoted value is not consumed here. Its characters go round the outer
                    // loop again, so in a=b the b comes out as an Attribute.
                    if (i < n && (tag[i] == '"' || tag[i] == '\''))
                    {
                        char quote = tag[i];
                        int valStart = i;
                        i++;
                        while (i < n && tag[i] != quote) i++;
                        // The closing quote is included when present; an unterminated value runs
                        // to the end of the tag slice.
                        if (i < n) i++;
                        yield return new Token(TokenType.Value, tag[valStart..i]);
                    }
                }
            }
            else
            {
                // Any other character, such as a stray quote, becomes a one-character Text token,
                // which keeps the loop moving forward.
                yield return new Token(TokenType.Text, tag[i..(i + 1)]);
                i++;
            }
        }
    }

    /// <summary>
    /// The check uses char.IsLetterOrDigit, so non-ASCII letters count, and ':' and '.' allow
    /// prefixed and dotted names.
    /// </summary>
    private static bool IsXmlNameChar(char c) => char.IsLetterOrDigit(c) || c == '_' || c == '-' || c == ':' || c == '.';

    /// <summary>
    /// Case-sensitive. Contextual words such as get, set, when and where are keywords wherever they
    /// appear, including when used as identifiers.
    /// </summary>
    private static readonly HashSet<string> _csKeywords = new(StringComparer.Ordinal)
    {
        "public","private","protected","internal","class","void","string","int","bool","new","return",
        "if","else","foreach","for","while","using","namespace","async","await","try","catch","finally",
        "var","static","readonly","const","this","base","interface","struct","enum","switch","default","break",
        "continue","throw","do","long","double","float","decimal","object","dynamic","char","byte","short",
        "sbyte","uint","ulong","ushort","abstract","virtual","override","sealed","partial","operator",
        "is","as","out","in","ref","params","get","set","init","record","nameof","sizeof","typeof",
        "checked","unchecked","lock","unsafe","fixed","yield","goto","when","where","global","event","delegate"
    };

    /// <summary>
    /// These literals become Boolean tokens, null included.
    /// </summary>
    private static readonly HashSet<string> _csConstants = new(StringComparer.Ordinal) { "true", "false", "null" };

    /// <summary>
    /// Order matters. The verbatim string precedes the regular string so that @"a""b" is one token
    /// with its doubled quotes. Operators absorb runs such as "=&gt;" or "&amp;&amp;". Parentheses,
    /// brackets, semicolons, dots and commas are unmatched and end up in Text gaps.
    /// </summary>
    private static readonly Regex _csRx = new(
        @"(?<comment>//[^\n]*|/\*[\s\S]*?\*/)" +
        @"|(?<vstring>@""(?:""""|[^""])*"")" +
        @"|(?<string>""(?:\\.|[^""\\])*"")" +
        @"|(?<char>'(?:\\.|[^'\\])*')" +
        @"|(?<number>\b\d+(?:\.\d+)?[fFdDmMlL]?\b)" +
        @"|(?<word>\b[A-Za-z_][A-Za-z_0-9]*\b)" +
        @"|(?<brace>[{}])" +
        @"|(?<op>[=<>!+\-*/%&|^~]+)",
        RegexOptions.Compiled);

    /// <summary>
    /// Words are classified in priority order: keyword, constant, a call (next non-whitespace is
    /// '('), then an uppercase initial as Type, otherwise Property. For "Console.WriteLine(x)" this
    /// gives Console Type, WriteLine Function and x Property, while "if (" stays a keyword.
    /// </summary>
    private static IEnumerable<Token> TokenizeCSharp(string code)
    {
        int lastEnd = 0;
        foreach (Match m in _csRx.Matches(code))
        {
            if (m.Index > lastEnd) yield return new Token(TokenType.Text, code[lastEnd..m.Index]);

            if (m.Groups["comment"].Success)
                yield return new Token(TokenType.Comment, m.Value);
            else if (m.Groups["vstring"].Success || m.Groups["string"].Success || m.Groups["char"].Success)
                yield return new Token(TokenType.String, m.Value);
            else if (m.Groups["number"].Success)
                yield return new Token(TokenType.Number, m.Value);
            else if (m.Groups["word"].Success)
            {
                if (_csKeywords.Contains(m.Value))
                    yield return new Token(TokenType.Keyword, m.Value);
                else if (_csConstants.Contains(m.Value))
                    yield return new Token(TokenType.Boolean, m.Value);
                else if (IsFollowedByParen(code, m.Index + m.Length))
                    yield return new Token(TokenType.Function, m.Value);
                else if (char.IsUpper(m.Value[0]))
                    yield return new Token(TokenType.Type, m.Value);
                else
                    yield return new Token(TokenType.Property, m.Value);
            }
            else if (m.Groups["brace"].Success)
                yield return new Token(TokenType.Punctuation, m.Value);
            else if (m.Groups["op"].Success)
                yield return new Token(TokenType.Operator, m.Value);

            lastEnd = m.Index + m.Length;
        }
        if (lastEnd < code.Length) yield return new Token(TokenType.Text, code[lastEnd..]);
    }

    /// <summary>
    /// Skips any whitespace, newlines included, so a name and its '(' on the next line still count
    /// as a call. The check returns false at the end of input.
    /// </summary>
    private static bool IsFollowedByParen(string s, int pos)
    {
        while (pos < s.Length && char.IsWhiteSpace(s[pos])) pos++;
        return pos < s.Length && s[pos] == '(';
    }

    /// <summary>
    /// Same whitespace skipping as IsFollowedByParen; TokenizeSql uses it to spot a schema prefix
    /// such as "dbo ." after FROM.
    /// </summary>
    private static bool IsFollowedByDot(string s, int pos)
    {
        while (pos < s.Length && char.IsWhiteSpace(s[pos])) pos++;
        return pos < s.Length && s[pos] == '.';
    }
}
