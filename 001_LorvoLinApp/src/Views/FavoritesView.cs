/*
 * Builds the favorites screen from the configuration. Each Reload clears the panel and adds a
 * heading, then either an empty-state message or a channels section followed by a titles section.
 * Favorite VOD ids are matched against the catalog's sections and curated lists, and live codes go
 * through the resolver the host passes in. Cards only raise VodRequested or ChannelRequested; the
 * host does the playing. Reload runs once in the constructor and again on the UI thread whenever
 * the config reports a favorites change.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using LorvoLin.App.Controls;
using LorvoLin.App.Services;
using LorvoLin.App.Theme;
using LorvoLin.Core.Catalog;
using LorvoLin.Core.Vod;

namespace LorvoLin.App.Views;

/// <summary>Favoritos: los títulos VOD marcados (snapshot de <see cref="AppConfig"/>, o el
/// catálogo si no hay) y los canales en vivo marcados, resueltos por su PlayCode.</summary>
public sealed class FavoritesView : UserControl
{
    private readonly VodCatalog _vod;
    private readonly AppConfig _config;
    /// <summary>
    /// Maps a stored live PlayCode to a channel, or to null when it cannot be found.
    /// </summary>
    private readonly Func<string, Channel?> _resolveChannel;
    /// <summary>
    /// Reload rebuilds all children of this panel, so no card outlives a reload.
    /// </summary>
    private readonly StackPanel _body = new() { Spacing = 16, Margin = new Thickness(28, 28, 28, 16) };

    /// <summary>Pedir la ficha de un título por su ContentId.</summary>
    public event Action<string>? VodRequested;
    /// <summary>Reproducir un canal favorito.</summary>
    public event Action<Channel>? ChannelRequested;

    public FavoritesView(VodCatalog vod, AppConfig config, Func<string, Channel?> resolveChannel)
    {
        _vod = vod;
        _config = config;
        _resolveChannel = resolveChannel;
        Background = XtTheme.BackgroundBrush;
        Content = new ScrollViewer
        {
            HorizontalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Disabled,
            Content = _body,
        };
        // Reload touches controls, so it is posted to the UI thread; the event can then be raised
        // from any thread.
        _config.FavoritesChanged += () => Dispatcher.UIThread.Post(Reload);
        Reload();
    }

    /// <summary>Rehace las listas desde la configuración.</summary>
    public void Reload()
    {
        _body.Children.Clear();
        _body.Children.Add(new TextBlock
        {
            Text = "Favoritos",
            FontSize = 36,
            FontWeight = FontWeight.Bold,
            Foreground = XtTheme.TextBrush,
        });
        // The lookup scans Sections first, then Curated, and stops at the first item with that
        // ContentId. An id present in both resolves to the section's item.
        var titles = _config.FavoriteVod(id =>
            _vod.Sections.Concat(_vod.Curated).SelectMany(s => s.Items).FirstOrDefault(i => i.ContentId == id));
        // OfType drops codes the resolver returns null for, so a vanished channel is left out
        // rather than shown as an empty card.
        var channels = _config.FavoriteLiveCodes.Select(_resolveChannel).OfType<Channel>().ToList();
        // The message appears only when both lists are empty. If either list has entries, only the
        // non-empty section is drawn.
        if (titles.Count == 0 && channels.Count == 0)
        {
            _body.Children.Add(new StackPanel
            {
                Spacing = 10,
                Margin = new Thickness(32, 80),
                HorizontalAlignment = HorizontalAlignment.Center,
                Children =
                {
                    XtIcons.New(XtIcons.Heart, XtTheme.TextSecondaryBrush, 42),
                    new TextBlock
                    {
                        Text = "Aún no tienes favoritos. Márcalos con ♥ en la ficha de un título o en un canal.",
                        FontSize = 16,
                        Foreground = XtTheme.TextSecondaryBrush,
                        TextWrapping = TextWrapping.Wrap,
                        TextAlignment = TextAlignment.Center,
                    },
                },
            });
            // Returning here keeps the section headers off the empty screen.
            return;
        }
        // Channels always come before titles.
        if (channels.Count > 0)
        {
            _body.Children.Add(Header("Canales"));
            var list = new WrapPanel();
            foreach (var ch in channels) list.Children.Add(ChannelCard(ch));
            _body.Children.Add(list);
        }
        if (titles.Count > 0)
        {
            _body.Children.Add(Header("Títulos"));
            var grid = new WrapPanel();
            foreach (var item in titles) grid.Children.Add(TitleCard(item));
            _body.Children.Add(grid);
        }
    }

    /// <summary>
    /// The 12-unit top margin adds to the body's 16-unit spacing, which separates the sections more
    /// than the cards.
    /// </summary>
    private static TextBlock Header(string text) => new()
    {
        Text = text,
        FontSize = 20,
        FontWeight = FontWeight.Bold,
        Foreground = XtTheme.TextBrush,
        Margin = new Thickness(0, 12, 0, 0),
    };

    private Control ChannelCard(Channel ch)
    {
        var logo = new Image { Width = 48, Height = 48, Stretch = Stretch.Uniform };
        // The logo is not awaited, so the card appears at once and the image arrives later.
        _ = VodSectionView.SetImageAsync(logo, ch.LogoUrl, 96);
        // The subtitle shows the number only when it is positive. For example, 7 with group
        // "Deportes" gives "7 · Deportes"; 0 shows just the group.
        var card = new Button
        {
            Width = 260,
            Margin = new Thickness(0, 0, 12, 12),
            Padding = new Thickness(12),
            Background = XtTheme.SurfaceBrush,
            CornerRadius = XtTheme.RadiusL,
            HorizontalContentAlignment = HorizontalAlignment.Stretch,
            Content = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 12,
                Children =
                {
                    logo,
                    new StackPanel
                    {
                        VerticalAlignment = VerticalAlignment.Center,
                        Children =
                        {
                            new TextBlock { Text = ch.Name, FontSize = 15, FontWeight = FontWeight.SemiBold, Foreground = XtTheme.TextBrush, TextTrimming = TextTrimming.CharacterEllipsis, MaxWidth = 170 },
                            new TextBlock { Text = ch.Number > 0 ? $"{ch.Number} · {ch.Group}" : ch.Group, FontSize = 12, Foreground = XtTheme.TextSecondaryBrush },
                        },
                    },
                },
            },
        };
        // The handler captures this card's channel and passes it to the host.
        card.Click += (_, _) => ChannelRequested?.Invoke(ch);
        return card;
    }

    private Control TitleCard(VodItem item)
    {
        // Title cards reuse the home screen's card. The margin matches the channel cards' right
        // and bottom gap inside the WrapPanel.
        var card = InicioView.Card(item, id => VodRequested?.Invoke(id));
        card.Margin = new Thickness(0, 0, 12, 12);
        return card;
    }
}
