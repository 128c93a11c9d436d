/*
 * Runs a single-instance WPF tray app that shows camera calibration state as a drawn notification
 * icon and a status popup. It also opens a setup guide and a settings window. Main uses
 * command-line arguments and a named mutex to decide whether to run or to signal a copy that is
 * already running through named events. The running copy waits on those events on the thread pool
 * and posts each action to the dispatcher. Runner state changes are posted the same way and redraw
 * the icon and any open popup or settings window. Quitting sets a flag, unregisters the waits,
 * stops the runner, disposes the updater, then shuts down.
 */
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Microsoft.Win32;
using WinForms = System.Windows.Forms;
using DrawingBitmap = System.Drawing.Bitmap;
using DrawingBrush = System.Drawing.SolidBrush;
using DrawingColor = System.Drawing.Color;
using DrawingIcon = System.Drawing.Icon;
using DrawingPen = System.Drawing.Pen;
using DrawingSmoothingMode = System.Drawing.Drawing2D.SmoothingMode;

namespace Prinora;

sealed class Companion : Application
{
    /// <summary>
    /// The named mutex and all three named events share this prefix, so the --quit and
    /// second-launch paths in Main reach the objects Start creates. The Local prefix scopes them to
    /// the current Windows session.
    /// </summary>
    const string InstanceName = "Local\\BraroRia";
    const string ActivateName = InstanceName + ".Activate";
    const string CheckName = InstanceName + ".CheckUpdates";
    const string QuitName = InstanceName + ".Quit";

    /// <summary>
    /// Read once when the instance is constructed. Load never throws for a missing or malformed
    /// file; it returns defaults instead.
    /// </summary>
    Preferences preferences = Preferences.Load();
    WinForms.NotifyIcon? tray;
    Runner? runner;
    Updater? updater;
    Window? popup;
    Window? welcome;
    Window? settings;
    /// <summary>
    /// Read from thread-pool wait callbacks as well as the dispatcher. Once true, it suppresses
    /// signal actions, state changes and window activation.
    /// </summary>
    volatile bool quitting;
    /// <summary>
    /// Holds one of the six names ChangeState accepts. Any other value would fall through to the
    /// grey "Connect the camera" status.
    /// </summary>
    string state = "waiting";
    EventWaitHandle? activate, quit, check;
    /// <summary>
    /// Stays empty until Start registers the waits, so the loop in QuitAsync does nothing if Start
    /// returned before registering.
    /// </summary>
    RegisteredWaitHandle[] signals = [];
    /// <summary>
    /// Holds the icon currently assigned to the tray, so it can be disposed after its replacement
    /// has been set.
    /// </summary>
    DrawingIcon? icon;

    [STAThread]
    public static int Main(string[] args)
    {
        // Preview mode renders each status popup to a PNG in the given folder and exits. It never
        // takes the mutex or creates a tray icon.
        if (args.Length == 2 && args[0] == "--render-preview")
        {
            new Companion().RenderPreviews(args[1]);
            return 0;
        }
        // --quit only signals a running copy. If no copy has created the event, OpenExisting
        // throws, and the catch lets the call exit quietly.
        if (Array.Exists(args, x => x == "--quit"))
        {
            try { using var wait = EventWaitHandle.OpenExisting(QuitName); wait.Set(); }
            catch (WaitHandleCannotBeOpenedException) { }
            return 0;
        }
        // With initiallyOwned true, own comes back false when another process already holds the
        // mutex. The using keeps it held until Run returns.
        using var mutex = new Mutex(true, InstanceName, out var own);
        if (!own)
        {
            // A second launch forwards its request instead of starting. --check-updates sets the
            // check event; anything else sets the activate event, which toggles the running copy's
            // popup.
            try { using var wait = EventWaitHandle.OpenExisting(Array.Exists(args, x => x == "--check-updates") ? CheckName : ActivateName); wait.Set(); }
            catch (WaitHandleCannotBeOpenedException) { }
            return 0;
        }

        // Explicit shutdown keeps the app running with no windows open, because the tray icon is
        // the main surface. Only Shutdown in Start or QuitAsync ends Run.
        var app = new Companion { ShutdownMode = ShutdownMode.OnExplicitShutdown };
        app.Startup += (_, _) => app.Start();
        // Runs after Shutdown on either exit path. Disposing the tray removes its icon from the
        // notification area.
        app.Exit += (_, _) =>
        {
            app.runner?.Dispose();
            app.tray?.Dispose();
            app.icon?.Dispose();
            app.activate?.Dispose();
            app.quit?.Dispose();
            app.check?.Dispose();
        };
        return app.Run();
    }

