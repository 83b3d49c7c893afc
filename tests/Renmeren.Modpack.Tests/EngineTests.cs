/*
 * Drives the mod installer's engine end to end against the local HTTPS server, whose data folder
 * each `Sandbox` sets up. Each test starts its own sandbox, changes the server's files or the game
 * folders on disk, then checks what the engine reports and what it leaves on disk. Together the
 * tests cover catalog fetching and maintenance, client discovery, downloading with verification,
 * installing with rollback, patch migration, update scans, cleanup, the media cache and the
 * selection store. The server re-reads its data folder on every request, so a file written
 * mid-test takes effect on the next call.
 */
using System.Net;
using Renmeren.Modpack.Core;

namespace Renmeren.Modpack.Tests;

public sealed class EngineTests
{
    [Fact]
    public async Task Catalog_and_maintenance_come_from_the_server_and_503_means_unavailable()
    {
        // `await using` disposes the sandbox at the end of the test, so no server or folder is
        // shared between tests.
        await using var sandbox = await Sandbox.StartAsync();
        var client = new CatalogClient(sandbox.Catalog);
        // Before `maintenance.on` exists, the server's middleware passes requests through, so
        // maintenance is expected to be inactive.
        Assert.False((await client.FetchMaintenanceAsync()).Active);
        var catalog = await client.FetchAsync();
        var crosshair = catalog.Mods.Single(m => m.ModKey == "renmeren.crosshair");
        Assert.Equal(3200, crosshair.Package!.Size);
        // The server writes SHA-256 as lowercase hex: 32 bytes become 64 characters.
        Assert.Equal(64, crosshair.Package.Sha256!.Length);
        Assert.Equal("Renmeren", catalog.Links.Groups![0].Title);

        // From the next request on, the server answers every path with 503 and `Retry-After: 45`;
        // text that isn't a number would give 30.
        File.WriteAllText(Path.Combine(sandbox.Data, "maintenance.on"), "45");
        var status = await client.FetchMaintenanceAsync();
        Assert.True(status.Active);
        Assert.Equal("service_unavailable", status.Code);
        Assert.Equal(45, status.RetryAfterSeconds);
        // The catalog path gets the same 503, so `FetchAsync` is expected to throw rather than
        // return a catalog, carrying the same retry delay.
        Assert.Equal(45, (await Assert.ThrowsAsync<MaintenanceException>(() => client.FetchAsync())).Status.RetryAfterSeconds);
    }

    [Fact]
    public async Task Discovery_reads_launcher_data_and_inspects_each_client()
    {
        await using var sandbox = await Sandbox.StartAsync();
        // The patch folders are given out of text order, so only a number-by-number comparison
        // picks 1.10.0 over 1.9.0.
        var modern = sandbox.Client("modern", "1.9.0", "1.10.0");
        var bare = Path.Combine(sandbox.Root, "bare");
        sandbox.Client("bare");
        // Deleting `mods` leaves this client with no patch folder, which `PatchError` and
        // `PatchPath` reflect further down.
        Directory.Delete(Path.Combine(bare, "mods"), true);
        var standard = Path.Combine(sandbox.Root, "wgc");
        var steam = Path.Combine(sandbox.Root, "wgc-steam");
        Directory.CreateDirectory(Path.Combine(standard, "apps", "wot"));
        // The launcher record holds the root path followed by a newline, which discovery is
        // expected to tolerate.
        File.WriteAllText(Path.Combine(standard, "apps", "wot", "client"), modern.RootPath + "\n");
        Directory.CreateDirectory(steam);
        File.WriteAllText(Path.Combine(steam, "preferences.xml"),
            $"<protocol><application><games_manager><games><game><working_dir>{bare}</working_dir></game></games></games_manager></application></protocol>");

        var found = await GameDiscovery.FindAsync(null, default, standard, steam);

        // The expected order puts the client from the first launcher folder before the one listed
        // in the XML preferences file.
        Assert.Equal([modern.RootPath, bare], found.Select(g => g.RootPath));
        Assert.Equal("1.10.0", found[0].PatchVersion);
        Assert.Equal("SD", found[0].ClientType);
        Assert.Equal(GameCenterKind.Steam, found[1].LauncherRegistration!.Kind);
        Assert.NotNull(found[1].PatchError);
        // With no patch folder, the path is the empty string, not null.
        Assert.Equal("", found[1].PatchPath);
        Assert.Equal(modern.RootPath, GameDiscovery.TryResolve(modern.PatchPath, false)!.RootPath);
        Assert.Null(GameDiscovery.TryResolve(sandbox.Data, false));
        Assert.NotNull(GameDiscovery.CreateFromRoot(sandbox.Data).PatchError);
        Assert.Throws<GameInstallationException>(() => GameInstallationService.Inspect(bare));
    }

