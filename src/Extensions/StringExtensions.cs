/*
 * Rewrites newline characters in strings, either into HTML break tags wrapped as unencoded HTML
 * content or into semicolon separators.
 */
using Microsoft.AspNetCore.Html;

namespace MelveVo.Plugin.Payments.NetsEasyCheckout.Extensions;

public static class StringExtensions
{
    public static IHtmlContent ConvertToHtmlString(this string text)
    {
        if (string.IsNullOrWhiteSpace(text))
            return new HtmlString(string.Empty);

        text = text.Replace("\n", "<br/>");

        return new HtmlString(text);
    }

    public static string FixIllegalJavaScriptChars(this string text)
    {
        // Null or whitespace-only text is returned as given, not converted.
        if (string.IsNullOrWhiteSpace(text))
            return text;
        text = text.Replace("\n", "; ");
        return text;
    }
}