    void Start()
    {
        string installed = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Programs", "BraroRia");
        // Runs only from the per-user install folder. The resolved base directory, without its
        // trailing separator, must equal LocalApplicationData\Programs\BraroRia, ignoring case.
        if (!Path.GetFullPath(AppContext.BaseDirectory).TrimEnd(Path.DirectorySeparatorChar).Equals(installed, StringComparison.OrdinalIgnoreCase))
        {
            MessageBox.Show("Run the Prinora Camera Helper installer, then open the app from the Start menu.", "Install the Camera Helper", MessageBoxButton.OK, MessageBoxImage.Information);
            Shutdown();
            return;
        }

        // Auto-reset events wake the registered wait once per Set and then reset themselves.
        activate = new(false, EventResetMode.AutoReset, ActivateName);
        quit = new(false, EventResetMode.AutoReset, QuitName);
        check = new(false, EventResetMode.AutoReset, CheckName);
        // Each wait stays registered across repeated signals until QuitAsync unregisters it.
        signals =
        [
            WaitFor(activate, ShowPopup),
            WaitFor(check, () => updater?.Check(true)),
            WaitFor(quit, () => QuitAsync())
        ];

        // Removed again in QuitAsync before the runner and updater are torn down.
        SystemEvents.PowerModeChanged += PowerChanged;
        tray = new WinForms.NotifyIcon { Visible = true, Text = "Prinora Camera Helper" };
        // Left and right clicks both toggle the popup; no context menu is attached.
        tray.MouseClick += (_, e) =>
        {
            if (e.Button == WinForms.MouseButtons.Left || e.Button == WinForms.MouseButtons.Right)
            {
                Dispatcher.Invoke(ShowPopup);
            }
        };
        // Draws the icon for the initial waiting state before any runner event arrives.
        UpdateIcon();

        try
        {
            // Startup is registered only on the first run, and after that the user's choice
            // stands. A failure is logged without setting the flag, so the next start tries again.
            if (!preferences.StartupInitialized)
            {
                StartupRegistration.Set(true);
                preferences.StartupInitialized = true;
                preferences.Save();
            }
        }
        catch (Exception exception)
        {
            Logs.Write("Automatic startup: " + exception.Message);
        }
        // The first run shows the setup guide. Later runs instead offer to turn startup back on if
        // it has been turned off.
        if (!preferences.WelcomeCompleted)
        {
            ShowWelcome();
        }
        else if (!StartupRegistration.Enabled && MessageBox.Show("Automatic startup is off. Enable it so the Camera Helper is ready when you connect the camera?", "Open automatically at sign-in", MessageBoxButton.YesNo, MessageBoxImage.Information) == MessageBoxResult.Yes)
        {
            SetStartup(true);
        }

        try
        {
            // Runner events are posted to the dispatcher so state and window updates run on the UI
            // thread. If construction or starting throws, the app stays in the tray and shows the
            // runnerUnavailable status.
            runner = new Runner();
            runner.StateChanged += (next, session) => Dispatcher.BeginInvoke(() => ChangeState(next, session));
            runner.WebActivity += () => Dispatcher.BeginInvoke(() => updater?.WebActivity());
            runner.RunAsync();
        }
        catch (Exception exception)
        {
            Logs.Write(exception.Message);
            ChangeState("runnerUnavailable", 0);
        }

        // Created after the runner, so until now the check event and web-activity callbacks reach
        // nothing through their null-conditional calls. The delegates let the updater quit the
        // app, ask whether quitting has begun, and run work on the dispatcher.
        updater = new Updater(() => Dispatcher.BeginInvoke(() => QuitAsync()), () => !quitting, action => Dispatcher.BeginInvoke(action));
        Logs.Write("Prinora Camera Helper " + Updater.Version + " started");
    }

    /// <summary>
    /// Registers a repeating wait (infinite timeout, executeOnlyOnce false). It posts the action to
    /// the dispatcher and skips it once quitting has begun.
    /// </summary>
    RegisteredWaitHandle WaitFor(EventWaitHandle signal, Action action) =>
        ThreadPool.RegisterWaitForSingleObject(signal, (_, _) => Dispatcher.BeginInvoke(() => { if (!quitting) action(); }), null, -1, false);

