/*
 * Adds a private, immutable record to the main window that bundles a mod list, two strings, an
 * update flag and a catalog version number into one value.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using Renmeren.Modpack.Core;
using Renmeren.Modpack.Desktop.Services;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text.Json;
using Path = System.IO.Path;
namespace Renmeren.Modpack.Desktop.Views;

public partial class MainWindow : Window
{
    /// <summary>
    /// As a positional record it gets value equality, but Plan is compared by list reference rather
    /// than by its contents.
    /// </summary>
    private sealed record VerificationRetry(
        IReadOnlyList<CatalogMod> Plan, string Root, string Target,
        bool Update, int CatalogVersion);
}
