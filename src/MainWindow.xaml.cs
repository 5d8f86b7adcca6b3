/*
 * Ties the sound engine, the music-app reader and the saved settings to the window's controls. The
 * constructor copies the settings into the sliders, options and device pickers while filling is
 * set, then starts a 250 ms timer once the window has loaded. Each tick refreshes the level, the
 * file position and the status line, and every fourth tick reads the music app through ReadMedia
 * into ShowMedia. Control handlers write the new value to engine.Controls and to settings, then
 * call Save. While sound runs, closing hides the window to a tray icon, and a checking window,
 * with no tray and no saving, runs VerifyInterface or VerifyPlayerWindow.
 */
using System.ComponentModel;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;

namespace PitchChanger;

public partial class MainWindow : Window
{
    /// <summary>
    /// Set for the check switches: such a window saves no settings and makes no tray icon, so a
    /// check can run beside the open app.
    /// </summary>
    readonly bool checking;
    readonly AudioEngine engine = new();
    readonly WindowsMedia media = new();
    /// <summary>
    /// Field initializers run before the constructor body, so Storage.LoadWarning is already set
    /// when the constructor shows it.
    /// </summary>
    readonly Settings settings = Storage.Load();
    /// <summary>
    /// Ticks four times a second for the level and positions; every fourth tick reads the music
    /// app.
    /// </summary>
    readonly DispatcherTimer timer = new() { Interval = TimeSpan.FromMilliseconds(250) };
    /// <summary>
    /// Stays null in a checking window; OnClosing treats a null tray as leave to close normally.
    /// </summary>
    readonly System.Windows.Forms.NotifyIcon? tray;
    /// <summary>
    /// The last media read; it starts empty so the controls have values before the first poll, and
    /// Send passes it with each command.
    /// </summary>
    MediaSnapshot snapshot = new();
    /// <summary>
    /// The track key and artwork length of the picture now shown, compared in ShowMedia.
    /// </summary>
    string? artworkKey;
    int ticks;
    /// <summary>
    /// True while ReadMedia awaits, so Tick starts no second read and VerifyPlayerWindow waits for
    /// the running one.
    /// </summary>
    bool reading;
    /// <summary>
    /// True while code fills controls, so their change events neither apply nor save.
    /// </summary>
    bool filling;
    /// <summary>
    /// Set only after StartLive succeeds and cleared by StopSound or a file start; only then does
    /// Tick write the route figures.
    /// </summary>
    bool live;
    /// <summary>
    /// Set by the tray's Exit so OnClosing lets the window close instead of hiding it.
    /// </summary>
    bool exiting;
    /// <summary>
    /// The slider the user is holding; the timer leaves it alone until it is let go.
    /// </summary>
    Slider? held;
    /// <summary>
    /// Until this time Tick leaves the status message alone.
    /// </summary>
    DateTime messageUntil;
    (WindowStyle Style, ResizeMode Resize, WindowState State)? windowed;

    public MainWindow(bool checking = false)
    {
        this.checking = checking;
        InitializeComponent();
        Title = $"{Branding.Name} {Branding.Version}";
        // Setting the sliders, options and pickers below raises their change events; with filling
        // set those handlers return at once instead of applying and saving.
        filling = true;
        // One chained assignment puts the saved pitch into both the engine and the slider.
        PitchSlider.Value = engine.Controls.Pitch = settings.Pitch;
        VolumeSlider.Value = engine.Controls.Volume = settings.Volume;
        ShowPitch();
        WindowsOption.IsChecked = settings.UseWindowsAudio;
        FileOption.IsChecked = !settings.UseWindowsAudio;
        foreach (var mood in settings.Moods)
        {
            var button = new System.Windows.Controls.Button { Content = mood.Name, Padding = new Thickness(10, 2, 10, 2), Margin = new Thickness(0, 0, 6, 6) };
            // Each iteration's foreach variable is captured separately, so every button keeps its
            // own pitch; setting the slider runs PitchSlider_ValueChanged, which applies and saves
            // it.
            button.Click += (_, _) => PitchSlider.Value = mood.Pitch;
            MoodPanel.Children.Add(button);
        }
        LoadDevices();
        filling = false;
        // Runs after filling is cleared because SourceOption_Checked was skipped while filling.
        ShowSourceChoice();
        // Shows the empty snapshot so the app list gets its Automatic entry before the first poll.
        ShowMedia(snapshot);
        if (Storage.LoadWarning != null) Status(Storage.LoadWarning);
        timer.Tick += (_, _) => Tick();
        Loaded += (_, _) => timer.Start();
        // A checking window stops here, so tray stays null.
        if (checking) return;
        tray = new System.Windows.Forms.NotifyIcon
        {
            Icon = System.Drawing.Icon.ExtractAssociatedIcon(Environment.ProcessPath!),
            Text = Branding.Name,
            Visible = true,
            ContextMenuStrip = new System.Windows.Forms.ContextMenuStrip()
        };
        tray.ContextMenuStrip.Items.Add("Open", null, (_, _) => ShowFromTray());
        // exiting must be set before Close, or OnClosing would hide the window again while sound
        // runs.
        tray.ContextMenuStrip.Items.Add("Exit", null, (_, _) => { exiting = true; Close(); });
        tray.DoubleClick += (_, _) => ShowFromTray();
    }

