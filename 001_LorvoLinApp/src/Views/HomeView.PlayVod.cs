/*
 * Builds the tab-row template and starts playback of a movie or episode inside the player.
 * PlayVodContentAsync first stores the item, season and episode in fields shared with the other
 * playback methods and clears the next/previous-episode state. On a first entry it keeps the
 * current view on the back stack and opens the in-window player; on a chained call it stops the
 * running episode after saving its position. It then gets a playable URL from an external source
 * or from the VOD resolver via the relay, and shows a "not available" notice when none returns
 * one. Last, it downloads subtitles, writes last-episode and recent entries to config, and starts
 * VLC at zero or at a saved position.
 */
using System;
using System.Linq;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using Avalonia.VisualTree;
using LorvoLin.App.Services;
using LorvoLin.App.ViewModels;
using LorvoLin.Core.Vod;
using LibVLCSharp.Shared;

namespace LorvoLin.App.Views;

public sealed partial class HomeView : UserControl
{
    private struct CGRect
    {
        public double X;
        public double Y;
        public double W;
        public double H;
    }

    private enum PipDrag
    {
        None = 0,
        Move = 1,
        Resize = 2,
    }

    /// <summary>Fila de pestaña: barra de color, icono y título.</summary>
    private static readonly FuncDataTemplate<object> TabItemTemplate = new((_, _) => BuildTabItem());