    [Fact]
    public async Task Inspect_refuses_a_tie_between_patch_folders()
    {
        await using var sandbox = await Sandbox.StartAsync();
        // "1.15" and "1.15.0" compare equal, as the last test checks, so neither folder can be
        // chosen and `Inspect` refuses.
        Assert.Throws<GameInstallationException>(() => sandbox.Client("tie", "1.15", "1.15.0"));
        Assert.Equal("1.15.1", sandbox.Client("tie", "1.15.1").PatchVersion);
        var wildcard = sandbox.Client("wildcard", "1.6.27", "1.6.28.x");
        // A ".x" suffix still ranks the folder as 1.6.28, above 1.6.27, while the path keeps the
        // folder's real name.
        Assert.Equal(("1.6.28", "1.6.28.x"), (wildcard.PatchVersion, Path.GetFileName(wildcard.PatchPath)));
    }

    [Fact]
    public async Task Install_downloads_verifies_installs_and_records_the_inventory()
    {
        await using var sandbox = await Sandbox.StartAsync();
        var game = sandbox.Client();

        var packages = await sandbox.InstallAsync(game, "renmeren.crosshair");

        // Selecting one mod installs three files, and the expected list is in sorted name order.
        Assert.Equal(["poliroid.modslist_1.6.0.wotmod", "renmeren.crosshair_1.0.0.wotmod", "renmeren.sounds_1.0.0.wotmod"],
            Sandbox.Files(game.PatchPath));
        var inventory = await new UninstallInventory(sandbox.Store).LoadAsync();
        var files = inventory!.Installations.Single().Files;
        Assert.Equal(3, files.Count);
        // The inventory marks the modslist package as a shared library.
        Assert.True(files.Single(f => f.RelativePath.Contains("modslist")).SharedLibrary);
        // Each cached download is expected to have a `.json` file beside it with the same base
        // name.
        Assert.All(packages, p => Assert.True(File.Exists(Path.ChangeExtension(p.Path, ".json"))));
        // A second download reuses the verified cache and reports it as downloaded at once.
        var progress = new Progress();
        using var transfer = new PackageTransfer(sandbox.Store);
        await transfer.DownloadAsync([.. packages.Select(p => p.Mod)], progress, default);
        // Every report says "downloaded" and none says "retry", because the cached copies pass
        // verification.
        Assert.All(progress.Reports, r => Assert.Equal("downloaded", r.Status));
    }

    [Fact]
    public async Task Download_retries_and_then_refuses_a_package_that_does_not_match_the_catalog()
    {
        await using var sandbox = await Sandbox.StartAsync();
        var catalog = await new CatalogClient(sandbox.Catalog).FetchAsync();
        // The catalog was fetched before this append, so it still holds the old hash and size, and
        // the server now serves different bytes.
        File.AppendAllText(Path.Combine(sandbox.Data, "files", "soltevex.minimap_2.1.0.wotmod"), "tampered");
        var progress = new Progress();
        using var transfer = new PackageTransfer(sandbox.Store);

        await Assert.ThrowsAsync<InvalidDataException>(() =>
            transfer.DownloadAsync([catalog.Mods.Single(m => m.ModKey == "soltevex.minimap")], progress, default));
        // Only the second and third of three attempts report as retries.
        Assert.Equal(["retry 2/3", "retry 3/3"], progress.Reports.Where(r => r.Status.StartsWith("retry")).Select(r => r.Status));
        // A package that fails its check is expected to leave nothing behind in the downloads
        // folder.
        Assert.Empty(Directory.EnumerateFiles(sandbox.Store.DownloadsPath));
        // Maintenance during a download is not retried as a plain HTTP error.
        File.WriteAllText(Path.Combine(sandbox.Data, "maintenance.on"), "45");
        // Package paths also get 503 while maintenance is on, and the expected result is
        // `MaintenanceException` rather than a retried HTTP error.
        var maintenance = await Assert.ThrowsAsync<MaintenanceException>(() =>
            transfer.DownloadAsync([catalog.Mods.Single(m => m.ModKey == "renmeren.sounds")], progress, default));
        Assert.Equal(45, maintenance.Status.RetryAfterSeconds);
    }

