using System.Text.RegularExpressions;

public static class StringExtensions
{
    public static string ReplaceOver2NewLineCharsToExactly2NewLine(this string text)
    {
        if (text == null)
        {
            throw new ArgumentNullException(nameof(text));
        }

        // Use regex to replace 2+ newline characters with exactly 2 newline characters
        return Regex.Replace(text, @"(\n\s*){2,}", "\n\n");
    }
}
