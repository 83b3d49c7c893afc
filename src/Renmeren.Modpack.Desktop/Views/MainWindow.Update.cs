/*
 * Runs the main window's mod update flow: it checks installed mods against the latest catalog,
 * starts an update transfer, and retries after installed files fail verification. The check reads
 * maintenance status and the catalog, inspects the game folder and scans the patch folder, then
 * stores the result in _updateScan. Starting the update repeats that work and compares the new
 * scan with the stored one, so installation proceeds only if the update list is unchanged. The
 * transfer downloads, checks the folder and installed mods again, reinstalls and verifies. The
 * fields _game, _target, _catalog, _updateScan, _verificationRetry and the cancellation sources
 * carry state between these steps.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Animation;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using Renmeren.Modpack.Core;
using Renmeren.Modpack.Desktop.Services;

namespace Renmeren.Modpack.Desktop.Views;

public partial class MainWindow:Window
{
 /// <summary>
 /// Read failures count as "has packages", so an unreadable folder is treated as one that may hold
 /// patch mods, not as an empty one; only IOException and UnauthorizedAccessException are caught.
 /// </summary>
 private static bool HasPatchMods(string path){try{return InstalledUpdate.HasPackages(path);}catch(IOException){return true;}catch(UnauthorizedAccessException){return true;}}
 /// <summary>
 /// With current true, the status becomes the compact success badge with a fixed title, and message
 /// is not displayed because the compact layout shows only the title. Otherwise the border's frame
 /// and background are removed and message is shown as centred muted text.
 /// </summary>
 private static void SetUpdateCheckStatus(Border view,string message,bool current=false)
 {
  if(current)SetSuccessStatus(view,"Усі моди актуальні — нових версій немає.",message,true);
  else{view.Padding=new Thickness(0);view.CornerRadius=new CornerRadius(9);view.Background=Brushes.Transparent;view.BorderBrush=Brushes.Transparent;view.BorderThickness=new Thickness(0);var text=Text(message,14,false);text.TextAlignment=TextAlignment.Center;text.Classes.Add("muted");view.Child=text;}
 }
 /// <summary>
 /// Puts a check-mark badge in column 0 and the text in column 1. The compact layout shows only a
 /// single-line title next to a smaller badge, and the full layout stacks the title above the muted
 /// message.
 /// </summary>
 private static void SetSuccessStatus(Border view,string titleText,string message,bool compact=false)
 {
  view.Padding=compact?new Thickness(12,8):new Thickness(14);view.CornerRadius=new CornerRadius(9);view.Background=Brush.Parse("#183D3545");view.BorderBrush=Brush.Parse("#4161D5A3");view.BorderThickness=new Thickness(1);
  var grid=new Grid{ColumnDefinitions=new("Auto,*"),ColumnSpacing=12};
  var mark=new Avalonia.Controls.Shapes.Path{Data=Geometry.Parse("M5 12L10 17L19 7"),Stroke=Brush.Parse("#61D5A3"),StrokeThickness=2.2,StrokeLineCap=PenLineCap.Round,StrokeJoin=PenLineJoin.Round,Width=24,Height=24,Stretch=Stretch.None,IsHitTestVisible=false};
  // A corner radius of 18 is half the 36-pixel size, which makes the full-size badge a circle.
  grid.Children.Add(new Border{Width=compact?28:36,Height=compact?28:36,CornerRadius=new CornerRadius(18),Background=Brush.Parse("#2461D5A3"),Child=mark,VerticalAlignment=VerticalAlignment.Center});
  if(compact)
  {
   var title=Text(titleText,14,true);title.VerticalAlignment=VerticalAlignment.Center;title.TextWrapping=TextWrapping.NoWrap;title.Foreground=Brush.Parse("#61D5A3");
   Grid.SetColumn(title,1);grid.Children.Add(title);view.Child=grid;
   return;
  }
  var panel=new StackPanel{Spacing=4};var heading=Text(titleText,15,true);heading.Foreground=Brush.Parse("#61D5A3");panel.Children.Add(heading);var body=Text(message,13,false);body.Classes.Add("muted");panel.Children.Add(body);Grid.SetColumn(panel,1);
  grid.Children.Add(panel);view.Child=grid;
 }
 private async Task CheckInstalledUpdatesAsync(Button button,Border status)
 {
  if(_game==null)return;
  // Cancelling the previous check first means only the newest check can publish results. The
  // linked source also cancels when the window lifetime token does, and the using disposes it when
  // the method exits.
  _updateCheck?.Cancel();using var request=CancellationTokenSource.CreateLinkedTokenSource(_lifetime.Token);_updateCheck=request;
  // The root is captured so that after each await the code can tell whether the user switched game
  // while the check was running.
  var root=_game.RootPath; status.IsVisible=true; button.IsEnabled=false; SetUpdateCheckStatus(status,"Перевіряємо оновлення…");Notice(null,false);
  try
  {
   var maintenance=await _catalogClient.FetchMaintenanceAsync(request.Token);
   // Active maintenance is turned into an exception so it takes the same error path as any other
   // failure, which shows the retry message and the exception text.
   if(maintenance.Active)throw new MaintenanceException(maintenance);
   var latest=await _catalogClient.FetchAsync(request.Token);
   // The installation is re-read from disk and RecoverPatchAsync runs before the patch folder is
   // scanned.
   var game=GameInstallationService.Inspect(root,true);await RecoverPatchAsync(game,request.Token);
   var scan=await InstalledUpdate.ScanAsync(game.PatchPath,latest.Packages,request.Token,false);
   // Results are dropped if this check was cancelled or the selected game root changed during the
   // awaits.
   if(request.IsCancellationRequested||_game?.RootPath!=root)return;
   await _media.UpdateCatalogAsync(latest,request.Token);if(request.IsCancellationRequested||_game?.RootPath!=root)return;
   // Shared state is replaced only after both guards pass, so an outdated check never overwrites a
   // newer selection.
   _game=game;_target=game.PatchPath;_catalog=latest;ShowFooter();
   _updateScan=scan;
   // With no updates: any warnings give the muted "some files could not be checked" text; zero
   // recognized mods gives "not found"; only zero warnings with at least one recognized mod gives
   // the green compact badge. Any update switches to the mods page in update mode.
   if(scan.Updates.Count==0)SetUpdateCheckStatus(status,scan.Warnings.Count>0?"Перевірку завершено. Частину файлів не вдалося перевірити.":scan.RecognizedCount==0?"Моди Renmeren Modpack не знайдено.":"Нових версій немає.",scan.Warnings.Count==0&&scan.RecognizedCount>0);
   else {_updateMode=true;ShowModsPage();}
   if(scan.Warnings.Count>0)Notice(string.Join("\n",scan.Warnings));
  }catch(OperationCanceledException) when(request.IsCancellationRequested){return;}catch(Exception ex){InstallerLog.Error("update-check",ex);if(!request.IsCancellationRequested){SetUpdateCheckStatus(status,"Не вдалося перевірити оновлення. Повторіть спробу.");Notice(ex.Message,ex is RunningGameException);}}
  // The finished source is disposed and cleared if still current, so no later cancel reaches it.
  finally{if(!request.IsCancellationRequested)button.IsEnabled=true;if(ReferenceEquals(_updateCheck,request))_updateCheck=null;}
 }
 /// <summary>
 /// Each update reuses the catalog mod with the same key but swaps in the scanned package. A
 /// package with no catalog mod becomes a new entry with role "dependency". _catalog must already
 /// be set.
 /// </summary>
 private IReadOnlyList<CatalogMod> UpdateMods(InstalledUpdateScan scan)=>scan.Updates.Select(item=>_catalog!.Mods.FirstOrDefault(mod=>mod.ModKey==item.Package.ModKey) is {} mod?mod with{Package=item.Package}:new CatalogMod{ModKey=item.Package.ModKey,Name=item.Package.Name,Role="dependency",Availability="active",Package=item.Package}).ToArray();
 /// <summary>
 /// Updates are sorted by key and each becomes one line of key, version, hash, URL and sorted
 /// installed paths, so scan order does not matter. For example, updates B then A give the line for
 /// A followed by the line for B, and no updates give an empty string.
 /// </summary>
 private static string UpdateSignature(InstalledUpdateScan scan)=>string.Join("\n",scan.Updates.OrderBy(item=>item.Package.ModKey).Select(item=>$"{item.Package.ModKey}|{item.Package.Version}|{item.Package.Sha256}|{item.Package.DownloadUrl}|{string.Join(';',item.InstalledPaths.Order())}"));
 private async Task BeginUpdateTransferAsync()
 {
  // _updateStarting and an unfinished _transferTask block a second start. expected is the scan the
  // user was shown, and it is compared after rescanning.
  if(_catalog==null||_game==null||_updateScan==null||_updateStarting|| _transferTask is{IsCompleted:false}) return;_updateStarting=true;var root=_game.RootPath;var expected=_updateScan;
  using var request=CancellationTokenSource.CreateLinkedTokenSource(_lifetime.Token);
  // The source is published in _updateStartCheck and is cleared in finally only if it is still the
  // same instance.
  _updateStartCheck=request;if(_continue!=null)_continue.IsEnabled=false;
  try
  {
   var maintenance=await _catalogClient.FetchMaintenanceAsync(request.Token);
   if(maintenance.Active)throw new MaintenanceException(maintenance);
   var latest=await _catalogClient.FetchAsync(request.Token);request.Token.ThrowIfCancellationRequested();
   if(_game?.RootPath!=root) return;
   // If the game is running, CheckNotRunning throws, and the catch passes Notice a flag for
   // RunningGameException.
   _game=GameInstallationService.Inspect(root,true);GameInstallationService.CheckNotRunning(_game);
   _target=await TargetFolderValidator.ValidateAsync(_game.PatchPath,request.Token);
   var scan=await InstalledUpdate.ScanAsync(_target,latest.Packages,request.Token,false);request.Token.ThrowIfCancellationRequested();
   // Any difference in versions, hashes, URLs or installed paths since the user reviewed the list
   // counts as a change.
   var changed=UpdateSignature(scan)!=UpdateSignature(expected);
   await _media.UpdateCatalogAsync(latest,request.Token);
   _catalog=latest;_updateScan=scan;ShowFooter();
   // On a change nothing is installed by this click: an empty list resets the choice and returns
   // to the folder page, and a non-empty list is shown again for review.
   if(changed)
   {if(scan.Updates.Count==0){ResetUpdateChoice();ShowFolderPage();Notice("Стан модів змінився. Перевірте оновлення повторно.");}else{ShowModsPage();Notice("Список оновлень змінився. Перегляньте його й натисніть «Оновити».");}return;}
   // The plan is the scanned updates plus the required services added by DependencyResolver; an
   // empty plan ends here without a transfer.
   var plan=DependencyResolver.WithRequiredServices(latest,UpdateMods(scan));
   if(plan.Count==0) return;
   // This PackageTransfer only validates the reinstall destination and is disposed at once; the
   // actual transfer creates its own.
   using(var transfer=new PackageTransfer(_store))
    transfer.ValidateReinstallDestination(plan,_target,await ReinstallCandidatesAsync(plan,request.Token));
   _transferCancellation?.Dispose();_transferCancellation=CancellationTokenSource.CreateLinkedTokenSource(_lifetime.Token);
   // The transfer is awaited, so _updateStarting stays true and the continue button stays disabled
   // until it finishes.
   ShowTransferPage(plan);_transferTask=RunUpdateTransferAsync(plan,scan,_transferCancellation.Token);await _transferTask;
  }catch(OperationCanceledException) when(request.IsCancellationRequested){return;}catch(Exception ex){InstallerLog.Error("update-preflight",ex);SetTransferBusy(false);if(!_closing)Notice(ex.Message,ex is RunningGameException);}
  finally{if(ReferenceEquals(_updateStartCheck,request))_updateStartCheck=null;_updateStarting=false;if(_continue!=null)_continue.IsEnabled=true;}
 }
 private async Task RunUpdateTransferAsync(IReadOnlyList<CatalogMod> plan,InstalledUpdateScan scan,CancellationToken token)
 {
  try
  {
   using var transfer=new PackageTransfer(_store);var progress=new Progress<TransferProgress>(UpdateTransferProgress);
   InstallerLog.Info("update","Operation started");
   // After downloading, the patch path and installed mods are checked again, because the game
   // folder could change while files were downloading.
   var packages=await transfer.DownloadAsync(plan,progress,token);token.ThrowIfCancellationRequested();
   var fresh=GameInstallationService.Inspect(_game!.RootPath,true);
   if(!string.Equals(fresh.PatchPath,_target,StringComparison.OrdinalIgnoreCase))throw new IOException("Папка поточного патча змінилася. Повторіть перевірку.");
   GameInstallationService.CheckNotRunning(fresh);
   // The rescan uses the packages from _catalog, which was set to the latest catalog before the
   // transfer began, and its signature must equal the one of the scan the plan came from.
   if(UpdateSignature(await InstalledUpdate.ScanAsync(_target,_catalog!.Packages,token,false))!=UpdateSignature(scan))throw new IOException("Установлені моди змінилися під час завантаження. Повторіть перевірку.");
   _transferPhase="install";_transferTitle!.Text="Оновлення модів";
   _transferMessage!.Text="Замінюємо лише попередні файли модів зі списку.";
   // Row progress is reset so the install phase starts its bars from zero.
   foreach(var row in _transferRows.Values){row.Bytes=0;row.Done=false;row.Bar.IsIndeterminate=false;row.Bar.Value=0;row.Percent.Text="0%";row.Status.Text="Очікування…";}
   _transferTotal!.Value=0;_transferPercent!.Text="0%";
   // Update mode keeps copies only of mod files, so other files and settings in the folder stay
   // as they are.
   await transfer.InstallReinstallAsync(packages,_target,await ReinstallCandidatesAsync(plan,token),progress,token,InstallReceiptMode.Update);
   // Verification runs before the receipt is recorded; a receipt warning is shown only after the
   // success message.
   await VerifyInstalledTransferAsync(transfer,packages,token);
   var receiptWarning=await RecordInstalledPackagesAsync(packages,true);
   FinishTransfer("Моди оновлено. Інші файли та налаштування збережено.",true);
   if(receiptWarning!=null)Notice(receiptWarning);
  }catch(OperationCanceledException) when(token.IsCancellationRequested)
  {FinishTransfer("Оновлення скасовано. Завантажені файли збережено для повторної спроби.",false);}
  catch(Exception ex){InstallerLog.Error("update-install",ex);FinishTransfer(ex.Message,false,ex is RunningGameException);}
 }
 /// <summary>
 /// _verificationRetry is set before verifying and cleared only on success, so a failed
 /// verification leaves the mods, root, target, mode and catalog version for RetryTransferAsync.
 /// </summary>
 private async Task VerifyInstalledTransferAsync(PackageTransfer transfer,IReadOnlyList<PreparedPackage> packages,CancellationToken token)
 {
  _verificationRetry=new([.. packages.Select(p=>p.Mod)],_game!.RootPath,_target,_updateMode,_catalog!.CatalogVersion);
  _transferPhase="verify-installed";_transferTitle!.Text="Перевірка встановлених файлів";
  _transferMessage!.Text="Перевіряємо наявність, розмір і цілісність файлів.";
  foreach(var row in _transferRows.Values){
   row.Done=false;row.Bytes=0;row.Bar.IsIndeterminate=false;row.Bar.Value=0;row.Percent.Text="0%";row.Status.Text="Очікування перевірки…";row.Status.Foreground=Brush.Parse("#ACBED1");
  }
  _transferTotal!.Value=0;_transferPercent!.Text="0%";
  try{
   await transfer.VerifyInstalledAsync(packages,_target,new Progress<TransferProgress>(UpdateTransferProgress),token);
  }catch(InstalledFileVerificationException ex){
   // Only the failing mod's row is marked, and the exception is rethrown so the caller's catch
   // finishes the transfer with its message.
   if(_transferRows.TryGetValue(ex.ModKey,out var row)){
    row.Done=false;row.Bytes=0;row.Bar.Value=0;row.Percent.Text="—";row.Status.Text="Помилка перевірки";row.Status.Foreground=Brush.Parse("#DFBF87");
   }
   throw;
  }
  _verificationRetry=null;
 }
 /// <summary>
 /// A release matches only if all six fields are equal; a missing current package never matches.
 /// </summary>
 private static bool SameVerifiedRelease(CatalogPackage original,CatalogPackage? current)=>
  current!=null&&original.ModKey==current.ModKey&&original.Version==current.Version&&original.Filename==current.Filename&&
  original.DownloadUrl==current.DownloadUrl&&original.Size==current.Size&&original.Sha256==current.Sha256;
 /// <summary>
 /// A pending verification retry takes priority, then update mode, then a normal install.
 /// </summary>
 private Task RetryTransferAsync()=>_verificationRetry is {} retry?BeginVerificationRetryAsync(retry):_updateMode?BeginUpdateTransferAsync():BeginTransferAsync();
 private async Task BeginVerificationRetryAsync(VerificationRetry retry)
 {
  // Does nothing while a transfer is running or marked busy.
  if(_transferTask is{IsCompleted:false}||_transferBusy)return;
  _transferCancellation?.Dispose();_transferCancellation=CancellationTokenSource.CreateLinkedTokenSource(_lifetime.Token);
  var token=_transferCancellation.Token;SetTransferBusy(true);_transferTask=RunVerificationRetryAsync(retry,token);await _transferTask;
 }
 private async Task RunVerificationRetryAsync(VerificationRetry retry,CancellationToken token)
 {
  try
  {
   var maintenance=await _catalogClient.FetchMaintenanceAsync(token);
   if(maintenance.Active)throw new MaintenanceException(maintenance);
   var latest=await _catalogClient.FetchAsync(token);
   // A different catalog version, or any planned mod whose package differs in any checked field,
   // blocks the retry. For example, the same version with a new hash for one mod blocks it.
   if(latest.CatalogVersion!=retry.CatalogVersion||retry.Plan.Any(m=>!SameVerifiedRelease(m.Package,latest.Packages.SingleOrDefault(p=>p.ModKey==m.ModKey))))
   {
    _verificationRetryBlocked=true;
    throw new IOException("Каталог змінився. Поверніться назад та перевірте список модів перед повторним встановленням.");
   }
   var game=GameInstallationService.Inspect(retry.Root,true);
   if(!string.Equals(game.PatchPath,retry.Target,StringComparison.OrdinalIgnoreCase))
   {_verificationRetryBlocked=true;throw new IOException("Папка поточного патча змінилася. Поверніться до вибору клієнта.");}
   GameInstallationService.CheckNotRunning(game);
   await TargetFolderValidator.ValidateAsync(game.PatchPath,token);
   // State is restored from the retry only after the catalog, folder and running-game checks pass.
   _game=game;_target=game.PatchPath;_updateMode=retry.Update;_catalog=latest;
   ShowTransferPage(retry.Plan);_verificationRetry=retry;
   using var transfer=new PackageTransfer(_store);var progress=new Progress<TransferProgress>(UpdateTransferProgress);
   var packages=await transfer.DownloadAsync(retry.Plan,progress,token);
   // The folder is inspected again after downloading, for the same reason as in
   // RunUpdateTransferAsync.
   game=GameInstallationService.Inspect(retry.Root,true);
   if(!string.Equals(game.PatchPath,retry.Target,StringComparison.OrdinalIgnoreCase))
   {_verificationRetryBlocked=true;throw new IOException("Папка поточного патча змінилася. Поверніться до вибору клієнта.");}
   GameInstallationService.CheckNotRunning(game);
   // Only packages whose file already exists in the target count as replacements, each paired with
   // that single path.
   var replacements=packages.Where(p=>File.Exists(Path.Combine(_target,p.Filename)))
    .Select(p=>new InstalledUpdateItem(p.Mod.Package,[Path.Combine(_target,p.Filename)])).ToArray();
   _transferPhase="install";_transferTitle!.Text="Повторне встановлення модів";
   _transferMessage!.Text="Повторно встановлюємо файли без очищення папок.";
   foreach(var row in _transferRows.Values){row.Done=false;row.Bytes=0;row.Bar.Value=0;row.Percent.Text="0%";row.Status.Text="Очікування…";}
   _transferTotal!.Value=0;_transferPercent!.Text="0%";
   // If a recovery journal is present, the committed install is repaired; otherwise files are
   // reinstalled with the update or full receipt mode taken from the retry.
   if(File.Exists(Path.Combine(_target,InstallRecovery.JournalFilename)))
    await transfer.RepairCommittedAsync(packages,_target,progress,token);
   else
    await transfer.InstallReinstallAsync(packages,_target,replacements,progress,token,retry.Update?InstallReceiptMode.Update:InstallReceiptMode.Full);
   await VerifyInstalledTransferAsync(transfer,packages,token);
   // Update retries finish like a normal update, and full installs finish through
   // CompleteInstalledTransferAsync.
   if(retry.Update)
   {
    var receiptWarning=await RecordInstalledPackagesAsync(packages,true);
    FinishTransfer("Моди оновлено. Інші файли та налаштування збережено.",true);
    if(receiptWarning!=null)Notice(receiptWarning);
   }
   else await CompleteInstalledTransferAsync(retry.Plan,packages);
  }
  catch(OperationCanceledException) when(token.IsCancellationRequested)
  {FinishTransfer("Операцію скасовано. Завантажені файли збережено для повторної спроби.",false);}
  catch(Exception ex){InstallerLog.Error("verification-retry",ex);FinishTransfer(ex.Message,false,ex is RunningGameException);}
 }
}
