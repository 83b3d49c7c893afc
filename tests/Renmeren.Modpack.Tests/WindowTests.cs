/*
 * Drives the real MainWindow headlessly, one job per test, through WindowHarness. Each test builds
 * a sandbox and sets process environment variables, then registers clients in the machine-wide
 * launcher folder. It then opens the window, edits the served data or clicks buttons, and polls
 * with Until for the expected texts or controls. Afterwards it checks the patch folder, log,
 * inventory or store. The shared registrations and environment variables are why the collection
 * runs serially.
 */
using System.Text.Json.Nodes;
using Avalonia.Controls;
using Avalonia.LogicalTree;
using Avalonia.Headless.XUnit;
using Renmeren.Modpack.Core;
using static Renmeren.Modpack.Tests.WindowHarness;

namespace Renmeren.Modpack.Tests;

/// <summary>One test a window job, through MainWindow as the program joins it. The clients are
/// registered in the machine's launcher data, so these tests run one after another.</summary>
[Collection("window")]
public sealed class WindowTests
{
    [AvaloniaFact]
    public async Task Start_loads_the_catalog_or_shows_maintenance_with_its_countdown()
    {
        // await using disposes the harness even when an assertion fails, closing the window,
        // deleting registrations and removing the sandbox.
        await using var harness = await CreateAsync();
        harness.Register("client");
        await harness.OpenAsync();
        // The copied catalog data is expected to report two mods.
        Assert.Contains("Каталог готовий · 2 модів", harness.Texts());
        // A positive width shows the title-bar buttons were laid out.
        Assert.True(harness.Find<StackPanel>("WindowButtons").Bounds.Width > 0);

        // The file content 120 is read as seconds, shown as the countdown 02:00.
        File.WriteAllText(Path.Combine(harness.Sandbox.Data, "maintenance.on"), "120");
        Click(harness.Button("Оновити каталог"));
        await Until(() => harness.Texts().Contains("Сервер тимчасово недоступний"));
        // 01:59 is also accepted because a second may pass between the fetch and this check.
        Assert.Contains(harness.Texts(), t => t is "02:00" or "01:59");
        // The file is removed before Retry, so the next fetch succeeds.
        File.Delete(Path.Combine(harness.Sandbox.Data, "maintenance.on"));
        Click(harness.Find<Button>("Retry"));
        await Until(() => harness.Texts().Contains("Каталог готовий · 2 модів"));
    }

    [AvaloniaFact]
    public async Task Client_list_shows_each_client_and_the_patch_folder_error()
    {
        await using var harness = await CreateAsync();
        var good = harness.Register("a-client");
        var bare = harness.Register("b-client");
        // Removing mods leaves this client without a patch folder, so it is listed by its root
        // path rather than its patch path.
        Directory.Delete(Path.Combine(bare.RootPath, "mods"), true);
        await harness.OpenAsync();
        var clients = harness.Find<ComboBox>("GameClients");
        Assert.Contains(good.PatchPath, clients.ItemsSource!.Cast<string>());
        Assert.Contains(bare.RootPath, clients.ItemsSource!.Cast<string>());
        // a-client was registered first, making it the saved target that is preselected.
        Assert.Equal(good.PatchPath, clients.SelectedItem);

        // Choosing the client without mods shows the error and keeps Continue disabled.
        clients.SelectedItem = bare.RootPath;
        await Until(() => harness.Texts().Contains("Клієнт знайдено, але в його папці немає mods."));
        Assert.False(harness.Button("Продовжити →").IsEnabled);
    }

    [AvaloniaFact]
    public async Task Folder_page_lists_the_previous_installation_and_the_replay_size()
    {
        await using var harness = await CreateAsync();
        var game = harness.Register("client");
        // Saving two ids before opening lets the folder page show the previous installation and
        // restore the choice.
        await harness.Sandbox.Store.SaveAsync(["renmeren.crosshair", "soltevex.minimap"], game.RootPath, DateTimeOffset.UtcNow);
        await harness.OpenAsync();
        // 1.5 КБ comes from the 1500-byte replay written by Sandbox.Client.
        await Until(() => harness.Texts().Contains("Очистити папку реплеїв (звільниться: 1.5 КБ)."));
        Assert.Equal("2", harness.Find<TextBlock>("PreviousModCount").Text);
        Assert.Contains("Приціл Renmeren, Мінімапа", harness.Texts());
        Assert.Contains("Вибір останнього успішного встановлення відновлено.", harness.Texts());
        Assert.True(harness.Find<CheckBox>("CleanCurrentPatch").IsChecked);
    }

