using System.Collections.Generic;
using System.Text.RegularExpressions;
using Click2Dial.Core.Phone;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;

namespace Click2Dial.App;

/// <summary>
/// Renders the help's plain markdown: # headings, paragraphs, - or * bullets and 1. numbered
/// items. A heading ending {#Topic} is the anchor of that HelpTopic; the mark isn't shown.
/// </summary>
public static partial class HelpMarkdown
{
    public static Dictionary<HelpTopic, FrameworkElement> Render(string markdown, Panel body)
    {
        var anchors = new Dictionary<HelpTopic, FrameworkElement>();
        var paragraph = new List<string>();

        void EndParagraph()
        {
            if (paragraph.Count > 0)
                body.Children.Add(Text(string.Join(" ", paragraph), new Thickness(0, 0, 0, 10)));
            paragraph.Clear();
        }

        foreach (var raw in markdown.Split('\n'))
        {
            var line = raw.Trim();
            Match m;
            if (line.Length == 0)
            {
                EndParagraph();
            }
            else if ((m = Heading().Match(line)).Success)
            {
                EndParagraph();
                var heading = Text(m.Groups[2].Value, new Thickness(0, 14, 0, 6));
                heading.FontSize = m.Groups[1].Length == 1 ? 22 : 18;
                heading.FontWeight = FontWeights.SemiBold;
                body.Children.Add(heading);
                if (m.Groups[3].Success && Enum.TryParse<HelpTopic>(m.Groups[3].Value, out var topic))
                    anchors[topic] = heading;
            }
            else if ((m = Item().Match(line)).Success)
            {
                EndParagraph();
                var mark = m.Groups[1].Value is "-" or "*" ? "•" : m.Groups[1].Value;
                body.Children.Add(Text($"{mark}  {m.Groups[2].Value}", new Thickness(14, 0, 0, 6)));
            }
            else
            {
                paragraph.Add(line);
            }
        }
        EndParagraph();
        return anchors;
    }

    private static TextBlock Text(string text, Thickness margin) =>
        new() { Text = text, TextWrapping = TextWrapping.Wrap, Margin = margin };

    [GeneratedRegex(@"^(#{1,3})\s+(.*?)(?:\s*\{#(\w+)\})?$")]
    private static partial Regex Heading();

    [GeneratedRegex(@"^([-*]|\d+\.)\s+(.*)$")]
    private static partial Regex Item();
}
