// STAND-IN for an HTML renderer. The client has no HTML engine here, so this control, compiled
// into the client, shows the text of the HTML (tags dropped, entities decoded, block ends as line
// breaks) in place of the rendered page.
using System.Net;
using System.Text.RegularExpressions;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;

namespace BroadcastClient.Stubs;

public sealed class HtmlView : Decorator
{
    private readonly TextBlock _text = new()
    {
        Foreground = Brushes.White,
        FontSize = 28,
        TextWrapping = TextWrapping.Wrap,
        Margin = new Thickness(24)
    };
    private string? _html;

    public HtmlView()
    {
        Child = _text;
    }

    public string? Html
    {
        get => _html;
        set
        {
            _html = value;
            _text.Text = ToText(value);
        }
    }

    private static string ToText(string? html)
    {
        if (string.IsNullOrWhiteSpace(html))
        {
            return string.Empty;
        }

        const RegexOptions options = RegexOptions.IgnoreCase | RegexOptions.Singleline;
        var text = Regex.Replace(html, @"<(script|style|head)\b.*?</\1\s*>", string.Empty, options);
        text = Regex.Replace(text, @"<(br|/p|/div|/h[1-6]|/li|/tr)\b[^>]*>", "\n", options);
        text = WebUtility.HtmlDecode(Regex.Replace(text, "<[^>]*>", string.Empty));
        var lines = text.Split('\n').Select(line => Regex.Replace(line, @"\s+", " ").Trim());
        return string.Join('\n', lines.Where(line => line.Length > 0));
    }
}
