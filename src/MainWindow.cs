/*
 * Builds and drives the sync assistant's single window. The constructor lays out a six-row grid,
 * loads Preferences through LocalStore, creates the SyncEngine and AccountLogin, and wires all
 * events. After the window opens, a five-second DispatcherTimer calls Tick, which runs engine.Tick
 * and, at most once every twelve hours, Update. The working flag is shared by Install, Tick and
 * Update, so only one of them runs at a time. requiredUpdateOpen pauses Tick while the
 * required-update dialog is shown, and the closing token stops later dialogs, status text and
 * timer restarts once the window has closed.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;

namespace GarsaNia;

sealed class MainWindow : Window {
    /// <summary>
    /// Creates a wrapping label, 14 points unless a size is given.
    /// </summary>
    static TextBlock Text(string value, int size = 14) => new() { Text = value, FontSize = size, TextWrapping = TextWrapping.Wrap };
    /// <summary>
    /// The action runs on every Click, and the sender and event arguments are ignored.
    /// </summary>
    static Button Button(string title, Action action) {
        Button button = new() { Content = title, Padding = new Thickness(16, 9) };
        button.Click += (_, _) => action();
        return button;
    }
    readonly TextBlock status = new() { FontSize = 22, TextWrapping = TextWrapping.Wrap };
    readonly TextBlock metrics = new() { Foreground = Brushes.MediumAquamarine };
    readonly TextBlock folderInfo = new() { TextWrapping = TextWrapping.Wrap };
    readonly StackPanel records = new() { Spacing = 3 };
    readonly ComboBox folders = new() { HorizontalAlignment = HorizontalAlignment.Stretch };
    /// <summary>
    /// Kept as fields because Tick, Login and Update change their Content after construction.
    /// </summary>
    readonly Button login = new() { Content = "登录", Padding = new Thickness(16, 9) };
    readonly Button update = new() { Content = "检查更新", Padding = new Thickness(16, 9) };
    readonly CheckBox autoUpdate = new() { Content = "自动更新", VerticalAlignment = VerticalAlignment.Center };
    /// <summary>
    /// Cancelled in the Closed handler and passed to account.Login. It is checked so that nothing
    /// is applied or shown after the window has gone.
    /// </summary>
    readonly CancellationTokenSource closing = new();
    AccountLogin account = null!;
    bool loggingIn;
    /// <summary>
    /// Starts at DateTime.MinValue, so the first Tick always runs an update check.
    /// </summary>
    DateTime nextUpdate;
    /// <summary>
    /// True while the required-update dialog is open; Tick returns early during that time.
    /// </summary>
    bool requiredUpdateOpen;
    /// <summary>
    /// Started only from the Opened handler, and never in preview mode.
    /// </summary>
    readonly Avalonia.Threading.DispatcherTimer timer = new() { Interval = TimeSpan.FromSeconds(5) };
    Preferences settings = new();
    SyncEngine engine = null!;
    /// <summary>
    /// Set by Install, Tick and Update, which each return immediately when another one holds it.
    /// </summary>
    bool working;
    public MainWindow() {
        Title = "咕咕赚钱助手同步器 · Mac 测试版";
        Width = 1120; Height = 780; MinWidth = 760; MinHeight = 540;
        Background = new SolidColorBrush(Color.Parse("#101219"));
        // The rows are header, folder panel, status, guide, record list and version bar. Only the
        // record list (*) stretches.
        var root = new Grid { Margin = new Thickness(24), RowDefinitions = new RowDefinitions("Auto,Auto,Auto,Auto,*,Auto") };
        Content = root;

        var top = new DockPanel { Margin = new Thickness(0, 0, 0, 20) };
        var website = Button("打开咕咕交易所网站", async () => await OpenWebsite());
        DockPanel.SetDock(website, Dock.Right);
        top.Children.Add(website);

        login.Margin = new Thickness(0, 0, 12, 0);
        DockPanel.SetDock(login, Dock.Right);
        top.Children.Add(login);
        ToolTip.SetTip(login, "登录咕咕账户获得更多权益");
        login.Click += async (_, _) => await Login();
        var brand = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 14 };
        // The asset stream is disposed right after the Bitmap is created from it.
        using (var icon = Assets.Open("meltato.png")) brand.Children.Add(new Image { Source = new Bitmap(icon), Width = 64, Height = 64 });
        var titles = new StackPanel { Spacing = 5 };
        titles.Children.Add(Text("咕咕赚钱助手同步器", 30));
        brand.Children.Add(titles);
        top.Children.Add(brand);
        root.Children.Add(top);

        var folder = new StackPanel { Spacing = 9 };
        Grid.SetRow(folder, 1);
        root.Children.Add(folder);
        folder.Children.Add(Text("游戏目录", 14));
        folder.Children.Add(folders);
        var actions = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 10 };
        actions.Children.Add(Button("选择游戏目录", async () => await SelectFolder()));
        actions.Children.Add(Button("安装 / 更新插件", async () => await Install()));
        // Without an engine, Retry is skipped and Tick returns at once.
        actions.Children.Add(Button("重试待上传", async () => { engine?.Retry(); await Tick(); }));
        folder.Children.Add(actions);
        folder.Children.Add(folderInfo);
        folder.Children.Add(Text("公共拍卖行情自动上传；私人账本、现金及背包库存不上传。", 14));

        var progress = new StackPanel { Spacing = 8, Margin = new Thickness(0, 20, 0, 12) };
        progress.Children.Add(status);
        progress.Children.Add(metrics);
        Grid.SetRow(progress, 2);
        root.Children.Add(progress);
        var guide = Text("① 游戏内扫描拍卖行  →  ② 重载插件或退出游戏保存数据  →  ③ 保持助手运行，自动上传\n助手也会下载当前市场相关物品的最近48小时小时线与30天日线，写入插件后 /reload 生效。历史到期清理，扫描确认收录后删除本地副本。\n同步计时从助手首次发现数据开始，不含扫描后等待重载。交易账本和个人执行计划仅保存在本机，不上传。", 14);
        guide.Margin = new Thickness(0, 0, 0, 12);
        Grid.SetRow(guide, 3);
        root.Children.Add(guide);
        var scroll = new ScrollViewer { Content = records };
        Grid.SetRow(scroll, 4);
        root.Children.Add(scroll);
        var versionBar = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 16, Margin = new Thickness(0, 12, 0, 0) };
        versionBar.Children.Add(Text($"Apple 芯片 · {SoftwareUpdate.VersionNumber} · 测试版", 14));
        versionBar.Children.Add(update);
        update.Click += async (_, _) => await Update(true);
        ToolTip.SetTip(update, "检查同步器和插件更新");
        versionBar.Children.Add(autoUpdate);
        versionBar.Children.Add(Button("打开日志目录", () => {
            Links.Open(LocalStore.Root);
        }));
        Grid.SetRow(versionBar, 5);
        root.Children.Add(versionBar);

        try {
            settings = LocalStore.Load();
            // Consent flags are forced on and saved before the folder scan runs.
            settings.Consent = true;
            settings.ConsentReviewed = true;
            LocalStore.Save(settings);
            // Games.Find receives the saved folders and its result replaces them.
            settings.GameFolders = [.. Games.Find(settings.GameFolders)];
            engine = new SyncEngine(settings);
            // Engine notifications are posted to the UI thread before any control is touched.
            engine.Changed += () => Avalonia.Threading.Dispatcher.UIThread.Post(() => Render());
            engine.UpdateRequired += requirement => Avalonia.Threading.Dispatcher.UIThread.Post(() => ShowRequiredUpdate(requirement));
            folders.ItemsSource = settings.GameFolders;
            folders.SelectedItem = Games.DefaultFolder(settings.GameFolders, settings.PreferredGameFolder);
            status.Text = "请选择游戏目录，保持助手运行以自动同步行情";
        } catch (Exception ex) { status.Text = "无法读取配置，请保留数据并联系维护者：" + ex.Message; }
        // Created even when loading failed. In that case it uses the default Preferences and
        // engine stays null, so Render and Tick do nothing, and sign-in and the saves below are
        // skipped so that the unreadable settings are kept.
        account = new AccountLogin(settings);
        autoUpdate.IsChecked = settings.AutoUpdate;
        // A null IsChecked counts as off.
        autoUpdate.IsCheckedChanged += (_, _) => { settings.AutoUpdate = autoUpdate.IsChecked == true; if (engine is not null) LocalStore.Save(settings); };
        // Render runs even when no string is selected, so the folder line falls back to its
        // prompt.
        folders.SelectionChanged += (_, _) => { if (folders.SelectedItem is string folder) { settings.PreferredGameFolder = folder; if (engine is not null) LocalStore.Save(settings); } Render(); };
        timer.Tick += async (_, _) => await Tick();
        Opened += async (_, _) => {
            Render();
            // In preview mode the window waits 500 ms, then draws itself into a 96-dpi bitmap of
            // its own size. It saves the image and closes, without validating the account or
            // starting the timer.
            if (Program.PreviewPath is not null) {
                await Task.Delay(500);
                using var shot = new RenderTargetBitmap(new PixelSize((int)Width, (int)Height), new Vector(96, 96));
                shot.Render(this);
                shot.Save(Program.PreviewPath);
                Close();
            } else {
                // A failed validation is only reported; syncing still starts.
                try { await account.Validate(); } catch (Exception ex) { status.Text = "账户暂未验证：" + ex.Message; }
                timer.Start();
                await Tick();
            }
        };
        // The timer is stopped first so no new Tick begins while the engine and account are
        // disposed.
        Closed += (_, _) => { timer.Stop(); closing.Cancel(); engine?.Dispose(); account?.Dispose(); };
    }
    async Task SelectFolder() {
        try {
            var folderOptions = new FolderPickerOpenOptions {
                Title = "选择 World of Warcraft 或 _forever_ 无限正式服目录",
                AllowMultiple = false
            };
            var chosen = await StorageProvider.OpenFolderPickerAsync(folderOptions);
            if (chosen.Count == 0) return;
            var path = chosen[0].TryGetLocalPath();
            if (path is null) return;
            // Only detected folders equal to the chosen path or inside it are kept. The separator
            // is appended so that choosing /Games/WoW does not match /Games/WoW2.
            var folders = Games.Find([path]).Where(f => f == path || f.StartsWith(path + Path.DirectorySeparatorChar, StringComparison.Ordinal)).ToArray();
            if (folders.Length == 0) { status.Text = "未找到游戏客户端。请选择包含游戏应用或 WTF 文件夹的目录。"; return; }
            // Folders already listed are not added twice; the list is then reordered.
            foreach (var folder in folders) if (!settings.GameFolders.Contains(folder)) settings.GameFolders.Add(folder);
            settings.GameFolders = Games.OrderFolders(settings.GameFolders);
            // The first match becomes both the preferred and the selected folder.
            settings.PreferredGameFolder = folders[0];
            if (engine is not null) LocalStore.Save(settings);
            // The local folders array shadows the field here, hence this. A new array is assigned
            // as the source.
            this.folders.ItemsSource = settings.GameFolders.ToArray();
            this.folders.SelectedItem = folders[0];
            Render();
        } catch (Exception ex) { status.Text = "选择目录失败：" + ex.Message; }
    }
    async Task Install() {
        if (working || folders.SelectedItem is not string folder) return;
        working = true;
        try {
            status.Text = "正在联网检查并下载插件…";
            // The plugin is fetched with force before it is copied into the game folder.
            await PluginUpdates.Refresh(force: true);
            await Task.Run(() => Games.Install(folder));
            status.Text = Games.ReloadRequired
                ? "插件已更新，请在游戏中输入 /reload 生效，无需退出游戏。"
                : "MELTATO 插件已安装，请进入游戏启用咕咕赚钱助手。";
            // Passing false keeps the install message instead of overwriting it with the engine
            // state.
            Render(false);
        } catch (Exception ex) { status.Text = ex.Message; } finally { working = false; }
    }
    async Task Tick() {
        if (requiredUpdateOpen || working || engine is null) return;
        working = true;
        try {
            await engine.Tick();
            // The button toggles between logout and login depending on whether a local token is
            // stored.
            login.Content = settings.LocalAccountToken.Length > 0 ? "退出登录" : "登录";
            if (engine.PluginUpdateAvailable) update.Content = "插件可更新";
        } catch (Exception ex) { status.Text = "同步失败：" + ex.Message; } finally { working = false; }
        // The check runs after working is cleared, because Update returns at once while working is
        // set. The next check is scheduled twelve hours later, whether or not this one succeeds.
        if (DateTime.UtcNow >= nextUpdate) {
            nextUpdate = DateTime.UtcNow.AddHours(12);
            await Update(false);
        }
    }
    void ShowRequiredUpdate(ClientUpdateRequirement requirement) {
        // Repeated requirements are ignored while a dialog is open or the window is closing.
        if (requiredUpdateOpen || closing.IsCancellationRequested) return;
        requiredUpdateOpen = true;
        timer.Stop();
        status.Text = "版本过低 · 上传已暂停 · 本地扫描保留";
        // Fire-and-forget: the dialog's own finally block restores the flag and the timer.
        _ = ShowRequiredUpdateAsync(requirement);
    }
    async Task ShowRequiredUpdateAsync(ClientUpdateRequirement requirement) {
        try {
            var dialog = new RequiredUpdateWindow(requirement);
            dialog.UpdateRequested += () => ApplyRequiredUpdateAsync(requirement, dialog);
            dialog.ExitRequested += () => dialog.CloseForExit();
            // The await lasts until the dialog closes, by either update or exit.
            await dialog.ShowDialog<bool>(this);
        } catch (Exception ex) {
            status.Text = "必须更新窗口未能打开：" + ex.Message + "；上传保持暂停，本地扫描保留。";
        } finally {
            // The timer restarts unless the main window is closing.
            requiredUpdateOpen = false;
            if (!closing.IsCancellationRequested) timer.Start();
        }
    }
    async Task ApplyRequiredUpdateAsync(ClientUpdateRequirement requirement, RequiredUpdateWindow dialog) {
        dialog.SetProgress("正在检查并下载更新…");
        try {
            // The assistant is checked first. When it is too old, the app is replaced and the
            // window closes, so the plugin branch below is not reached in that pass.
            if (requirement.MinimumAssistantVersion is { } requiredAssistant
                && Version.TryParse(requiredAssistant, out var requiredSync)
                && Version.Parse(SoftwareUpdate.VersionNumber) < requiredSync) {
                var release = await SoftwareUpdate.Check();
                // The published release must meet the requirement. For example, with 1.4 required
                // and 1.3 published, it throws and the dialog shows the failure.
                if (release is null || !Version.TryParse(release.version, out var installed) || installed < requiredSync)
                    throw new InvalidDataException("官网尚无满足服务器要求的同步器版本，请稍后重试或退出");
                var result = await SoftwareUpdate.Prepare(release, message => Avalonia.Threading.Dispatcher.UIThread.Post(() => dialog.SetProgress(message)));
                if (result is null) throw new IOException("更新包未准备完成");
                // The dialog is closed for exit before the update is applied and the main window
                // closes.
                dialog.CloseForExit();
                SoftwareUpdate.Apply(result);
                Close();
                return;
            }
            // An installed plugin version that cannot be parsed is treated as outdated.
            if (requirement.MinimumAddonVersion is { } requiredAddonText
                && Version.TryParse(requiredAddonText, out var requiredAddon)
                && (!Version.TryParse(PluginUpdates.Version, out var current) || current < requiredAddon)) {
                await PluginUpdates.Refresh(force: true);
                if (!Version.TryParse(PluginUpdates.Version, out var latest) || latest < requiredAddon)
                    throw new InvalidDataException("官网尚无满足服务器要求的插件版本，请稍后重试或退出");
                if (folders.SelectedItem is not string folder) throw new InvalidDataException("请先选择游戏目录");
                await Task.Run(() => Games.Install(folder));
                Render(false);
            }
            // Reached when nothing needed replacing or the plugin was installed. The engine is
            // told the requirement is met before the dialog closes and a sync is tried.
            engine?.CompleteRequiredUpdate();
            dialog.CompleteAndClose();
            await Tick();
        } catch (Exception ex) { dialog.SetFailure("更新未完成：" + ex.Message + "\n本地扫描已保留，可重试或退出。"); }
    }
    async Task Login() {
        // The guard against reentry prevents overlapping login flows; the button is also disabled
        // meanwhile.
        if (loggingIn || account is null || engine is null) return;
        loggingIn = true;
        login.IsEnabled = false;
        try {
            // A stored token means the button acts as logout; otherwise it starts login with the
            // window's cancellation token.
            if (settings.LocalAccountToken.Length > 0) await account.Logout();
            else await account.Login(closing.Token);
            login.Content = settings.LocalAccountToken.Length > 0 ? "退出登录" : "登录";
        } catch (OperationCanceledException) {
            // Errors are not shown once the window is closing, since the cancellation then comes
            // from closing.
            if (!closing.IsCancellationRequested) status.Text = "登录已取消或超时，可再次登录。";
        } catch (Exception ex) {
            if (!closing.IsCancellationRequested) status.Text = "账户操作未完成：" + ex.Message;
        } finally { loggingIn = false; login.IsEnabled = true; }
    }
    async Task OpenWebsite() {
        try {
            // Without an account, a fixed site address is opened; otherwise the account supplies
            // the address.
            var url = account is null ? "https://www.auction-helper.example" : await account.OpenWebsite();
            Links.Open(url);
        } catch (Exception ex) { status.Text = "打开网站未完成：" + ex.Message; }
    }
    /// <summary>
    /// With state false, the status line is left as is and only the folder line, counters and
    /// records refresh.
    /// </summary>
    void Render(bool state = true) {
        if (engine is null) return;
        if (state) status.Text = engine.State;
        folderInfo.Text = folders.SelectedItem is string folder ? folder + "  ·  插件：" + Games.PluginStatus(folder) : "请选择游戏目录";
        // "Today collected" counts only today's transfers whose status is one of the two success
        // values.
        metrics.Text = $"{settings.Transfers.Count(t => t.Pending)} 待上传    {settings.Transfers.Count(t => t.Today && t.Status is "上传成功" or "已收录")} 今日已收录";
        records.Children.Clear();
        records.Children.Add(Text("同步记录（今日及待处理）", 18));
        // Shows today's or pending transfers, newest first, capped at 100 rows, and rebuilds the
        // list on each call.
        foreach (var t in settings.Transfers.Where(t => t.Today || t.Pending).OrderByDescending(t => t.Timestamp).Take(100)) {
            var row = new Grid { ColumnDefinitions = new ColumnDefinitions("2*,1.4*,0.8*,1*,2.5*"), Margin = new Thickness(0, 5) };
            // The timestamp is Unix seconds shown in local time, and Count uses group separators,
            // so 12345 appears as 12,345 where commas group digits.
            var cells = new[] { t.Market.Replace("|", " · "), DateTimeOffset.FromUnixTimeSeconds(t.Timestamp).LocalDateTime.ToString("MM-dd HH:mm"), t.Count.ToString("N0"), t.Status, t.Detail };
            for (int i = 0; i < cells.Length; i++) {
                var label = Text(cells[i]);
                label.Margin = new Thickness(5);
                Grid.SetColumn(label, i);
                row.Children.Add(label);
            }
            records.Children.Add(row);
        }
    }
    /// <summary>
    /// Manual checks report the result and ask before applying. Automatic checks apply silently,
    /// and only when AutoUpdate is on.
    /// </summary>
    async Task Update(bool manual) {
        if (working) return;
        working = true;
        update.IsEnabled = false;
        try {
            // A manual check first runs an engine tick with true; the status text then reports the
            // plugin check as complete.
            if (manual && engine is not null) await engine.Tick(true);
            var release = await SoftwareUpdate.Check();
            if (release is null) { if (manual) status.Text = "同步器已是最新版；插件检查已完成。"; return; }
            update.Content = "发现新版 " + release.version;
            // An automatic check with AutoUpdate off stops after relabelling the button.
            if (!manual && !settings.AutoUpdate) return;
            status.Text = "正在下载并校验更新…";
            var result = await SoftwareUpdate.Prepare(release, message => Avalonia.Threading.Dispatcher.UIThread.Post(() => status.Text = message));
            if (result is null) return;
            // A prepared update is dropped if the window started closing during the download.
            if (closing.IsCancellationRequested) return;
            if (!manual) { SoftwareUpdate.Apply(result); Close(); return; }
            var dialog = new Window { Title = "更新咕咕赚钱助手同步器", Width = 440, Height = 210, CanResize = false };
            var panel = new StackPanel { Margin = new Thickness(20), Spacing = 12 };
            panel.Children.Add(Text("新版已下载并校验，将在原位置更新，保留待上传扫描和同步记录。"));
            panel.Children.Add(Button("立即更新", () => dialog.Close(true)));
            panel.Children.Add(Button("稍后", () => dialog.Close(false)));
            dialog.Content = panel;
            // "立即更新" returns true. Closing the dialog any other way yields false, and the update
            // is not applied.
            if (await dialog.ShowDialog<bool>(this)) {
                SoftwareUpdate.Apply(result);
                Close();
            }
        } catch (Exception ex) { status.Text = "更新未完成：" + ex.Message; } finally { working = false; update.IsEnabled = true; }
    }
}
