namespace QUALARA.Launcher
{
    using System;

    using System.Threading;
    using System.Threading.Tasks;
    using System.ComponentModel;
    using Avalonia;
    using Avalonia.Animation;
    using Avalonia.Animation.Easings;
    using Avalonia.Controls;
    using Avalonia.Input;
    using Avalonia.Interactivity;
    using Avalonia.Markup.Xaml;
    using Avalonia.Media;
    using Avalonia.Platform.Storage;
    using Avalonia.Styling;
    using Avalonia.Threading;
    using QUALARA.Launcher.ViewModels;

    public partial class MainWindow : Window
    {
        /// <summary>
        /// Every size in this file is derived from this 1536x1024 frame, so the window keeps the
        /// artwork's 3:2 shape.
        /// </summary>
        private const double DesignW = 1536, DesignH = 1024; // the artwork's native frame

        private readonly Animation _breathe, _halo;
        private readonly RotateTransform _spin;
        private DispatcherTimer? _spinTimer;
        private CancellationTokenSource? _ambient;
        private MainViewModel? _vm;

        public MainWindow()
        {
            // Alternate playback grows to 1.035 and eases back, so one full breath takes 6.4 s.
            // The setters target ScaleTransform, so OrbCore needs a ScaleTransform as its
            // RenderTransform (set in StartOrbAnimations).
            _breathe = new Animation {
                Duration = TimeSpan.FromSeconds(3.2), IterationCount = IterationCount.Infinite,
                PlaybackDirection = PlaybackDirection.Alternate, Easing = new SineEaseInOut(),
                Children = { new KeyFrame { Cue = new Cue(0), Setters = { new Setter(ScaleTransform.ScaleXProperty, 1.0), new Setter(ScaleTransform.ScaleYProperty, 1.0) } },
                             new KeyFrame { Cue = new Cue(1), Setters = { new Setter(ScaleTransform.ScaleXProperty, 1.035), new Setter(ScaleTransform.ScaleYProperty, 1.035) } } }
            };
            _halo = new Animation {
                Duration = TimeSpan.FromSeconds(2.4), IterationCount = IterationCount.Infinite,
                PlaybackDirection = PlaybackDirection.Alternate, Easing = new SineEaseInOut(),
                Children = { new KeyFrame { Cue = new Cue(0), Setters = { new Setter(OpacityProperty, 0.35) } },
                             new KeyFrame { Cue = new Cue(1), Setters = { new Setter(OpacityProperty, 0.85) } } }
            };
            // One shared transform whose Angle is stepped by _spinTimer rather than by an
            // Animation, so the spin can stop at an exact angle.
            _spin = new RotateTransform();
            InitializeComponent();
            // Each NewsCard item gets the control that BuildNewsCard returns. The item itself is
            // not passed in.
            NewsList.ItemTemplate = new Avalonia.Controls.Templates.FuncDataTemplate<NewsCard>((_, _) => BuildNewsCard());
            // The size is set before the window is first shown, so it opens at its final size.
            SizeToScreen();
            Frame.PointerPressed += OnDragPressed;         // the frame is the drawn window edge — drag that
            StartOrbAnimations();
        }

        /// <summary>
        /// Sizes the window to the shipped artwork. Fits the primary screen's working area (device pixels divided
        /// by its scaling), capped at 72%, then scales the whole 1536x1024 by the same factor.
        /// </summary>
        private void SizeToScreen()
        {
            var wa = Screens.Primary?.WorkingArea; // device pixels
            var scale = Screens.Primary?.Scaling ?? 1.0;
            double k = 0.72;
            // Example: a 1920x1040 working area at scaling 1.25 is 1536x832 logical. 94% of that
            // gives 0.94 and 0.764, so the 0.72 cap wins (1106x737). A 1366x728 area at 1.0 gives
            // k ≈ 0.668 (1026x684). With no primary screen, k stays 0.72.
            if (wa is { } r) k = Math.Min(k, Math.Min(r.Width / scale * 0.94 / DesignW, r.Height / scale * 0.94 / DesignH));
            Width = Math.Round(DesignW * k);
            Height = Math.Round(DesignH * k);
        }

        private void OnDragPressed(object? sender, PointerPressedEventArgs e)
        {
            // Only the left button starts a drag, so other clicks on the frame do nothing here.
            if (e.GetCurrentPoint(this).Properties.IsLeftButtonPressed) BeginMoveDrag(e);
        }

        private void OnMinimize(object? sender, RoutedEventArgs e) => WindowState = WindowState.Minimized;

        private void OnBackdropPressed(object? sender, PointerPressedEventArgs e)
        {
            if (DataContext is MainViewModel vm) vm.SettingsOpen = false;   // click-out dismisses the settings panel
            // Handled stops the press from bubbling any further up the tree.
            e.Handled = true;
        }

        private void OnClose(object? sender, RoutedEventArgs e)
        {
            (DataContext as MainViewModel)?.Cancel();
            Close();
        }