    (string Title, string Body, System.Windows.Media.Color Color) Status => state switch
    {
        "configuring" => ("Preparing your camera…", "Applying color calibration.", System.Windows.Media.Colors.DodgerBlue),
        "configured" => ("Ready for inspection", "Camera controls ready. See the inspection app for each camera.", System.Windows.Media.Color.FromRgb(30, 148, 82)),
        "reconnectRequired" => ("Reconnect the camera", "Disconnect and reconnect the camera for correct color calibration.", System.Windows.Media.Colors.DarkOrange),
        "failed" => ("Camera needs attention", "Close any app using the camera. Disconnect and reconnect it.", System.Windows.Media.Colors.Firebrick),
        "runnerUnavailable" => ("Camera Helper needs attention", "Restart the Camera Helper.", System.Windows.Media.Colors.Firebrick),
        _ => ("Connect the camera", "Connect a Full Spectrum or Monochrome camera.", System.Windows.Media.Colors.Gray)
    };

    /// <summary>
    /// Ignores unknown states and anything that arrives after quitting begins. Otherwise it stores
    /// the state and rebuilds the icon and any open popup or settings content from Status, so every
    /// visible surface shows the new state.
    /// </summary>
    void ChangeState(string next, long session)
    {
        if (quitting || next is not ("waiting" or "configuring" or "configured" or "reconnectRequired" or "failed" or "runnerUnavailable"))
        {
            return;
        }
        state = next;
        UpdateIcon();
        if (popup != null) ((ScrollViewer)popup.Content).Content = PopupContent();
        if (settings != null) ((ScrollViewer)settings.Content).Content = SettingsContent();
    }

    /// <summary>
    /// Draws a 32×32 camera shape: a light body with a dark outline, a small block on top, and a
    /// lens circle filled with the status colour.
    /// </summary>
    void UpdateIcon()
    {
        if (tray == null) return;
        var color = Status.Color;
        using var bitmap = new DrawingBitmap(32, 32);
        using (var graphics = System.Drawing.Graphics.FromImage(bitmap))
        {
            graphics.SmoothingMode = DrawingSmoothingMode.AntiAlias;
            using var body = new DrawingBrush(DrawingColor.FromArgb(240, 240, 240));
            using var outline = new DrawingPen(DrawingColor.FromArgb(60, 60, 60), 2);
            graphics.FillRectangle(body, 3, 8, 26, 19);
            graphics.DrawRectangle(outline, 3, 8, 26, 19);
            graphics.FillRectangle(body, 8, 4, 10, 5);
            using var colorBrush = new DrawingBrush(DrawingColor.FromArgb(color.R, color.G, color.B));
            graphics.FillEllipse(colorBrush, 10, 11, 13, 13);
        }
        // GetHicon allocates an unmanaged icon handle. The clone gives an Icon that does not
        // depend on that handle, so DestroyIcon can release it right away.
        IntPtr handle = bitmap.GetHicon();
        DrawingIcon next = (DrawingIcon)DrawingIcon.FromHandle(handle).Clone();
        DestroyIcon(handle);
        // The new icon is assigned before the old one is disposed, so the tray never holds a
        // disposed icon.
        tray.Icon = next;
        icon?.Dispose();
        icon = next;
        // For example, the configured state gives the tooltip "Prinora · Ready for inspection".
        tray.Text = $"Prinora · {Status.Title}";
    }

    /// <summary>
    /// Works as a toggle: activating again while the popup is open closes it.
    /// </summary>
    void ShowPopup()
    {
        if (popup != null)
        {
            ClosePopup();
            return;
        }
        popup = NewWindow("CameraStatus", "Prinora Camera Helper", PopupContent(), 350);
        popup.ShowInTaskbar = false;
        popup.WindowStyle = WindowStyle.None;
        popup.ResizeMode = ResizeMode.NoResize;
        popup.Topmost = true;
        popup.WindowStartupLocation = WindowStartupLocation.Manual;
        var area = SystemParameters.WorkArea;
        // Anchors the popup at the bottom right of the work area, 12 DIPs in from the right edge
        // given its 350 width. The Top value is only a first guess until the real height is known.
        popup.Left = Math.Max(area.Left, area.Right - 362);
        popup.Top = Math.Max(area.Top, area.Bottom - 340);
        // After layout, moves the popup so its bottom sits 12 DIPs above the work-area bottom,
        // without going above the top of the work area.
        popup.Loaded += (_, _) => { if (popup != null) popup.Top = Math.Max(area.Top, area.Bottom - popup.ActualHeight - 12); };
        // Losing focus closes the popup, so clicking anywhere else dismisses it like a flyout.
        popup.Deactivated += (_, _) => ClosePopup();
        // Clears the field however the window closes, so the next ShowPopup creates a fresh popup.
        popup.Closed += (_, _) => popup = null;
        popup.Show();
        popup.Activate();
    }