    [Fact]
    public async Task Verification_names_the_mod_whose_installed_file_changed()
    {
        await using var sandbox = await Sandbox.StartAsync();
        var game = sandbox.Client();
        var packages = await sandbox.InstallAsync(game, "soltevex.minimap");
        var installed = Path.Combine(game.PatchPath, "soltevex.minimap_2.1.0.wotmod");
        // Zero bytes of the same length keep the size right, so only the hash check can catch the
        // change.
        File.WriteAllBytes(installed, new byte[new FileInfo(installed).Length]);
        using var transfer = new PackageTransfer(sandbox.Store);

        var error = await Assert.ThrowsAsync<InstalledFileVerificationException>(() =>
            transfer.VerifyInstalledAsync(packages, game.PatchPath, new Progress(), default));
        Assert.Equal(("soltevex.minimap", InstalledFileFailure.HashMismatch), (error.ModKey, error.Failure));
        // With the file gone, the failure is expected to be `Missing` instead of `HashMismatch`.
        File.Delete(installed);
        error = await Assert.ThrowsAsync<InstalledFileVerificationException>(() =>
            transfer.VerifyInstalledAsync(packages, game.PatchPath, new Progress(), default));
        Assert.Equal(InstalledFileFailure.Missing, error.Failure);
    }

    [Fact]
    public async Task Plan_reuses_the_previous_patch_and_the_migration_moves_it_in()
    {
        await using var sandbox = await Sandbox.StartAsync();
        // Crosshair is installed under 1.26.1, then crosshair and minimap are selected for the
        // client at 1.27.0.
        var (old, game, selection, plan) = await PreviousPatchAsync(sandbox, ["renmeren.crosshair"], ["renmeren.crosshair", "soltevex.minimap"]);

        Assert.Equal("1.26.1", plan.PreviousPatchVersion);
        Assert.True(plan.HasPreviousInstallation && plan.HasKnownSizes && plan.HasEnoughSpace);
        Assert.Equal(3, plan.ReusedFiles.Count);
        // Three files from the old patch are reusable: 3000 + 4600 + 3200 = 10800 bytes, where
        // 3200 is the crosshair package size.
        Assert.Equal(3000 + 4600 + 3200, plan.ReusableBytes);
        Assert.Equal(2800, plan.GameRequiredBytes);
        // The required free space is twice the game's need: 2 × 2800 = 5600.
        Assert.Equal(2 * 2800, plan.RequiredFreeBytes);
        plan.CheckSpace();
        // A `with` copy swaps in a single volume on the patch folder's root, with figures that
        // make space run short.
        var full = plan with { Volumes = [new InstallationVolume(DiskSpace.VolumeRoot(game.PatchPath), long.MaxValue / 2, 0)] };
        Assert.False(full.HasEnoughSpace);
        Assert.Equal(long.MaxValue / 2, full.MissingBytes);
        // The exception names the game volume as the one that is short.
        Assert.Equal(StoragePurpose.Game, Assert.Throws<DiskSpaceException>(full.CheckSpace).Purpose);
        // With reuse turned off, the same selection plans no reused files.
        Assert.Empty((await InstallationPlanner.BuildAsync(game, selection, sandbox.Store, false)).ReusedFiles);

        var migration = await PatchMigration.BeginAsync(plan, sandbox.Store, false, true, default);
        await migration.MoveAsync(new Progress(), default);
        // After the move, the old patch folder holds no files.
        Assert.Empty(Directory.EnumerateFiles(old.PatchPath));
        using var transfer = new PackageTransfer(sandbox.Store);
        var download = await transfer.DownloadAsync([selection.Single(m => m.ModKey == "soltevex.minimap")], new Progress(), default);
        // Only the package not in the old patch is downloaded and installed, with nothing to
        // replace and no receipt.
        await transfer.InstallReinstallAsync(download, game.PatchPath, [], new Progress(), default, InstallReceiptMode.None);
        await migration.CommitAsync(default);
        await migration.CompleteAsync(default);
        // Four files: the three reused ones plus the newly installed minimap.
        Assert.Equal(4, Sandbox.Files(game.PatchPath).Length);
        // Completing the migration removes its journal from the store.
        Assert.False(File.Exists(Path.Combine(sandbox.Store.Root, PatchMigration.JournalFilename)));
    }

