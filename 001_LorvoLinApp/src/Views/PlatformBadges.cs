/*
 * Builds Avalonia badge controls that show which streaming platforms carry a VOD item, taking the
 * platform list from PlatformIndex.PlatformsOf. Poster returns one corner badge styled after the
 * first platform. Chips returns a horizontal row with one chip per platform. Both return null when
 * the item maps to no platform, so callers must handle a missing control. ColorOf supplies every
 * badge colour.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using LorvoLin.Core.Vod;

namespace LorvoLin.App.Views;

/// <summary>Brand badges for the VOD platform index.</summary>
public static class PlatformBadges
{
    /// <summary>
    /// Keys match case-sensitively, and any unlisted key gets the dark grey fallback rather than an
    /// error.
    /// </summary>
    public static Color ColorOf(string key) => key switch
    {
        "netflix" => Color.FromRgb(229, 9, 20),
        "prime" => Color.FromRgb(0, 168, 225),
        "hbo" => Color.FromRgb(108, 43, 217),
        "disney" => Color.FromRgb(11, 42, 138),
        "apple" => Color.FromRgb(28, 28, 30),
        "paramount" => Color.FromRgb(0, 100, 255),
        "crunchyroll" => Color.FromRgb(244, 117, 33),
        _ => Color.FromRgb(68, 68, 80),
    };

    /// <summary>
    /// Only the "prime" key is shortened; every other platform shows its full Name.
    /// </summary>
    private static string ShortName(StreamPlatform p) => p.Key == "prime" ? "Prime" : p.Name;

    /// <summary>Small badge for a poster corner; null when none of its platforms are known.</summary>
    public static Border? Poster(VodItem item, HorizontalAlignment h)
    {
        var plats = PlatformIndex.PlatformsOf(item);
        if (plats.Count == 0) return null;
        // Only the first platform sets the colour and label. With three platforms led by prime the
        // text reads "Prime +2"; with one platform it is just the short name.
        return new Border
        {
            CornerRadius = new CornerRadius(6),
            Background = new SolidColorBrush(ColorOf(plats[0].Key)),
            Padding = new Thickness(7, 2),
            Margin = new Thickness(8),
            HorizontalAlignment = h,
            VerticalAlignment = VerticalAlignment.Top,
            Child = new TextBlock
            {
                Text = ShortName(plats[0]) + (plats.Count > 1 ? $" +{plats.Count - 1}" : ""),
                FontSize = 11,
                FontWeight = FontWeight.Bold,
                Foreground = Brushes.White,
            },
        };
    }

    /// <summary>Coloured chips for the VOD detail page.</summary>
    public static Control? Chips(VodItem item)
    {
        var plats = PlatformIndex.PlatformsOf(item);
        if (plats.Count == 0) return null;
        var row = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, Margin = new Thickness(0, 10, 0, 0) };
        // Chips use the full Name (not ShortName) and follow the order PlatformsOf returns.
        foreach (var p in plats)
        {
            row.Children.Add(new Border
            {
                CornerRadius = new CornerRadius(8),
                Background = new SolidColorBrush(ColorOf(p.Key)),
                Padding = new Thickness(10, 4),
                Child = new TextBlock
                {
                    Text = p.Name,
                    FontSize = 13,
                    FontWeight = FontWeight.Bold,
                    Foreground = Brushes.White,
                },
            });
        }
        return row;
    }
}