    void LoadDevices()
    {
        try
        {
            var devices = AudioEngine.Devices();
            InputPicker.ItemsSource = devices;
            // A copy of its own, so the two pickers never share a current item.
            OutputPicker.ItemsSource = devices.ToList();
            // A saved id that no longer matches, or no saved id, leaves the picker with no
            // selection.
            InputPicker.SelectedItem = devices.FirstOrDefault(device => device.Id == settings.InputId);
            // Without a saved output the system default output is selected.
            var output = settings.OutputId ?? AudioEngine.DefaultOutput();
            OutputPicker.SelectedItem = devices.FirstOrDefault(device => device.Id == output);
        }
        catch (Exception x) { Fail("Listing audio devices", x); }
    }

    void Save()
    {
        // A checking window never writes settings; changes stay in memory only.
        if (checking) return;
        // A save failure is shown and logged, not thrown, so the handler that called Save
        // finishes.
        try { Storage.Save(settings); }
        catch (Exception x) { Fail("Saving settings", x); }
    }

    /// <summary>
    /// A message stays for five seconds before the live route's figures take the line back.
    /// </summary>
    void Status(string message)
    {
        StatusText.Text = message;
        messageUntil = DateTime.UtcNow.AddSeconds(5);
    }

    void Fail(string context, Exception x)
    {
        Status(x.Message);
        Storage.Log(context, x);
    }

    /// <summary>
    /// Negative values show as zero and fractions are cut: 125.9 gives "2:05", and minutes are not
    /// wrapped into hours, so 3725 gives "62:05".
    /// </summary>
    static string Time(double seconds) =>
        $"{(int)Math.Max(0, seconds) / 60}:{(int)Math.Max(0, seconds) % 60:00}";

    void Tick()
    {
        // The first tick polls, then every fourth, about once a second; a poll due while a read
        // still runs is skipped, not delayed.
        if (ticks++ % 4 == 0 && !reading) PollMedia();
        ShowPosition();
        LevelBar.Value = engine.Peak;
        var duration = engine.Duration.TotalSeconds;
        // A duration of zero, when no file plays, disables the file slider and its pause button.
        FileSlider.IsEnabled = FilePauseButton.IsEnabled = duration > 0;
        FileSlider.Maximum = duration;
        // The position is written only while the user isn't dragging this slider, so the drag
        // isn't undone.
        if (held != FileSlider) FileSlider.Value = engine.Position.TotalSeconds;
        FileTimeText.Text = $"{Time(FileSlider.Value)} / {Time(duration)}";
        FilePauseButton.Content = engine.IsFilePaused ? "Play" : "Pause";
        // A null EndReason means the file ran to its end; otherwise its text explains why sound
        // stopped.
        if (engine.HasEnded)
        {
            var reason = engine.EndReason;
            StopSound();
            Status(reason == null ? "The file finished." : "Sound stopped: " + reason);
        }
        else if (live && DateTime.UtcNow > messageUntil)
            StatusText.Text = $"Live: {engine.DspDelayMs:0} ms processing delay, {engine.Underruns} underruns, {engine.DroppedBuffers} dropped buffers";
    }

