/*
 * Builds reusable Avalonia rows for the main window: a checkbox choice with a title and muted
 * hint, and a two-column metric row whose label and value blocks are returned for later updates. A
 * helper checks whether an uninstall inventory item belongs to the current game.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Text.Json;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Renmeren.Modpack.Core;

namespace Renmeren.Modpack.Desktop.Views;

public partial class MainWindow : Window
{
    internal static Grid Choice(string name, string title, string hint, bool selected, Action<bool> update)
    {
        var row = new Grid { ColumnDefinitions = new("Auto,*"), ColumnSpacing = 12 };
        var check = new CheckBox { Name = name, IsChecked = selected, VerticalAlignment = VerticalAlignment.Top, Margin = new(0, 1, 0, 0) };
        // Reports false for both unchecked and indeterminate states, and also fires when the text
        // panel toggles the box.
        check.IsCheckedChanged += (_, _) => update(check.IsChecked == true);
        row.Children.Add(check);
        var panel = new StackPanel { Spacing = 5 };
        panel.Children.Add(Text(title, 16, true));
        var note = Text(hint, 13, false);
        note.Classes.Add("muted");
        panel.Children.Add(note);
        // Tapping the title or hint flips the box; an indeterminate state becomes checked.
        panel.Tapped += (_, _) => check.IsChecked = check.IsChecked != true;
        Grid.SetColumn(panel, 1);
        row.Children.Add(panel);
        return row;
    }

    internal static Grid MetricRow(string caption, out TextBlock value, out TextBlock label, bool summary = false)
    {
        var row = new Grid { ColumnDefinitions = new("*,Auto"), ColumnSpacing = 20 };
        label = Text(caption, 13, summary);
        label.TextWrapping = Avalonia.Media.TextWrapping.NoWrap;
        label.TextTrimming = Avalonia.Media.TextTrimming.CharacterEllipsis;
        row.Children.Add(label);
        // The dash is a placeholder until the caller writes through the returned block.
        value = Text("—", 13, true);
        value.TextWrapping = Avalonia.Media.TextWrapping.NoWrap;
        value.TextAlignment = TextAlignment.Right;
        Grid.SetColumn(value, 1);
        row.Children.Add(value);
        return row;
    }

    /// <summary>
    /// Both roots go through GetFullPath so differently written paths match case-insensitively;
    /// _game must already be set.
    /// </summary>
    private bool IsCurrentGameGroup(UninstallInventoryInstallation item) => string.Equals(Path.GetFullPath(item.GameRoot), Path.GetFullPath(_game!.RootPath), StringComparison.OrdinalIgnoreCase);
}