    [Fact]
    public async Task Interrupted_patch_migration_is_rolled_back_when_the_client_is_chosen_again()
    {
        await using var sandbox = await Sandbox.StartAsync();
        var (old, game, _, plan) = await PreviousPatchAsync(sandbox, ["soltevex.minimap"], ["soltevex.minimap"]);
        var migration = await PatchMigration.BeginAsync(plan, sandbox.Store, false, true, default);
        await migration.MoveAsync(new Progress(), default);

        // The migration was moved but never committed, so recovery is expected to roll it back and
        // return true.
        Assert.True(await PatchMigration.RecoverAsync(game, sandbox.Store));

        // Both moved files are back in the old patch folder, and the new one is empty.
        Assert.Equal(2, Sandbox.Files(old.PatchPath).Length);
        Assert.Empty(Directory.EnumerateFiles(game.PatchPath));
        // A second recovery finds nothing pending and returns false.
        Assert.False(await PatchMigration.RecoverAsync(game, sandbox.Store));
    }

    [Fact]
    public async Task Recovery_rolls_back_a_pending_journal_and_completes_a_committed_one()
    {
        await using var sandbox = await Sandbox.StartAsync();
        var game = sandbox.Client();
        var original = Path.Combine(game.PatchPath, "a_1.wotmod");
        File.WriteAllText(original, "old");
        // Each call makes a fresh, uniquely named temp path inside the patch folder, so the two
        // scenarios don't collide.
        string Staged() { var path = Path.Combine(game.PatchPath, $".renmeren-update-{Guid.NewGuid():N}.tmp"); File.WriteAllText(path, "new"); return path; }
        string Backup() => Path.Combine(game.PatchPath, $".renmeren-old-{Guid.NewGuid():N}.tmp");

        var staged = Staged();
        var backup = Backup();
        // First case: the journal is begun and the original moved aside, but nothing is committed,
        // so recovery puts `a_1.wotmod` back and drops the staged file.
        InstallRecovery.Begin(game.PatchPath, [(original, backup)], [(Path.Combine(game.PatchPath, "a_2.wotmod"), staged)], InstallReceiptMode.Full);
        File.Move(original, backup);
        Assert.True(await InstallRecovery.RecoverAsync(game, sandbox.Store));
        Assert.Equal(["a_1.wotmod"], Sandbox.Files(game.PatchPath));

        staged = Staged();
        backup = Backup();
        var journal = InstallRecovery.Begin(game.PatchPath, [(original, backup)], [(Path.Combine(game.PatchPath, "a_2.wotmod"), staged)], InstallReceiptMode.Full);
        File.Move(original, backup);
        File.Move(staged, Path.Combine(game.PatchPath, "a_2.wotmod"));
        InstallRecovery.MarkCommitted(journal);
        // Once the journal is committed, the synchronous `Recover` on the path alone throws
        // `IOException`, while `RecoverAsync` with the game and store is expected to finish the
        // swap.
        Assert.Throws<IOException>(() => InstallRecovery.Recover(game.PatchPath));
        Assert.True(await InstallRecovery.RecoverAsync(game, sandbox.Store));
        Assert.Equal(["a_2.wotmod"], Sandbox.Files(game.PatchPath));
        // Finishing a committed journal also records the new file in the inventory, relative to
        // the client root.
        Assert.Equal("mods/1.27.0/a_2.wotmod", (await new UninstallInventory(sandbox.Store).LoadAsync())!.Installations.Single().Files.Single().RelativePath);
    }