    /// <summary>
    /// An exception leaving an async void method is raised on the dispatcher, so every failure is
    /// caught and reported here instead.
    /// </summary>
    async void PollMedia()
    {
        try { await ReadMedia(); }
        catch (Exception x) { Fail("Showing the song", x); }
    }

    async Task<MediaSnapshot> ReadMedia()
    {
        // The finally clears the flag even when the read throws, or no later tick would poll
        // again.
        reading = true;
        try
        {
            var read = await media.ReadAsync(settings.PreferredMediaAppId);
            // The await resumes on the UI thread, so ShowMedia can touch the controls.
            ShowMedia(read);
            return read;
        }
        finally { reading = false; }
    }

    void ShowMedia(MediaSnapshot read)
    {
        snapshot = read;
        TitleText.Text = read.Title;
        ArtistText.Text = read.Artist;
        AppText.Text = read.AppName;
        MessageText.Text = read.Message;
        // The picture is decoded again only when the song, or the artwork read for it, changes.
        var key = $"{read.TrackKey}\n{read.Artwork?.Length}";
        if (key != artworkKey)
        {
            artworkKey = key;
            ArtworkImage.Source = Picture(read.Artwork);
        }
        PreviousButton.IsEnabled = read.CanPrevious;
        PlayPauseButton.IsEnabled = read.CanPlayPause;
        NextButton.IsEnabled = read.CanNext;
        PlayPauseButton.Content = read.Playing ? "Pause" : "Play";
        SeekSlider.Minimum = read.Start;
        SeekSlider.Maximum = read.End;
        SeekSlider.IsEnabled = read.CanSeek;
        ShowApps(read);
        ShowPosition();
    }

    /// <summary>
    /// Returns null for missing or empty data, which clears the picture.
    /// </summary>
    BitmapImage? Picture(byte[]? data)
    {
        if (data is not { Length: > 0 }) return null;
        try
        {
            var image = new BitmapImage();
            image.BeginInit();
            // OnLoad reads the whole stream during EndInit, and Freeze makes the image immutable
            // once built.
            image.CacheOption = BitmapCacheOption.OnLoad;
            image.StreamSource = new MemoryStream(data);
            image.EndInit();
            image.Freeze();
            return image;
        }
        catch (Exception x)
        {
            Fail("Showing the song's artwork", x);
            return null;
        }
    }

    /// <summary>
    /// "Automatic" (an empty id) comes first, then the running apps; a chosen app that is not
    /// running stays listed so the choice still shows. The list is replaced only when it changes.
    /// </summary>
    void ShowApps(MediaSnapshot read)
    {
        var apps = new List<MediaApp> { new("", "Automatic") };
        apps.AddRange(read.Apps);
        var chosen = settings.PreferredMediaAppId ?? "";
        // The empty id always matches Automatic, so only a chosen app that is not running is
        // appended.
        if (apps.All(app => app.Id != chosen)) apps.Add(new(chosen, WindowsMedia.FriendlyName(chosen)));
        // Replacing the list resets the selection, so it is skipped when every entry equals the
        // shown one in order.
        if (AppPicker.ItemsSource is List<MediaApp> shown && shown.SequenceEqual(apps)) return;
        filling = true;
        AppPicker.ItemsSource = apps;
        // First cannot fail: the chosen id was appended above if no entry had it.
        AppPicker.SelectedItem = apps.First(app => app.Id == chosen);
        filling = false;
    }

    void ShowPosition()
    {
        // PositionAt carries the position forward from the last read, so the slider moves every
        // tick between the one-second polls.
        if (held != SeekSlider) SeekSlider.Value = snapshot.PositionAt(DateTimeOffset.Now);
        SeekText.Text = $"{Time(SeekSlider.Value)} / {Time(snapshot.End)}";
    }

