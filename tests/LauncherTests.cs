/*
 * Runs the launcher window end to end against a private copy of an update source that each test
 * places in its own temporary folder. Each test builds a config that points at that folder, then
 * drives the form on the UI thread while its steps click buttons and poll conditions. The shared
 * launcher log is read only from the offset it had when the test started, so assertions see just
 * the new lines. Tests run one at a time because they share that log file, the screen cursor and
 * the config file beside the test binary.
 */
using System.Reflection;
using System.Text;
using System.Text.Json;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace PelreRia.Infoclinica.Launcher.Tests;

public sealed class LauncherTests : IDisposable
{
    /// <summary>
    /// The launcher's log under local application data, which is shared by every test and every
    /// earlier run.
    /// </summary>
    private static readonly string LogFile = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "PelreRia", "InfoclinicaLauncher", "launcher.log");

    /// <summary>
    /// xUnit creates a new instance for each test, so each test gets its own fresh GUID folder and
    /// no leftovers from another test.
    /// </summary>
    private readonly string _root = Path.Combine(Path.GetTempPath(), "launcher-" + Guid.NewGuid().ToString("N"));
    /// <summary>
    /// Log length at construction; LogSince skips these bytes so earlier runs cannot satisfy a
    /// Contains check.
    /// </summary>
    private readonly long _logStart = File.Exists(LogFile) ? new FileInfo(LogFile).Length : 0;
    private string Source => Path.Combine(_root, "share", "source");
    private string Install => Path.Combine(_root, "install");
    private string Trace => Path.Combine(Install, "istart-started.log");

    /// <summary>
    /// Walks up from the test binary folder until a parent holds a stubs directory, then copies its
    /// update-source tree into Source so that tests can edit release.json freely.
    /// </summary>
    public LauncherTests()
    {
        // A copy of the stand-in update source, which a test may change.
        var repo = AppContext.BaseDirectory;
        while (!Directory.Exists(Path.Combine(repo, "stubs"))) repo = Path.GetDirectoryName(repo.TrimEnd('/'))!;
        CopyFolder(Path.Combine(repo, "stubs", "update-source"), Source);
    }

    /// <summary>
    /// Removes the whole temporary tree, both the source copy and the install folder.
    /// </summary>
    public void Dispose() => Directory.Delete(_root, true);

    private static void CopyFolder(string from, string to)
    {
        foreach (var file in Directory.GetFiles(from, "*", SearchOption.AllDirectories))
        {
            // Strips the source prefix and its separator: from "/a/src" and file
            // "/a/src/lib/x.dll" the relative part is "lib/x.dll".
            var target = Path.Combine(to, file.Substring(from.Length + 1));
            Directory.CreateDirectory(Path.GetDirectoryName(target)!);
            File.Copy(file, target);
        }
    }

    /// <summary>
    /// With no source given, the config uses the copied update source; a path under _root named
    /// "none" never exists and serves as an unreachable server.
    /// </summary>
    private LauncherConfig Config(string? source = null, params string[] required) => new()
    {
        InstallPath = Install, Executable = "IStart.exe", RequiredLocalFiles = required, UpdateSource = source ?? Source
    };

    private string LogSince()
    {
        var bytes = File.ReadAllBytes(LogFile);
        // Decodes only the bytes appended since _logStart, so a log of 1000 bytes at start and
        // 1200 now yields the last 200.
        return Encoding.UTF8.GetString(bytes, (int)_logStart, bytes.Length - (int)_logStart);
    }

    /// <summary>
    /// Builds a condition that becomes true once the check button is enabled again and some control
    /// shows one of the two final server states.
    /// </summary>
    private static Func<bool> CheckDone(LauncherForm form)
    {
        // The buttons are enabled again and the server state shows the outcome.
        var check = Ui.Find<Button>(form, "Проверить обновления");
        return () => check.Enabled && Ui.All(form).Any(control => control.Text is "Онлайн" or "Нет связи");
    }

    private static bool Click(Button button) { button.PerformClick(); return true; }

    [Fact]
    public void Start_ReadsLauncherJsonBesideTheExeAndShowsTheWindow()
    {
        Ui.OnUiThread(() =>
        {
            var configPath = Path.Combine(AppContext.BaseDirectory, "launcher.json");
            // Main is non-public, so it is found by reflection and invoked as if the executable
            // had been started.
            var main = typeof(LauncherForm).Assembly.GetType("PelreRia.Infoclinica.Launcher.Program")!
                .GetMethod("Main", BindingFlags.NonPublic | BindingFlags.Static)!;
            void Start() => main.Invoke(null, null);

            File.Delete(configPath);
            // With the config file deleted, exactly one text is expected, naming the missing
            // settings file.
            Assert.Contains("Не найден файл настроек", Assert.Single(Ui.Drive(Start)));
            // Truncated JSON must end in a single startup error rather than an unhandled
            // exception.
            File.WriteAllText(configPath, "{ \"InstallPath\": ");
            Assert.StartsWith("Ошибка запуска лаунчера", Assert.Single(Ui.Drive(Start)));

            // An empty install folder and no update source: the window stays until it is closed.
            File.WriteAllText(configPath, JsonSerializer.Serialize(Config(Path.Combine(_root, "none"))));
            LauncherForm? shown = null;
            // The steps wait for the window to open, wait for its check to finish, and then assert
            // the layout and press the close button.
            Ui.Drive(Start,
                () => (shown = Application.OpenForms.OfType<LauncherForm>().SingleOrDefault()) != null,
                () => CheckDone(shown!)(),
                () =>
                {
                    Assert.NotNull(Ui.All(shown!).OfType<PictureBox>().Single().Image);
                    Assert.Contains(Ui.All(shown!), control => control is TransparentProgressLine);
                    Assert.Contains(Ui.All(shown!), control => control is TransparentLogView);
                    Assert.Equal("Нет связи с сервером обновлений", Ui.Find<Label>(shown!, "Нет связи с").Text);
                    Assert.NotNull(Ui.Find<Button>(shown!, "Запустить Инфоклинику"));
                    return Click(Ui.Find<Button>(shown!, "×"));
                });
            // Pressing close with no installation running must dispose the window.
            Assert.True(shown!.IsDisposed);
        });
    }

    [Fact]
    public void StartupCheck_InstallsTheReleaseThenStartsTheClient()
    {
        Ui.OnUiThread(() =>
        {
            // The required file exists only in the source, so the first start must copy it before
            // it can launch.
            var form = new LauncherForm(Config(null, "lib/Infoclinica.Core.dll"));
            var progress = Ui.All(form).OfType<TransparentProgressLine>().Single();
            Assert.Empty(Ui.Run(form));

            Assert.True(File.Exists(Path.Combine(Install, "lib", "Infoclinica.Core.dll")));
            // The progress line is expected to reach its maximum of 100 after a full install.
            Assert.Equal(100, progress.Value);
            Assert.Contains("Скопирован файл IStart.exe", LogSince());
            Assert.True(Ui.WaitFor(() => File.Exists(Trace)));

            // Started again on the same release: nothing is copied, and the client starts again.
            File.WriteAllText(Path.Combine(Install, "lib", "Infoclinica.Core.dll"), "local");
            Assert.Empty(Ui.Run(new LauncherForm(Config(null, "lib/Infoclinica.Core.dll"))));
            Assert.Equal("local", File.ReadAllText(Path.Combine(Install, "lib", "Infoclinica.Core.dll")));
            Assert.Contains("Установка актуальна: релиз 2026.12.1.", LogSince());
            // The trace is expected to hold two lines once the client has been started twice.
            Assert.True(Ui.WaitFor(() => File.ReadAllLines(Trace).Length == 2));
        });
    }

    [Fact]
    public void ManualCheck_InstallsANewerReleaseAndDoesNotStartTheClient()
    {
        Ui.OnUiThread(() =>
        {
            // Only the newer release holds the required file, so the startup check does not start
            // the client, and the button's check leaves a ready installation.
            var form = new LauncherForm(Config(null, "lib/new.dll"));
            var check = Ui.Find<Button>(form, "Проверить обновления");
            var done = CheckDone(form);
            // Steps: wait for the startup check, publish a newer release and click twice, wait
            // again, then close.
            Ui.Run(form,
                done,
                () =>
                {
                    File.WriteAllText(Path.Combine(Source, "lib", "new.dll"), "2");
                    File.WriteAllText(Path.Combine(Source, "release.json"),
                        "{ \"ReleaseId\": \"2026.12.2\", \"Files\": [\"IStart.exe\", \"lib/new.dll\"] }");
                    // The second click comes while the first check runs.
                    return Click(check) && Click(check);
                },
                done,
                () => { form.Close(); return true; });

            Assert.Equal("2", File.ReadAllText(Path.Combine(Install, "lib", "new.dll")));
            Assert.Equal("2026.12.2", Tools.ReadJson<ReleaseFeed>(Path.Combine(Install, "release.json")).ReleaseId);
            // Exactly two reachable-server lines are expected, one from startup and one from the
            // first click, so the second click during a running check must not start another.
            Assert.Equal(2, LogSince().Split('\n').Count(line => line.Contains("Сервер обновлений доступен")));
            // A manual check installs but must never launch the client.
            Assert.False(File.Exists(Trace));
        });
    }

    [Fact]
    public void Launch_StartsTheClientOnlyWhenEveryRequiredFileIsPresent()
    {
        Ui.OnUiThread(() =>
        {
            Directory.CreateDirectory(Install);
            File.Copy(Path.Combine(Source, "IStart.exe"), Path.Combine(Install, "IStart.exe"));
            // The install holds only IStart.exe and the server is unreachable, so the first launch
            // must fail for lack of the required library.
            var form = new LauncherForm(Config(Path.Combine(_root, "none"), "lib/Infoclinica.Core.dll"));
            var launch = Ui.Find<Button>(form, "Запустить Инфоклинику");
            var log = Ui.All(form).OfType<TransparentLogView>().Single();

            var boxes = Ui.Run(form,
                CheckDone(form),
                () => Click(launch) && form.Visible,
                () =>
                {
                    // Supplying the library makes the second launch succeed and close the window.
                    CopyFolder(Path.Combine(Source, "lib"), Path.Combine(Install, "lib"));
                    return Click(launch);
                });

            Assert.StartsWith("Не удалось запустить Инфоклинику: Не обнаружены", Assert.Single(boxes));
            Assert.True(form.IsDisposed);
            Assert.True(Ui.WaitFor(() => File.Exists(Trace)));
            Assert.Contains("Запущена локальная Инфоклиника.", LogSince());
            // The on-screen log's newest entry must match the written log.
            Assert.EndsWith("Запущена локальная Инфоклиника.", Ui.Field<List<string>>(log, "_entries").Last());
        });
    }

    [Fact]
    public void ServerUnreachable_TheReadyInstallationStillStarts()
    {
        Ui.OnUiThread(() =>
        {
            CopyFolder(Source, Install);
            var form = new LauncherForm(Config(Path.Combine(_root, "none")));
            var server = Ui.Find<Label>(form, "Проверка связи");
            Assert.Empty(Ui.Run(form));
            Assert.Equal("Нет связи", server.Text);
            Assert.True(Ui.WaitFor(() => File.Exists(Trace)));

            // This thread holds WinForms' context, which nothing pumps now, so the task is waited on.
            var silent = StartupProbe.CheckAsync(() =>
            {
                Thread.Sleep(2000);
                return new UpdateProbeResult(UpdateProbeStatus.Online, "late");
            }, TimeSpan.FromMilliseconds(100)).GetAwaiter().GetResult();
            Assert.Equal(new UpdateProbeResult(UpdateProbeStatus.Timeout), silent);
            // A zero timeout is expected to be rejected before any probe runs.
            Assert.Throws<ArgumentOutOfRangeException>(() => StartupProbe.CheckAsync(Source, TimeSpan.Zero).GetAwaiter().GetResult());
        });
    }

    [Fact]
    public void UnsafeFeed_IsRefusedAndNothingIsWrittenOutsideTheInstallFolder()
    {
        Ui.OnUiThread(() =>
        {
            // Places a file one level above the source so that the feed entry "../escaped.txt"
            // points at a real file.
            File.WriteAllText(Path.Combine(Source, "..", "escaped.txt"), "x");
            File.WriteAllText(Path.Combine(Source, "release.json"),
                "{ \"ReleaseId\": \"bad\", \"Files\": [\"IStart.exe\", \"../escaped.txt\"] }");
            var form = new LauncherForm(Config());
            var boxes = Ui.Run(form,
                CheckDone(form),
                () =>
                {
                    Assert.Contains("выходит за пределы", Ui.Find<Label>(form, "Путь").Text);
                    form.Close();
                    return true;
                });

            // The installation counts as ready, but a failed update does not start the client.
            Assert.Empty(boxes);
            Assert.False(File.Exists(Trace));
            // Relative to Install, "../escaped.txt" would land in _root, so its absence shows the
            // entry was not copied.
            Assert.False(File.Exists(Path.Combine(_root, "escaped.txt")));
            // A rooted second argument is also expected to be refused, even when it points inside
            // the install folder.
            Assert.Throws<InvalidOperationException>(() => Tools.SafeJoin(Install, Path.Combine(Install, "x")));
        });
    }

    [Fact]
    public void Window_RefusesToCloseDuringAnInstallationAndDragsByTheHeader()
    {
        Ui.OnUiThread(() =>
        {
            var form = new LauncherForm(Config(Path.Combine(_root, "none")));
            var close = Ui.Find<Button>(form, "×");
            var start = Point.Empty;
            // Sets the private installing flag by reflection to simulate an install in progress
            // without running one.
            void Installing(bool on) => typeof(LauncherForm)
                .GetField("_installing", BindingFlags.NonPublic | BindingFlags.Instance)!.SetValue(form, on);
            var boxes = Ui.Run(form,
                CheckDone(form),
                () =>
                {
                    start = form.Location;
                    // Pressing at (400, 300) and moving to (420, 310) is a drag of 20 by 10, which
                    // the form must follow.
                    Cursor.Position = new Point(400, 300);
                    Ui.Call(close.Parent, "OnMouseDown", new MouseEventArgs(MouseButtons.Left, 1, 10, 10, 0));
                    Cursor.Position = new Point(420, 310);
                    Ui.Call(close.Parent, "OnMouseMove", new MouseEventArgs(MouseButtons.Left, 0, 30, 20, 0));
                    return true;
                },
                () =>
                {
                    Installing(true);
                    // Both the close button and a direct Close call must be refused while
                    // installing, and each produces one text.
                    close.PerformClick();
                    form.Close();
                    return form.Visible;
                },
                () =>
                {
                    Installing(false);
                    return Click(close);
                });

            Assert.Equal(new Point(start.X + 20, start.Y + 10), form.Location);
            // Only the part before the first colon of each text is compared, in click order.
            Assert.Equal(new[] { "Идёт установка", "Обновление выполняется" }, boxes.Select(box => box.Split(':')[0]));
            Assert.True(form.IsDisposed);
        });
    }

    [Fact]
    public void LogView_KeepsTheLast250LinesAndTheWheelStopsAtTheOldest()
    {
        Ui.OnUiThread(() =>
        {
            using var view = new TransparentLogView { Height = 70 };
            for (var i = 0; i < 260; i++) view.AppendLine("line " + i);
            var entries = Ui.Field<List<string>>(view, "_entries");
            Assert.Equal(250, entries.Count);
            Assert.Equal("line 10", entries[0]);

            // Rows visible at a height of 70: with a font height of 13 this is 70 / 17 = 4, so
            // scrolling stops at 246 lines from the end.
            var visible = 70 / (view.Font.Height + 4);
            // 200 wheel notches are far more than needed, which proves the offset is clamped at
            // the oldest line.
            for (var i = 0; i < 200; i++) Ui.Call(view, "OnMouseWheel", new MouseEventArgs(MouseButtons.None, 0, 0, 0, 120));
            Assert.Equal(250 - visible, Ui.Field<int>(view, "_linesFromEnd"));
            view.AppendLine("newest");
            // A new line snaps the view back to the newest entry.
            Assert.Equal(0, Ui.Field<int>(view, "_linesFromEnd"));
        });
    }
}