        private async void OnPickFolder(object? sender, RoutedEventArgs e)
        {
            var picks = await StorageProvider.OpenFolderPickerAsync(
                new FolderPickerOpenOptions { Title = "Install MU International in…", AllowMultiple = false });
            // A cancelled dialog returns no picks, and a folder with no local path is ignored. In
            // both cases the install folder stays as it was.
            if (picks.Count > 0 && picks[0].TryGetLocalPath() is { } p && DataContext is MainViewModel vm) vm.SetInstallFolder(p);
        }

        // Folder picker for "I already have the game"; the chosen folder goes to LocateExisting.
        private async void OnLocateExisting(object? sender, RoutedEventArgs e)
        {
            var picks = await StorageProvider.OpenFolderPickerAsync(
                new FolderPickerOpenOptions { Title = "Find your MU International folder", AllowMultiple = false });
            if (picks.Count > 0 && picks[0].TryGetLocalPath() is { } p && DataContext is MainViewModel vm) vm.LocateExisting(p);
        }

        /// <summary>Orb motion: a ~3 s breath with a pulsing halo, a ~1 s spin while busy, and everything
        /// stops (embers included) while the window is minimised or the game is playing.</summary>
        private void StartOrbAnimations()
        {
            // A fresh ScaleTransform gives _breathe the ScaleX and ScaleY it animates.
            OrbCore.RenderTransform = new ScaleTransform();
            OrbGlyphPath.RenderTransform = _spin;

            // Minimising and restoring must freeze and unfreeze the motion.
            PropertyChanged += (_, e) => { if (e.Property == WindowStateProperty) UpdateMotion(); };
            this.DataContextChanged += (_, __) =>
            {
                // The old model is unsubscribed so it stops driving this window.
                if (_vm != null) _vm.PropertyChanged -= OnVmChanged;
                _vm = DataContext as MainViewModel;
                if (_vm != null) _vm.PropertyChanged += OnVmChanged;
                UpdateMotion();
            };
            // Calls UpdateMotion again once the window is open.
            Opened += (_, __) => UpdateMotion();
        }

        /// <summary>
        /// Only Stage and Glyph feed into UpdateMotion. Other property changes are ignored.
        /// </summary>
        private void OnVmChanged(object? sender, PropertyChangedEventArgs e) { if (e.PropertyName is nameof(MainViewModel.Stage) or nameof(MainViewModel.Glyph)) UpdateMotion(); }

        private void UpdateMotion()
        {
            // Minimised, or the game running: all motion stops.
            var frozen = WindowState == WindowState.Minimized || _vm?.Stage == ViewModels.Stage.Playing;
            Embers.Paused = frozen;                                       // embers stop when minimised and during Playing
            if (frozen)
            {
                // The token stops both RunAsync loops. Setting it to null lets the next unfreeze
                // start fresh ones.
                _ambient?.Cancel(); _ambient = null;
            }
            else if (_ambient == null)
            {
                // The null check means that repeated calls while unfrozen never stack a second
                // pair of animations.
                _ambient = new CancellationTokenSource();
                // RunAsync runs a looping animation but faults the task it returns; observe that,
                // or the finalizer logs it as an error.
                _breathe.RunAsync(OrbCore, _ambient.Token).ContinueWith(t => t.Exception, TaskContinuationOptions.OnlyOnFaulted);
                _halo.RunAsync(OrbHalo, _ambient.Token).ContinueWith(t => t.Exception, TaskContinuationOptions.OnlyOnFaulted);
            }

            var busy = !frozen && _vm?.Glyph == OrbGlyph.Busy;
            if (busy && _spinTimer == null)
            {
                // At 33 ms a tick, about 30 ticks a second times 12° is about 360°/s, so one turn
                // takes roughly a second. The modulo keeps Angle in [0, 360).
                _spinTimer = new DispatcherTimer(TimeSpan.FromMilliseconds(33), DispatcherPriority.Render, (_, __) => _spin.Angle = (_spin.Angle + 12) % 360);
                _spinTimer.Start();
            }
            else if (!busy && _spinTimer != null)
            {
                // The angle is reset so the glyph rests upright when the spin stops.
                _spinTimer.Stop(); _spinTimer = null; _spin.Angle = 0;
            }
        }

        /// <summary>
        /// Once the window has opened, waits 1.5 s, renders the stage at its native 1536x1024 size to
        /// the given path and shuts the app down.
        /// </summary>
        public void RenderPreviewAndExit(string path)
        {
            // This runs after the window has opened. The 1.5 s delay gives the stage time to lay
            // out and load before it is captured.
            Opened += async (_, __) =>
            {
                await Task.Delay(1500);
                // At 96 dpi one pixel is one device-independent unit, so the bitmap is exactly
                // 1536x1024.
                using (var rt = new Avalonia.Media.Imaging.RenderTargetBitmap(new PixelSize((int)DesignW, (int)DesignH), new Vector(96, 96))) // native artwork size → crisp pixel art
                {
                    // The stage is laid out at the design size, whatever size SizeToScreen gave
                    // the window.
                    Stage.Measure(new Size(DesignW, DesignH));
                    Stage.Arrange(new Rect(0, 0, DesignW, DesignH));
                    rt.Render(Stage);
                    rt.Save(path);
                    App.Shutdown();
                }
            };
        }
    }
}