    void AppPicker_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (filling || AppPicker.SelectedItem is not MediaApp app) return;
        // Automatic is stored as null.
        settings.PreferredMediaAppId = app.Id.Length > 0 ? app.Id : null;
        Save();
    }

    async Task Send(MediaAction action, double position = 0)
    {
        // A refused command shows the reader's message, such as "Choose a music app" when there is
        // no session.
        if (!await media.SendAsync(snapshot, action, position)) Status(media.LastCommandMessage!);
    }

    void PreviousButton_Click(object sender, RoutedEventArgs e) => _ = Send(MediaAction.Previous);

    void PlayPauseButton_Click(object sender, RoutedEventArgs e) => _ = Send(MediaAction.PlayPause);

    void NextButton_Click(object sender, RoutedEventArgs e) => _ = Send(MediaAction.Next);

    /// <summary>
    /// Shared by both sliders; the matching release handler clears it.
    /// </summary>
    void Slider_Press(object sender, MouseButtonEventArgs e) => held = (Slider)sender;

    void SeekSlider_Release(object sender, MouseButtonEventArgs e)
    {
        held = null;
        // The target is clamped to the snapshot's seek range before it is sent.
        _ = Send(MediaAction.Seek, snapshot.ClampSeek(SeekSlider.Value));
    }

    void FileSlider_Release(object sender, MouseButtonEventArgs e)
    {
        held = null;
        try { engine.SeekFile(TimeSpan.FromSeconds(FileSlider.Value)); }
        catch (Exception x) { Fail("Seeking the file", x); }
    }

    void PitchSlider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        if (filling) return;
        engine.Controls.Pitch = settings.Pitch = PitchSlider.Value;
        ShowPitch();
        Save();
    }

    /// <summary>
    /// Shows a sign for nonzero values: 2.5 gives "+2.5", -3 gives "-3.0", and 0.04 rounds to zero
    /// and gives "0".
    /// </summary>
    void ShowPitch() => PitchText.Text = $"{PitchSlider.Value:+0.0;-0.0;0}";

    void VolumeSlider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        if (filling) return;
        engine.Controls.Volume = settings.Volume = (float)VolumeSlider.Value;
        Save();
    }

    /// <summary>
    /// Applied straight to the engine and not saved.
    /// </summary>
    void OriginalToggle_Changed(object sender, RoutedEventArgs e) =>
        engine.Controls.Bypass = OriginalToggle.IsChecked == true;

    void SourceOption_Checked(object sender, RoutedEventArgs e)
    {
        if (filling) return;
        // Both options call this, and reading WindowsOption gives the same answer whichever of
        // them fired.
        settings.UseWindowsAudio = WindowsOption.IsChecked == true;
        Save();
        ShowSourceChoice();
    }

    void ShowSourceChoice()
    {
        WindowsPanel.IsEnabled = settings.UseWindowsAudio;
        FilePanel.IsEnabled = !settings.UseWindowsAudio;
    }

    void DevicePicker_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (filling) return;
        // Both pickers are read on any change, so one event saves both ids; a picker with no
        // selection saves null.
        settings.InputId = (InputPicker.SelectedItem as AudioDevice)?.Id;
        settings.OutputId = (OutputPicker.SelectedItem as AudioDevice)?.Id;
        Save();
    }

    void StartButton_Click(object sender, RoutedEventArgs e) => StartLive();

    void StartLive()
    {
        // A live route needs both devices.
        if (InputPicker.SelectedItem is not AudioDevice input || OutputPicker.SelectedItem is not AudioDevice output)
        {
            Status("Choose an incoming and a listening device first.");
            return;
        }
        // Until the setup panel's Done button confirms the routing, starting shows the setup
        // instead; Done then calls StartLive again.
        if (!settings.RoutingConfirmed)
        {
            ShowWindowsSetup();
            return;
        }
        try
        {
            engine.StartWindows(input.Id, output.Id);
            live = true;
            Status($"Listening to {input.Name} on {output.Name}.");
        }
        catch (Exception x)
        {
            // A refused route, such as the same device for both sides, leaves live false and
            // reports the engine's message.
            live = false;
            Fail("Starting the Windows sound route", x);
        }
    }

    void StopSound()
    {
        engine.Stop();
        live = false;
    }

    void StopButton_Click(object sender, RoutedEventArgs e)
    {
        StopSound();
        Status("Stopped.");
    }

    void SetupButton_Click(object sender, RoutedEventArgs e) => ShowWindowsSetup();

    public void ShowWindowsSetup()
    {
        // Keeps RouteAllCheck_Changed from saving the value it already holds.
        filling = true;
        RouteAllCheck.IsChecked = settings.RouteAllAudio;
        filling = false;
        ShowSetupText();
        SetupPanel.Visibility = Visibility.Visible;
    }

    void ShowSetupText()
    {
        var incoming = (InputPicker.SelectedItem as AudioDevice)?.Name ?? "the incoming device";
        SetupText.Text = (settings.RouteAllAudio
            ? $"Open Windows Settings > System > Sound and choose {incoming} as the output device. Everything Windows plays then reaches {Branding.Name}."
            : $"Open Windows Settings > System > Sound > Volume mixer and set the output device of each app you want to change, Spotify for example, to {incoming}. Other apps play as before.")
            + " Choose your headphones under Listening; the changed sound plays there.";
    }

    void RouteAllCheck_Changed(object sender, RoutedEventArgs e)
    {
        if (filling) return;
        settings.RouteAllAudio = RouteAllCheck.IsChecked == true;
        Save();
        ShowSetupText();
    }

    void SetupDoneButton_Click(object sender, RoutedEventArgs e)
    {
        // Saved so later starts skip the setup; a checking window keeps it only in memory.
        settings.RoutingConfirmed = true;
        Save();
        SetupPanel.Visibility = Visibility.Collapsed;
        StartLive();
    }

    void FileOpenButton_Click(object sender, RoutedEventArgs e)
    {
        // A file needs only the listening device.
        if (OutputPicker.SelectedItem is not AudioDevice output)
        {
            Status("Choose a listening device first.");
            return;
        }
        var dialog = new Microsoft.Win32.OpenFileDialog
        {
            Title = "Open an audio file",
            Filter = "Audio files|*.mp3;*.wav;*.m4a;*.aac;*.wma;*.flac;*.aif;*.aiff|All files|*.*"
        };
        if (dialog.ShowDialog(this) != true) return;
        try
        {
            // Cleared before starting so the route figures stop, even if the file fails to open.
            live = false;
            engine.StartFile(dialog.FileName, output.Id);
            Status("Playing " + Path.GetFileName(dialog.FileName));
        }
        catch (Exception x) { Fail("Opening the file", x); }
    }

    void FilePauseButton_Click(object sender, RoutedEventArgs e) => engine.ToggleFilePause();

    public void EnterFullScreen()
    {
        // ??= keeps the first saved values when this runs again while already full screen.
        windowed ??= (WindowStyle, ResizeMode, WindowState);
        WindowStyle = WindowStyle.None;
        ResizeMode = ResizeMode.NoResize;
        // Maximizing from Normal is what makes a borderless window cover the taskbar.
        WindowState = WindowState.Normal;
        WindowState = WindowState.Maximized;
    }

    protected override void OnKeyDown(System.Windows.Input.KeyEventArgs e)
    {
        if (e.Key == Key.Escape && windowed is { } saved)
        {
            windowed = null;
            // Returning to Normal first lets the saved style and state apply from a plain window.
            WindowState = WindowState.Normal;
            WindowStyle = saved.Style;
            ResizeMode = saved.Resize;
            WindowState = saved.State;
            e.Handled = true;
        }
        // The base handler still runs after Escape is handled.
        base.OnKeyDown(e);
    }

    /// <summary>
    /// Resumes the live route after an update restart, only when Windows sound was chosen and both
    /// devices were saved.
    /// </summary>
    public void ResumeLiveAfterUpdate()
    {
        // StartLive still checks the pickers and the routing confirmation, so an unconfirmed route
        // shows the setup panel instead.
        if (settings.UseWindowsAudio && settings.InputId != null && settings.OutputId != null) StartLive();
    }

    void ShowFromTray()
    {
        Show();
        // Show alone leaves a minimized window minimized.
        if (WindowState == WindowState.Minimized) WindowState = WindowState.Normal;
        Activate();
    }

    protected override void OnClosing(CancelEventArgs e)
    {
        // While sound runs, closing only hides the window; the tray's Exit really closes it.
        if (!exiting && tray != null && engine.IsActive)
        {
            e.Cancel = true;
            Hide();
            return;
        }
        base.OnClosing(e);
    }

    protected override void OnClosed(EventArgs e)
    {
        // Stopped first so no tick reads the engine after it is disposed.
        timer.Stop();
        engine.Dispose();
        tray?.Dispose();
        base.OnClosed(e);
    }

    /// <summary>
    /// The named controls of the player, pitch, Windows sound and file parts.
    /// </summary>
    FrameworkElement[] CheckedControls() =>
    [
        PlayerPanel, ArtworkImage, TitleText, ArtistText, AppText, MessageText, AppPicker, PreviousButton,
        PlayPauseButton, NextButton, SeekSlider, SeekText,
        PitchPanel, PitchSlider, PitchText, MoodPanel, OriginalToggle, VolumeSlider, LevelBar,
        SoundPanel, WindowsOption, FileOption, OutputPicker, StopButton, InputPicker, StartButton, SetupButton,
        FileOpenButton, FilePauseButton, FileSlider, FileTimeText
    ];

    /// <summary>
    /// The control's own rectangle mapped into Root's coordinates, the space VerifyInterface and
    /// VerifyPlayerWindow compare against.
    /// </summary>
    Rect Bounds(FrameworkElement control) => control.TransformToAncestor(Root).TransformBounds(new Rect(control.RenderSize));

    /// <summary>
    /// Lays the content out at the minimum and the normal window size without showing the window,
    /// saves each as a PNG, and throws when a checked control has no size or lies outside.
    /// </summary>
    public void VerifyInterface(string folder)
    {
        var report = new List<string>();
        foreach (var (name, width, height) in new[] { ("minimum", MinWidth, MinHeight), ("normal", Width, Height) })
        {
            // Measure, Arrange and UpdateLayout size the content at this size even though the
            // window is never shown.
            Root.Measure(new System.Windows.Size(width, height));
            Root.Arrange(new Rect(0, 0, width, height));
            Root.UpdateLayout();
            // At 96 DPI one layout unit is one pixel; the size is cut to whole pixels.
            var picture = new RenderTargetBitmap((int)width, (int)height, 96, 96, PixelFormats.Pbgra32);
            picture.Render(Root);
            var encoder = new PngBitmapEncoder();
            encoder.Frames.Add(BitmapFrame.Create(picture));
            using (var file = File.Create(Path.Combine(folder, $"window-{name}.png"))) encoder.Save(file);
            foreach (var control in CheckedControls())
            {
                if (control.ActualWidth < 1 || control.ActualHeight < 1)
                    throw new InvalidOperationException($"{control.Name} has no size at the {name} size.");
                var box = Bounds(control);
                // Half a unit is allowed past the right and bottom for rounding; the left and top
                // must not go below zero.
                if (box.Left < 0 || box.Top < 0 || box.Right > width + 0.5 || box.Bottom > height + 0.5)
                    throw new InvalidOperationException($"{control.Name} lies outside the window at the {name} size: {box}.");
            }
            // A failed check throws before this, so the report file is written only when both
            // sizes pass.
            report.Add($"PASS {name} size {width}x{height}: {CheckedControls().Length} controls laid out inside the window.");
        }
        File.WriteAllLines(Path.Combine(folder, "ui-check.txt"), report);
    }

    /// <summary>
    /// Shows a fresh snapshot through the timer's own code and checks what the player then shows.
    /// </summary>
    public async Task VerifyPlayerWindow(string path)
    {
        while (reading) await Task.Delay(50);
        // Waiting for the running read first keeps two reads from overlapping; UpdateLayout then
        // sizes the new content before it is measured.
        var read = await ReadMedia();
        UpdateLayout();
        var report = new List<string>();
        void Check(bool condition, string label)
        {
            // The first failure throws, so the report file is written only when every check
            // passes.
            if (!condition) throw new InvalidOperationException(label);
            report.Add("PASS: " + label);
        }
        Check(TitleText.Text == read.Title && ArtistText.Text == read.Artist,
            $"The player shows the title and artist of the snapshot ({read.Title} / {read.Artist}).");
        Check(PreviousButton.IsEnabled == read.CanPrevious && PlayPauseButton.IsEnabled == read.CanPlayPause &&
            NextButton.IsEnabled == read.CanNext && SeekSlider.IsEnabled == read.CanSeek,
            "Previous, Play/Pause, Next and the seek slider are enabled as the snapshot allows.");
        Check(PlayerPanel.ActualWidth > 0 && new Rect(Root.RenderSize).Contains(Bounds(PlayerPanel)), "The player lies inside the window.");
        File.WriteAllLines(path, report);
    }
}