    [Fact]
    public async Task Failed_install_rolls_back_and_keeps_the_replaced_files()
    {
        await using var sandbox = await Sandbox.StartAsync();
        var game = sandbox.Client();
        var packages = await sandbox.InstallAsync(game, "soltevex.minimap");
        var before = Sandbox.Files(game.PatchPath);
        // Each package's expected hash is replaced, and installing with these copies is expected
        // to fail.
        var broken = packages.Select(p => p with { Mod = p.Mod with { Package = p.Mod.Package! with { Sha256 = new string('0', 64) } } }).ToArray();
        // The scan against the real packages supplies the installed files that the failing install
        // would replace.
        var replaced = (await InstalledUpdate.ScanAsync(game.PatchPath, [.. packages.Select(p => p.Mod.Package!)], default)).Updates;
        using var transfer = new PackageTransfer(sandbox.Store);

        await Assert.ThrowsAsync<IOException>(() =>
            transfer.InstallReinstallAsync(broken, game.PatchPath, replaced, new Progress(), default, InstallReceiptMode.Update));

        // After the failure, the folder listing must match the one taken before, so replaced files
        // are restored.
        Assert.Equal(before, Sandbox.Files(game.PatchPath));
    }

    [Fact]
    public async Task Update_scan_and_on_demand_update_replace_only_the_outdated_mod()
    {
        await using var sandbox = await Sandbox.StartAsync();
        var game = sandbox.Client();
        await sandbox.InstallAsync(game, "renmeren.crosshair", "soltevex.minimap");
        // A file that isn't a package must survive the update untouched.
        File.WriteAllText(Path.Combine(game.PatchPath, "config.json"), "{}");
        // The newer crosshair version is published in the server data, so the next catalog fetch
        // offers it.
        sandbox.Publish("renmeren.crosshair", "1.1.0");
        var catalog = await new CatalogClient(sandbox.Catalog).FetchAsync();
        using var transfer = new PackageTransfer(sandbox.Store);
        var update = new OnDemandUpdate(sandbox.Store, transfer);

        var job = await update.PrepareAsync(game.RootPath, game.PatchPath, catalog, new Progress(), default);
        // Four installed packages are recognized, and `config.json` isn't counted.
        Assert.Equal(4, job.Scan.RecognizedCount);
        Assert.Equal("renmeren.crosshair", job.Scan.Updates.Single().Package.ModKey);
        await update.ApplyAsync(job, new Progress(), default);

        Assert.Equal(["config.json", "poliroid.modslist_1.6.0.wotmod", "renmeren.crosshair_1.1.0.wotmod",
            "renmeren.sounds_1.0.0.wotmod", "soltevex.minimap_2.1.0.wotmod"], Sandbox.Files(game.PatchPath));
        // Rescanning against the same catalog after the update finds nothing left to update.
        Assert.Empty((await InstalledUpdate.ScanAsync(game.PatchPath, catalog.Packages)).Updates);
        Assert.Contains((await new UninstallInventory(sandbox.Store).LoadAsync())!.Installations.Single().Files,
            f => f.RelativePath.EndsWith("renmeren.crosshair_1.1.0.wotmod"));
    }

    [Fact]
    public async Task Update_scan_matches_files_by_name_and_key_and_warns_about_subfolders()
    {
        await using var sandbox = await Sandbox.StartAsync();
        var game = sandbox.Client();
        var catalog = await new CatalogClient(sandbox.Catalog).FetchAsync();
        // A hyphenated name with the sounds key is expected to count as an old copy of that mod.
        File.WriteAllText(Path.Combine(game.PatchPath, "renmeren.sounds-0.9.wotmod"), "old sounds");
        // A longer key that merely starts with a catalog key must not match.
        File.WriteAllText(Path.Combine(game.PatchPath, "renmeren.crosshairs.wotmod"), "someone else's");
        // A dotted key extending crosshair must not be taken as crosshair either.
        File.WriteAllText(Path.Combine(game.PatchPath, "renmeren.crosshair.sounds_1.0.0.wotmod"), "a dotted longer key");
        Directory.CreateDirectory(Path.Combine(game.PatchPath, "nested"));
        // An exact catalog copy placed in a subfolder is what produces the single warning.
        File.Copy(Path.Combine(sandbox.Data, "files", "soltevex.minimap_2.1.0.wotmod"),
            Path.Combine(game.PatchPath, "nested", "soltevex.minimap_2.1.0.wotmod"));

        var scan = await InstalledUpdate.ScanAsync(game.PatchPath, catalog.Packages);
        var misplaced = await InstalledUpdate.ScanAsync(game.PatchPath, catalog.Packages, default, allowMisplaced: true);
        var crosshairOnly = await InstalledUpdate.ScanAsync(game.PatchPath, [.. catalog.Packages.Where(p => p.ModKey == "renmeren.crosshair")]);

        Assert.True(scan.HasMods);
        // Of the three top-level files, only the sounds file is recognized.
        Assert.Equal(1, scan.RecognizedCount);
        Assert.Equal("renmeren.sounds", scan.Updates.Single().Package.ModKey);
        Assert.Single(scan.Warnings);
        // Allowing misplaced files counts the nested copy too (1 + 1 = 2) and drops the warning.
        Assert.Equal(2, misplaced.RecognizedCount);
        Assert.Empty(misplaced.Warnings);
        // An exact catalog copy outside the patch folder itself is still to be replaced.
        Assert.Contains(misplaced.Updates, u => u.Package.ModKey == "soltevex.minimap");
        // A catalog holding only crosshair recognizes nothing, since none of the files match that
        // key.
        Assert.Equal(0, crosshairOnly.RecognizedCount);
        Assert.True(InstalledUpdate.HasPackages(game.PatchPath));
        Assert.False(InstalledUpdate.HasPackages(Path.Combine(game.RootPath, "replays")));
    }

