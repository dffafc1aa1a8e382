/*
 * Runs a small draggable desktop figure that plays WAV voice fragments and steps through PNG frame
 * animations. The constructor maps fragment names to files under the Audio assets and frame
 * sequences under the Frames assets. Clicks, the WPF context menu and the tray menu then call the
 * playback methods. A shared speaking flag stops sayings from overlapping, and one timer drives
 * both looping previews and single-pass animations paced to a saying's length. Every close goes
 * through one exit path, which plays a farewell clip, disposes the tray icon and then closes the
 * window.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Media;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using ContextMenu = System.Windows.Controls.ContextMenu;
namespace TinyElvis.R1;

public partial class App : Application
{
}
public partial class MainWindow : Window
{
    private readonly string audioDir;
    private readonly string frameDir;
    private readonly Random random = new Random();
    /// <summary>
    /// Maps a fragment name to its file path, matched case-insensitively; a name is present only if
    /// its numbered WAV existed when the window was built, so a lookup here decides whether a
    /// fragment can play.
    /// </summary>
    private readonly Dictionary<string, string> clips = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Maps a letter key to its existing frame paths in order; an entry can be an empty array,
    /// which the start methods treat as nothing to animate.
    /// </summary>
    private readonly Dictionary<string, string[]> animations = new Dictionary<string, string[]>(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// 105 ms is the default tick for looping animation; synchronized playback overwrites it, and
    /// StartAnimation and StopAnimation restore it.
    /// </summary>
    private readonly DispatcherTimer animationTimer = new DispatcherTimer
    {
        Interval = TimeSpan.FromMilliseconds(105)
    };
    /// <summary>
    /// Each saying pairs an animation key with fragment names played back to back; every name must
    /// be a key of clips, or PlaySequence shows a message and plays nothing.
    /// </summary>
    private readonly (string Anim, string[] Names)[] sayings = new (string Anim, string[] Names)[]
    {
        ("D", new[] { "HEY", "BABY", "CHECK_OUT", "THAT", "DESKTOP", "THAT", "THINGS", "HUGE" }),
        ("G", new[] { "HEY", "BABY", "GET_A_LOAD_OF", "THAT", "DESKTOP", "THAT", "SUCKERS", "HUGE" }),
        ("P", new[] { "SAY", "BABY", "LOOK_AT", "THAT", "ICON", "THAT", "WHOPPERS", "HUGE" }),
        ("R", new[] { "WHOA", "GET_A_LOAD_OF", "THAT", "WINDOW", "YALL_SEE", "THAT", "CURSOR" }),
        ("S", new[] { "SUGAR", "LOOK_AT", "THAT", "TASKBAR", "THAT", "BIG", "BOY", "HUGE" }),
        ("D", new[] { "LOOK_AT", "THAT", "PIXEL", "THAT", "BIG", "WHOPPERS", "HUGE" })
    };
    /// <summary>
    /// Position in each vocN array sets the file number, with index 0 mapping to _01, so reordering
    /// a list changes which recording each name plays.
    /// </summary>
    private static readonly string[] voc1 = new[]
    {
        "BIG", "BOY", "CHECK_OUT", "CURSOR", "DARLIN", "DESKTOP", "GET_A_LOAD_OF", "HEY",
        "HUGE", "HELP_FILE", "BABY"
    };
    private static readonly string[] voc2 = new[]
    {
        "MAN", "PIXEL", "SAY", "SUCKERS", "TASKBAR", "THAT", "THINGS", "LOOK_AT", "WHOA", "ICON", "SUGAR"
    };
    private static readonly string[] voc3 = new[]
    {
        "WHOPPERS", "WINDOW", "YALL_SEE", "THATS_ALL_IM_SAYIN"
    };
    private static readonly string[] voc4 = new[]
    {
        "ELVIS_HAS_LEFT_THE_DESKTOP",
        "WHY_THANK_YOU_VERY_MUCH"
    };
    /// <summary>
    /// Pointer position inside the window at mouse-down, in DIPs; it is both the origin of the drag
    /// threshold and the grab offset while moving.
    /// </summary>
    private Point down;
    private bool dragging;
    /// <summary>
    /// True while a saying plays; SaySomething and PlaySequence check it, so a second request is
    /// dropped rather than queued.
    /// </summary>
    private bool speaking;
    /// <summary>
    /// Selects the NextFrame mode: true plays the frames once and holds the last, false loops.
    /// </summary>
    private bool synchronizedAnimation;
    /// <summary>
    /// Set once exit starts, so ExitApplication runs only once and OnClosing lets the final Close
    /// through.
    /// </summary>
    private bool exiting;
    private int frameIndex;
    private string[] currentFrames = Array.Empty<string>();
    private System.Windows.Forms.NotifyIcon? trayIcon;

    public MainWindow()
    {
        InitializeComponent();
        audioDir = Path.Combine(AppContext.BaseDirectory, "Assets", "Audio");
        frameDir = Path.Combine(AppContext.BaseDirectory, "Assets", "Frames");
        // These calls must follow the audioDir assignment because Map builds its paths from that
        // folder.
        Map("TE2XVOC1", voc1);
        Map("TE2XVOC2", voc2);
        Map("TE2XVOC3", voc3);
        Map("TE2XVOC4", voc4);
        LoadAnimations();
        animationTimer.Tick += (_, _) => NextFrame();
        // Startup runs once the window is loaded; the welcome clip is awaited only after the tray
        // icon exists and its visibility is set.
        Loaded += async (_, _) =>
        {
            ShowFrame(Path.Combine(frameDir, "ICON_INIT.png"));
            PositionWidget();
            InitializeTrayIcon(); UpdateTrayVisibility();
            await PlayClip("WHY_THANK_YOU_VERY_MUCH", true); // welcome sample
        };
        // Closing is intercepted so that any close request goes through ExitApplication and its
        // farewell clip.
        Closing += OnClosing;
        MouseLeftButtonDown += LeftDown;
        MouseMove += MoveMouse;
        MouseLeftButtonUp += LeftUp;
        // Marking the click handled stops further routing; the menu is rebuilt on every open, so
        // its lists reflect the current clips and files.
        MouseRightButtonUp += (_, e) => { e.Handled = true; ShowMenu(); };
    }

    private void Map(string prefix, string[] names)
    {
        for (int i = 0; i < names.Length; i++)
        {
            // For example, prefix TE2XVOC2 at index 1 gives TE2XVOC2_02.wav, which becomes PIXEL;
            // a missing file leaves that name unmapped.
            string file = Path.Combine(audioDir, $"{prefix}_{i + 1:00}.wav");
            if (File.Exists(file)) clips[names[i]] = file;
        }
    }

    private void LoadAnimations()
    {
        AddAnimation("D", 10);
        AddAnimation("G", 11);
        AddAnimation("P", 20);
        AddAnimation("R", 10);
        AddAnimation("S", 18);
    }

    private void AddAnimation(string prefix, int count)
    {
        // For example, AddAnimation("G", 11) probes ICON_G01.png through ICON_G11.png; missing
        // files are dropped, so the array keeps its order but may be shorter than count.
        animations[prefix] = Enumerable.Range(1, count)
            .Select(i => Path.Combine(frameDir, $"ICON_{prefix}{i:00}.png"))
            .Where(File.Exists)
            .ToArray();
    }

    private void PositionWidget()
    {
        // WorkArea excludes the taskbar; the window sits 30 units in from the bottom-right corner,
        // and Math.Max keeps it from starting above or left of the work area when it is too large
        // to fit.
        Rect r = SystemParameters.WorkArea;
        Left = Math.Max(r.Left, r.Right - Width - 30);
        Top = Math.Max(r.Top, r.Bottom - Height - 30);
    }

    private void LeftDown(object s, MouseButtonEventArgs e)
    {
        down = e.GetPosition(this);
        dragging = false;
        // Capture keeps MoveMouse and LeftUp arriving at this window even when the pointer leaves
        // it during a drag.
        CaptureMouse();
    }

    private void MoveMouse(object s, MouseEventArgs e)
    {
        if (e.LeftButton != MouseButtonState.Pressed || !IsMouseCaptured) return;
        Point p = e.GetPosition(this);
        // A drag starts only after the pointer moves more than 4 units on either axis, so small
        // jitter still counts as a click in LeftUp.
        if (!dragging && (Math.Abs(p.X - down.X) > 4 || Math.Abs(p.Y - down.Y) > 4))
        {
            dragging = true;
        }
        if (dragging)
        {
            // PointToScreen gives device pixels, so the point is brought back to DIPs, the unit of
            // Left and Top, and the window moves so the point first grabbed stays under the cursor.
            Point sp = PresentationSource.FromVisual(this).CompositionTarget.TransformFromDevice.Transform(PointToScreen(p));
            // Example: grabbed at (10,20) with the cursor now at screen (500,300), the window
            // moves to Left 490, Top 280.
            Left = sp.X - down.X; Top = sp.Y - down.Y;
        }
    }

    private async void LeftUp(object s, MouseButtonEventArgs e)
    {
        if (IsMouseCaptured) ReleaseMouseCapture();
        // A release without a drag counts as a click and speaks; dragging is reset on the next
        // press, not here.
        if (!dragging) await SaySomething();
    }

    private void ShowMenu()
    {
        ContextMenu m = new ContextMenu();
        Add(m, "Say Something", async (_, _) => await SaySomething());
        MenuItem sayMenu = new MenuItem { Header = "Classic Sayings" };
        for (int i = 0; i < sayings.Length; ++i)
        {
            // n copies the loop variable because a for loop shares one variable across iterations,
            // so without the copy every lambda would see the final value.
            int n = i;
            Add(sayMenu, $"Saying {i + 1}", async (_, _) => await PlaySequence(sayings[n].Names, sayings[n].Anim));
        }
        m.Items.Add(sayMenu);
        MenuItem animMenu = new MenuItem { Header = "Original Animation Tests" };
        foreach (string key in animations.Keys.OrderBy(x => x))
        {
            Add(animMenu, $"Sequence {key} ({animations[key].Length} frames)", (_, _) => StartPreview(key));
        }
        m.Items.Add(animMenu);
        // This item goes into the animation submenu after its sequences, so it is listed last
        // there.
        Add(animMenu, "Stop / Initial Pose", (_, _) => StopAnimation());
        MenuItem clipMenu = new MenuItem { Header = $"Recovered Voice Fragments ({clips.Count})" };
        foreach (KeyValuePair<string, string> kv in clips.OrderBy(x => x.Key))
        {
            string name = kv.Key;
            Add(clipMenu, name.Replace('_', ' '), async (_, _) => await PlayClip(name));
        }
        m.Items.Add(clipMenu);
        MenuItem rawMenu = new MenuItem { Header = "Voice Fragment Tests (raw filenames)" };
        // Lists every WAV in the folder, sorted by file name ignoring case, including files not
        // mapped to a name; a missing folder gives an empty submenu.
        foreach (string rawFile in Directory.Exists(audioDir)
                 ? Directory.GetFiles(audioDir, "*.wav").OrderBy(f => Path.GetFileName(f), StringComparer.OrdinalIgnoreCase).ToArray()
                 : Array.Empty<string>())
        {
            Add(rawMenu, Path.GetFileName(rawFile), async (_, _) => await PlayRawClip(rawFile));
        }
        m.Items.Add(rawMenu);
        Add(m, "Play WAV File…", async (_, _) => await PlayExternal());
        m.Items.Add(new Separator());
        // The check mark mirrors Topmost when the menu is built; clicking toggles Topmost, which
        // also shows or hides the tray icon.
        Add(m, "Always on Top", (_, _) => SetAlwaysOnTop(!Topmost), true, Topmost);
        Add(m, "About", (_, _) => MessageBox.Show("Tiny Elvis 2.0 Windows 10/11 R18\n\nR18 release package. Application behavior is the validated R17b baseline: " +
            "synchronized animation, gapless verified sayings, startup/exit voice clips, and system-tray control when Always on Top is disabled.", "About Tiny Elvis"));
        Add(m, "Exit", async (_, _) => await ExitApplication());
        m.PlacementTarget = this;
        m.IsOpen = true;
    }

    private void InitializeTrayIcon()
    {
        trayIcon = new System.Windows.Forms.NotifyIcon { Text = "Tiny Elvis" };

        // Use the same process icon used by the executable. This avoids the default WinForms icon.
        try
        {
            string? processPath = Environment.ProcessPath;
            if (!string.IsNullOrWhiteSpace(processPath))
            {
                System.Drawing.Icon? extracted = System.Drawing.Icon.ExtractAssociatedIcon(processPath);
                if (extracted is not null) trayIcon.Icon = extracted;
            }
        }
        catch
        {
            // Keep the default icon if the executable icon cannot be extracted.
        }

        // Tray callbacks reach WPF state only through the window's Dispatcher.
        trayIcon.DoubleClick += (_, _) => Dispatcher.Invoke(() => { Show(); Activate(); });

        System.Windows.Forms.ContextMenuStrip shellMenu = new System.Windows.Forms.ContextMenuStrip();
        shellMenu.Items.Add("Show Tiny Elvis", null, (_, _) => Dispatcher.Invoke(() => { Show(); Activate(); }));
        shellMenu.Items.Add("Say Something", null, (_, _) => Dispatcher.Invoke(async () => await SaySomething()));
        // Setting Topmost to true makes UpdateTrayVisibility hide the tray icon, so this item
        // removes the icon it was chosen from.
        shellMenu.Items.Add("Always on Top", null, (_, _) => Dispatcher.Invoke(() => SetAlwaysOnTop(true)));
        shellMenu.Items.Add(new System.Windows.Forms.ToolStripSeparator());
        shellMenu.Items.Add("Exit", null, (_, _) => Dispatcher.Invoke(async () => await ExitApplication()));
        trayIcon.ContextMenuStrip = shellMenu;
    }

    private void SetAlwaysOnTop(bool value)
    {
        Topmost = value;
        UpdateTrayVisibility();
    }

    private void UpdateTrayVisibility()
    {
        // The tray icon is visible exactly when the window is not topmost; before creation or
        // after disposal the field is null and this does nothing.
        if (trayIcon is not null) trayIcon.Visible = !Topmost;
    }

    private async Task ExitApplication()
    {
        if (exiting) return;
        exiting = true;
        try
        {
            await PlayClip("ELVIS_HAS_LEFT_THE_DESKTOP", true); // exit sample
        }
        finally
        {
            // The finally block ensures the icon is removed and the window closes even if the
            // farewell clip throws; nulling the field makes later visibility updates do nothing.
            if (trayIcon is not null)
            {
                trayIcon.Visible = false;
                trayIcon.Dispose();
                trayIcon = null;
            }
            // Close raises Closing again, and because exiting is already true, OnClosing lets it
            // proceed.
            Close();
        }
    }

    private async void OnClosing(object? sender, CancelEventArgs e)
    {
        if (exiting) return;
        // Cancel must be set before the await, because the handler returns to its caller at the
        // first await; the real close comes later from ExitApplication.
        e.Cancel = true;
        await ExitApplication();
    }

    /// <summary>
    /// Accepts ItemsControl so the same helper fills both the top ContextMenu and nested MenuItems.
    /// </summary>
    private static void Add(ItemsControl m, string text, RoutedEventHandler click, bool checkable = false, bool isChecked = false)
    {
        MenuItem item = new MenuItem { Header = text, IsCheckable = checkable, IsChecked = isChecked };
        item.Click += click;
        m.Items.Add(item);
    }

    private async Task SaySomething()
    {
        if (speaking) return;
        var saying = sayings[random.Next(sayings.Length)];
        await PlaySequence(saying.Names, saying.Anim);
    }

    private async Task PlaySequence(IEnumerable<string> names, string animationKey)
    {
        // Checked again because the Classic Sayings items call this method directly.
        if (speaking) return;
        speaking = true;
        try
        {
            List<string> files = new();
            foreach (string name in names)
            {
                // Every name is resolved before any audio is built, so one unmapped name cancels
                // the whole saying; the finally block still clears speaking and restores the
                // initial frame.
                if (!clips.TryGetValue(name, out string? file))
                {
                    MessageBox.Show("Missing fragment: " + name, "Tiny Elvis Audio");
                    return;
                }
                files.Add(file);
            }
            using MemoryStream wave = BuildCombinedWave(files);
            // The stream built from the fragment files is played as one sound, and the duration
            // read from it sets the pace of the animation.
            TimeSpan duration = GetWaveDuration(wave);

            // The animation starts on the UI thread just before playback begins, so the first
            // frame lines up with the audio.
            StartSynchronizedAnimation(animationKey, duration);

            await Task.Run(() =>
            {
                // Rewinding first means playback starts at the beginning of the stream, wherever
                // the duration read left it.
                wave.Position = 0;
                using SoundPlayer player = new SoundPlayer(wave);
                // PlaySync blocks, so it runs on a pool thread; awaiting it keeps the UI
                // responsive while speaking stays true for the whole saying.
                player.PlaySync();
            });
        }
        catch (Exception ex)
        {
            MessageBox.Show(ex.Message, "Tiny Elvis Audio");
        }
        finally
        {
            speaking = false;
            StopAnimation();
        }
    }

    private async Task PlayClip(string name, bool reset = true)
    {
        // Plays one mapped fragment without touching speaking or the animation; an unknown name
        // shows a message instead.
        if (!clips.TryGetValue(name, out string? file))
        {
            MessageBox.Show("Missing fragment: " + name, "Tiny Elvis Audio");
            return;
        }
        try
        {
            await Task.Run(() =>
            {
                using SoundPlayer player = new SoundPlayer(file);
                player.PlaySync();
            });
        }
        catch (Exception ex)
        {
            MessageBox.Show(ex.Message, "Tiny Elvis Audio");
        }
    }

    private async Task PlayRawClip(string file)
    {
        // Plays by path rather than by name, so it reaches WAVs that Map did not assign; this
        // check catches files removed after the menu was built.
        if (!File.Exists(file))
        {
            MessageBox.Show("Missing fragment: " + Path.GetFileName(file), "Tiny Elvis Audio");
            return;
        }
        try
        {
            await Task.Run(() =>
            {
                using SoundPlayer player = new SoundPlayer(file);
                player.PlaySync();
            });
        }
        catch (Exception ex)
        {
            MessageBox.Show(ex.Message, "Tiny Elvis Audio");
        }
    }

    private async Task PlayExternal()
    {
        Microsoft.Win32.OpenFileDialog dialog = new()
        {
            Filter = "Wave audio (*.wav)|*.wav|All files (*.*)|*.*",
            Title = "Tiny Elvis - Play WAV"
        };
        if (dialog.ShowDialog() == true)
        {
            try
            {
                // Uses the looping S animation because the clip length is unknown; both the
                // success and failure paths return to the initial pose.
                StartAnimation("S");
                await Task.Run(() =>
                {
                    using SoundPlayer player = new SoundPlayer(dialog.FileName);
                    player.PlaySync();
                });
                StopAnimation();
            }
            catch (Exception ex)
            {
                StopAnimation();
                MessageBox.Show(ex.Message, "Tiny Elvis Audio");
            }
        }
    }

    private void StartPreview(string key) => StartAnimation(key);

    private void StartAnimation(string key)
    {
        synchronizedAnimation = false;
        animationTimer.Interval = TimeSpan.FromMilliseconds(105);
        // A missing or empty sequence returns before showing a frame or starting the timer.
        if (!animations.TryGetValue(key, out currentFrames!) || currentFrames.Length == 0) return;
        frameIndex = 0;
        ShowFrame(currentFrames[0]);
        animationTimer.Start();
    }

    private void StartSynchronizedAnimation(string key, TimeSpan audioDuration)
    {
        synchronizedAnimation = true;
        if (!animations.TryGetValue(key, out currentFrames!) || currentFrames.Length == 0) return;
        frameIndex = 0;
        ShowFrame(currentFrames[0]);
        // A single frame has nothing to step to, so the timer is not started.
        if (currentFrames.Length == 1) return;

        // Each frame tick corresponds to one slice of the exact combined sayings WAV.
        // Keep a small floor so extremely short fragments remain visible.
        double interval = Math.Max(20, audioDuration.TotalMilliseconds / currentFrames.Length);
        // For example, a 2,100 ms saying with 10 D frames gives 210 ms per frame; the last frame
        // then holds until PlaySequence calls StopAnimation.
        animationTimer.Interval = TimeSpan.FromMilliseconds(interval);
        animationTimer.Start();
    }

    private void NextFrame()
    {
        if (currentFrames.Length == 0) return;
        if (synchronizedAnimation)
        {
            // Single-pass mode stops on the last frame instead of wrapping, so a saying's
            // animation never restarts partway through.
            if (frameIndex + 1 >= currentFrames.Length)
            {
                animationTimer.Stop();
                return;
            }
            frameIndex++;
        }
        else
        {
            // Looping mode wraps: with 18 S frames, index 17 moves back to 0.
            frameIndex = (frameIndex + 1) % currentFrames.Length;
        }
        ShowFrame(currentFrames[frameIndex]);
    }

    private void StopAnimation()
    {
        animationTimer.Stop();
        synchronizedAnimation = false;
        // Emptying currentFrames makes any tick that still arrives return at once.
        currentFrames = Array.Empty<string>();
        animationTimer.Interval = TimeSpan.FromMilliseconds(105);
        ShowFrame(Path.Combine(frameDir, "ICON_INIT.png"));
    }

    private void ShowFrame(string path)
    {
        // A missing file leaves the current image in place rather than clearing it.
        if (!File.Exists(path)) return;
        BitmapImage image = new BitmapImage();
        image.BeginInit();
        // OnLoad reads the whole file during EndInit so the PNG is not held open, and Freeze makes
        // the bitmap immutable.
        image.CacheOption = BitmapCacheOption.OnLoad;
        image.UriSource = new Uri(path, UriKind.Absolute);
        image.EndInit();
        image.Freeze();
        ElvisImage.Source = image;
    }
}