    [AvaloniaFact]
    public async Task Mod_selection_counts_the_choice_and_plans_the_space()
    {
        await using var harness = await CreateAsync();
        harness.Register("client");
        var mods = Path.Combine(harness.Sandbox.Data, "mods.json");
        // Replacing the space with a self-closing <br /> gives the description a line break to
        // format.
        File.WriteAllText(mods, File.ReadAllText(mods).Replace("<b>таймером</b> ", "<b>таймером</b><br />"));
        await harness.OpenAsync();
        Click(harness.Button("Продовжити →"));
        await Until(() => harness.Has<CheckBox>("SelectAllMods"));
        // Only one mod is chosen at first.
        Assert.Contains("Обрано: 1", harness.Texts());
        // The crosshair's description, with a self-closing line break, is formatted rather than replaced by its fallback.
        Assert.Contains(harness.Window.GetLogicalDescendants().OfType<TextBlock>(),
            t => t.Inlines?.OfType<Avalonia.Controls.Documents.LineBreak>().Any() == true);
        // The planned size appears after the list does, so it is polled rather than asserted at
        // once.
        await Until(() => harness.Texts().Contains("10.5 КБ"));

        harness.Find<CheckBox>("SelectAllMods").IsChecked = true;
        await Until(() => harness.Texts().Contains("13.3 КБ"));
        Assert.Contains("Обрано: 2", harness.Texts());
        Assert.True(harness.Button("Продовжити →").IsEnabled);
        harness.Find<CheckBox>("SelectAllMods").IsChecked = false;
        // Unchecking is asserted without Until, so the count updates synchronously.
        Assert.Contains("Обрано: 0", harness.Texts());

        Click(harness.Find<Button>("BackFromModSelection"));
        await Until(() => harness.Has<ComboBox>("GameClients"));
    }

    [AvaloniaFact]
    public async Task Install_reaches_the_completion_page_with_the_files_and_the_inventory()
    {
        await using var harness = await CreateAsync();
        var game = harness.Register("client");
        await harness.StartInstallAsync();
        // A second press while the checks before the transfer still run starts nothing.
        Click(harness.Button("Продовжити →"));
        // The install finishes even though the checkpoint was pressed twice.
        await Until(() => harness.Has<Button>("CloseCompletedInstaller"));

        // A single Operation started line proves the second press began nothing.
        Assert.Single(File.ReadLines(Path.Combine(harness.Sandbox.Store.Root, "modpack.log")),
            line => line.Contains("Operation started"));
        // Three packages land although the saved selection holds only the crosshair, so the plan
        // adds the other two.
        Assert.Equal(["poliroid.modslist_1.6.0.wotmod", "renmeren.crosshair_1.0.0.wotmod", "renmeren.sounds_1.0.0.wotmod"],
            Sandbox.Files(game.PatchPath));
        // The inventory records one installation covering all three files.
        Assert.Equal(3, (await new UninstallInventory(harness.Sandbox.Store).LoadAsync())!.Installations.Single().Files.Count);
        Assert.Equal(["renmeren.crosshair"], (await harness.Sandbox.Store.LoadAsync())!.SelectedModIds);
        Assert.True(harness.Has<Button>("OpenLiveStream"));
        Assert.Contains("Встановлення успішно завершено.", harness.Texts());
    }

    [AvaloniaFact]
    public async Task Cancelled_install_can_be_retried()
    {
        await using var harness = await CreateAsync();
        var game = harness.Register("client");
        await harness.StartInstallAsync();
        // The Cancel button only appears once the transfer is running.
        await Until(() => harness.Window.GetLogicalDescendantsButtons().Any(b => b.Content as string == "Скасувати"));
        Click(harness.Button("Скасувати"));
        await Until(() => harness.Has<Button>("RetryTransfer"));
        Assert.Contains("Операцію скасовано. Завантажені файли збережені для повторної спроби.", harness.Texts());
        // After cancelling, nothing is left in the patch folder.
        Assert.Empty(Directory.EnumerateFiles(game.PatchPath));

        Click(harness.Find<Button>("RetryTransfer"));
        await Until(() => harness.Has<Button>("CloseCompletedInstaller"));
        // The retry reaches completion with the same three files.
        Assert.Equal(3, Sandbox.Files(game.PatchPath).Length);
    }

    [AvaloniaFact]
    public async Task Update_choice_scans_and_replaces_only_the_outdated_mod()
    {
        await using var harness = await CreateAsync();
        var game = harness.Register("client");
        // The first install bypasses the window, then a newer minimap release is published to the
        // served data.
        await harness.Sandbox.InstallAsync(game, "renmeren.crosshair", "soltevex.minimap");
        harness.Sandbox.Publish("soltevex.minimap", "2.2.0");
        // The ready check waits for the update action instead of the default page check.
        await harness.OpenAsync(() => harness.Has<Button>("CheckUpdatesAction"));
        Assert.True(harness.Has<Button>("ReinstallAction"));

        Click(harness.Find<Button>("CheckUpdatesAction"));
        await Until(() => harness.Texts().Contains("Є оновлення для: 1 мода"));
        Click(harness.Button("Оновити →"));
        await Until(() => harness.Has<Button>("CloseCompletedInstaller"));

        // Only the minimap changes, to 2.2.0; no older minimap file remains beside it.
        Assert.Equal(["poliroid.modslist_1.6.0.wotmod", "renmeren.crosshair_1.0.0.wotmod", "renmeren.sounds_1.0.0.wotmod",
            "soltevex.minimap_2.2.0.wotmod"], Sandbox.Files(game.PatchPath));
        Assert.Contains("Оновлення успішно завершено.", harness.Texts());
    }

