/*
 * Turns an HTML-like description into Avalonia controls, or into one plain wrapped text block
 * built from the fallback string when the markup is empty, fails XML parsing after light
 * normalization, or yields no blocks. Create normalizes the markup, wraps it in a synthetic root
 * and parses it. AddBlocks then turns block-level nodes into TextBlocks stacked in a panel, and
 * AddInline fills each block with Runs, line breaks and styled Spans. Any exception anywhere on
 * this path ends in the same fallback.
 */
using System.Xml.Linq;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Media;
using Avalonia.Layout;
using System.Text.RegularExpressions;

namespace Renmeren.Modpack.Desktop.Services;

internal static class DescriptionRenderer
{
    public static Control Create(string html, string fallback)
    {
        var root = new StackPanel { Spacing = 12 };
        try
        {
            // Empty input is thrown rather than returned so it reaches the same fallback as a
            // parse failure.
            if (string.IsNullOrWhiteSpace(html)) throw new FormatException();
            // XML parsing rejects unclosed void tags, so br and hr are rewritten as self-closing;
            // for example "<br>" becomes "<br />" and "<hr class=x>" becomes "<hr class=x />". A
            // slash already there is matched outside the attributes, so "<br />" keeps a single one.
            html = Regex.Replace(html, "<(br|hr)(\\s[^>]*?)?\\s*/?>", "<$1$2 />", RegexOptions.IgnoreCase);
            // XML defines only five named entities, so &nbsp; would make the parse throw; the
            // numeric reference is the same non-breaking space, while other HTML-only named
            // entities still throw and give the fallback.
            html = html.Replace("&nbsp;", "&#160;");
            // The synthetic root lets fragments with several top-level elements or leading text
            // parse as one document.
            AddBlocks(XElement.Parse("<root>" + html + "</root>"), root);
            // Markup holding only whitespace or skipped tags such as script or img leaves the
            // panel empty, which is treated like a failure.
            if (root.Children.Count == 0)
            {
                throw new FormatException();
            }
            return root;
        }
        catch
        {
            return Text(fallback);
        }
    }

    private static TextBlock Text(string text) => new()
    {
        Text = text, TextWrapping = TextWrapping.Wrap, LineHeight = 24,
    };

    /// <summary>
    /// Non-blank bare text becomes its own block; div, ul and ol are flattened so their children
    /// land in the same panel; script, style and img are dropped; any other element becomes one
    /// TextBlock filled by AddInline.
    /// </summary>
    private static void AddBlocks(XElement parent, StackPanel panel)
    {
        foreach (var node in parent.Nodes())
        {
            if (node is XText text && !string.IsNullOrWhiteSpace(text.Value))
                panel.Children.Add(Text(text.Value));
            if (node is XElement element)
            {
                var name = element.Name.LocalName.ToLowerInvariant();
                if (name is "div" or "ul" or "ol") { AddBlocks(element, panel); continue; }
                if (name is "script" or "style" or "img") continue;
                var block = Text("");
                // Any "h" followed by one digit counts as a heading: h1 gets size 25 and the
                // others get 20, all semibold.
                if (name.StartsWith("h") && name.Length == 2 && char.IsDigit(name[1]))
                {
                    block.FontSize = name == "h1" ? 25 : 20;
                    block.FontWeight = FontWeight.SemiBold;
                }
                // Every li gets the same bullet, so items inside ol are bulleted, not numbered.
                if (name == "li") block.Inlines!.Add(new Run("•  "));
                AddInline(element, block.Inlines!);
                panel.Children.Add(block);
            }
        }
    }

    /// <summary>
    /// Recurses through nested elements, so for example &lt;b&gt;&lt;i&gt;x&lt;/i&gt;&lt;/b&gt;
    /// yields a Bold containing an Italic containing a Run.
    /// </summary>
    private static void AddInline(XContainer parent, InlineCollection target)
    {
        foreach (var node in parent.Nodes())
        {
            // Text is kept as written, whitespace included, unlike AddBlocks, which skips blank
            // text.
            if (node is XText text) { target.Add(new Run(text.Value)); continue; }
            if (node is not XElement element) continue;
            var name = element.Name.LocalName.ToLowerInvariant();
            if (name is "script" or "style" or "img") continue;
            if (name == "br") { target.Add(new LineBreak()); continue; }
            // Unknown tags such as span or a become a plain Span, so their children still render.
            Span inline = name switch
            {
                "strong" or "b" => new Bold(),
                "em" or "i" => new Italic(),
                "u" => new Underline(),
                _ => new Span(),
            };
            var style = element.Attribute("style")?.Value;
            if (style is not null)
            {
                var size = Regex.Match(style, @"font-size:\s*([0-9]+)px", RegexOptions.IgnoreCase);
                // Only whole-pixel sizes match; "font-size: 48px" is clamped to 36 and "8px" to
                // 12, while em or decimal sizes leave the inherited size.
                if (size.Success && int.TryParse(size.Groups[1].Value, out var px))
                    inline.FontSize = Math.Clamp(px, 12, 36);
            }
            AddInline(element, inline.Inlines!);
            target.Add(inline);
        }
    }
}
