/*
 * Builds the main window's borderless, fixed-size visual tree in code and exposes its named parts
 * as fields. BuildLayout nests a rounded design surface inside a scaling Viewbox. Inside that
 * surface a hidden shell grid (header, page area, notice strip, footer) and a startup host share
 * one grid cell. The parts InitializeComponent needs are registered in a NameScope attached to the
 * window, and InitializeComponent fetches them by name, so BuildLayout must run first. Several
 * brushes are bound to resource keys through BindResource, and TransferRow carries per-mod
 * progress state.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Chrome;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using Renmeren.Modpack.Core;

namespace Renmeren.Modpack.Desktop.Views
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// These start as null! and hold real controls only after InitializeComponent has run;
        /// reading them earlier yields null.
        /// </summary>
        private Grid TwitchHeaderHost = null!, StartupHost = null!, ShellGrid = null!, PageHost = null!, FooterHost = null!;
        private Border NoticeHost = null!;
        private TextBlock NoticeText = null!;
        private StackPanel WindowButtons = null!;

        /// <summary>Builds the layout and takes its named parts from the window's name scope.</summary>
        private void InitializeComponent()
        {
            BuildLayout();
            TwitchHeaderHost = this.Get<Grid>("TwitchHeaderHost");
            StartupHost = this.Get<Grid>("StartupHost");
            ShellGrid = this.Get<Grid>("ShellGrid");
            PageHost = this.Get<Grid>("PageHost");
            FooterHost = this.Get<Grid>("FooterHost");
            NoticeHost = this.Get<Border>("NoticeHost");
            NoticeText = this.Get<TextBlock>("NoticeText");
            WindowButtons = this.Get<StackPanel>("WindowButtons");
        }

        /// <summary>
        /// Every control fetched later by name is registered explicitly in the scope created here,
        /// because setting Name in code does not by itself make a control findable through
        /// this.Get.
        /// </summary>
        private void BuildLayout()
        {
            NameScope nameScope = new NameScope();

            Title = "Renmeren Modpack";
            // Equal width, minimum and maximum, plus CanResize false, pin the window at 1200 by
            // 820.
            Width = 1200.0;
            Height = 820.0;
            MinWidth = 1200.0;
            MinHeight = 820.0;
            MaxWidth = 1200.0;
            MaxHeight = 820.0;
            CanResize = false;
            WindowStartupLocation = WindowStartupLocation.CenterScreen;
            Icon = new WindowIcon(AssetLoader.Open(new Uri("avares://Renmeren.Modpack.Desktop/Assets/renmeren.ico")));
            // With no system decorations and a fully transparent window background (alpha byte
            // 00), only the rounded design surface is visible, so its 14-pixel corners show
            // whatever lies behind the window.
            WindowDecorations = WindowDecorations.None;
            ExtendClientAreaToDecorationsHint = true;
            Background = new ImmutableSolidColorBrush(0x00FFFFFFu);
            TransparencyLevelHint = new[] { WindowTransparencyLevel.Transparent };

            // DownOnly lets the fixed 1200 by 820 root shrink to fit a smaller client area but
            // never enlarges it.
            Viewbox viewbox = new Viewbox
            {
                Stretch = Stretch.Uniform,
                StretchDirection = StretchDirection.DownOnly
            };
            Content = viewbox;

            Grid rootGrid = new Grid
            {
                Width = 1200.0,
                Height = 820.0
            };
            viewbox.Child = rootGrid;

            // ClipToBounds with the corner radius keeps the header image and other children inside
            // the rounded corners. The surface is registered but not read back into a field.
            Border designSurface = new Border
            {
                Name = "DesignSurface",
                Width = 1200.0,
                Height = 820.0,
                CornerRadius = new CornerRadius(14.0),
                BorderThickness = new Thickness(1.0),
                ClipToBounds = true
            };
            nameScope.Register("DesignSurface", designSurface);
            BindResource(designSurface, Border.BackgroundProperty, "WindowBackground");
            BindResource(designSurface, Border.BorderBrushProperty, "WindowBorderBrush");
            BindResource(designSurface, Border.BoxShadowProperty, "WindowShadow");
            rootGrid.Children.Add(designSurface);

            Grid surfaceGrid = new Grid();
            designSurface.Child = surfaceGrid;

            // ShellGrid starts hidden. Its rows are a 96-pixel header, a star row taking the
            // remaining height for pages, an auto row for the notice and a 58-pixel footer.
            Grid shellGrid = new Grid
            {
                Name = "ShellGrid",
                IsVisible = false,
                RowDefinitions = new RowDefinitions
                {
                    new RowDefinition(96.0, GridUnitType.Pixel),
                    new RowDefinition(1.0, GridUnitType.Star),
                    new RowDefinition(GridLength.Auto),
                    new RowDefinition(58.0, GridUnitType.Pixel)
                }
            };
            nameScope.Register("ShellGrid", shellGrid);
            surfaceGrid.Children.Add(shellGrid);

            Border headerBorder = new Border
            {
                BorderBrush = new ImmutableSolidColorBrush(0xFF385165u),
                BorderThickness = new Thickness(0.0, 0.0, 0.0, 1.0),
                Background = new ImmutableSolidColorBrush(0xFF18242Fu),
                ClipToBounds = true
            };
            // Tags the header border with the title-bar role for the window's decoration handling.
            WindowDecorationProperties.SetElementRole(headerBorder, WindowDecorationsElementRole.TitleBar);
            shellGrid.Children.Add(headerBorder);

            Grid headerGrid = new Grid();
            headerBorder.Child = headerGrid;

            // UniformToFill can overflow the 96-pixel row; the header border's clipping crops it.
            // Hit testing is off so the image never takes pointer input from what lies under it.
            Image headerImage = new Image
            {
                Source = new Bitmap(AssetLoader.Open(new Uri("avares://Renmeren.Modpack.Desktop/Assets/renmeren-header.png"))),
                Stretch = Stretch.UniformToFill,
                IsHitTestVisible = false
            };
            headerGrid.Children.Add(headerImage);

            // Sits over the header image in the same cell and starts empty.
            Grid twitchHeaderHost = new Grid { Name = "TwitchHeaderHost" };
            nameScope.Register("TwitchHeaderHost", twitchHeaderHost);
            headerGrid.Children.Add(twitchHeaderHost);

            // The second column takes the window buttons' own width, so they sit right-aligned
            // at the end of the header.
            Grid headerBar = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions
                {
                    new ColumnDefinition(1.0, GridUnitType.Star),
                    new ColumnDefinition(GridLength.Auto)
                },
                Margin = new Thickness(22.0, 0.0, 10.0, 0.0)
            };
            headerGrid.Children.Add(headerBar);

            // Given a role different from the surrounding title bar, and placed in the header
            // bar's auto-sized column.
            Border windowButtonsBorder = new Border
            {
                HorizontalAlignment = HorizontalAlignment.Right,
                VerticalAlignment = VerticalAlignment.Top,
                Margin = new Thickness(0.0, 10.0, 0.0, 0.0),
                Padding = new Thickness(5.0, 5.0, 5.0, 5.0),
                CornerRadius = new CornerRadius(11.0),
                BorderThickness = new Thickness(1.0)
            };
            Grid.SetColumn(windowButtonsBorder, 1);
            BindResource(windowButtonsBorder, Border.BackgroundProperty, "ChromeBackground");
            BindResource(windowButtonsBorder, Border.BorderBrushProperty, "ChromeBorderBrush");
            WindowDecorationProperties.SetElementRole(windowButtonsBorder, WindowDecorationsElementRole.User);
            headerBar.Children.Add(windowButtonsBorder);

            StackPanel windowButtons = new StackPanel
            {
                Name = "WindowButtons",
                Orientation = Orientation.Horizontal,
                Spacing = 4.0
            };
            nameScope.Register("WindowButtons", windowButtons);
            windowButtonsBorder.Child = windowButtons;

            // Row 1 is the star row, so pages get whatever height the header, notice and footer
            // leave.
            Grid pageHost = new Grid
            {
                Name = "PageHost",
                Margin = new Thickness(10.0, 10.0, 10.0, 0.0)
            };
            nameScope.Register("PageHost", pageHost);
            Grid.SetRow(pageHost, 1);
            shellGrid.Children.Add(pageHost);

            // Hidden at start; because row 2 is auto-sized, it takes no height until it is shown.
            Border noticeHost = new Border
            {
                Name = "NoticeHost",
                IsVisible = false,
                CornerRadius = new CornerRadius(8.0),
                Padding = new Thickness(14.0, 10.0, 14.0, 10.0),
                Margin = new Thickness(10.0, 8.0, 10.0, 0.0)
            };
            nameScope.Register("NoticeHost", noticeHost);
            Grid.SetRow(noticeHost, 2);
            BindResource(noticeHost, Border.BackgroundProperty, "NoticeBackground");
            shellGrid.Children.Add(noticeHost);

            TextBlock noticeText = new TextBlock
            {
                Name = "NoticeText",
                TextWrapping = TextWrapping.Wrap
            };
            nameScope.Register("NoticeText", noticeText);
            noticeHost.Child = noticeText;

            // The one-pixel top border draws the divider line above the footer row.
            Border footerBorder = new Border
            {
                BorderThickness = new Thickness(0.0, 1.0, 0.0, 0.0),
                Margin = new Thickness(0.0, 10.0, 0.0, 0.0)
            };
            Grid.SetRow(footerBorder, 3);
            BindResource(footerBorder, Border.BorderBrushProperty, "FooterDividerBrush");
            BindResource(footerBorder, Border.BackgroundProperty, "FooterBackground");
            shellGrid.Children.Add(footerBorder);

            // The footer uses the same content-sized second column as the header bar.
            Grid footerHost = new Grid
            {
                Name = "FooterHost",
                VerticalAlignment = VerticalAlignment.Center,
                ColumnDefinitions = new ColumnDefinitions
                {
                    new ColumnDefinition(1.0, GridUnitType.Star),
                    new ColumnDefinition(GridLength.Auto)
                },
                Margin = new Thickness(22.0, 0.0, 22.0, 0.0)
            };
            nameScope.Register("FooterHost", footerHost);
            footerBorder.Child = footerHost;

            // StartupHost is added after ShellGrid to the same cell, so it draws above the shell
            // whenever both are visible.
            Grid startupHost = new Grid { Name = "StartupHost" };
            nameScope.Register("StartupHost", startupHost);
            surfaceGrid.Children.Add(startupHost);

            // Added to the root grid after the design surface, so this outline is drawn on top of
            // all surface content. Hit testing is off so it never blocks clicks near the edges.
            Border outline = new Border
            {
                BorderThickness = new Thickness(1.0),
                CornerRadius = new CornerRadius(14.0),
                IsHitTestVisible = false
            };
            BindResource(outline, Border.BorderBrushProperty, "WindowBorderBrush");
            rootGrid.Children.Add(outline);

            // The scope is attached to the window and completed only after every register call;
            // InitializeComponent's lookups depend on this.
            NameScope.SetNameScope(this, nameScope);
            nameScope.Complete();
        }

        /// <summary>
        /// Binding to the resource observable rather than reading the resource once means the
        /// border updates if the resource under that key changes later.
        /// </summary>
        private static void BindResource(Border border, AvaloniaProperty property, string key)
        {
            border.Bind(property, border.GetResourceObservable(key));
        }

        /// <summary>
        /// Pairs a catalog mod with the progress bar and text blocks showing its transfer. The mod
        /// and controls are fixed at creation, while the byte count, total and done flag change as
        /// the transfer runs.
        /// </summary>
        private sealed class TransferRow
        {
            public required CatalogMod Mod { get; init; }

            public required ProgressBar Bar { get; init; }

            public required TextBlock Percent { get; init; }

            public required TextBlock Status { get; init; }

            public long Bytes { get; set; }

            /// <summary>
            /// Nullable, so a transfer whose total size is unknown can be told apart from one with
            /// a known total.
            /// </summary>
            public long? Total { get; set; }

            public bool Done { get; set; }
        }
    }
}