    /// <summary>
    /// Built fresh on every call so ChangeState can swap in whole new content when the state
    /// changes.
    /// </summary>
    StackPanel PopupContent()
    {
        var panel = Panel();
        panel.Children.Add(Text("PRINORA INSPECTION PLATFORM", 10, true));
        panel.Children.Add(Text("CAMERA HELPER", 12));
        var status = Text("●  " + Status.Title, 18, true);
        status.Foreground = new SolidColorBrush(Status.Color);
        panel.Children.Add(status);
        panel.Children.Add(Text(Status.Body));
        panel.Children.Add(new System.Windows.Controls.Separator { Margin = new Thickness(0, 8, 0, 8) });
        panel.Children.Add(Button("Setup guide", ShowWelcome));
        panel.Children.Add(Button("Settings & diagnostics", ShowSettings));
        panel.Children.Add(Text("Prinora Camera Helper · v" + Updater.Version, 10));
        panel.Children.Add(Button("Quit", () => QuitAsync()));
        return panel;
    }

    /// <summary>
    /// Brings the open guide forward instead of opening a second copy.
    /// </summary>
    void ShowWelcome()
    {
        if (welcome != null)
        {
            ShowInteractiveWindow(welcome);
            return;
        }
        var panel = Panel();
        panel.Children.Add(Text("PRINORA INSPECTION PLATFORM", 11, true));
        panel.Children.Add(Text("CAMERA HELPER", 26, true));
        panel.Children.Add(Text("Color calibration and exposure control", 16));
        panel.Children.Add(Text("Install once", 16, true));
        panel.Children.Add(Text("The Camera Helper opens automatically when you sign in to Windows."));
        panel.Children.Add(Text("Taskbar status", 16, true));
        panel.Children.Add(Text("Find the camera icon near the clock. It may be inside the hidden-icons arrow; drag it beside the clock to keep it visible."));
        // The legend repeats the Status colours: grey for waiting, green for configured, orange
        // for reconnectRequired, red for failed and runnerUnavailable.
        foreach (var (name, color) in new[]
        {
            ("Disconnected", System.Windows.Media.Colors.Gray),
            ("Ready", System.Windows.Media.Color.FromRgb(30, 148, 82)),
            ("Reconnect", System.Windows.Media.Colors.DarkOrange),
            ("Problem", System.Windows.Media.Colors.Firebrick)
        })
        {
            var label = Text("●  " + name, 13, true);
            label.Foreground = new SolidColorBrush(color);
            panel.Children.Add(label);
        }
        panel.Children.Add(Text("Camera status", 16, true));
        panel.Children.Add(Text("The inspection app guides setup automatically. High Gain and exposure are below the camera selector."));
        panel.Children.Add(Text("Before important captures", 16, true));
        panel.Children.Add(Text("For the Full Spectrum camera, check Calibrated in the inspection app. Manual exposure is available with one camera per type connected."));
        // Only the OK button marks the guide as completed. Closing the window any other way leaves
        // it to show again at the next start.
        panel.Children.Add(Button("OK", () => { preferences.WelcomeCompleted = true; SavePreferences(); welcome?.Close(); }));
        welcome = NewWindow("CameraSetupGuide", "Prinora Camera Helper", panel, 480);
        welcome.Closed += (_, _) => welcome = null;
        ShowInteractiveWindow(welcome);
    }

    void ShowSettings()
    {
        if (settings != null)
        {
            ShowInteractiveWindow(settings);
            return;
        }
        // ChangeState replaces this window's content while it is open, so the Reapply button
        // follows the current state.
        settings = NewWindow("CameraSettings", "Settings & diagnostics", SettingsContent(), 420);
        settings.Closed += (_, _) => settings = null;
        ShowInteractiveWindow(settings);
    }