    [Fact]
    public async Task Cleanup_empties_the_chosen_folders_and_deletes_logs()
    {
        await using var sandbox = await Sandbox.StartAsync();
        // Two patch folders under the same client, with 1.27.0 expected as the current patch.
        sandbox.Client("client", "1.26.1");
        var game = sandbox.Client("client", "1.27.0");
        File.WriteAllText(Path.Combine(game.RootPath, "mods", "1.26.1", "old.wotmod"), "old");
        File.WriteAllText(Path.Combine(game.PatchPath, "current.wotmod"), "current");
        Directory.CreateDirectory(Path.Combine(game.RootPath, "logs"));
        File.WriteAllText(Path.Combine(game.RootPath, "logs", "wot.log"), "log");
        // Replay bytes are expected to be 1500 before cleanup and 0 after it.
        Assert.Equal(1500, await GameCleanup.ScanReplayBytesAsync(game));
        var cleanup = new GameCleanup(Path.Combine(sandbox.Root, "appdata"));

        var result = await cleanup.ExecuteAsync(cleanup.Prepare(game, new CleanupOptions(true, true, true, true)));

        // The old and current packages and the log account for three of the five deleted files.
        Assert.Equal(5, result.DeletedFiles);
        Assert.Empty(Directory.EnumerateFiles(game.RootPath, "*", SearchOption.AllDirectories)
            .Where(f => f.EndsWith(".log") || f.EndsWith(".wotmod") || f.EndsWith(".mtreplay")));
        // The patch folder is emptied but kept.
        Assert.True(Directory.Exists(game.PatchPath));
        Assert.Equal(0, await GameCleanup.ScanReplayBytesAsync(game));
    }

    [Fact]
    public async Task Cleanup_refuses_a_target_that_holds_another_client_or_the_store()
    {
        await using var sandbox = await Sandbox.StartAsync();
        var game = sandbox.Client();
        // A second client sits inside the first client's replays folder, so cleaning with only the
        // last option set must be refused.
        sandbox.Client(Path.Combine("client", "replays", "nested"));
        var store = Path.Combine(sandbox.Root, "appdata", "Wargaming.net", "Soltevex");

        Assert.Throws<GameInstallationException>(() => new GameCleanup(Path.Combine(sandbox.Root, "appdata"))
            .Prepare(game, new CleanupOptions(false, false, false, true)));
        // A target inside the store is refused.
        Assert.Throws<GameInstallationException>(() => GamePathSafety.RejectOverlap(Path.Combine(store, "Modpack"), store));
        // A game root apart from the store passes without throwing.
        GamePathSafety.RejectOverlap(game.RootPath, store);
    }

