/*
 * Builds the game-client parts of the main window. These are a banner counting the mods already in
 * the patch folder, the update and reinstall choice cards with their vector icons, and the buttons
 * that open the game center or close running clients. SelectGameClientAsync swaps the current
 * installation, re-inspects it from disk and shows the folder page. It uses a cancellation source
 * linked to the window lifetime, so a newer selection or window shutdown cuts an older one short.
 * The close-clients button is kept in _closeGameButton and toggled against an optional displaced
 * control; one of the Add methods must run before SetCloseGameActionVisible has any effect. Game
 * center launch failures are reported through _transferMessage.
 */
using System;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using Renmeren.Modpack.Core;
using Renmeren.Modpack.Desktop.Services;
using Brush = Avalonia.Media.Brush;
using Path = System.IO.Path;

namespace Renmeren.Modpack.Desktop.Views;

public partial class MainWindow : Window
{
    /// <summary>
    /// Lays out the banner in three columns: a 48-wide icon, the heading and hint in the star
    /// column, and the mod count in an Auto column. The finished border goes to
    /// InstallerPalette.Use with the InfoBackground and InfoBorderBrush keys for its background and
    /// border brush.
    /// </summary>
    private Border InstalledModsNotice()
    {
        var grid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("48,*,Auto"),
            ColumnSpacing = 14
        };
        var icon = new Border
        {
            Width = 46,
            Height = 46,
            CornerRadius = new CornerRadius(8),
            Background = Brush.Parse("#184C6C"),
            BorderBrush = Brush.Parse("#32688A"),
            BorderThickness = new Thickness(1),
            Child = ChoiceIcon("info", 30, "#3EBEF5")
        };
        grid.Children.Add(icon);

        var text = new StackPanel { Spacing = 7, VerticalAlignment = VerticalAlignment.Center };
        text.Children.Add(Text("У папці поточного патча вже встановлені моди", 17, true));
        var hint = Text(
            "Ви можете повністю перевстановити модпак або перевірити встановлені моди на наявність оновлень.",
            13, false);
        hint.Foreground = Brush.Parse("#B8D0E4");
        text.Children.Add(hint);
        Grid.SetColumn(text, 1);
        grid.Children.Add(text);

