/*
 * Validation attribute for string properties that fails when the text holds any code point inside
 * a fixed table of emoji-related Unicode ranges. Any value that is not a non-empty string passes;
 * otherwise the text is walked char by char, with each surrogate pair joined into one code point
 * before it is tested against the table.
 */
using System.ComponentModel.DataAnnotations;

[System.AttributeUsage(System.AttributeTargets.Property, AllowMultiple = false)]
public class NoEmojiAttribute : ValidationAttribute
{
    private const string DefaultErrorMessage =
        "Your comment includes emojis or special characters we don't support. Please remove them and try again.";

    /// <summary>
    /// Each range is inclusive at both ends; the search stops at the first hit, so overlapping
    /// entries such as the skin tone block inside the pictograph block change nothing.
    /// </summary>
    private static readonly EmojiRange[] EmojiRanges = new[]
    {
        new EmojiRange(0x1F600, 0x1F64F), // Emoticons
        new EmojiRange(0x1F300, 0x1F5FF), // Misc Symbols and Pictographs
        new EmojiRange(0x1F680, 0x1F6FF), // Transport and Map
        new EmojiRange(0x1F900, 0x1F9FF), // Supplemental Symbols and Pictographs
        new EmojiRange(0x1FA70, 0x1FAFF), // Symbols and Pictographs Extended-A
        new EmojiRange(0x1F1E6, 0x1F1FF), // Regional Indicator Symbols (flags)
        new EmojiRange(0x1F3FB, 0x1F3FF), // Skin tone modifiers
        new EmojiRange(0x2700, 0x27BF),   // Dingbats
        new EmojiRange(0x2600, 0x26FF),   // Miscellaneous Symbols
        new EmojiRange(0xFE0F, 0xFE0F),   // Variation Selector-16
        new EmojiRange(0x200D, 0x200D)    // Zero Width Joiner
    };

    public NoEmojiAttribute()
    {
        ErrorMessage = DefaultErrorMessage;
    }

    public override bool IsValid(object value)
    {
        // A value of any type other than string becomes null here and therefore passes.
        var text = value as string;
        if (string.IsNullOrEmpty(text))
        {
            return true; // null/empty comments are valid; presence goes to [Required]
        }

        return !ContainsEmojis(text);
    }

    private static bool IsEmoji(int codepoint)
    {
        foreach (var range in EmojiRanges)
        {
            if (codepoint >= range.Min && codepoint <= range.Max)
            {
                return true;
            }
        }

        return false;
    }

    private bool ContainsEmojis(string input)
    {
        var chars = input.ToCharArray();
        for (int i = 0; i < chars.Length; i++)
        {
            int codepoint = chars[i];
            // A high surrogate with a following char is combined into one supplementary code
            // point; for example the pair D83D DE00 becomes 0x1F600, which falls in the first
            // range.
            if (char.IsHighSurrogate(chars[i]) && i + 1 < chars.Length)
            {
                codepoint = char.ConvertToUtf32(chars[i], chars[i + 1]);
            }

            if (IsEmoji(codepoint))
            {
                return true;
            }

            // A lone high surrogate at the end is tested as its own value, which lies outside
            // every range, and the increment then ends the loop.
            if (char.IsHighSurrogate(chars[i]))
            {
                i++; // skip the low surrogate we already consumed
            }
        }

        return false;
    }

    private struct EmojiRange
    {
        public int Min;
        public int Max;

        public EmojiRange(int min, int max)
        {
            Min = min;
            Max = max;
        }
    }
}