    /// <summary>
    /// Clears the field before closing, so the Deactivated and Closed handlers that fire during
    /// Close find it already null and do not close it a second time.
    /// </summary>
    void ClosePopup()
    {
        Window? current = popup;
        popup = null;
        current?.Close();
    }

    /// <summary>
    /// Detaches the popup first and closes it in finally. Opening the guide or settings from the
    /// popup therefore always dismisses the popup, even while quitting or if activation throws.
    /// </summary>
    void ShowInteractiveWindow(Window window)
    {
        Window? current = popup;
        popup = null;
        try
        {
            if (quitting) return;
            // The handle is zero until the window has first been shown; in that case only the WPF
            // checks below apply.
            IntPtr handle = new System.Windows.Interop.WindowInteropHelper(window).Handle;
            if (handle != IntPtr.Zero && IsIconic(handle))
            {
                ShowWindow(handle, 9); // SW_RESTORE
            }
            if (window.WindowState == WindowState.Minimized)
            {
                window.WindowState = WindowState.Normal;
            }
            if (!window.IsVisible)
            {
                window.Show();
            }
            window.Activate();
        }
        finally
        {
            current?.Close();
        }
    }

    StackPanel SettingsContent()
    {
        var panel = Panel();
        panel.Children.Add(Text("Settings & diagnostics", 20, true));
        var startup = new System.Windows.Controls.CheckBox
        {
            Content = "Open automatically at sign-in",
            IsChecked = StartupRegistration.Enabled,
            Margin = new Thickness(0, 12, 0, 12)
        };
        // Turning startup off needs confirmation, and declining puts the tick back. After the
        // change, the box shows the actual registration, which can differ from the request.
        startup.Click += (_, _) =>
        {
            bool enabled = startup.IsChecked == true;
            if (!enabled && MessageBox.Show("The camera will only be calibrated when you open the Camera Helper yourself. Turn off automatic startup?", "Automatic startup", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
            {
                startup.IsChecked = true;
                return;
            }
            SetStartup(enabled);
            startup.IsChecked = StartupRegistration.Enabled;
        };
        panel.Children.Add(startup);
        var reapply = Button("Reapply", () => runner?.Reapply());
        // Reapply is offered only while the camera is configured.
        reapply.IsEnabled = state == "configured";
        panel.Children.Add(reapply);
        panel.Children.Add(Text("Updates are downloaded only after you approve them.", 12));
        var updates = Button("Check for Updates", () => updater?.Check(true));
        // Enabled only when the updater reports itself available. It is also off while updater is
        // still null during Start.
        updates.IsEnabled = updater?.Available == true;
        panel.Children.Add(updates);
        if (updater?.Available != true)
        {
            panel.Children.Add(Text("Updater unavailable. Open Logs for details.", 12));
        }
        panel.Children.Add(Button("Copy Diagnostics", () =>
        {
            // Setting the clipboard can throw, for example while another process holds it, so any
            // failure becomes a warning dialog.
            try { System.Windows.Clipboard.SetText($"Prinora Camera Helper {Updater.Version}\nWindows: {Environment.OSVersion}\nState: {state}\nStartup: {StartupRegistration.Enabled}\n{Logs.Latest}"); }
            catch (Exception exception) { ShowError(exception.Message); }
        }));
        panel.Children.Add(Button("Open Logs", () =>
        {
            // Creates the folder first so the shell can open it even before anything has been
            // logged.
            Directory.CreateDirectory(Logs.Folder);
            Process.Start(new ProcessStartInfo(Logs.Folder) { UseShellExecute = true });
        }));
        panel.Children.Add(Text(Logs.Latest, 10));
        return panel;
    }

    /// <summary>
    /// For each state, builds the popup content off-screen at the popup width and measures it with
    /// unlimited height. It then renders it at 96 DPI to a PNG named after the state, rounding the
    /// height up to whole pixels.
    /// </summary>
    void RenderPreviews(string folder)
    {
        Directory.CreateDirectory(folder);
        foreach (var item in new[] { "waiting", "configuring", "configured", "reconnectRequired", "failed", "runnerUnavailable" })
        {
            state = item;
            var content = PopupContent();
            var border = new Border { Width = 350, Background = SystemColors.WindowBrush, Child = content };
            border.Measure(new Size(350, double.PositiveInfinity));
            border.Arrange(new Rect(border.DesiredSize));
            border.UpdateLayout();
            var bitmap = new RenderTargetBitmap(350, (int)Math.Ceiling(border.ActualHeight), 96, 96, PixelFormats.Pbgra32);
            bitmap.Render(border);
            var encoder = new PngBitmapEncoder();
            encoder.Frames.Add(BitmapFrame.Create(bitmap));
            using var stream = File.Create(Path.Combine(folder, item + ".png"));
            encoder.Save(stream);
        }
    }

    /// <summary>
    /// Reads the registration again after setting it. If enabling did not take effect, it tells the
    /// user and opens the Windows startup-apps settings page.
    /// </summary>
    void SetStartup(bool enabled)
    {
        try
        {
            StartupRegistration.Set(enabled);
            if (enabled && !StartupRegistration.Enabled)
            {
                MessageBox.Show("Windows has disabled this startup app. Enable Prinora Camera Helper in Settings → Apps → Startup.", "Windows startup setting");
                Process.Start(new ProcessStartInfo("ms-settings:startupapps") { UseShellExecute = true });
            }
        }
        catch (Exception exception)
        {
            ShowError(exception.Message);
        }
    }

    void SavePreferences()
    {
        try { preferences.Save(); }
        catch (Exception exception) { ShowError("Could not save preferences: " + exception.Message); }
    }

    static void ShowError(string message) => MessageBox.Show(message, "Prinora Camera Helper", MessageBoxButton.OK, MessageBoxImage.Warning);

    void PowerChanged(object sender, PowerModeChangedEventArgs e)
    {
        // Forwards only suspend and resume to the updater, as true for suspend and false for
        // resume.
        if (e.Mode is PowerModes.Suspend or PowerModes.Resume)
        {
            Dispatcher.BeginInvoke(() => updater?.PowerChanged(e.Mode == PowerModes.Suspend));
        }
    }

    /// <summary>
    /// Runs only once, because the flag blocks repeat calls from the popup, the quit event and the
    /// updater. The runner is stopped first. The updater is then disposed on the thread pool so the
    /// dispatcher keeps running, and only after that does Shutdown end Run.
    /// </summary>
    async Task QuitAsync()
    {
        if (quitting) return;
        quitting = true;
        SystemEvents.PowerModeChanged -= PowerChanged;
        foreach (var registration in signals) registration.Unregister(null);
        if (runner != null) await runner.StopAsync();
        if (updater != null) await Task.Run(updater.Dispose);
        Shutdown();
    }

    static StackPanel Panel() => new() { Margin = new Thickness(22) };
    static System.Windows.Controls.TextBlock Text(string text, double size = 13, bool bold = false) => new()
    {
        Text = text,
        FontSize = size,
        FontWeight = bold ? System.Windows.FontWeights.SemiBold : System.Windows.FontWeights.Normal,
        TextWrapping = TextWrapping.Wrap,
        Margin = new Thickness(0, 5, 0, 6)
    };
    static System.Windows.Controls.Button Button(string label, Action action)
    {
        var button = new System.Windows.Controls.Button { Content = label, Padding = new Thickness(12, 8, 12, 8), Margin = new Thickness(0, 4, 0, 4), HorizontalContentAlignment = System.Windows.HorizontalAlignment.Left };
        button.Click += (_, _) => action();
        return button;
    }
    /// <summary>
    /// Shared window template: the content scrolls when taller than the work area, the height
    /// follows the content, and the automation id lets UI automation find each window.
    /// </summary>
    static Window NewWindow(string automationId, string title, object content, double width)
    {
        var window = new Window
        {
            Title = title,
            Content = new ScrollViewer { Content = content, VerticalScrollBarVisibility = ScrollBarVisibility.Auto },
            Width = width,
            SizeToContent = SizeToContent.Height,
            MaxHeight = SystemParameters.WorkArea.Height,
            ResizeMode = ResizeMode.NoResize,
            WindowStartupLocation = WindowStartupLocation.CenterScreen,
            Background = SystemColors.WindowBrush,
            Foreground = SystemColors.WindowTextBrush,
            FontFamily = new("Segoe UI")
        };
        AutomationProperties.SetAutomationId(window, automationId);
        return window;
    }

    /// <summary>
    /// Win32 calls used to restore a minimised window and to free the handle that GetHicon returns.
    /// </summary>
    [DllImport("user32.dll")] static extern bool IsIconic(IntPtr window);
    [DllImport("user32.dll")] static extern bool ShowWindow(IntPtr window, int command);
    [DllImport("user32.dll")] static extern bool DestroyIcon(IntPtr icon);
}