    /// <summary>
    /// Each realized tab row gets its own panel, whose bindings resolve against the row's data
    /// context, so tab items must expose BarBrush, Icon, IconBrush, Title and TextBrush.
    /// </summary>
    private static Control BuildTabItem()
    {
        var panel = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 10,
            Height = 40,
        };
        panel.Children.Add(new Border
        {
            Width = 3,
            CornerRadius = new CornerRadius(3),
            Margin = new Thickness(0, 0, 7, 0),
            VerticalAlignment = VerticalAlignment.Center,
            [!Border.BackgroundProperty] = new Binding("BarBrush"),
        });
        panel.Children.Add(new Avalonia.Controls.Shapes.Path
        {
            [!Avalonia.Controls.Shapes.Path.DataProperty] = new Binding("Icon"),
            [!Avalonia.Controls.Shapes.Shape.FillProperty] = new Binding("IconBrush"),
            Width = 20,
            Height = 20,
            Stretch = Stretch.Uniform,
            VerticalAlignment = VerticalAlignment.Center,
        });
        panel.Children.Add(new TextBlock
        {
            [!TextBlock.TextProperty] = new Binding("Title"),
            FontSize = 14,
            VerticalAlignment = VerticalAlignment.Center,
            [!TextBlock.ForegroundProperty] = new Binding("TextBrush"),
        });
        return panel;
    }

    // La vista que queda debajo del reproductor vuelve arriba.
    private void ScrollMainToTop() =>
        (TabContent.Content as Control)?.GetVisualDescendants().OfType<ScrollViewer>().FirstOrDefault()?.ScrollToHome();

    /// <summary>
    /// chained is true when moving to the next or previous episode: the back stack and the
    /// fullscreen switch are left as they are, and only the running episode is replaced.
    /// </summary>
    private async Task PlayVodContentAsync(VodItem item, string episodeId, string? seasonId,
        int seasonNumber, int? episodeNumber, bool chained)
    {
        _vodItem = item;
        _vodEpisodeId = episodeId;
        // With no season id the item's content id stands in, and that value is what the VOD
        // resolver receives below.
        _vodSeasonId = seasonId ?? item.ContentId;
        _vodSeasonNumber = seasonNumber;
        _vodEpisodeNumber = episodeNumber ?? 0;
        CloseEpisodesPanel(hideControls: false);
        // Cleared so the previous episode's measured length is not used while
        // MeasureVodDurationAsync measures the new one.
        _vodMeasuredMs = 0;
        HideNextEpisode();
        _nextEpisode = null;
        _prevEpisode = null;
        UpdateEpisodeButtons();
        _nextCancelled = false;
        if (!chained)
        {
            // Entrada desde una fila: guarda lo que había en pantalla y manda la
            // vista "Reproduciendo" al sidebar (con su ← para volver).
            var prev = TabContent.Content;
            // The portal duration is known only when the view being left is a VodDetailView;
            // otherwise it stays 0.
            _vodDurationMs = (prev as VodDetailView)?.DurationMsFor(episodeId) ?? 0;
            _vodReturnKey = (TabList.SelectedItem as TabVm)?.Key;
            // Cambiar de pestaña vacía el historial: lo que había bajo la ficha se repone.
            var below = _backStack.ToArray();
            // autoPlay is false so switching to the live tab does not start a channel under the
            // VOD.
            GoToTab(TabLive, autoPlay: false);
            foreach (var view in Enumerable.Reverse(below)) _backStack.Push(view);
            _backStack.Push(prev);
        }
        else
        {
            // Siguiente episodio: sin apilar. Para el timer de posición
            // y guarda el punto del anterior.
            _positionTimer.Stop();
            // Saved before Stop, while the player still holds the old episode's time.
            SaveVodPosition();
            _vodDurationMs = 0;
            _vlc.Player.Stop();   // corta el episodio actual ya
        }
        _vodTitle = VodPlayerTitle(item.Name, episodeId, episodeNumber, seasonNumber);
        PublishNowPlayingVod(item, episodeId, episodeNumber, seasonNumber);

        UpdateEpisodeButtons();
        // With no current channel, session-recovery paths such as OnAuthRejectedAsync have nothing
        // to replay over the VOD.
        _current = null;
        _live.SetQualityText("Conectando…");
        _videoReady = false;                // hasta que arranque: se queda el póster
        SetLoading(true);    // el spinner de carga, para que se note que está cargando
        _returnTab = "__vod__";
        FsChannelName.Text = _vodTitle;
        if (!chained)
        {
            SetFullscreen(true, osFullscreen: false);   // el reproductor, dentro de la ventana
            // Background priority defers the scroll until pending higher-priority UI work, such as
            // the layout just changed, has run.
            Dispatcher.UIThread.Post(() => ScrollMainToTop(),
                DispatcherPriority.Background);
        }

        string url;
        VodSource? source = null;
        // A URL from this source takes precedence over every other branch below.
        var modoCineUrl = await LorvoLin.Core.External.ModoCineSource.ResolveAsync(
            item, seasonNumber, episodeNumber ?? 0);
        if (modoCineUrl != null)
        {
            url = modoCineUrl;
            source = new VodSource("", item.ContentId, "",
                new LorvoLin.Core.Playback.Session { CdnHost = "", AuthParams = "" },
                "HLS", "spa", Array.Empty<(string, string)>());
        }
        else if (LorvoLin.Core.External.PocketSource.IsPocketPlayCode(item.ContentId))
        {
            string? pocketMp4 = null;
            // The episode id is queried only when it is itself a Pocket play code; otherwise the
            // item's content id is used.
            string pocketQuery = LorvoLin.Core.External.PocketSource.IsPocketPlayCode(episodeId ?? "")
                ? episodeId! : item.ContentId;
            try { pocketMp4 = await LorvoLin.Core.External.PocketSource.ResolveAsync(pocketQuery, item.IsSeries); }
            catch (Exception ex) { Console.WriteLine($"[vod] pocket falló: {ex.Message}"); }
            // Returning here leaves the position timer stopped and nothing playing, with the
            // poster still shown.
            if (pocketMp4 == null)
            {
                // Sin enlace: queda el póster en pausa (no “Conectando…” colgado) y un aviso.
                ClearStaleVideo();
                SetLoading(false);
                PreloaderText.Text = "Este título no está disponible ahora.";
                Preloader.IsVisible = true;
                return;
            }
            url = pocketMp4;
            source = new VodSource("", item.ContentId, "",
                new LorvoLin.Core.Playback.Session { CdnHost = "", AuthParams = "" },
                "HLS", "spa", Array.Empty<(string, string)>());
        }
        else if (LorvoLin.Core.External.LaMovieSource.IsLaMoviePlayCode(item.ContentId))
        {
            LorvoLin.Core.External.LaMovieSource.Playable? laPlayable = null;
            string laQuery = LorvoLin.Core.External.LaMovieSource.IsLaMoviePlayCode(episodeId ?? "")
                ? episodeId! : item.ContentId;
            try
            {
                laPlayable = await LorvoLin.Core.External.LaMovieSource.ResolveAsync(
                    LorvoLin.Core.External.LaMovieSource.PostIdOf(laQuery));
            }
            catch (Exception ex) { Console.WriteLine($"[vod] lamovie falló: {ex.Message}"); }
            if (laPlayable == null)
            {
                ClearStaleVideo();
                SetLoading(false);
                PreloaderText.Text = "Este título no está disponible ahora.";
                Preloader.IsVisible = true;
                return;
            }
            url = laPlayable.Hls;
            source = new VodSource("", item.ContentId, "",
                new LorvoLin.Core.Playback.Session { CdnHost = "", AuthParams = "" },
                "HLS", "spa,eng", laPlayable.Subtitles);
        }
        else
        {
            try
            {
                // Resolver exceptions are only logged, so they end in the same "not available"
                // path as a null result.
                source = await _vodResolver.ResolveAsync(_vodSeasonId!, episodeId, episodeNumber);
            }
            catch (Exception ex) { Console.WriteLine($"[vod] resolver falló: {ex.Message}"); }
            if (source == null)
            {
                ClearStaleVideo();
                SetLoading(false);
                PreloaderText.Text = "Este título no está disponible ahora.";
                Preloader.IsVisible = true;
                return;
            }
            // The relay returns the local URL that VLC plays for this source.
            url = _relay.RegisterVod(source);
        }
        // Both calls run without being awaited, so playback does not wait for the duration probe
        // or the next-episode search.
        MeasureVodDurationAsync(url, episodeId);
        FindNextEpisodeAsync(episodeId);
        // Remote subtitle URLs are replaced with local file URIs, and any track that fails to
        // download is dropped from the list.
        source = source with { Subtitles = await DownloadSubsAsync(source.Subtitles) };
        // Un subtítulo externo: el español primero si la fuente lo trae.
        var subs = source.Subtitles
            .OrderBy(s => s.Item1.StartsWith("es", StringComparison.OrdinalIgnoreCase) ? 0 : 1)
            .Select(s => s.Item2)
            .Take(1)
            .ToList();
        var spanishAudio = source.AudioInfo.Contains("spa", StringComparison.OrdinalIgnoreCase);
        Console.WriteLine($"[nav] play VOD {source.Media} '{item.Name}' ({source.Quality}, audio {source.AudioInfo})");
        // "_" or an empty episode id marks a movie, so the saved position is keyed by the item's
        // content id.
        _vodKey = episodeId is "_" or "" ? item.ContentId : episodeId;
        _vodSubs = source.Subtitles.ToList();
        // The label is found by matching the chosen URL back to its language entry; with Spanish
        // audio, subtitles are shown as off.
        _subLabel = spanishAudio || subs.Count == 0
            ? "Desactivados" : LangLabel(source.Subtitles.First(s => s.Item2 == subs[0]).Item1);
        var kind = VodKind(item, episodeId);
        // Only a real episode with a positive number is stored, with the season raised to at least
        // 1.
        if (episodeId is not ("_" or "") && episodeNumber is > 0)
            _config.SetLastEpisode(item.ContentId,
                new LastEpisode(_vodSeasonId!, Math.Max(1, seasonNumber),
                    episodeId, episodeNumber.Value));
        _config.AddRecent(new RecentEntry(item.ContentId, kind, item.Name,
            kind == RecentKind.Movie ? 0 : episodeNumber ?? 0, item.PosterUrl));
        _config.Save();
        _vodUrl = url;
        // An external subtitle is loaded only when the audio is not Spanish and a track survived
        // the download.
        if (!spanishAudio && subs.Count > 0)
            LoadExternalSub(subs[0]);
        else ClearExternalSub();
        _vodSpanishAudio = spanishAudio;
        // Recupera el punto guardado y ofrece reanudar.
        void StartAt(long startMs)
        {
            _vlc.PlayVod(url, startMs);
            if (spanishAudio) SelectSpanishAudio();
            _positionTimer.Start();
        }
        var saved = _config.PositionOf(_vodKey);
        // Saved points of 5 s or less are ignored. For example, 4000 ms starts at 0 without a
        // prompt.
        if (saved > 5000)
            ShowResumePrompt(saved, () => StartAt(saved), () => StartAt(0));
        else
            StartAt(0);
        UpdateFsInfo();
    }
}