        // The count stays null when the patch folder cannot be listed, so the banner still
        // renders. Only top-level files whose extension is .wotmod in any letter case are counted.
        // For example, "a.WOTMOD" counts, but "a.wotmod.bak" does not, because its extension is
        // ".bak". Exceptions other than the two caught here propagate to the caller.
        int? modsCount = null;
        try
        {
            modsCount = Directory.EnumerateFiles(_game.PatchPath)
                .Count(file => Path.GetExtension(file).Equals(".wotmod", StringComparison.OrdinalIgnoreCase));
        }
        catch (IOException)
        {
        }
        catch (UnauthorizedAccessException)
        {
        }
        var count = new StackPanel
        {
            Spacing = 5,
            Margin = new Thickness(16, 0, 0, 0),
            VerticalAlignment = VerticalAlignment.Center
        };
        var countLabel = Text("Знайдено модів:", 11, false);
        countLabel.Foreground = Brush.Parse("#B8D0E4");
        countLabel.TextAlignment = TextAlignment.Center;
        countLabel.HorizontalAlignment = HorizontalAlignment.Center;
        count.Children.Add(countLabel);
        var value = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 10,
            HorizontalAlignment = HorizontalAlignment.Center
        };
        value.Children.Add(ChoiceIcon("package", 26, "#E8F1F8"));
        // A null count is shown as a dash instead of a number.
        var countText = Text(modsCount?.ToString() ?? "—", 22, true);
        countText.VerticalAlignment = VerticalAlignment.Center;
        value.Children.Add(countText);
        count.Children.Add(value);
        // A border with only a left edge draws the vertical divider between the hint text and the
        // count.
        var separator = new Border
        {
            BorderBrush = Brush.Parse("#44647C"),
            BorderThickness = new Thickness(1, 0, 0, 0),
            Child = count
        };
        Grid.SetColumn(separator, 2);
        grid.Children.Add(separator);

        var result = new Border
        {
            Padding = new Thickness(14, 12),
            Background = Brush.Parse("#182F43"),
            CornerRadius = new CornerRadius(11),
            BorderBrush = Brush.Parse("#345E7C"),
            BorderThickness = new Thickness(1),
            BoxShadow = BoxShadows.Parse("0 3 12 0 #24138FC7"),
            Child = grid
        };
        return InstallerPalette.Use(result, (Border.BackgroundProperty, "InfoBackground"),
            (Border.BorderBrushProperty, "InfoBorderBrush"));
    }

    /// <summary>
    /// Builds one of two cards from the flag. The update card gets the yellow accent, the
    /// "download" icon and the UpdateChoiceCard and CheckUpdatesAction names. The other card gets
    /// the blue accent, the "reinstall" icon and the ReinstallChoiceCard and ReinstallAction names.
    /// The action button is also handed back through button.
    /// </summary>
    private static Border ChoiceCard(bool update, string title, string description,
        (string icon, string label)[] points, Action action, out Button button)
    {
        var accent = update ? "#FFD21F" : "#35BFFF";
        var layers = new Grid();
        // The clip is rebuilt on every size change because its rectangle comes from the current
        // bounds. Its radius of 11 sits just inside the outer border's 13.
        layers.SizeChanged += (_, _) => layers.Clip = new RectangleGeometry(
            new Rect(layers.Bounds.Size), 11, 11);
        // The artwork and the gradient overlay below are not hit-test visible, so they never take
        // pointer input away from the content added last.
        layers.Children.Add(new ChoiceArtwork(update) { IsHitTestVisible = false });
        layers.Children.Add(new Border
        {
            IsHitTestVisible = false,
            Background = new LinearGradientBrush
            {
                StartPoint = new RelativePoint(0, .5, RelativeUnit.Relative),
                EndPoint = new RelativePoint(1, .5, RelativeUnit.Relative),
                GradientStops =
                {
                    new GradientStop(Color.Parse("#D908131D"), 0),
                    new GradientStop(Color.Parse("#B308131D"), .55),
                    new GradientStop(Color.Parse("#2608131D"), 1)
                }
            }
        });

        // The rows hold, in order, the header, a one-pixel divider, the points list taking the
        // remaining height, and the action button.
        var content = new Grid
        {
            RowDefinitions = new RowDefinitions("Auto,1,*,Auto"),
            RowSpacing = 12,
            Margin = new Thickness(22, 18)
        };

        var header = new Grid { ColumnDefinitions = new ColumnDefinitions("62,*"), ColumnSpacing = 16 };
        header.Children.Add(new Border
        {
            Width = 62,
            Height = 62,
            VerticalAlignment = VerticalAlignment.Top,
            Child = ChoiceIcon(update ? "download" : "reinstall", 52, accent, true)
        });
        // MinHeight keeps the title block at least 76 tall even when the description is short.
        var titleText = new StackPanel { Spacing = 7, MinHeight = 76 };
        titleText.Children.Add(Text(title, 22, true));
        var descriptionText = Text(description, 15, false);
        descriptionText.Foreground = Brush.Parse("#D2E8F8");
        titleText.Children.Add(descriptionText);
        Grid.SetColumn(titleText, 1);
        header.Children.Add(titleText);
        content.Children.Add(header);

        var rule = new Border { Background = Brush.Parse("#4D7491A8") };
        Grid.SetRow(rule, 1);
        content.Children.Add(rule);

        var list = new StackPanel { Spacing = 8, VerticalAlignment = VerticalAlignment.Center };
        // Each point becomes a two-column row: an icon in the accent colour, then its label.
        foreach (var point in points)
        {
            var row = new Grid { ColumnDefinitions = new ColumnDefinitions("26,*"), ColumnSpacing = 14 };
            row.Children.Add(ChoiceIcon(point.icon, 25, accent));
            var label = Text(point.label, 15, false);
            label.VerticalAlignment = VerticalAlignment.Center;
            label.Foreground = Brush.Parse("#D2E8F8");
            Grid.SetColumn(label, 1);
            row.Children.Add(label);
            list.Children.Add(row);
        }
        Grid.SetRow(list, 2);
        content.Children.Add(list);

        // The button is created with empty text, and its Content is then replaced by the title
        // plus an arrow icon. The dark foreground set here applies to that content.
        button = Button("", action, update ? "choice-update" : "choice-reinstall");
        button.Name = update ? "CheckUpdatesAction" : "ReinstallAction";
        button.Height = 48;
        button.MinHeight = 48;
        button.HorizontalAlignment = HorizontalAlignment.Stretch;
        button.FontSize = 16;
        var buttonText = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 18,
            VerticalAlignment = VerticalAlignment.Center };
        buttonText.Children.Add(Text(title, 16, true));
        buttonText.Children.Add(ChoiceIcon("arrow", 22, "#0C2434"));
        button.Content = buttonText;
        button.Foreground = Brush.Parse("#0C2434");
        Grid.SetRow(button, 3);
        content.Children.Add(button);
        layers.Children.Add(content);

        return new Border
        {
            Name = update ? "UpdateChoiceCard" : "ReinstallChoiceCard",
            Child = layers,
            ClipToBounds = true,
            CornerRadius = new CornerRadius(13),
            BorderThickness = new Thickness(1.5),
            BorderBrush = Brush.Parse(accent),
            Background = Brush.Parse("#07131D"),
            BoxShadow = BoxShadows.Parse(update ? "0 0 12 0 #28FFD21F" : "0 0 12 0 #3835BFFF")
        };
    }

    /// <summary>
    /// Draws a named stroke icon in a 24x24 coordinate space and scales it with a Viewbox to the
    /// requested size. Any unrecognised name, such as "arrow", falls to the default arrow path. A
    /// bold stroke is 3 units against 1.8 normally. At size 52 that scales by about 2.17, so a bold
    /// stroke renders near 6.5 pixels.
    /// </summary>
    private static Control ChoiceIcon(string name, double size, string color, bool bold = false)
    {
        var canvas = new Grid { Width = 24, Height = 24 };
        // For "info", a filled circle is drawn in the given colour, and the stroke colour is then
        // switched to dark so the glyph shows on top of it.
        if (name == "info")
        {
            canvas.Children.Add(new Ellipse { Fill = Brush.Parse(color), Width = 24, Height = 24 });
            color = "#113A55";
        }
        canvas.Children.Add(new Avalonia.Controls.Shapes.Path
        {
            Data = Geometry.Parse(name switch
            {
                "info" => "M12 10V17 M12 6.5V6.6",
                "reinstall" => "M20 8A9 9 0 0 0 5 5L3 8 M3 3V8H8 M4 16A9 9 0 0 0 19 19L21 16 M21 21V16H16",
                "download" => "M12 3V16 M6 10L12 16L18 10 M3 16V21H21V16",
                "catalog" => "M3 4H10V11H3Z M14 4H21V11H14Z M3 15H10V22H3Z M14 15H21V22H14Z",
                "history" => "M4 8A9 9 0 1 1 3 16 M3 3V8H8 M12 7V12L16 14",
                "cleanup" => "M3 7H10L12 10H21V20H3Z M10 14L16 18 M16 14L10 18",
                "check" => "M20 11V12A9 9 0 1 1 15 4 M8 11L12 15L22 4",
                "search" => "M10 3A7 7 0 1 0 10 17A7 7 0 1 0 10 3 M15 15L22 22",
                "list" => "M5 3H17L21 7V21H5Z M17 3V7H21 M8 11H17 M8 15H17 M8 18H14",
                "shield" => "M12 2L21 6V12Q21 18 12 22Q3 18 3 12V6Z M8 12L11 15L17 9",
                "package" => "M12 2L22 7V17L12 22L2 17V7Z M2 7L12 12L22 7 M12 12V22 M7 4.5L17 9.5",
                _ => "M3 12H21 M15 6L21 12L15 18"
            }),
            Stroke = Brush.Parse(color),
            StrokeThickness = bold ? 3 : 1.8,
            StrokeLineCap = PenLineCap.Round,
            StrokeJoin = PenLineJoin.Round,
            Width = 24,
            Height = 24,
            Stretch = Stretch.None
        });
        return new Viewbox
        {
            Width = size,
            Height = size,
            IsHitTestVisible = false,
            Child = canvas,
            Stretch = Stretch.Uniform,
            VerticalAlignment = VerticalAlignment.Center,
            HorizontalAlignment = HorizontalAlignment.Center
        };
    }

    /// <summary>
    /// Cancels any selection still in flight, then records this request as current. _game and
    /// _target are set to the selection before inspection, so they reflect it even if inspection
    /// throws.
    /// </summary>
    private async Task SelectGameClientAsync(GameInstallation selected)
    {
        _clientSelectionRequest?.Cancel();
        using var request = CancellationTokenSource.CreateLinkedTokenSource(_lifetime.Token);
        _clientSelectionRequest = request;
        ResetUpdateChoice();
        _replayScan?.Cancel();
        Notice(null, false);
        _game = selected;
        _target = selected.PatchPath;
        try
        {
            // Re-inspects the installation from its root path but keeps the launcher registration
            // carried by the selected entry.
            var refreshed = GameInstallationService.Inspect(selected.RootPath) with
            {
                LauncherRegistration = selected.LauncherRegistration
            };
            _game = refreshed;
            _target = refreshed.PatchPath;
            // Replaces the entry in _games whose root path matches, ignoring case. All other
            // entries are kept.
            _games = _games.Select(game =>
                string.Equals(game.RootPath, refreshed.RootPath, StringComparison.OrdinalIgnoreCase)
                    ? refreshed : game).ToArray();
            // Patch recovery runs only when inspection reported no patch error.
            if (refreshed.PatchError is null)
                await RecoverPatchAsync(refreshed, request.Token);
            // Only the newest request shows the page. A later call will have cancelled this source
            // and replaced _clientSelectionRequest.
            if (!request.IsCancellationRequested && ReferenceEquals(_clientSelectionRequest, request))
                ShowFolderPage();
        }
        catch (OperationCanceledException) when (request.IsCancellationRequested)
        {
            return;
        }
        catch (Exception ex)
        {
            InstallerLog.Error("client-selection", ex);
            if (request.IsCancellationRequested || !ReferenceEquals(_clientSelectionRequest, request))
                return;
            _game = selected with { PatchPath = "", PatchVersion = "", PatchError = ex.Message };
            _target = "";
            ShowFolderPage();
            Notice(ex.Message, ex is RunningGameException);
        }
        finally
        {
            // Clears the field only if it still holds this request, so a newer request's source is
            // not dropped. The using declaration disposes this source when the method returns.
            if (ReferenceEquals(_clientSelectionRequest, request))
                _clientSelectionRequest = null;
        }
    }

    /// <summary>
    /// Looks up the launcher for the current game among the known installations. The callers below
    /// treat null as not found.
    /// </summary>
    private GameCenterLauncher SelectedGameCenterLauncher() =>
        GameDiscovery.FindLauncherFor(_game, _games);

    private Button GameCenterButton()
    {
        var launcher = SelectedGameCenterLauncher();
        var isSteam = launcher?.Kind == GameCenterKind.Steam;
        var result = CompletionButton(isSteam ? "GC for Steam" : "Game Center",
            OpenGameCenter, PlatformIcon.Create(isSteam ? "gamecenter-steam" : "gamecenter"));
        result.Name = "OpenGameCenter";
        return result;
    }

    private System.Diagnostics.ProcessStartInfo GameCenterStartInfo(GameCenterLauncher launcher) =>
        launcher.Kind == GameCenterKind.Steam
            ? new System.Diagnostics.ProcessStartInfo("steam://run/1407200") { UseShellExecute = true }
            : new System.Diagnostics.ProcessStartInfo(launcher.ExecutablePath)
            { UseShellExecute = true, WorkingDirectory = Path.GetDirectoryName(launcher.ExecutablePath) };

    /// <summary>
    /// On a successful start, the window hides the transfer message and closes. A missing launcher
    /// or a failed start leaves the window open and shows a message instead. The started process
    /// handle is disposed at once, so the game center is not waited on.
    /// </summary>
    private void OpenGameCenter()
    {
        try
        {
            var launcher = SelectedGameCenterLauncher();
            if (launcher is null)
            {
                CompletionActionError("Лаунчер гри не знайдено. Відкрийте його вручну.");
                return;
            }
            using var _ = System.Diagnostics.Process.Start(GameCenterStartInfo(launcher));
            if (_transferMessage is not null)
                _transferMessage.IsVisible = false;
            Close();
        }
        catch (Exception ex)
        {
            InstallerLog.Error("game-center", ex);
            CompletionActionError("Не вдалося відкрити лаунчер гри. Відкрийте його вручну.");
        }
    }

    /// <summary>
    /// Does nothing if the transfer message block has not been created yet.
    /// </summary>
    private void CompletionActionError(string message)
    {
        if (_transferMessage is null) return;
        _transferMessage.Text = message;
        _transferMessage.Foreground = Brush.Parse("#DFBF87");
        _transferMessage.IsVisible = true;
    }

    /// <summary>
    /// Uses the "close" icon and the "danger" kind; clicking awaits the confirmation flow.
    /// </summary>
    private Button CreateCloseGameButton()
    {
        var button = GameClientActionButton("Закрити всі клієнти", async () =>
            await ConfirmCloseGamesAsync(), "close", "danger");
        button.Name = "CloseAllGameClients";
        button.MinHeight = 48;
        return button;
    }

    /// <summary>
    /// Builds a button whose content is an icon followed by white semibold label text.
    /// </summary>
    private static Button GameClientActionButton(string label, Action action, string icon, string kind = null)
    {
        var button = Button("", action, kind);
        button.MinHeight = 48;
        var content = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 10,
            VerticalAlignment = VerticalAlignment.Center
        };
        content.Children.Add(UiIcon.Create(icon, 20));
        content.Children.Add(new TextBlock
        {
            Text = label,
            FontSize = 15,
            FontWeight = FontWeight.SemiBold,
            Foreground = Brushes.White,
            VerticalAlignment = VerticalAlignment.Center
        });
        button.Content = content;
        return button;
    }

    /// <summary>
    /// Adds the button hidden and remembers the control it takes the place of when shown.
    /// </summary>
    private void AddCloseGameAction(Grid actions, Control displaced)
    {
        _closeGameDisplaced = displaced;
        _closeGameButton = CreateCloseGameButton();
        _closeGameButton.HorizontalAlignment = HorizontalAlignment.Right;
        _closeGameButton.IsVisible = false;
        actions.Children.Add(_closeGameButton);
    }

    /// <summary>
    /// The transfer variant has no displaced control, so toggling only shows or hides the button.
    /// </summary>
    private void AddCloseGameTransferAction(StackPanel actions, bool visible)
    {
        _closeGameDisplaced = null;
        _closeGameButton = CreateCloseGameButton();
        _closeGameButton.IsVisible = visible;
        actions.Children.Add(_closeGameButton);
    }

    /// <summary>
    /// Keeps the button and the displaced control mutually exclusive: showing one hides the other.
    /// The null checks make this a no-op before either Add method has run.
    /// </summary>
    private void SetCloseGameActionVisible(bool visible)
    {
        if (_closeGameButton is not null)
            _closeGameButton.IsVisible = visible;
        if (_closeGameDisplaced is not null)
            _closeGameDisplaced.IsVisible = !visible;
    }
}
