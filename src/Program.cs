/*
 * Starts a fixed-size, borderless Windows Forms launcher. Main reads launcher.json from the
 * executable's folder and opens LauncherForm with it, and a missing or failing configuration is
 * shown in a message box. The form shows the update server state, a status line, a progress line
 * and a scrolling log. Its Log and ReportProgress callbacks hop onto the UI thread, so an update
 * pass can report from a worker thread through SynchronizeWithProgress. The _installing and
 * _allowClose flags decide whether the window may close, and the launch button starts the
 * configured executable only once its local files are found.
 */
using System.Diagnostics;

namespace PelreRia.Infoclinica.Launcher;

internal static class Program
{
    /// <summary>
    /// Windows Forms needs the UI thread in a single-threaded apartment for OLE features such as
    /// the clipboard and common dialogs.
    /// </summary>
    [STAThread]
    private static void Main()
    {
        Application.EnableVisualStyles();
        // Both calls must come before the first window is created, because
        // SetCompatibleTextRenderingDefault throws once a window exists.
        Application.SetCompatibleTextRenderingDefault(false);

        // The configuration is looked up next to the executable rather than in the current
        // directory, so a shortcut with another working folder still finds it.
        var configPath = Path.Combine(AppContext.BaseDirectory, "launcher.json");
        if (!File.Exists(configPath))
        {
            MessageBox.Show("Не найден файл настроек: " + configPath,
                "PelreRia Infoclinica Launcher", MessageBoxButtons.OK, MessageBoxIcon.Error);
            return;
        }

        // Errors from reading the configuration or building the form are shown in a message box,
        // and Main then returns, which ends the process.
        try
        {
            var config = Tools.ReadJson<LauncherConfig>(configPath);
            Application.Run(new LauncherForm(config));
        }
        catch (Exception exception)
        {
            MessageBox.Show(exception.Message,
                "Ошибка запуска лаунчера", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    }
}

public sealed partial class LauncherForm : Form
{
    private const int StartupTimeoutMilliseconds = 5000;

    private readonly LauncherConfig _config;
    private readonly Label _status;
    private readonly Label _detail;
    private readonly Label _installFolder;
    private readonly Label _serverState;
    private readonly Panel _serverDot;
    private readonly TransparentProgressLine _progress;
    private readonly TransparentLogView _log;
    private readonly Button _check;
    private readonly Button _launch;
    private readonly Button _closeButton;
    private readonly Panel _header;
    private readonly PictureBox _logo;
    private bool _busy;
    /// <summary>
    /// While true, both the close button and the FormClosing handler refuse to close the window.
    /// </summary>
    private bool _installing;
    /// <summary>
    /// Set just before the form closes itself, so the FormClosing guard lets that close through
    /// even while _installing is set.
    /// </summary>
    private bool _allowClose;
    /// <summary>
    /// Screen position of the cursor and form location captured on mouse-down in the header;
    /// DragMove shifts the form by how far the cursor has moved since then.
    /// </summary>
    private Point _dragMouse;
    private Point _dragForm;

    private static readonly Color Ink = Color.FromArgb(8, 39, 101);
    private static readonly Color Secondary = Color.FromArgb(91, 112, 145);
    private static readonly Color Blue = Color.FromArgb(19, 88, 192);
    private static readonly Color Background = Color.FromArgb(243, 248, 255);

    /// <summary>
    /// Passes this form's Log and ReportProgress as callbacks. Both marshal to the UI thread, so
    /// this blocking call can run on a background thread and still update the window. It returns
    /// the release id that Synchronize reports.
    /// </summary>
    private string SynchronizeWithProgress()
    {
        return UpdateEngine.Synchronize(_config, Log, ReportProgress);
    }

    public LauncherForm(LauncherConfig config)
    {
        _config = config;
        Text = "Поликлиника «Рассвет» — Инфоклиника v0.5.2";
        ShowIcon = true;
        ShowInTaskbar = true;
        // If the embedded icon resource is absent, the stream is null and the form keeps the
        // default icon.
        using (var icon = typeof(LauncherForm).Assembly.GetManifestResourceStream(
            "PelreRia.Infoclinica.Launcher.clinic-logo.ico"))
        {
            if (icon != null) Icon = new System.Drawing.Icon(icon);
        }
        // With no border, the window and client sizes coincide. Equal minimum and maximum sizes
        // therefore pin the window at 820×650, which every absolute control position below relies
        // on.
        ClientSize = new Size(820, 650);
        MinimumSize = new Size(820, 650);
        MaximumSize = MinimumSize;
        FormBorderStyle = FormBorderStyle.None;
        StartPosition = FormStartPosition.CenterScreen;
        Font = new Font("Segoe UI", 10F);
        BackColor = Background;
        // Double buffering keeps the full-window gradient repaint from flickering.
        DoubleBuffered = true;

        // Верхняя область окна полностью прозрачная: фон формы остаётся единым, без заметных квадратных карточек.
        _header = new Panel
        {
            Dock = DockStyle.Top,
            Height = 50,
            BackColor = Color.Transparent
        };
        // With no title bar, dragging the header is the only way to move the window.
        _header.MouseDown += DragStart;
        _header.MouseMove += DragMove;
        Controls.Add(_header);

        _closeButton = new Button
        {
            Text = "×",
            Font = new Font("Segoe UI", 22F),
            Size = new Size(45, 39),
            FlatStyle = FlatStyle.Flat,
            BackColor = Color.Transparent,
            ForeColor = Ink,
            Left = 758,
            Top = 5,
            Cursor = Cursors.Hand,
            TabStop = false
        };
        _closeButton.FlatAppearance.BorderSize = 0;
        // While an update is installing, the click only shows a notice. Otherwise it sets
        // _allowClose first, so the FormClosing guard does not cancel this close.
        _closeButton.Click += (_, _) =>
        {
            if (_installing)
            {
                MessageBox.Show("Дождитесь завершения установки обновления — прерывание может повредить программу.",
                    "Идёт установка", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            _allowClose = true;
            Close();
        };
        _header.Controls.Add(_closeButton);

        _logo = new PictureBox
        {
            Left = 308, Top = 52, Width = 205, Height = 205,
            SizeMode = PictureBoxSizeMode.Zoom, BackColor = Color.Transparent
        };
        // Any failure loading the logo leaves the picture box empty instead of stopping the form.
        try
        {
            using (var logoStream = typeof(LauncherForm).Assembly.GetManifestResourceStream(
                "PelreRia.Infoclinica.Launcher.clinic-logo.png"))
            {
                // GDI+ needs the source stream to stay open for the whole life of an image made by
                // FromStream. So a Bitmap copy is kept, and the stream and the original image are
                // disposed.
                if (logoStream != null)
                using (var img = Image.FromStream(logoStream))
                    _logo.Image = new Bitmap(img);
            }
        }
        catch { }
        Controls.Add(_logo);

        var title = new Label
        {
            Text = "ИНФОКЛИНИКА",
            Font = new Font("Segoe UI Semibold", 27F, FontStyle.Bold),
            ForeColor = Ink,
            Left = 170, Top = 272, Width = 480, Height = 54,
            TextAlign = ContentAlignment.MiddleCenter,
            BackColor = Color.Transparent
        };
        Controls.Add(title);

        var subtitle = new Label
        {
            Text = "ПОЛИКЛИНИКА «РАССВЕТ»",
            Font = new Font("Segoe UI Semibold", 10.5F, FontStyle.Bold),
            ForeColor = Ink,
            Left = 150, Top = 248, Width = 520, Height = 25,
            TextAlign = ContentAlignment.MiddleCenter,
            BackColor = Color.Transparent
        };
        Controls.Add(subtitle);

        var tagline = new Label
        {
            Text = "Проверка обновлений и запуск локальной версии",
            Font = new Font("Segoe UI", 11.5F),
            ForeColor = Secondary,
            Left = 140, Top = 323, Width = 540, Height = 30,
            TextAlign = ContentAlignment.MiddleCenter,
            BackColor = Color.Transparent
        };
        Controls.Add(tagline);

        var serverBox = new Panel
        {
            BackColor = Color.Transparent, Left = 541, Top = 54, Width = 230, Height = 62
        };
        _serverDot = new Panel
        {
            Left = 15, Top = 23, Width = 14, Height = 14,
            BackColor = Color.Goldenrod
        };
        // A 14×14 region with radius 7 has four arcs of diameter 14, which join into a full circle
        // and make the dot round.
        _serverDot.Region = RoundedRegion(14, 14, 7);
        serverBox.Controls.Add(_serverDot);
        var serverLabel = new Label
        {
            Text = "Сервер обновлений", Font = new Font("Segoe UI", 10F, FontStyle.Bold),
            ForeColor = Ink, Left = 38, Top = 7, Width = 184, Height = 25, BackColor = Color.Transparent
        };
        _serverState = new Label
        {
            Text = "Проверка связи...",
            ForeColor = Secondary, Left = 38, Top = 31, Width = 180, Height = 23, BackColor = Color.Transparent
        };
        serverBox.Controls.Add(serverLabel);
        serverBox.Controls.Add(_serverState);
        Controls.Add(serverBox);
        serverBox.BringToFront();

        _status = new Label
        {
            Text = "Проверка обновлений...",
            Font = new Font("Segoe UI Semibold", 14F, FontStyle.Bold),
            ForeColor = Ink,
            Left = 66, Top = 365, Width = 690, Height = 33,
            TextAlign = ContentAlignment.MiddleCenter,
            BackColor = Color.Transparent
        };
        _detail = new Label
        {
            Text = "Если обновлений нет — Инфоклиника запустится автоматически",
            Font = new Font("Segoe UI", 9.5F),
            ForeColor = Secondary,
            Left = 55, Top = 399, Width = 710, Height = 27,
            TextAlign = ContentAlignment.MiddleCenter,
            BackColor = Color.Transparent
        };
        Controls.Add(_status);
        Controls.Add(_detail);

        // Starts in Marquee so the line animates before any percentage is known; the first
        // ReportProgress call switches it to Continuous.
        _progress = new TransparentProgressLine
        {
            Left = 62, Top = 438, Width = 696, Height = 12,
            BackColor = Color.Transparent,
            Style = ProgressBarStyle.Marquee,
            MarqueeAnimationSpeed = 20,
            Minimum = 0,
            Maximum = 100
        };
        Controls.Add(_progress);

        _installFolder = new Label
        {
            Text = "Локальный каталог: " + config.InstallPath,
            Left = 65, Top = 460, Width = 690, Height = 20,
            ForeColor = Secondary, Font = new Font("Segoe UI", 8.5F),
            BackColor = Color.Transparent
        };
        Controls.Add(_installFolder);

        _log = new TransparentLogView
        {
            Left = 63, Top = 492, Width = 694, Height = 70,
            BackColor = Color.Transparent,
            ForeColor = Ink,
            Font = new Font("Consolas", 9F)
        };
        Controls.Add(_log);

        // MakeButton puts both buttons at top 584 with width 340, so they span 63–403 and 417–757.
        // The right edge matches the log's 63 + 694.
        _check = MakeButton("↻   Проверить обновления", 63, Blue, Color.White);
        _launch = MakeButton("▷   Запустить Инфоклинику", 417, Color.White, Blue);
        // MakeButton sets the border to zero, so the white launch button gets a 1 px blue border
        // back to stand out from the background.
        _launch.FlatAppearance.BorderSize = 1;
        _launch.FlatAppearance.BorderColor = Blue;
        _check.Click += async (_, _) => await CheckAsync(false);
        _launch.Click += (_, _) => LaunchApplication();
        Controls.Add(_check);
        Controls.Add(_launch);

        // The first check runs once the window is visible; the check button later calls the same
        // method with false instead of true.
        Shown += async (_, _) => await CheckAsync(true);
        // Catches every close request, including Alt+F4 and the system menu, and cancels it during
        // installation unless the form itself asked to close.
        FormClosing += (_, e) =>
        {
            if (_installing && !_allowClose)
            {
                e.Cancel = true;
                MessageBox.Show("Дождитесь завершения обновления.", "Обновление выполняется");
            }
        };
        // The region has to follow the size because a region built for one size clips the window
        // wrongly at another.
        Resize += (_, _) => Region = RoundedRegion(Width, Height, 24);
        Region = RoundedRegion(Width, Height, 24);
    }

    /// <summary>
    /// Places quarter arcs of diameter 2 × radius in the four corners, clockwise from the top-left
    /// one starting at 180°, and CloseFigure adds the straight edges between them. For the window,
    /// radius 24 gives 48 px corner squares. The path only serves to build the region and is
    /// disposed before returning.
    /// </summary>
    private static Region RoundedRegion(int width, int height, int radius)
    {
        var path = new System.Drawing.Drawing2D.GraphicsPath();
        var diameter = radius * 2;
        path.AddArc(0, 0, diameter, diameter, 180, 90);
        path.AddArc(width - diameter, 0, diameter, diameter, 270, 90);
        path.AddArc(width - diameter, height - diameter, diameter, diameter, 0, 90);
        path.AddArc(0, height - diameter, diameter, diameter, 90, 90);
        path.CloseFigure();
        var region = new Region(path);
        path.Dispose();
        return region;
    }

    /// <summary>
    /// Paints a diagonal gradient at 35° over the whole form, then a translucent wave, at alpha 40
    /// of 255, across the top-left corner.
    /// </summary>
    protected override void OnPaintBackground(PaintEventArgs e)
    {
        base.OnPaintBackground(e);
        using var gradient = new System.Drawing.Drawing2D.LinearGradientBrush(
            new Rectangle(0, 0, Width, Height),
            Color.FromArgb(242, 248, 255),
            Color.FromArgb(225, 238, 255),
            35F);
        e.Graphics.FillRectangle(gradient, ClientRectangle);

        // Лёгкие мягкие волны фона, без объёмного медицинского креста.
        e.Graphics.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
        using var path = new System.Drawing.Drawing2D.GraphicsPath();
        // The curve runs from (-90,-10) to (290,-20) and sags down to about y 100 through its
        // control points. The line back along y -20 closes it just above the top edge, so only the
        // area under the top edge is filled.
        path.AddBezier(-90, -10, 90, 160, 195, 115, 290, -20);
        path.AddLine(290, -20, -90, -20);
        path.CloseFigure();
        using var brush = new SolidBrush(Color.FromArgb(40, 65, 158, 255));
        e.Graphics.FillPath(brush, path);
    }

    private Button MakeButton(string text, int x, Color bg, Color fg)
    {
        var button = new Button
        {
            Text = text, Left = x, Top = 584, Width = 340, Height = 46,
            BackColor = bg, ForeColor = fg,
            FlatStyle = FlatStyle.Flat, Cursor = Cursors.Hand,
            Font = new Font("Segoe UI Semibold", 11F, FontStyle.Bold),
            TabStop = false
        };
        button.FlatAppearance.BorderSize = 0;
        return button;
    }

    /// <summary>
    /// Only the left button starts a drag. The saved points are screen coordinates, so they stay
    /// valid while the form moves.
    /// </summary>
    private void DragStart(object? sender, MouseEventArgs e)
    {
        if (e.Button != MouseButtons.Left) return;
        _dragMouse = Cursor.Position;
        _dragForm = Location;
    }

    private void DragMove(object? sender, MouseEventArgs e)
    {
        if (e.Button != MouseButtons.Left) return;
        // Cursor.Position is used instead of e.Location because e.Location is relative to the
        // header, which moves with the form. The delta from the stored screen point does not
        // depend on where the form already is.
        var delta = Point.Subtract(Cursor.Position, new Size(_dragMouse));
        Location = Point.Add(_dragForm, new Size(delta));
    }

    private void SetServerStatus(UpdateServerStatus status)
    {
        // Calls that come before the window handle exists, or after disposal, are dropped because
        // BeginInvoke needs a live handle. Calls from other threads are queued onto the UI thread.
        if (IsDisposed || !IsHandleCreated) return;
        if (InvokeRequired)
        {
            BeginInvoke(new Action(() => SetServerStatus(status)));
            return;
        }

        // Any state other than Online or Offline, that is Checking, shows the amber dot and the
        // checking text.
        var (color, text) = status switch
        {
            UpdateServerStatus.Online => (Color.FromArgb(39, 168, 89), "Онлайн"),
            UpdateServerStatus.Offline => (Color.FromArgb(208, 77, 77), "Нет связи"),
            _ => (Color.FromArgb(224, 169, 30), "Проверка связи...")
        };

        _serverDot.BackColor = color;
        _serverState.Text = text;
    }

    private void Log(string message)
    {
        // Same guard and marshalling as SetServerStatus. A message that comes before the handle
        // exists is lost from both the on-screen log and the file.
        if (IsDisposed || !IsHandleCreated) return;
        if (InvokeRequired)
        {
            BeginInvoke(new Action(() => Log(message)));
            return;
        }
        // The on-screen line carries only the time, while the file line below carries the full
        // date and time.
        _log.AppendLine(DateTime.Now.ToString("HH:mm:ss") + "  " + message);

        try
        {
            var folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "PelreRia", "InfoclinicaLauncher");
            Directory.CreateDirectory(folder);
            File.AppendAllText(Path.Combine(folder, "launcher.log"),
                DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " " + message + Environment.NewLine);
        }
        catch
        {
            // Журнал не должен мешать запуску пользователя.
        }
    }

    private void ReportProgress(UpdateProgress progress)
    {
        if (IsDisposed || !IsHandleCreated) return;
        if (InvokeRequired)
        {
            BeginInvoke(new Action(() => ReportProgress(progress)));
            return;
        }

        // Style is only set when it differs, since each set invalidates the control. The first
        // report stops the marquee timer.
        if (_progress.Style != ProgressBarStyle.Continuous)
            _progress.Style = ProgressBarStyle.Continuous;

        // The bar is clamped to 0–100, matching Minimum and Maximum, but the detail line shows the
        // raw Percent, so 120 would fill the bar and read "120%".
        _progress.Value = Math.Clamp(progress.Percent, 0, 100);
        _status.Text = progress.Stage;
        _detail.Text = progress.Percent + "%";
    }

    /// <summary>
    /// True only when the executable and every entry of RequiredLocalFiles exist under InstallPath;
    /// an empty list leaves only the executable to check. Any exception, for example from SafeJoin
    /// or a null list, counts as not ready.
    /// </summary>
    private bool LocalInstallationReady()
    {
        try
        {
            var executable = Tools.SafeJoin(_config.InstallPath, _config.Executable);
            return File.Exists(executable) &&
                   _config.RequiredLocalFiles.All(relative =>
                       File.Exists(Tools.SafeJoin(_config.InstallPath, relative)));
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Success ends with the launcher closing itself. A failure logs the error and shows it, and
    /// the window stays open so the user can check for updates again.
    /// </summary>
    private void LaunchApplication()
    {
        try
        {
            if (!LocalInstallationReady())
                throw new InvalidOperationException("Не обнаружены необходимые локальные файлы Инфоклиники.");

            var executable = Tools.SafeJoin(_config.InstallPath, _config.Executable);
            // The working directory is set to InstallPath so the started program resolves its
            // relative paths there rather than in the launcher's folder.
            var started = Process.Start(new ProcessStartInfo
            {
                FileName = executable,
                WorkingDirectory = _config.InstallPath,
                UseShellExecute = true
            });
            // With UseShellExecute, Process.Start can return null when no new process is started,
            // so this is treated as a failure as well.
            if (started == null)
                throw new InvalidOperationException("Windows не смогла запустить IStart.exe.");
            Log("Запущена локальная Инфоклиника.");
            _allowClose = true;
            Close();
        }
        catch (Exception exception)
        {
            Log("ОШИБКА ЗАПУСКА: " + exception.Message);
            MessageBox.Show(exception.Message,
                "Не удалось запустить Инфоклинику", MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
    }
}

// Лог в том же прозрачном стиле: без обрамления и серого прямоугольника, записи прокручиваются колёсиком.
public sealed class TransparentLogView : Control
{
    /// <summary>
    /// Holds at most 250 lines; once a new line pushes the count past that, the oldest line is
    /// removed.
    /// </summary>
    private readonly List<string> _entries = new();
    /// <summary>
    /// Scroll position counted in lines up from the newest entry; 0 shows the tail of the log.
    /// </summary>
    private int _linesFromEnd;

    public TransparentLogView()
    {
        // UserPaint together with SupportsTransparentBackColor lets a Transparent BackColor show
        // the parent's painted background behind the text.
        SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer |
                 ControlStyles.UserPaint | ControlStyles.SupportsTransparentBackColor, true);
        BackColor = Color.Transparent;
        ForeColor = Color.FromArgb(8, 39, 101);
        Font = new Font("Consolas", 9F);
        TabStop = false;
    }

    public void AppendLine(string line)
    {
        if (InvokeRequired) { BeginInvoke(new Action(() => AppendLine(line))); return; }
        _entries.Add(line);
        if (_entries.Count > 250) _entries.RemoveAt(0);
        // Every new line scrolls the view back to the newest entries.
        _linesFromEnd = 0;
        Invalidate();
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        base.OnPaint(e);
        e.Graphics.TextRenderingHint = System.Drawing.Text.TextRenderingHint.ClearTypeGridFit;
        var lineHeight = Font.Height + 4;
        var visibleCount = Math.Max(1, Height / lineHeight);
        // Counts back from the end by the visible lines plus the scroll offset. For example, with
        // a line height of 18 px the 70 px control shows 3 lines, and with 10 entries and
        // _linesFromEnd 2 it draws entries 5 to 7.
        var first = Math.Max(0, _entries.Count - visibleCount - _linesFromEnd);
        using var brush = new SolidBrush(ForeColor);
        var y = 0;
        for (var i = first; i < _entries.Count && y < visibleCount; i++, y++)
            e.Graphics.DrawString(_entries[i], Font, brush,
                new RectangleF(0, y * lineHeight, Width - 3, lineHeight), StringFormat.GenericTypographic);
    }

    protected override void OnMouseWheel(MouseEventArgs e)
    {
        base.OnMouseWheel(e);
        var lineHeight = Font.Height + 4;
        var visibleCount = Math.Max(1, Height / lineHeight);
        // Wheeling up moves 2 lines back into history and wheeling down moves 2 forward. The
        // offset stops at 0 and at Count minus the visible lines, so with 10 entries and 3 visible
        // it stops at 7, where the first entry is at the top.
        _linesFromEnd = Math.Clamp(_linesFromEnd + (e.Delta > 0 ? 2 : -2), 0, Math.Max(0, _entries.Count - visibleCount));
        Invalidate();
    }
}

// The thin progress line under the status text, drawn in the same transparent style as the log.
public sealed class TransparentProgressLine : Control
{
    /// <summary>
    /// Drives the marquee; it runs only while Style is Marquee.
    /// </summary>
    private readonly System.Windows.Forms.Timer _marqueeTimer = new();
    private ProgressBarStyle _style = ProgressBarStyle.Continuous;
    private int _value;
    /// <summary>
    /// In Marquee style, the left edge of the sliding segment, in pixels.
    /// </summary>
    private int _marqueeOffset;

    public TransparentProgressLine()
    {
        SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer |
                 ControlStyles.UserPaint | ControlStyles.SupportsTransparentBackColor, true);
        BackColor = Color.Transparent;
        ForeColor = Color.FromArgb(19, 88, 192);
        TabStop = false;
        // With the form's 696 px width and 20 ms interval, the offset climbs 4 px per tick up to
        // 696. It then restarts at -139, so the 139 px segment slides in from outside the left
        // edge.
        _marqueeTimer.Tick += (_, _) =>
        {
            // The segment, a fifth of the width, enters at the left and leaves at the right.
            _marqueeOffset = _marqueeOffset >= Width ? -Width / 5 : _marqueeOffset + 4;
            Invalidate();
        };
    }

    public int Minimum { get; set; }

    public int Maximum { get; set; } = 100;

    public int Value
    {
        get => _value;
        // Stored as given and repainted. ReportProgress clamps to 0–100 before setting it.
        set { _value = value; Invalidate(); }
    }

    /// <summary>
    /// The delay between marquee steps, in milliseconds.
    /// </summary>
    public int MarqueeAnimationSpeed
    {
        get => _marqueeTimer.Interval;
        // Timer.Interval must be positive, so any value below 1 becomes 1.
        set => _marqueeTimer.Interval = Math.Max(1, value);
    }

    public ProgressBarStyle Style
    {
        get => _style;
        set
        {
            _style = value;
            // Changing the style starts or stops the timer, so ticks happen only in Marquee.
            _marqueeTimer.Enabled = value == ProgressBarStyle.Marquee;
            Invalidate();
        }
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        base.OnPaint(e);
        using var brush = new SolidBrush(ForeColor);
        if (_style == ProgressBarStyle.Marquee)
            e.Graphics.FillRectangle(brush, _marqueeOffset, 0, Width / 5, Height);
        else if (Maximum > Minimum)
            // For example, 30 of 0–100 on a 696 px line fills 208 px.
            e.Graphics.FillRectangle(brush, 0, 0, Width * (_value - Minimum) / (Maximum - Minimum), Height);
    }

    protected override void Dispose(bool disposing)
    {
        // The timer is disposed together with the control so it stops ticking on a disposed
        // control.
        if (disposing) _marqueeTimer.Dispose();
        base.Dispose(disposing);
    }
}
