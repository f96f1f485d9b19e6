/*
 * Lists the JSON token kinds: the six punctuation marks, strings, numbers, the three literals, and
 * Unknown.
 */
namespace OrigoDB.Enterprise.Tools
{
    public enum JsonToken
    {
        Unknown,
        LeftBrace,
        RightBrace,
        Colon,
        Comma,
        LeftBracket,
        RightBracket,
        String,
        Number,
        True,
        False,
        Null
    }
}