    [AvaloniaFact]
    public async Task Choosing_a_client_recovers_its_interrupted_install()
    {
        await using var harness = await CreateAsync();
        // a-client is registered first so it becomes the saved target; recovery runs only when
        // b-client is chosen.
        harness.Register("a-client");
        var game = harness.Register("b-client");
        var original = Path.Combine(game.PatchPath, "old_1.wotmod");
        File.WriteAllText(original, "old");
        var staged = Path.Combine(game.PatchPath, $".renmeren-update-{Guid.NewGuid():N}.tmp");
        File.WriteAllText(staged, "new");
        var backup = Path.Combine(game.PatchPath, $".renmeren-old-{Guid.NewGuid():N}.tmp");
        // The journal is begun before the original is moved to its backup, leaving b-client
        // mid-install with a staged file and a backup.
        InstallRecovery.Begin(game.PatchPath, [(original, backup)], [(Path.Combine(game.PatchPath, "old_2.wotmod"), staged)], InstallReceiptMode.Full);
        File.Move(original, backup);
        await harness.OpenAsync();

        harness.Find<ComboBox>("GameClients").SelectedItem = game.PatchPath;
        // The journal file disappearing marks recovery as finished.
        await Until(() => !File.Exists(Path.Combine(game.PatchPath, InstallRecovery.JournalFilename)));
        // The original is restored and neither the staged file nor old_2.wotmod remains.
        Assert.Equal(["old_1.wotmod"], Sandbox.Files(game.PatchPath));
    }

    [AvaloniaFact]
    public async Task Footer_shows_the_catalog_links_over_https_only()
    {
        await using var harness = await CreateAsync();
        var mods = JsonNode.Parse(File.ReadAllText(Path.Combine(harness.Sandbox.Data, "mods.json")))!;
        // An http link is added to the second link group, so it must be missing from the footer.
        mods["links"]!["groups"]![1]!["links"]!.AsArray().Add(new JsonObject { ["url"] = "http://plain.example", ["label"] = "Plain" });
        File.WriteAllText(Path.Combine(harness.Sandbox.Data, "mods.json"), mods.ToJsonString());
        harness.Register("client");
        await harness.OpenAsync();

        // Each footer button holds a StackPanel with exactly one TextBlock, the label.
        var footer = harness.Find<Grid>("FooterHost").GetLogicalDescendantsButtons()
            .Select(b => ((StackPanel)b.Content!).Children.OfType<TextBlock>().Single().Text).ToArray();
        // Plain is absent from the labels, so the http link was filtered out.
        Assert.Equal(["Twitch", "YouTube", "Telegram", "Donatik"], footer);
    }

    [AvaloniaFact]
    public async Task Live_stream_header_follows_the_status()
    {
        await using var harness = await CreateAsync();
        harness.Register("client");
        // Waits for both a page and a visible live header, since the status loads separately from
        // the catalog.
        await harness.OpenAsync(() => harness.Find<Grid>("PageHost").Children.Count > 0 && harness.Find<Grid>("TwitchHeaderHost").Children[0].IsVisible);
        Assert.Contains("Вечірній стрім: тестуємо нові моди модпака", harness.Texts());
        Assert.Contains("128", harness.Texts());
        // The window is closed so a fresh MainWindow reads the edited status.
        harness.Window.Close();

        var status = JsonNode.Parse(File.ReadAllText(Path.Combine(harness.Sandbox.Data, "twitch-status.json")))!;
        status["isLive"] = false;
        File.WriteAllText(Path.Combine(harness.Sandbox.Data, "twitch-status.json"), status.ToJsonString());
        await harness.OpenAsync();
        // Hidden may already hold before the status loads, so a fixed wait lets the fetch finish
        // before asserting.
        await Task.Delay(500);
        Avalonia.Threading.Dispatcher.UIThread.RunJobs();
        Assert.False(harness.Find<Grid>("TwitchHeaderHost").Children[0].IsVisible);
    }
}

/// <summary>
/// Extension methods that enumerate only the Button controls in a logical tree, used for the Cancel
/// and footer lookups.
/// </summary>
internal static class LogicalButtons
{
    public static IEnumerable<Button> GetLogicalDescendantsButtons(this Avalonia.LogicalTree.ILogical root) =>
        Avalonia.LogicalTree.LogicalExtensions.GetLogicalDescendants(root).OfType<Button>();
}
