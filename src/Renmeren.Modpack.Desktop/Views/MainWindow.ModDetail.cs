/*
 * Builds the mod detail pane: a screenshot gallery with arrows, dots and an autoplay toggle, a
 * title row with audio preview and volume, an author link and a scrolling description. It also
 * adds the caption buttons, the footer link groups, HTTPS-only link opening and the
 * reinstall-or-update choice page. ShowDetail resets shared gallery state (_current, _slide,
 * _dots, _bitmap, the request tokens) before rebuilding, and ShowSlideAsync depends on that state.
 * Each slide loads under a token linked to the card's token, so switching mods or slides abandons
 * stale loads. The bitmap on screen is owned by _bitmap and is disposed when replaced.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Chrome;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using Avalonia.Markup.Xaml;
using Avalonia.Interactivity;
using Avalonia.Input;
using Avalonia.Platform;
using Renmeren.Modpack.Core;
using Renmeren.Modpack.Desktop.Services;

namespace Renmeren.Modpack.Desktop.Views;

public partial class MainWindow : Window
{
    /// <summary>
    /// Tears down the previous card before building the new one. The timer, card request, image
    /// request and media are stopped first, so that pending loads for the old mod see cancellation
    /// before _current changes.
    /// </summary>
    private void ShowDetail(CatalogMod mod)
    {
        _slides.Stop();
        _cardRequest?.Cancel();
        _imageRequest?.Cancel();
        _media.Stop();
        // Every image request in ShowSlideAsync links to this token, and this token links to the
        // window lifetime, so cancelling either one cancels all slide loads for this card.
        _cardRequest = CancellationTokenSource.CreateLinkedTokenSource(_lifetime.Token);
        _current = mod;
        _slide = 0;
        _lastAudioUrl = null;
        _dots.Clear();
        _pauseButton = null;
        _gallery = null;
        _galleryBackdrop = null;
        // The old gallery's bitmap is released here because its gallery is about to be removed
        // from _detail.
        _bitmap?.Dispose();
        _bitmap = null;
        _detail.Children.Clear();
        // The top row holds the gallery only when there are screenshots; "0,*" collapses it so the
        // text section in row 1 fills the pane.
        _detail.RowDefinitions = new RowDefinitions(mod.Screenshots.Count > 0 ? "*,*" : "0,*");

        if (mod.Screenshots.Count > 0)
        {
            var frame = new Grid { ClipToBounds = true };
            _gallery = new Image { Stretch = Stretch.Uniform };
            _imageStatus = Text("Завантаження зображення…", 14);
            _imageStatus.HorizontalAlignment = HorizontalAlignment.Center;
            _imageStatus.VerticalAlignment = VerticalAlignment.Center;
            _galleryBackdrop = new Image
            {
                Stretch = Stretch.UniformToFill,
                Opacity = .25,
                Effect = new Avalonia.Media.BlurEffect { Radius = 18 },
                IsHitTestVisible = false
            };
            // Child order sets stacking: the blurred backdrop sits at the bottom, the uniformly
            // scaled image above it and the status text on top.
            frame.Children.Add(_galleryBackdrop);
            frame.Children.Add(_gallery);
            frame.Children.Add(_imageStatus);
            var galleryFrame = InstallerPalette.Use(new Border { CornerRadius = new CornerRadius(10), ClipToBounds = true, Child = frame },
                (Border.BackgroundProperty, "GalleryBackground"));
            // The 19-pixel side columns make room for the arrow buttons; with a single screenshot
            // they are zero width and no arrows are added.
            var galleryColumns = new Grid { ColumnDefinitions = new ColumnDefinitions(mod.Screenshots.Count > 1 ? "19,*,19" : "0,*,0") };
            Grid.SetColumn(galleryFrame, 1);
            galleryColumns.Children.Add(galleryFrame);
            if (mod.Screenshots.Count > 1)
            {
                var left = IconButton("left", ShowPreviousSlide);
                left.Classes.Add("leftArrow");
                left.HorizontalAlignment = HorizontalAlignment.Left;
                left.VerticalAlignment = VerticalAlignment.Center;
                // Spanning the left gutter and the frame column, with left alignment, keeps the
                // arrow at the frame's left edge while it overlaps the image.
                Grid.SetColumnSpan(left, 2);
                galleryColumns.Children.Add(left);
                var right = IconButton("right", ShowNextSlide);
                right.Classes.Add("rightArrow");
                right.HorizontalAlignment = HorizontalAlignment.Right;
                right.VerticalAlignment = VerticalAlignment.Center;
                Grid.SetColumn(right, 1);
                Grid.SetColumnSpan(right, 2);
                galleryColumns.Children.Add(right);
                var dots = new StackPanel
                {
                    Orientation = Avalonia.Layout.Orientation.Horizontal,
                    Spacing = 7,
                    HorizontalAlignment = HorizontalAlignment.Center,
                    VerticalAlignment = VerticalAlignment.Bottom,
                    Margin = new Thickness(0, 0, 0, 16)
                };
                for (int index = 0; index < mod.Screenshots.Count; index++)
                {
                    // Copies the loop variable so each dot's lambda keeps its own index; all
                    // lambdas in a for loop share the single loop variable.
                    int captured = index;
                    var dot = Button("", () => ShowSlideAsync(captured), "dot");
                    _dots.Add(dot);
                    dots.Children.Add(dot);
                }
                frame.Children.Add(dots);
                // The constructor action is left empty because toggling happens in the Click
                // handler below, which needs the button itself to swap its icon.
                var pause = IconButton(_autoplay ? "pause" : "play", () => { });
                _pauseButton = pause;
                pause.Click += (_, _) =>
                {
                    _autoplay = !_autoplay;
                    if (_autoplay) _slides.Start();
                    else _slides.Stop();
                    pause.Content = UiIcon.Create(_autoplay ? "pause" : "play", 20);
                };
                pause.HorizontalAlignment = HorizontalAlignment.Right;
                pause.VerticalAlignment = VerticalAlignment.Bottom;
                pause.Margin = new Thickness(12);
                frame.Children.Add(pause);
            }
            _detail.Children.Add(galleryColumns);
            // The first slide is started without awaiting; ShowSlideAsync catches its own failures
            // and cancellations.
            _ = ShowSlideAsync(0);
            _slides.Start();
        }
        else
        {
            // Clearing these references makes ShowSlideAsync return at its null check for a mod
            // without screenshots.
            _gallery = null;
            _imageStatus = null;
            _bitmap?.Dispose();
            _bitmap = null;
        }

        var section = new Grid { RowDefinitions = new RowDefinitions("Auto,*"), RowSpacing = 12 };
        var header = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto"), ColumnSpacing = 12 };
        var title = new StackPanel { Orientation = Avalonia.Layout.Orientation.Horizontal, Spacing = 12 };
        var titleText = Text(mod.Name, 25, true);
        titleText.VerticalAlignment = VerticalAlignment.Center;
        title.Children.Add(titleText);
        if (mod.AudioPreviews.Count > 0)
        {
            // The returned task is discarded so the click handler stays synchronous.
            var listen = IconButton("speaker", () => _ = PlayRandomAudioAsync(mod));
            title.Children.Add(listen);
            // This is not a separate custom slider: Avalonia's Fluent Slider
            // contributes the native light/dark thumb, track and focus visuals.
            var volume = new Slider
            {
                Minimum = 0,
                Maximum = 100,
                Value = _media.Volume,
                Width = 96,
                VerticalAlignment = VerticalAlignment.Center
            };
            ConfigureVolumeControl(volume);
            title.Children.Add(volume);
        }
        header.Children.Add(title);
        // The author button appears only for an absolute https URL, which also guarantees that
        // ReleaseUrl is not null inside the lambda.
        if (IsHttps(mod.ReleaseUrl))
        {
            var author = Button("↗ Сторінка автора", () => OpenLink(mod.ReleaseUrl!), "link");
            author.VerticalAlignment = VerticalAlignment.Center;
            author.FontSize = 12;
            Grid.SetColumn(author, 1);
            header.Children.Add(author);
        }
        section.Children.Add(header);
        var content = new StackPanel { Spacing = 12 };
        if (!string.IsNullOrWhiteSpace(mod.StatusReason))
        {
            content.Children.Add(Text(mod.StatusReason, 14));
        }
        // DescriptionRenderer receives both the HTML and a plain-text fallback, and a placeholder
        // is used when Description is null.
        content.Children.Add(DescriptionRenderer.Create(mod.DescriptionHtml, mod.Description ?? "Опис ще не додано."));
        var scroll = new ScrollViewer { Content = content, HorizontalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Disabled };
        Grid.SetRow(scroll, 1);
        section.Children.Add(scroll);
        // Row 1 of _detail, below the gallery row, whether that row is sized "*" or collapsed to
        // 0.
        Grid.SetRow(section, 1);
        _detail.Children.Add(section);
    }
    /// <summary>
    /// Turns the autoplay flag off and shows the play icon. It does not stop _slides itself, and it
    /// skips the icon when the current card has no pause button.
    /// </summary>
    private void PauseGallery()
    {
        _autoplay = false;
        if (_pauseButton is not null)
        {
            _pauseButton.Content = UiIcon.Create("play", 20);
        }
    }
    /// <summary>
    /// Builds an empty "icon"-class button through Button and then replaces its content with a
    /// 20-pixel icon.
    /// </summary>
    private static Button IconButton(string icon, Action action)
    {
        var button = Button("", action, "icon");
        button.Content = UiIcon.Create(icon, 20);
        return button;
    }

    /// <summary>
    /// Adds minimize, a disabled maximize and close to the target, which defaults to WindowButtons.
    /// Each close button is recorded in _captionCloseButtons. The themes are looked up in
    /// application resources with non-null casts, so a missing key throws.
    /// </summary>
    private void AddChrome(StackPanel? target = null)
    {
        target ??= WindowButtons;
        var minimize = Button("", () => WindowState = WindowState.Minimized, "caption");
        minimize.Theme = (Avalonia.Styling.ControlTheme)Application.Current!.Resources["CaptionButton"]!;
        minimize.Content = UiIcon.Create("minimize", 16);
        WindowDecorationProperties.SetElementRole(minimize, WindowDecorationsElementRole.User);
        var maximize = Button("", () => { }, "caption");
        maximize.Theme = (Avalonia.Styling.ControlTheme)Application.Current!.Resources["CaptionButton"]!;
        maximize.Content = UiIcon.Create("maximize", 16);
        maximize.IsEnabled = false;
        WindowDecorationProperties.SetElementRole(maximize, WindowDecorationsElementRole.User);
        var close = Button("", Close, "caption");
        close.Name = "CaptionClose";
        _captionCloseButtons.Add(close);
        close.Theme = (Avalonia.Styling.ControlTheme)Application.Current!.Resources["CloseCaptionButton"]!;
        close.Content = UiIcon.Create("close", 16);
        WindowDecorationProperties.SetElementRole(close, WindowDecorationsElementRole.User);
        target.Children.Add(minimize);
        target.Children.Add(maximize);
        target.Children.Add(close);
    }

    /// <summary>
    /// Loads one screenshot for the current mod and returns at once when there is no mod, no
    /// gallery or no screenshots.
    /// </summary>
    private async Task ShowSlideAsync(int index)
    {
        if (_current == null || _gallery == null || _current.Screenshots.Count == 0) return;
        var mod = _current;
        // Wraps the index in both directions. With 3 screenshots, index -1 gives (-1 % 3 + 3) % 3
        // = 2 and index 3 gives (0 + 3) % 3 = 0.
        _slide = (index % mod.Screenshots.Count + mod.Screenshots.Count) % mod.Screenshots.Count;
        var item = mod.Screenshots[_slide];
        _imageRequest?.Cancel();
        // Requires ShowDetail to have created _cardRequest first. Cancelling the previous image
        // request makes the earlier load drop its result.
        _imageRequest = CancellationTokenSource.CreateLinkedTokenSource(_cardRequest!.Token);
        var token = _imageRequest.Token;
        _imageStatus!.IsVisible = true;
        _imageStatus.Text = "Завантаження зображення…";
        try
        {
            var bitmap = await _media.ImageAsync(item.AsAsset(), token);
            // Once the await returns, a newer slide or a different mod may have taken over; the
            // loaded bitmap is then unused and is disposed here.
            if (token.IsCancellationRequested || _current != mod)
            {
                bitmap.Dispose();
                return;
            }
            // The gallery and the backdrop share one bitmap, and it is disposed once through
            // _bitmap when the next slide replaces it.
            _gallery.Source = bitmap;
            if (_galleryBackdrop is not null)
                _galleryBackdrop.Source = bitmap;
            _bitmap?.Dispose();
            _bitmap = bitmap;
            if (mod.Screenshots.Count > 1)
            {
                // Warms the cache for the following slide, wrapping from the last to the first:
                // slide 2 of 3 prefetches 0. It uses the lifetime token, so the prefetch is not
                // cancelled when the card changes.
                var nextIndex = (_slide + 1) % mod.Screenshots.Count;
                _ = _media.PrefetchImageAsync(mod.Screenshots[nextIndex].AsAsset(), _lifetime.Token);
            }
            _imageStatus.IsVisible = false;
            // Marks only the current slide's dot as active; _dots is empty when the mod has a
            // single screenshot.
            for (var dotIndex = 0; dotIndex < _dots.Count; dotIndex++)
            {
                if (dotIndex == _slide) _dots[dotIndex].Classes.Add("active");
                else _dots[dotIndex].Classes.Remove("active");
            }
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception exception)
        {
            // The error is logged in every case, but the status text changes only when the request
            // was not cancelled, so a superseded load leaves the newer request's text alone.
            InstallerLog.Error("image-preview", exception);
            if (!token.IsCancellationRequested) _imageStatus.Text = "Зображення недоступне";
        }
    }

    /// <summary>
    /// A thin 1×23 bar whose colour comes from the palette key FooterSeparatorBrush.
    /// </summary>
    private static Border VerticalSeparator() => InstallerPalette.Use(new Border
    {
        Width = 1,
        Height = 23,
        VerticalAlignment = VerticalAlignment.Center
    }, (Border.BackgroundProperty, "FooterSeparatorBrush"));

    /// <summary>
    /// Rebuilds the footer from the catalog links. It leaves the footer empty when no catalog is
    /// loaded.
    /// </summary>
    private void ShowFooter()
    {
        FooterHost!.Children.Clear();
        if (_catalog == null) return;
        void AddGroup(IReadOnlyList<CatalogLink> links, string title, int column)
        {
            // Only absolute https links are kept, and a group with none of them adds nothing, not
            // even its heading.
            var valid = links.Where(link => IsHttps(link.Url)).ToArray();
            if (valid.Length == 0)
                return;
            var group = new StackPanel { Orientation = Avalonia.Layout.Orientation.Horizontal, Spacing = 13 };
            var heading = Text(title, 14);
            heading.Classes.Add("muted");
            heading.VerticalAlignment = VerticalAlignment.Center;
            group.Children.Add(heading);
            group.Children.Add(VerticalSeparator());
            foreach (var link in valid)
            {
                // The button label falls back from Label to a generic word. The inner label also
                // tries Platform, and the icon uses Icon and then Platform.
                var button = Button(link.Label ?? "Посилання", () => OpenLink(link.Url), "link");
                button.Classes.Add("media");
                var content = new StackPanel { Orientation = Avalonia.Layout.Orientation.Horizontal, Spacing = 7 };
                content.Children.Add(PlatformIcon.Create(link.Icon ?? link.Platform));
                var label = Text(link.Label ?? link.Platform ?? "Посилання", 13);
                label.VerticalAlignment = VerticalAlignment.Center;
                content.Children.Add(label);
                button.Content = content;
                group.Children.Add(button);
            }
            Grid.SetColumn(group, column);
            FooterHost.Children.Add(group);
        }
        // When named groups exist, only the keys "renmeren" and "soltevex" are shown, matched
        // case-insensitively into columns 0 and 1. Other keys are ignored, and the first match
        // wins for duplicate keys. Otherwise the flat Media and Support lists fill the same two
        // columns.
        if (_catalog.Links.Groups is { } groups)
        {
            foreach (var (key, column) in new[] { ("renmeren", 0), ("soltevex", 1) })
            {
                var group = groups.FirstOrDefault(candidate =>
                    string.Equals(candidate.Key, key, StringComparison.OrdinalIgnoreCase));
                if (group is not null)
                    AddGroup(group.Links, group.Title, column);
            }
        }
        else
        {
            AddGroup(_catalog.Links.Media, "Медіа", 0);
            AddGroup(_catalog.Links.Support, "Підтримка", 1);
        }
    }

    private static bool IsHttps(string? url) => Uri.TryCreate(url, UriKind.Absolute, out var uri) && uri.Scheme == Uri.UriSchemeHttps;

    /// <summary>
    /// Opens a link through the shell's default handler. Any failure, including the https check, is
    /// logged and shown as a notice with the exception message.
    /// </summary>
    private void OpenLink(string url)
    {
        try
        {
            if (!IsHttps(url)) throw new InvalidOperationException("Посилання має використовувати HTTPS.");
            Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
        }
        catch (Exception exception)
        { InstallerLog.Error("ui", exception); Notice("Не вдалося відкрити посилання: " + exception.Message); }
    }

    /// <summary>
    /// Builds the page that offers a full reinstall or an update check. It cancels any running
    /// replay scan, adds the page to row 2 of content, wraps content in the folder panel and swaps
    /// it into PageHost.
    /// </summary>
    private void ShowUpdateChoice(Grid layout, Grid content)
    {
        _replayScan?.Cancel();
        var page = new Grid
        {
            Name = "InstalledModChoices",
            RowDefinitions = new RowDefinitions("Auto,*,48"),
            RowSpacing = 12,
            Margin = new Thickness(0, 18, 0, 0)
        };
        page.Children.Add(InstalledModsNotice());

        var options = new Grid { ColumnDefinitions = new ColumnDefinitions("*,*"), ColumnSpacing = 22 };
        var status = new Border { Name = "UpdateCheckResult", IsVisible = false, VerticalAlignment = VerticalAlignment.Center };
        // Picking reinstall cancels a running update check, records the choice, clears the notice
        // and moves on to the folder page.
        var reinstall = ChoiceCard(
            false,
            "Перевстановити моди",
            "Перейти до нового встановлення всього модпаку.",
            [("catalog", "Повний каталог усіх доступних модів."),
            ("history", "Збережено вибір попереднього встановлення."),
            ("check", "Опційне очищення папок модів, конфігурацій, логів і реплеїв."),
            ("download", "Встановлення обраних модів та їхніх залежностей.")],
            () => { _updateCheck?.Cancel(); _reinstallChosen = true; Notice(null); ShowFolderPage(); },
            out _);
        options.Children.Add(reinstall);
        // Declared before the call because the update card's async lambda captures it. The out
        // parameter assigns it before any click can occur, which the null-forgiving operator
        // relies on.
        Button? check = null;
        var update = ChoiceCard(
            true,
            "Перевірити оновлення",
            "Сканувати встановлені моди на наявність нових версій.",
            [("search", "Порівняння з актуальними версіями."),
            ("list", "Список модів, для яких доступне оновлення."),
            ("download", "Встановлення в один клік."),
            ("shield", "Збереження конфігурацій та інших встановлених модів.")],
            async () => await CheckInstalledUpdatesAsync(check!, status),
            out check);
        Grid.SetColumn(update, 1);
        options.Children.Add(update);
        Grid.SetRow(options, 1);
        page.Children.Add(options);

        Grid.SetRow(status, 2);
        page.Children.Add(status);

        Grid.SetRow(page, 2);
        content.Children.Add(page);

        // The layout is reset to one star row so the folder panel added below fills it.
        layout.RowDefinitions = new RowDefinitions("*");
        var folderPage = FolderContentPanel(content);
        folderPage.Padding = new Thickness(24, 24, 24, 8);
        InstallerPalette.Use(folderPage, (Border.BackgroundProperty, "ChoicePanelBrush"));
        layout.Children.Add(folderPage);
        PageHost!.Children.Clear();
        PageHost.Children.Add(layout);
        RevealInitialWindowAfterRender();
    }
}