    [Fact]
    public async Task Media_cache_revalidates_with_a_conditional_request()
    {
        await using var sandbox = await Sandbox.StartAsync();
        var asset = new MediaAsset(new Uri(sandbox.Catalog, "/media/crosshair-1.png").AbsoluteUri);
        var statuses = new List<HttpStatusCode>();
        using var http = new HttpClient(new Recorder(statuses));
        var root = Path.Combine(sandbox.Root, "media");

        // Two rounds, each with a new cache on the same root, so the second round has to
        // revalidate what the first one stored.
        foreach (var _ in new[] { 1, 2 })
        {
            using var cache = new PersistentMediaCache(root, http);
            await cache.ConfigureAsync([asset]);
            // The asset is 460 bytes, which is within the 4096 limit.
            Assert.Equal(460, (await cache.GetAsync(asset, 4096)).Length);
        }

        // The server's static files honour conditional requests, so the second round gets 304
        // rather than the body again.
        Assert.Equal([HttpStatusCode.OK, HttpStatusCode.NotModified], statuses);
        using var small = new PersistentMediaCache(Path.Combine(sandbox.Root, "other"), http);
        await small.ConfigureAsync([asset]);
        // A fresh root forces a download, and the 460-byte asset over a 100-byte limit is expected
        // to be rejected.
        await Assert.ThrowsAsync<InvalidDataException>(() => small.GetAsync(asset, 100));
    }

    [Fact]
    public async Task Selection_store_saves_atomically_and_reads_back()
    {
        await using var sandbox = await Sandbox.StartAsync();
        // An empty store loads as null rather than as an empty selection.
        Assert.Null(await sandbox.Store.LoadAsync());
        var now = DateTimeOffset.UtcNow;

        await sandbox.Store.SaveAsync(["a", "b"], "/games/wot", now);

        var saved = await sandbox.Store.LoadAsync();
        Assert.Equal(["a", "b"], saved!.SelectedModIds);
        Assert.True(saved.HasSelection);
        Assert.Equal(("/games/wot", now), (saved.LastTargetPath, saved.InstalledAt));
        // Only `selection.json` remains, so an atomic save is expected to leave no temp file
        // behind.
        Assert.Equal(["selection.json"], Sandbox.Files(sandbox.Store.Root));
        // Truncated JSON is expected to raise `InvalidDataException`, not return null.
        File.WriteAllText(Path.Combine(sandbox.Store.Root, "selection.json"), "{");
        await Assert.ThrowsAsync<InvalidDataException>(() => sandbox.Store.LoadAsync());
    }

    [Fact]
    public void Patch_versions_compare_number_by_number()
    {
        var comparer = PatchVersionComparer.Instance;
        // 9 < 10 numerically, although "1.9.0" sorts after "1.10.0" as text.
        Assert.True(comparer.Compare("1.9.0", "1.10.0") < 0);
        // Missing trailing parts count as zero, and leading zeros are ignored.
        Assert.Equal(0, comparer.Compare("1.15", "1.15.0"));
        Assert.Equal(0, comparer.Compare("01.2", "1.2"));
        // Null sorts before any version.
        Assert.True(comparer.Compare(null, "0") < 0);
    }

    /// <summary>Installs into patch 1.26.1, then the client moves on to 1.27.0 and the selection is planned with reuse.</summary>
    private static async Task<(GameInstallation Old, GameInstallation Game, IReadOnlyList<CatalogMod> Selection, InstallationPlan Plan)>
        PreviousPatchAsync(Sandbox sandbox, string[] installed, string[] selected)
    {
        var old = sandbox.Client("client", "1.26.1");
        await sandbox.InstallAsync(old, installed);
        // Calling `Client` again with the same name adds the 1.27.0 folder to the same client,
        // which becomes its current patch.
        var game = sandbox.Client("client", "1.27.0");
        // Dependencies are resolved first, so the plan covers the full set that would be
        // installed.
        var selection = DependencyResolver.ResolveForInstaller(await new CatalogClient(sandbox.Catalog).FetchAsync(), selected);
        return (old, game, selection, await InstallationPlanner.BuildAsync(game, selection, sandbox.Store, true));
    }

    /// <summary>
    /// Records each response's status code in order, and those codes are the only way the media
    /// cache test can see its conditional request.
    /// </summary>
    private sealed class Recorder(List<HttpStatusCode> statuses) : DelegatingHandler(new HttpClientHandler())
    {
        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
        {
            var response = await base.SendAsync(request, ct);
            statuses.Add(response.StatusCode);
            return response;
        }
    }
}
