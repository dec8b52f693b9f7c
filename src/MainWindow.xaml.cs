/*
 * Drives the main player window. It opens MBM songs directly, from MSX disk images, from ZIP or
 * LHA archives, or from an embedded online library that downloads and caches archives, and every
 * path ends in LoadFile. LoadFile pushes the current pan and volume sliders to AudioPlayer,
 * consumes any pending library entry for refresh rate and sample kit, and rebuilds the equalizer
 * layout. A 50 ms DispatcherTimer then polls the player to animate per-channel bars, an
 * oscilloscope and a goniometer bitmap, and it restarts the song when it finishes. Files extracted
 * for loading live in a temp folder that is replaced on each new extraction and deleted when the
 * window closes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using MBMPlayer.Audio;
using Path = System.IO.Path;

namespace MBMPlayer;

public partial class MainWindow : Window
{
    /// <summary>
    /// This is the layout size the window is drawn for. Below it, Window_SizeChanged keeps this
    /// 950:770 ratio and scales the whole grid.
    /// </summary>
    private const double DesignWidth = 950;
    private const double DesignHeight = 770;
    private const double AspectRatio = DesignWidth / DesignHeight;
    /// <summary>
    /// Set while Window_SizeChanged assigns Height itself, so that a SizeChanged raised during that
    /// assignment is ignored.
    /// </summary>
    private bool _isAdjustingSize;

    /// <summary>
    /// Owned by this window and disposed in the Closed handler.
    /// </summary>
    private readonly AudioPlayer _audioPlayer;
    /// <summary>
    /// Runs UpdateDisplay every 50 ms while playing. Play starts it, and pause, stop, load and
    /// close stop it.
    /// </summary>
    private readonly System.Windows.Threading.DispatcherTimer _updateTimer;
    /// <summary>
    /// Recorded only after the player has loaded the file. Play, the end-of-song restart and the
    /// button states all depend on it being non-null.
    /// </summary>
    private string? _currentFile;
    /// <summary>
    /// True from mouse-down on the position slider until mouse-up. While it is set, UpdateDisplay
    /// does not overwrite the slider value.
    /// </summary>
    private bool _isDraggingPosition;
    /// <summary>
    /// Folder holding the MBM and MBK files extracted for the current song, or null.
    /// CleanupDskTempFiles deletes it before each new extraction and on close.
    /// </summary>
    private string? _dskTempDir;

    // Drum mode: 16 bars (P1-9, PCM, BD, SD, TM, CY, HH, PSG)
    // Activity array indices: 0-8=P1-9, 9=BD, 10=SD, 11=TM, 12=CY, 13=HH, 14=PCM, 15=PSG
    private static readonly int[] DrumDisplayToActivity =
        { 0, 1, 2, 3, 4, 5, 6, 7, 8,       // P1-9
          14,                                  // PCM
          9, 10, 11, 12, 13,                   // BD, SD, TM, CY, HH
          15 };                                // PSG
    /// <summary>
    /// Matches DrumDisplayToActivity by display index, so display 9 is labelled PCM while it reads
    /// activity channel 14.
    /// </summary>
    private static readonly string[] DrumLabels =
        { "1", "2", "3", "4", "5", "6", "7", "8", "9", "PCM", "BD", "SD", "TM", "CY", "HH", "PSG" };
    // Narrow channels: P7-P9, PCM(14), BD(9), SD(10), TM(11), CY(12), HH(13), PSG(15)
    // Wide channels: P1-P6 (2x)
    private static readonly double[] DrumWeights =
        { 2, 2, 2, 2, 2, 2, 1, 1, 1,  // P1-6 (wide), P7-9 (narrow)
          1,                     // PCM (narrow)
          1, 1, 1, 1, 1,        // BD, SD, TM, CY, HH (narrow)
          1 };                   // PSG (narrow)
    /// <summary>
    /// The first six display slots count as wide; in stereo mode each wide slot shows two bars side
    /// by side.
    /// </summary>
    private const int DrumDualBarCount = 6; // P1-P6

    // Melodic mode: 11 bars (P1-9, PCM, PSG)
    // Activity array indices: 0-8=P1-9, 14=PCM, 15=PSG
    private static readonly int[] MelodicDisplayToActivity =
        { 0, 1, 2, 3, 4, 5, 6, 7, 8,    // P1-9
          14,                             // PCM
          15 };                           // PSG
    /// <summary>
    /// Uses the same display order as MelodicDisplayToActivity: display 9 is PCM (activity 14) and
    /// display 10 is PSG (activity 15).
    /// </summary>
    private static readonly string[] MelodicLabels =
        { "1", "2", "3", "4", "5", "6", "7", "8", "9", "PCM", "PSG" };
    // Narrow channels: PCM(14), PSG(15)
    // Wide channels: P1-P9 (2x each)
    private static readonly double[] MelodicWeights =
        { 2, 2, 2, 2, 2, 2, 2, 2, 2,   // P1-9 (all wide)
          1,                             // PCM (narrow)
          1 };                           // PSG (narrow)
    /// <summary>
    /// All nine FM slots are wide in the melodic layout.
    /// </summary>
    private const int MelodicDualBarCount = 9; // P1-P9

    // Current layout state
    private int[] _activeDisplayToActivity = DrumDisplayToActivity;
    /// <summary>
    /// SetEqualizerLayout swaps these together. They must match _activeNumBars in length, because
    /// every bar loop indexes them by display slot.
    /// </summary>
    private string[] _activeLabels = DrumLabels;
    private double[] _activeWeights = DrumWeights;
    private int _activeDualBarCount = DrumDualBarCount;
    private int _activeNumBars = 16;
    /// <summary>
    /// Starts in drum mode. SetEqualizerLayout compares against this value to skip a rebuild when
    /// the layout is unchanged.
    /// </summary>
    private bool _activeDrumMode = true;

    /// <summary>
    /// True when the player's GlobalChipMode is 2. UpdateBarColors refreshes it, and it is read
    /// when positioning, colouring and animating the second bar in wide slots.
    /// </summary>
    private bool _isStereoMode;
    /// <summary>
    /// Library entry queued for the next LoadFile call, which applies its hints and then clears it.
    /// </summary>
    private SongEntry? _pendingSongEntry;
    /// <summary>
    /// Entry of the song now loaded, or null for a file opened from disk. The favourite button uses
    /// it, and so does reloading with the same hints.
    /// </summary>
    private SongEntry? _currentSongEntry;
    /// <summary>
    /// Arrays indexed by display slot. The first bar is made visible in every colour branch. The
    /// second is made visible only in stereo-mode wide slots, where it carries the MSX-MUSIC level.
    /// </summary>
    private Rectangle[] _eqBarsOpl = Array.Empty<Rectangle>();
    private Rectangle[] _eqBarsOpll = Array.Empty<Rectangle>();
    private TextBlock[] _channelLabels = Array.Empty<TextBlock>();
    /// <summary>
    /// Smoothed bar heights in pixels for each display slot, carried from one timer tick to the
    /// next by UpdateDisplay.
    /// </summary>
    private double[] _displayLevels = Array.Empty<double>();
    private double[] _opllDisplayLevels = Array.Empty<double>();
    /// <summary>
    /// Indexed by FM channel 0–8. Values 1/3 mean MSX-AUDIO and 2/3 mean MSX-MUSIC, and
    /// UpdateBarColors reads them that way.
    /// </summary>
    private byte[] _channelChipModes = new byte[10];
    /// <summary>
    /// Refresh rate sent to the player, either 60 or 50. Each load sets it from the library entry
    /// or back to 60.
    /// </summary>
    private int _currentHz = 60;
    private int _chipModeOverride = -1; // -1 = use file's mode, 0/1/2 = override
    /// <summary>
    /// Centre x of each display slot in canvas pixels. PositionEqualizerBars fills it and the
    /// labels are placed from it. It stays all zero until the canvas has a width.
    /// </summary>
    private double[] _slotCenters = Array.Empty<double>();
    /// <summary>
    /// Lowest drawn bar height, so a silent or muted channel still shows a sliver.
    /// </summary>
    private const double MinBarHeight = 2.0;

    // Scanlines
    private const double ScanlineSpacing = 6.0;
    /// <summary>
    /// Scanlines are 1-pixel dark rows drawn every 6 pixels across the equalizer canvas.
    /// </summary>
    private const double ScanlineThickness = 1.0;
    /// <summary>
    /// Kept across layout changes; PositionScanlines adds or removes lines to match the canvas
    /// height.
    /// </summary>
    private readonly List<Rectangle> _scanlines = new();

    // Channel color palette — warm amber/orange equalizer ramp
    private static readonly Brush DefaultBarBrush =
        new SolidColorBrush(Color.FromRgb(0x3A, 0x50, 0x60));
    /// <summary>
    /// UpdateDisplay draws muted bars and their labels in these darker tones.
    /// </summary>
    private static readonly Brush MutedBarBrush =
        new SolidColorBrush(Color.FromRgb(0x28, 0x38, 0x44));
    private static readonly Brush MutedLabelColor =
        new SolidColorBrush(Color.FromRgb(0x50, 0x65, 0x72));
    /// <summary>
    /// Vertical red-to-yellow gradient shared by all lit bars. The OPL, OPLL and drum brushes below
    /// are this same frozen brush.
    /// </summary>
    private static readonly Brush WarmBarBrush = CreateWarmGradient();
    private static readonly Brush OplBrush = WarmBarBrush;
    private static readonly Brush OpllBrush = WarmBarBrush;
    private static readonly Brush DrumBrush = WarmBarBrush;
    /// <summary>
    /// Normal label colour, restored on each tick for unmuted channels.
    /// </summary>
    private static readonly Brush ChannelLabelColor =
        new SolidColorBrush(Color.FromRgb(0x7A, 0x9A, 0xAA));
    /// <summary>
    /// Muted channels are keyed by activity index rather than display slot. LoadFile clears the set
    /// on every load.
    /// </summary>
    private readonly HashSet<int> _mutedActivityChannels = new();

    public MainWindow()
    {
        // InitializeComponent runs before the player exists, so slider handlers that fire during
        // it find _audioPlayer still null, which is why they check for it.
        InitializeComponent();

        _audioPlayer = new AudioPlayer();
        // Dispatcher.Invoke moves the button update onto the UI thread, whichever thread raises
        // PlaybackStopped.
        _audioPlayer.PlaybackStopped += (_, _) =>
        {
            Dispatcher.Invoke(UpdateButtonStates);
        };

        LoadLogo();
        LoadEvviRoLogo();
        // Builds the drum layout's 16 bars before the canvas has a size; their positions are
        // filled in once SizeChanged fires.
        InitializeEqualizer();

        _updateTimer = new System.Windows.Threading.DispatcherTimer
        {
            Interval = TimeSpan.FromMilliseconds(50)
        };
        _updateTimer.Tick += (_, _) => UpdateDisplay();

        // Closing stops polling first, then releases the player, then deletes the extracted song
        // folder.
        Closed += (_, _) =>
        {
            _updateTimer.Stop();
            _audioPlayer.Dispose();
            CleanupDskTempFiles();
        };

        // Bars and labels are laid out from the canvas widths, so each resize repeats that layout.
        EqualizerCanvas.SizeChanged += (_, _) => PositionEqualizerBars();
        LabelsCanvas.SizeChanged += (_, _) => PositionLabels();

        InitializeOscilloscope();
        OscilloscopeCanvas.SizeChanged += (_, _) => UpdateScopeCenterLine();

        InitializeGoniometer();
        // Sets the goniometer border's width to the panning panel's height so the goniometer area
        // stays square.
        PanningBorder.SizeChanged += (_, _) =>
        {
            double h = PanningBorder.ActualHeight;
            if (h > 0) GoniometerBorder.Width = h; // keep square
        };
        GoniometerCanvas.SizeChanged += (_, _) => UpdateGoniometerLayout();

        // Runs after the first render, so the canvases already have sizes when the recent song is
        // loaded and laid out.
        ContentRendered += async (_, _) =>
        {
            await LoadMostRecentSong();
        };
    }

    /// <summary>
    /// Once the window shrinks below the design size, keeps it at the design aspect ratio and
    /// scales RootGrid to fit. When both width and height are at or above 950x770, no scaling is
    /// applied. For a width of 760 the desired height is 760 / (950/770) = 616. If the height is
    /// off by more than 1 pixel it is set to 616; when the size next arrives at about 616, the grid
    /// is scaled by 760 / 950 = 0.8.
    /// </summary>
    private void Window_SizeChanged(object sender, SizeChangedEventArgs e)
    {
        if (_isAdjustingSize) return;

        double newWidth = e.NewSize.Width;
        double newHeight = e.NewSize.Height;

        if (newWidth >= DesignWidth && newHeight >= DesignHeight)
        {
            RootGrid.LayoutTransform = Transform.Identity;
            return;
        }

        double desiredHeight = newWidth / AspectRatio;

        if (Math.Abs(desiredHeight - newHeight) > 1.0)
        {
            // The flag covers only the Height assignment. The size that settles afterwards comes
            // through this method again and, now matching, takes the scaling branch.
            _isAdjustingSize = true;
            Height = desiredHeight;
            _isAdjustingSize = false;
        }
        else
        {
            double scale = newWidth / DesignWidth;
            RootGrid.LayoutTransform = new ScaleTransform(scale, scale);
        }
    }

    /// <summary>
    /// Tries the application folder first, then two relative folders higher up, and uses the first
    /// logo_neon.png that exists. Any failure leaves the logo empty.
    /// </summary>
    private void LoadLogo()
    {
        try
        {
            string[] paths =
            {
                Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "gfx", "logo_neon.png"),
                Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", "..", "..", "..", "gfx", "logo_neon.png"),
                Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", "..", "..", "gfx", "logo_neon.png")
            };

            foreach (string path in paths)
            {
                string fullPath = Path.GetFullPath(path);
                if (File.Exists(fullPath))
                {
                    var bitmap = new System.Windows.Media.Imaging.BitmapImage();
                    bitmap.BeginInit();
                    bitmap.UriSource = new Uri(fullPath, UriKind.Absolute);
                    // OnLoad reads the whole image at EndInit, so the file is not held open
                    // afterwards.
                    bitmap.CacheOption = System.Windows.Media.Imaging.BitmapCacheOption.OnLoad;
                    bitmap.EndInit();
                    LogoImage.Source = bitmap;
                    break;
                }
            }
        }
        catch
        {
            // Continue without logo
        }
    }

    /// <summary>
    /// Same search as LoadLogo, but for evviro.png and with one extra candidate five levels up.
    /// </summary>
    private void LoadEvviRoLogo()
    {
        try
        {
            string[] paths =
            {
                Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "gfx", "evviro.png"),
                Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", "..", "..", "..", "gfx", "evviro.png"),
                Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", "..", "..", "..", "..", "gfx", "evviro.png"),
                Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", "..", "..", "gfx", "evviro.png")
            };

            foreach (string path in paths)
            {
                string fullPath = Path.GetFullPath(path);
                if (File.Exists(fullPath))
                {
                    var bitmap = new System.Windows.Media.Imaging.BitmapImage();
                    bitmap.BeginInit();
                    bitmap.UriSource = new Uri(fullPath, UriKind.Absolute);
                    bitmap.CacheOption = System.Windows.Media.Imaging.BitmapCacheOption.OnLoad;
                    bitmap.EndInit();
                    EvviRoLogo.Source = bitmap;
                    break;
                }
            }
        }
        catch
        {
            // Continue without logo
        }
    }

    /// <summary>
    /// Both canvases share one click handler, which works out the slot from the click's position
    /// relative to the equalizer canvas.
    /// </summary>
    private void InitializeEqualizer()
    {
        RebuildEqualizerBars();

        EqualizerCanvas.MouseLeftButtonDown += EqualizerCanvas_MouseLeftButtonDown;
        LabelsCanvas.MouseLeftButtonDown += EqualizerCanvas_MouseLeftButtonDown;
    }

    /// <summary>
    /// Toggles mute for the channel under the click and tells the player. A new mute needs no
    /// repaint here, because the next UpdateDisplay tick draws muted bars with MutedBarBrush.
    /// Unmuting calls UpdateBarColors, because that muted fill stays on the bar until colours are
    /// reassigned.
    /// </summary>
    private void EqualizerCanvas_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        // Position is measured against EqualizerCanvas for clicks on either canvas, so FindSlotAtX
        // works in the bar layout's coordinates.
        Point pos = e.GetPosition(EqualizerCanvas);
        int displayIndex = FindSlotAtX(pos.X);
        if (displayIndex < 0 || displayIndex >= _activeNumBars) return;

        int activityCh = _activeDisplayToActivity[displayIndex];
        bool wasMuted = _mutedActivityChannels.Contains(activityCh);

        if (wasMuted)
            _mutedActivityChannels.Remove(activityCh);
        else
            _mutedActivityChannels.Add(activityCh);

        _audioPlayer.SetChannelMute(activityCh, !wasMuted);

        if (wasMuted)
            UpdateBarColors();
    }

    /// <summary>
    /// Repeats the slot arithmetic of PositionEqualizerBars: 5 pixels of margin on each side, with
    /// the rest split by weight. In drum mode the weights sum to 22, so on a 410-pixel canvas one
    /// unit is 400 / 22 ≈ 18.2, and slot 0 (weight 2) covers x from 5 to about 41.4. Returns -1 for
    /// the margins or before any layout exists.
    /// </summary>
    private int FindSlotAtX(double x)
    {
        if (_activeNumBars == 0 || _slotCenters.Length == 0) return -1;

        double canvasWidth = EqualizerCanvas.ActualWidth;
        double totalWeight = 0;
        for (int i = 0; i < _activeNumBars; i++) totalWeight += _activeWeights[i];
        double unitWidth = (canvasWidth - 10) / totalWeight;

        double left = 5;
        for (int i = 0; i < _activeNumBars; i++)
        {
            double w = _activeWeights[i] * unitWidth;
            if (x >= left && x < left + w) return i;
            left += w;
        }
        return -1;
    }

    /// <summary>
    /// Switches between the 16-slot drum layout and the 11-slot melodic layout. The early return
    /// skips the rebuild only when the mode is unchanged and bars already exist, so an empty bar
    /// set is always rebuilt.
    /// </summary>
    private void SetEqualizerLayout(bool drumMode)
    {
        if (_activeDrumMode == drumMode && _eqBarsOpl.Length > 0) return;

        _activeDrumMode = drumMode;
        if (drumMode)
        {
            _activeDisplayToActivity = DrumDisplayToActivity;
            _activeLabels = DrumLabels;
            _activeWeights = DrumWeights;
            _activeDualBarCount = DrumDualBarCount;
            _activeNumBars = 16;
        }
        else
        {
            _activeDisplayToActivity = MelodicDisplayToActivity;
            _activeLabels = MelodicLabels;
            _activeWeights = MelodicWeights;
            _activeDualBarCount = MelodicDualBarCount;
            _activeNumBars = 11;
        }

        RebuildEqualizerBars();
    }

    /// <summary>
    /// Removes the old rectangles and labels from their canvases and allocates fresh per-slot
    /// arrays for the active layout, which also zeroes the smoothed levels and slot centres. Every
    /// slot gets a second, collapsed bar, so UpdateBarColors can reveal it later without a rebuild.
    /// </summary>
    private void RebuildEqualizerBars()
    {
        // Remove old bars
        foreach (var bar in _eqBarsOpl) EqualizerCanvas.Children.Remove(bar);
        foreach (var bar in _eqBarsOpll) EqualizerCanvas.Children.Remove(bar);
        foreach (var label in _channelLabels) LabelsCanvas.Children.Remove(label);

        _eqBarsOpl = new Rectangle[_activeNumBars];
        _eqBarsOpll = new Rectangle[_activeNumBars];
        _channelLabels = new TextBlock[_activeNumBars];
        _displayLevels = new double[_activeNumBars];
        _opllDisplayLevels = new double[_activeNumBars];
        _slotCenters = new double[_activeNumBars];

        for (int i = 0; i < _activeNumBars; i++)
        {
            _eqBarsOpl[i] = new Rectangle
            {
                Width = 30, Height = MinBarHeight,
                Fill = DefaultBarBrush, RadiusX = 2, RadiusY = 2
            };
            _eqBarsOpll[i] = new Rectangle
            {
                Width = 30, Height = MinBarHeight,
                Fill = DefaultBarBrush, RadiusX = 2, RadiusY = 2,
                Visibility = Visibility.Collapsed
            };
            EqualizerCanvas.Children.Add(_eqBarsOpl[i]);
            EqualizerCanvas.Children.Add(_eqBarsOpll[i]);

            _channelLabels[i] = new TextBlock
            {
                Text = _activeLabels[i],
                FontSize = 11,
                FontFamily = new FontFamily("Consolas"),
                Foreground = ChannelLabelColor,
                TextAlignment = TextAlignment.Center
            };
            LabelsCanvas.Children.Add(_channelLabels[i]);
        }

        PositionEqualizerBars();
    }

    /// <summary>
    /// Wide slots are the leading display slots up to the layout's dual-bar count: 0–5 in drum mode
    /// and 0–8 in melodic mode.
    /// </summary>
    private bool IsWideSlot(int i) => i < _activeDualBarCount;

    /// <summary>
    /// Splits the canvas width, minus a 10-pixel margin, among the slots by weight; records each
    /// slot centre; and sets bar widths and positions. Bars grow upward because each top is the
    /// canvas height minus the bar height. In stereo mode every bar is one unit minus 4 pixels wide
    /// (at least 6), and wide slots place two bars side by side with a 2-pixel gap: with a 20-pixel
    /// unit each bar is 16 and the pair spans 34 of the slot's 40 pixels. In mono a bar fills its
    /// slot minus 8 pixels, at least 8.
    /// </summary>
    private void PositionEqualizerBars()
    {
        double canvasWidth = EqualizerCanvas.ActualWidth;
        double canvasHeight = EqualizerCanvas.ActualHeight;
        if (canvasWidth <= 0 || _activeNumBars == 0) return;

        double totalWeight = 0;
        for (int i = 0; i < _activeNumBars; i++) totalWeight += _activeWeights[i];
        double unitWidth = (canvasWidth - 10) / totalWeight;

        if (_isStereoMode)
        {
            double pairGap = 2;
            double halfWidth = Math.Max(6, unitWidth * 1 - 4);
            double left = 5;

            for (int i = 0; i < _activeNumBars; i++)
            {
                double slotWidth = _activeWeights[i] * unitWidth;
                double slotCenter = left + slotWidth / 2;
                _slotCenters[i] = slotCenter;

                if (IsWideSlot(i))
                {
                    double pairWidth = halfWidth * 2 + pairGap;
                    double pairLeft = slotCenter - pairWidth / 2;
                    _eqBarsOpl[i].Width = halfWidth;
                    _eqBarsOpll[i].Width = halfWidth;
                    Canvas.SetLeft(_eqBarsOpl[i], pairLeft);
                    Canvas.SetLeft(_eqBarsOpll[i], pairLeft + halfWidth + pairGap);
                }
                else
                {
                    _eqBarsOpl[i].Width = halfWidth;
                    Canvas.SetLeft(_eqBarsOpl[i], slotCenter - halfWidth / 2);
                }

                Canvas.SetTop(_eqBarsOpl[i], canvasHeight - _eqBarsOpl[i].Height);
                Canvas.SetTop(_eqBarsOpll[i], canvasHeight - _eqBarsOpll[i].Height);

                left += slotWidth;
            }
        }
        else
        {
            double left = 5;
            for (int i = 0; i < _activeNumBars; i++)
            {
                double slotWidth = _activeWeights[i] * unitWidth;
                double slotCenter = left + slotWidth / 2;
                _slotCenters[i] = slotCenter;

                double barWidth = Math.Max(8, slotWidth - 8);
                _eqBarsOpl[i].Width = barWidth;
                Canvas.SetLeft(_eqBarsOpl[i], slotCenter - barWidth / 2);
                Canvas.SetTop(_eqBarsOpl[i], canvasHeight - _eqBarsOpl[i].Height);

                left += slotWidth;
            }
        }

        // Labels follow the newly computed slot centres, and the scanlines are resized with the
        // canvas.
        PositionLabels();
        PositionScanlines();
    }

    /// <summary>
    /// Keeps one scanline per 6 pixels of canvas height, counted up from the bottom. A 100-pixel
    /// canvas needs 16 lines, at y = 94, 88 and so on down to 4. Extra lines left from a taller
    /// size are removed from the end.
    /// </summary>
    private void PositionScanlines()
    {
        double w = EqualizerCanvas.ActualWidth;
        double h = EqualizerCanvas.ActualHeight;
        if (w <= 0 || h <= 0) return;

        int needed = (int)(h / ScanlineSpacing);
        while (_scanlines.Count < needed)
        {
            var line = new Rectangle
            {
                Height = ScanlineThickness,
                Fill = new SolidColorBrush(Color.FromArgb(0x40, 0x00, 0x00, 0x00)),
                IsHitTestVisible = false
            };
            _scanlines.Add(line);
            EqualizerCanvas.Children.Add(line);
        }
        while (_scanlines.Count > needed)
        {
            EqualizerCanvas.Children.Remove(_scanlines[^1]);
            _scanlines.RemoveAt(_scanlines.Count - 1);
        }

        for (int i = 0; i < needed; i++)
        {
            double y = h - (i + 1) * ScanlineSpacing;
            _scanlines[i].Width = w;
            Canvas.SetLeft(_scanlines[i], 0);
            Canvas.SetTop(_scanlines[i], y);
        }
    }

    /// <summary>
    /// Centres each label on its slot centre using its measured text width. A zero first centre
    /// means PositionEqualizerBars has not yet run at a real width, so placement waits.
    /// </summary>
    private void PositionLabels()
    {
        if (LabelsCanvas.ActualWidth <= 0 || _slotCenters.Length == 0 || _slotCenters[0] == 0) return;

        for (int i = 0; i < _activeNumBars; i++)
        {
            // Measured with unlimited space so DesiredSize gives the text's natural width.
            _channelLabels[i].Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
            double textWidth = _channelLabels[i].DesiredSize.Width;
            Canvas.SetLeft(_channelLabels[i], _slotCenters[i] - textWidth / 2);
            Canvas.SetTop(_channelLabels[i], 0);
        }
    }

    /// <summary>
    /// Chip modes 1 through 4 get the warm gradient; 0 and any other value get the unlit default.
    /// </summary>
    private static Brush GetChipBrush(int chipMode)
    {
        return chipMode >= 1 && chipMode <= 4 ? WarmBarBrush : DefaultBarBrush;
    }

    /// <summary>
    /// Bottom-to-top ramp from dark red through orange to yellow. Freezing makes the shared static
    /// brush read-only.
    /// </summary>
    private static LinearGradientBrush CreateWarmGradient()
    {
        var b = new LinearGradientBrush { StartPoint = new Point(0.5, 1), EndPoint = new Point(0.5, 0) };
        b.GradientStops.Add(new GradientStop(Color.FromRgb(0x8B, 0x10, 0x00), 0.0));
        b.GradientStops.Add(new GradientStop(Color.FromRgb(0xE6, 0x51, 0x00), 0.35));
        b.GradientStops.Add(new GradientStop(Color.FromRgb(0xFF, 0x98, 0x00), 0.65));
        b.GradientStops.Add(new GradientStop(Color.FromRgb(0xFF, 0xD5, 0x00), 1.0));
        b.Freeze();
        return b;
    }

    /// <summary>
    /// Two-stop bottom-to-top gradient, frozen like the warm ramp.
    /// </summary>
    private static LinearGradientBrush CreateGradientBrush(Color bottom, Color top)
    {
        var b = new LinearGradientBrush { StartPoint = new Point(0.5, 1), EndPoint = new Point(0.5, 0) };
        b.GradientStops.Add(new GradientStop(bottom, 0.0));
        b.GradientStops.Add(new GradientStop(top, 1.0));
        b.Freeze();
        return b;
    }

    /// <summary>
    /// Reads per-channel chip modes and the global mode from the player, then sets each slot's fill
    /// and visibility by its activity channel: 0–8 are FM channels coloured by chip mode, 9–13 are
    /// drums, 14 is PCM and 15 is PSG. In a stereo-mode wide slot, the left bar lights for
    /// MSX-AUDIO (mode 1 or 3) and the right bar for MSX-MUSIC (mode 2 or 3). Mode 3 lights both,
    /// and mode 0 shows only an unlit left bar. It ends by repositioning, since the stereo flag
    /// decides bar widths.
    /// </summary>
    private void UpdateBarColors()
    {
        _channelChipModes = _audioPlayer.GetChannelChipModes();
        _isStereoMode = _audioPlayer.GlobalChipMode == 2;

        for (int i = 0; i < _activeNumBars; i++)
        {
            int activityCh = _activeDisplayToActivity[i];
            // Activity channels below 9 are the FM channels, whose chip assignment can differ from
            // channel to channel.
            bool isOpll = activityCh < 9;
            bool isPcm = activityCh == 14;
            bool isDrum = activityCh >= 9 && activityCh <= 13;

            if (isOpll)
            {
                byte chipMode = _channelChipModes[activityCh];
                if (_isStereoMode && IsWideSlot(i))
                {
                    bool isMsxAudio = chipMode is 1 or 3;
                    bool isMsxMusic = chipMode is 2 or 3;

                    if (!isMsxAudio && !isMsxMusic)
                    {
                        _eqBarsOpl[i].Fill = DefaultBarBrush;
                        _eqBarsOpl[i].Visibility = Visibility.Visible;
                        _eqBarsOpll[i].Visibility = Visibility.Collapsed;
                    }
                    else
                    {
                        _eqBarsOpl[i].Fill = isMsxAudio ? OplBrush : DefaultBarBrush;
                        _eqBarsOpl[i].Visibility = Visibility.Visible;
                        _eqBarsOpll[i].Fill = isMsxMusic ? OpllBrush : DefaultBarBrush;
                        _eqBarsOpll[i].Visibility = Visibility.Visible;
                    }
                }
                else if (_isStereoMode)
                {
                    _eqBarsOpl[i].Fill = GetChipBrush(chipMode);
                    _eqBarsOpl[i].Visibility = Visibility.Visible;
                    _eqBarsOpll[i].Visibility = Visibility.Collapsed;
                }
                else
                {
                    _eqBarsOpl[i].Fill = GetChipBrush(chipMode);
                    _eqBarsOpl[i].Visibility = Visibility.Visible;
                    _eqBarsOpll[i].Visibility = Visibility.Collapsed;
                }
            }
            else if (isDrum)
            {
                _eqBarsOpl[i].Fill = DrumBrush;
                _eqBarsOpl[i].Visibility = Visibility.Visible;
                _eqBarsOpll[i].Visibility = Visibility.Collapsed;
            }
            else if (isPcm)
            {
                _eqBarsOpl[i].Fill = OplBrush;
                _eqBarsOpl[i].Visibility = Visibility.Visible;
                _eqBarsOpll[i].Visibility = Visibility.Collapsed;
            }
            else
            {
                _eqBarsOpl[i].Fill = WarmBarBrush;
                _eqBarsOpl[i].Visibility = Visibility.Visible;
                _eqBarsOpll[i].Visibility = Visibility.Collapsed;
            }
        }

        PositionEqualizerBars();
    }

    /// <summary>
    /// Routes the chosen file by extension: archives and .dsk images go through their extraction
    /// paths, and anything else goes straight to LoadFile.
    /// </summary>
    private void OpenButton_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new Microsoft.Win32.OpenFileDialog
        {
            Title = "Open MBM File",
            Filter = "All Supported (*.mbm;*.dsk;*.zip;*.lzh;*.lha)|*.mbm;*.dsk;*.zip;*.lzh;*.lha|MBM Files (*.mbm)|*.mbm|Disk Images (*.dsk)|*.dsk|Archives (*.zip;*.lzh;*.lha)|*.zip;*.lzh;*.lha|All Files (*.*)|*.*",
            DefaultExt = ".mbm"
        };

        if (dialog.ShowDialog() == true)
        {
            string ext = Path.GetExtension(dialog.FileName).ToLowerInvariant();
            if (ext is ".zip" or ".lzh" or ".lha")
            {
                HandleArchiveFile(dialog.FileName);
            }
            else if (ext == ".dsk")
            {
                HandleDskFile(dialog.FileName);
            }
            else
            {
                LoadFile(dialog.FileName);
            }
        }
    }

    /// <summary>
    /// Stops playback and polling, clears mutes, and loads the file with the sliders' current pan
    /// and volume values. It then applies library hints, the chip badge, row states, the track
    /// name, the equalizer layout, colours and the slider range. Order matters: the layout must be
    /// set before UpdateBarColors walks the active arrays, and ChipBadge must be set before
    /// UpdateChannelRowStates reads it. An exception goes to the status text and an error box, and
    /// one raised before the file is recorded leaves _currentFile as it was.
    /// </summary>
    private void LoadFile(string filename)
    {
        try
        {
            _audioPlayer.Stop();
            _updateTimer.Stop();
            _mutedActivityChannels.Clear();

            // Each pan value p becomes a left/right gain pair of (100 − p)/200 and (100 + p)/200.
            // For example, p = 0 gives 0.5/0.5, p = 100 gives 0/1 and p = −50 gives 0.75/0.25.
            // Volumes are the slider percentages divided by 100.
            double audioPan = AudioPanSlider.Value;
            double musicPan = MusicPanSlider.Value;
            double psgPan = PsgPanSlider.Value;
            double rhythmPan = RhythmPanSlider.Value;
            double pcmPan = PcmPanSlider.Value;
            float audioVol = (float)(AudioVolumeSlider.Value / 100.0);
            float musicVol = (float)(MusicVolumeSlider.Value / 100.0);
            float psgVol = (float)(PsgVolumeSlider.Value / 100.0);
            float rhythmVol = (float)(RhythmVolumeSlider.Value / 100.0);
            float pcmVol = (float)(PcmVolumeSlider.Value / 100.0);
            _audioPlayer.Load(filename, false, false, null, false,
                (float)((100 - audioPan) / 200), (float)((100 + audioPan) / 200),
                (float)((100 - musicPan) / 200), (float)((100 + musicPan) / 200),
                (float)((100 - psgPan) / 200), (float)((100 + psgPan) / 200),
                (float)((100 - rhythmPan) / 200), (float)((100 + rhythmPan) / 200),
                (float)((100 - pcmPan) / 200), (float)((100 + pcmPan) / 200),
                false);
            _audioPlayer.AudioVolume = audioVol;
            _audioPlayer.MusicVolume = musicVol;
            _audioPlayer.PsgVolume = psgVol;
            _audioPlayer.RhythmVolume = rhythmVol;
            _audioPlayer.PcmVolume = pcmVol;

            // Apply play hints from song library
            if (_pendingSongEntry is { } pending)
            {
                // Library hints start here: the entry's refresh rate replaces the default 60 Hz
                // and is shown on the badge.
                _currentHz = pending.Hertz;
                _audioPlayer.SetRefreshRate(_currentHz);
                HzBadge.Content = $"{_currentHz}Hz";

                // Auto-load matching MBK sample kit (tracked on song entry, not player)
                if (!string.IsNullOrEmpty(pending.MbkFile))
                {
                    // The kit name is matched, ignoring case, against the .mbk files in the MBM's
                    // own folder, which is where the extraction paths write every MBK they find. A
                    // kit that is not found is skipped without a message.
                    string mbkFileName = pending.MbkFile + ".MBK";
                    string? folder = Path.GetDirectoryName(filename);
                    if (folder != null)
                    {
                        string? mbkMatch = Directory.GetFiles(folder, "*.mbk")
                            .FirstOrDefault(f => Path.GetFileName(f)
                                .Equals(mbkFileName, StringComparison.OrdinalIgnoreCase));
                        if (mbkMatch != null)
                            _audioPlayer.LoadSampleKit(mbkMatch);
                    }
                }

                // Recorded as recent and as the current entry, then cleared so that a later plain
                // open does not inherit it.
                SongStorage.AddRecent(pending);
                _currentSongEntry = pending;
                _pendingSongEntry = null;
            }
            else
            {
                // Files opened without a library entry always start at 60 Hz with no current
                // entry, which disables the favourite button.
                _currentHz = 60;
                _audioPlayer.SetRefreshRate(60);
                HzBadge.Content = "60Hz";
                _currentSongEntry = null;
            }

            // Any chip override from the previous song is dropped. The badge shows the file's own
            // mode: GlobalChipMode 0 is MSX-AUDIO, 1 is MSX-MUSIC and anything else is stereo.
            _chipModeOverride = -1;
            byte globalMode = _audioPlayer.GlobalChipMode;
            ChipBadge.Content = globalMode switch
            {
                0 => "MSX-Audio",
                1 => "MSX-Music",
                _ => "Stereo"
            };

            // Disable channel rows unavailable in MSX-MUSIC / MSX-AUDIO modes
            UpdateChannelRowStates();

            // Set only once the load has got this far, so Play and the end-of-song restart reuse
            // this path. Setting a pan slider below raises its ValueChanged handler, which pushes
            // the centred 0.5/0.5 mix to the player.
            _currentFile = filename;

            // Mono: center the panning of the active chip.
            if (globalMode == 0) AudioPanSlider.Value = 0;
            else if (globalMode == 1) MusicPanSlider.Value = 0;

            TrackNameText.Text = _audioPlayer.TrackName;
            if (string.IsNullOrWhiteSpace(TrackNameText.Text))
                TrackNameText.Text = Path.GetFileNameWithoutExtension(filename);
            StatusText.Text = $"Loaded: {Path.GetFileName(filename)}";
            SetEqualizerLayout(_audioPlayer.IsDrumMode);
            UpdateBarColors();
            // The position slider spans 0 to the song length in positions, the same units
            // UpdateDisplay shows and Seek takes.
            PositionSlider.Maximum = _audioPlayer.SongLength;
            PositionSlider.Value = 0;
            PositionSlider.IsEnabled = true;
            // Runs after the layout switch, so the new bars start at minimum height and the scopes
            // and gains start fresh.
            ResetVisualizations();
            UpdateButtonStates();
            UpdateFavButton();
        }
        catch (Exception ex)
        {
            StatusText.Text = $"Error: {ex.Message}";
            MessageBox.Show($"Failed to load file:\n{ex.Message}\n\nMake sure emulib.dll is present in the application folder.", "Load Error", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    /// <summary>
    /// Does nothing without a current file. If the player reports nothing loaded, the file is
    /// loaded again with the current library entry queued, so its refresh rate and kit are
    /// reapplied and it is recorded as recent again. Playback and polling then start.
    /// </summary>
    private void PlayButton_Click(object sender, RoutedEventArgs e)
    {
        if (_currentFile != null)
        {
            if (!_audioPlayer.IsPlaying)
            {
                if (!_audioPlayer.IsLoaded)
                {
                    _pendingSongEntry = _currentSongEntry;
                    LoadFile(_currentFile);
                }
                _audioPlayer.Play();
                _updateTimer.Start();
            }
            UpdateButtonStates();
            StatusText.Text = "Playing...";
        }
    }

    /// <summary>
    /// Pausing stops polling, so the bars and scopes freeze at their last frame.
    /// </summary>
    private void PauseButton_Click(object sender, RoutedEventArgs e)
    {
        _audioPlayer.Pause();
        _updateTimer.Stop();
        UpdateButtonStates();
        StatusText.Text = "Paused";
    }

    /// <summary>
    /// Besides stopping, this disables the position slider and puts the text read-outs and visuals
    /// back in their idle state.
    /// </summary>
    private void StopButton_Click(object sender, RoutedEventArgs e)
    {
        _audioPlayer.Stop();
        _updateTimer.Stop();
        UpdateButtonStates();
        PositionSlider.Value = 0;
        PositionSlider.IsEnabled = false;
        PositionText.Text = "Pos: ---/---  Pat: --  Step: --/15";
        TempoText.Text = "Tempo: --";
        StatusText.Text = "Stopped";
        ResetVisualizations();
    }

    /// <summary>
    /// Zeroes the smoothed levels, drops every bar to minimum height, empties all six scope traces
    /// and resets the scope gain to 1. When the goniometer bitmap exists, its back buffer is
    /// cleared byte by byte, alpha included, so the trail becomes fully transparent. The whole
    /// bitmap is marked dirty so WPF redraws it, and the goniometer gain is also reset to 1.
    /// </summary>
    private void ResetVisualizations()
    {
        Array.Clear(_displayLevels);
        Array.Clear(_opllDisplayLevels);
        double canvasHeight = EqualizerCanvas.ActualHeight;
        for (int i = 0; i < _activeNumBars; i++)
        {
            _eqBarsOpl[i].Height = MinBarHeight;
            _eqBarsOpll[i].Height = MinBarHeight;
            Canvas.SetTop(_eqBarsOpl[i], canvasHeight - _eqBarsOpl[i].Height);
            Canvas.SetTop(_eqBarsOpll[i], canvasHeight - _eqBarsOpll[i].Height);
        }

        _scopeLineCombined?.Points?.Clear();
        _scopeLineLeft?.Points?.Clear();
        _scopeLineRight?.Points?.Clear();
        _scopeLineAudio?.Points?.Clear();
        _scopeLineMusic?.Points?.Clear();
        _scopeLineDrums?.Points?.Clear();
        _scopeGain = 1.0;

        if (_gonioBitmap != null)
        {
            int pw = _gonioBitmap.PixelWidth, ph = _gonioBitmap.PixelHeight;
            if (pw > 0 && ph > 0)
            {
                _gonioBitmap.Lock();
                unsafe
                {
                    var ptr = (byte*)_gonioBitmap.BackBuffer;
                    // Stride times height covers every row, including any padding bytes at the row
                    // ends.
                    int bytes = _gonioBitmap.BackBufferStride * ph;
                    for (int i = 0; i < bytes; i++) ptr[i] = 0;
                }
                _gonioBitmap.AddDirtyRect(new Int32Rect(0, 0, pw, ph));
                _gonioBitmap.Unlock();
            }
            _gonioGain = 1.0;
        }
    }

    /// <summary>
    /// Play is enabled only when a file is known and not playing, Pause only while playing, and
    /// Stop whenever a file is known.
    /// </summary>
    private void UpdateButtonStates()
    {
        bool hasFile = _currentFile != null;
        bool isPlaying = _audioPlayer.IsPlaying;

        PlayButton.IsEnabled = hasFile && !isPlaying;
        PauseButton.IsEnabled = hasFile && isPlaying;
        StopButton.IsEnabled = hasFile;
    }

    /// <summary>
    /// Auto-gain multipliers for the goniometer and oscilloscope. They are kept across ticks so the
    /// scale eases instead of jumping.
    /// </summary>
    private double _gonioGain = 1.0;
    private double _scopeGain = 1.0;

    /// <summary>
    /// Called on every timer tick. When the player reports the song finished, it reloads and
    /// replays the current file instead of drawing. Otherwise it refreshes the text read-outs and
    /// slider, updates each equalizer bar from the player's activity values, and redraws the
    /// oscilloscope and goniometer.
    /// </summary>
    private void UpdateDisplay()
    {
        if (_audioPlayer.HasFinished && _currentFile != null)
        {
            _audioPlayer.Stop();
            // A library song reloads with its own entry: its rate, its kit and its favourite.
            _pendingSongEntry = _currentSongEntry;
            // LoadFile stops the timer, so the timer is started again after Play.
            LoadFile(_currentFile);
            _audioPlayer.Play();
            _updateTimer.Start();
            UpdateButtonStates();
            StatusText.Text = "Playing... (restarted — no loop)";
            return;
        }

        // D3 and D2 pad with zeros; for example, position 7 of 120 shows as 007/120.
        PositionText.Text = $"Pos: {_audioPlayer.Position:D3}/{_audioPlayer.SongLength:D3}  Pat: {_audioPlayer.CurrentPattern:D2}  Step: {_audioPlayer.Step:D2}/15";
        TempoText.Text = $"Tempo: {_audioPlayer.Tempo:D2}";

        if (!_isDraggingPosition)
            PositionSlider.Value = _audioPlayer.Position;

        int[] activity = _audioPlayer.GetChannelActivity();
        double canvasHeight = EqualizerCanvas.ActualHeight;
        // Full bar height is the canvas height minus 4, but never less than 20 pixels.
        double maxBarHeight = Math.Max(20, canvasHeight - 4);

        double audioVolume = AudioVolumeSlider.Value / 100.0;
        double musicVolume = MusicVolumeSlider.Value / 100.0;
        double psgVolume = PsgVolumeSlider.Value / 100.0;
        double rhythmVolume = RhythmVolumeSlider.Value / 100.0;
        double pcmVolume = PcmVolumeSlider.Value / 100.0;

        for (int i = 0; i < _activeNumBars; i++)
        {
            int activityCh = _activeDisplayToActivity[i];

            // Muted channels are drawn flat with the muted brush and a dimmed label on every tick.
            // Their smoothed level is zeroed, so after unmuting the bar grows back from nothing.
            if (_mutedActivityChannels.Contains(activityCh))
            {
                _displayLevels[i] = 0;
                _eqBarsOpl[i].Height = MinBarHeight;
                _eqBarsOpl[i].Fill = MutedBarBrush;
                Canvas.SetTop(_eqBarsOpl[i], canvasHeight - MinBarHeight);
                _channelLabels[i].Foreground = MutedLabelColor;

                if (_isStereoMode && IsWideSlot(i) && activityCh < 9)
                {
                    _opllDisplayLevels[i] = 0;
                    _eqBarsOpll[i].Height = MinBarHeight;
                    _eqBarsOpll[i].Fill = MutedBarBrush;
                    Canvas.SetTop(_eqBarsOpll[i], canvasHeight - MinBarHeight);
                }
                continue;
            }

            _channelLabels[i].Foreground = ChannelLabelColor;
            // An activity of 4 maps to full height. A channel index beyond the returned array
            // reads as 0.
            double normalized = (activityCh < activity.Length ? activity[activityCh] : 0) / 4.0;

            double channelVolume;
            // FM bars follow the MSX-AUDIO volume in stereo mode and in MSX-AUDIO mode, and the
            // MSX-MUSIC volume otherwise. Channels 9–13 use the rhythm volume, 14 uses PCM and
            // anything else uses PSG.
            if (activityCh < 9)
                channelVolume = _isStereoMode ? audioVolume : _audioPlayer.GlobalChipMode == 0 ? audioVolume : musicVolume;
            else if (activityCh >= 9 && activityCh <= 13)
                channelVolume = rhythmVolume;
            else if (activityCh == 14)
                channelVolume = pcmVolume;
            else
                channelVolume = psgVolume;

            // Each tick moves the bar 45% of the way to its target: starting from 0 with a target
            // of 100 it reads 45, then about 69.8, then about 83.4. Activity 2 at volume 0.5 on a
            // 104-pixel canvas gives a target of 2/4 × 100 × 0.5 = 25.
            double targetHeight = normalized * maxBarHeight * channelVolume;
            _displayLevels[i] = _displayLevels[i] * 0.55 + targetHeight * 0.45;
            double barHeight = Math.Max(MinBarHeight, _displayLevels[i]);
            _eqBarsOpl[i].Height = barHeight;
            Canvas.SetTop(_eqBarsOpl[i], canvasHeight - barHeight);

            // In stereo-mode wide FM slots, the second bar shows the same activity scaled by the
            // MSX-MUSIC volume, with its own smoothing history.
            if (_isStereoMode && IsWideSlot(i) && activityCh < 9)
            {
                double opllTarget = normalized * maxBarHeight * musicVolume;
                _opllDisplayLevels[i] = _opllDisplayLevels[i] * 0.55 + opllTarget * 0.45;
                double opllBar = Math.Max(MinBarHeight, _opllDisplayLevels[i]);
                _eqBarsOpll[i].Height = opllBar;
                Canvas.SetTop(_eqBarsOpll[i], canvasHeight - opllBar);
            }
        }

        UpdateOscilloscope();
        UpdateGoniometer();
    }

    // ------------------------------------------------------------------
    // Oscilloscope
    // ------------------------------------------------------------------

    private Polyline? _scopeLineAudio;
    /// <summary>
    /// Six traces share the scope canvas, and ScopeModeCombo_SelectionChanged shows only those for
    /// the current mode.
    /// </summary>
    private Polyline? _scopeLineMusic;
    private Polyline? _scopeLineDrums;
    private Polyline? _scopeLineLeft;
    private Polyline? _scopeLineRight;
    private Polyline? _scopeLineCombined;
    /// <summary>
    /// Horizontal zero line, kept at mid-height by UpdateScopeCenterLine.
    /// </summary>
    private Line? _scopeCenterLine;
    /// <summary>
    /// The value comes straight from ScopeModeCombo.SelectedIndex, so the combo's item order
    /// defines these numbers.
    /// </summary>
    private int _scopeMode = 0; // 0=Combined, 1=Stereo, 2=Sum

    /// <summary>
    /// Adds the centre line first, so it is drawn under the traces. Only the combined trace starts
    /// visible, matching _scopeMode 0. Sum mode uses amber, yellow and cyan for its three sources;
    /// stereo mode uses amber for left and cyan for right.
    /// </summary>
    private void InitializeOscilloscope()
    {
        _scopeCenterLine = new Line
        {
            Stroke       = new SolidColorBrush(Color.FromRgb(0x2A, 0x3A, 0x48)),
            StrokeThickness = 1,
        };
        OscilloscopeCanvas.Children.Add(_scopeCenterLine);

        _scopeLineAudio = new Polyline
        {
            Stroke          = new SolidColorBrush(Color.FromRgb(0xFF, 0x98, 0x00)),
            StrokeThickness = 1.2,
            StrokeLineJoin  = PenLineJoin.Round,
            Visibility      = Visibility.Collapsed
        };
        OscilloscopeCanvas.Children.Add(_scopeLineAudio);

        _scopeLineMusic = new Polyline
        {
            Stroke          = new SolidColorBrush(Color.FromRgb(0xFF, 0xD5, 0x00)),
            StrokeThickness = 1.2,
            StrokeLineJoin  = PenLineJoin.Round,
            Visibility      = Visibility.Collapsed
        };
        OscilloscopeCanvas.Children.Add(_scopeLineMusic);

        _scopeLineDrums = new Polyline
        {
            Stroke          = new SolidColorBrush(Color.FromRgb(0x00, 0xBC, 0xD4)),
            StrokeThickness = 1.2,
            StrokeLineJoin  = PenLineJoin.Round,
            Visibility      = Visibility.Collapsed
        };
        OscilloscopeCanvas.Children.Add(_scopeLineDrums);

        _scopeLineCombined = new Polyline
        {
            Stroke          = new SolidColorBrush(Color.FromRgb(0x4C, 0xAF, 0x50)),
            StrokeThickness = 1.2,
            StrokeLineJoin  = PenLineJoin.Round,
        };
        OscilloscopeCanvas.Children.Add(_scopeLineCombined);

        _scopeLineLeft = new Polyline
        {
            Stroke          = new SolidColorBrush(Color.FromRgb(0xFF, 0x98, 0x00)),
            StrokeThickness = 1.2,
            StrokeLineJoin  = PenLineJoin.Round,
            Visibility      = Visibility.Collapsed
        };
        OscilloscopeCanvas.Children.Add(_scopeLineLeft);

        _scopeLineRight = new Polyline
        {
            Stroke          = new SolidColorBrush(Color.FromRgb(0x00, 0xBC, 0xD4)),
            StrokeThickness = 1.2,
            StrokeLineJoin  = PenLineJoin.Round,
            Visibility      = Visibility.Collapsed
        };
        OscilloscopeCanvas.Children.Add(_scopeLineRight);
    }

    /// <summary>
    /// Shows the traces for the selected mode and hides the rest. The gain restarts at 1 because
    /// each mode measures its peak over different signals.
    /// </summary>
    private void ScopeModeCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        _scopeMode = ScopeModeCombo.SelectedIndex;
        var comboVis  = _scopeMode == 0 ? Visibility.Visible : Visibility.Collapsed;
        var stereoVis = _scopeMode == 1 ? Visibility.Visible : Visibility.Collapsed;
        var sumVis    = _scopeMode == 2 ? Visibility.Visible : Visibility.Collapsed;
        if (_scopeLineCombined != null) _scopeLineCombined.Visibility = comboVis;
        if (_scopeLineLeft     != null) _scopeLineLeft.Visibility     = stereoVis;
        if (_scopeLineRight    != null) _scopeLineRight.Visibility    = stereoVis;
        if (_scopeLineAudio    != null) _scopeLineAudio.Visibility    = sumVis;
        if (_scopeLineMusic    != null) _scopeLineMusic.Visibility    = sumVis;
        if (_scopeLineDrums    != null) _scopeLineDrums.Visibility    = sumVis;
        _scopeGain = 1.0;
    }

    /// <summary>
    /// Draws the zero line across the full width at half the canvas height.
    /// </summary>
    private void UpdateScopeCenterLine()
    {
        if (_scopeCenterLine == null) return;
        double w = OscilloscopeCanvas.ActualWidth;
        double h = OscilloscopeCanvas.ActualHeight / 2.0;
        _scopeCenterLine.X1 = 0; _scopeCenterLine.Y1 = h;
        _scopeCenterLine.X2 = w; _scopeCenterLine.Y2 = h;
    }

    /// <summary>
    /// Draws one point per horizontal pixel from interleaved left/right frames fetched from the
    /// player. Pixel i reads frame i × frames / count, computed as a long so the product cannot
    /// overflow; with 512 frames over 256 pixels, every second frame is used. A sample s is drawn
    /// at halfH − s × halfH × gain, clamped to the canvas, so positive values go up.
    /// </summary>
    private void UpdateOscilloscope()
    {
        double w = OscilloscopeCanvas.ActualWidth;
        double h = OscilloscopeCanvas.ActualHeight;
        if (w <= 0 || h <= 0) return;

        int count = (int)w;
        double halfH = h / 2.0;

        if (_scopeMode == 0) // Combined sum
        {
            if (_scopeLineCombined == null) return;
            float[] raw = _audioPlayer.GetScopeData(count);
            int frames = raw.Length / 2;
            var mono  = new float[frames];
            float peak = 0;
            for (int i = 0; i < frames; i++)
            {
                // Combined mode averages the two channels into one mono trace and takes the peak
                // of that average.
                mono[i] = (raw[i * 2] + raw[i * 2 + 1]) * 0.5f;
                float a = Math.Abs(mono[i]); if (a > peak) peak = a;
            }
            ApplyScopeGain(peak);
            double g = halfH * _scopeGain;
            var pts = new PointCollection(count);
            for (int i = 0; i < count; i++)
            {
                int fi = (int)((long)i * frames / count); if (fi >= frames) fi = frames - 1;
                pts.Add(new Point(i, Math.Clamp(halfH - mono[fi] * g, 0, h)));
            }
            _scopeLineCombined.Points = pts;
        }
        else if (_scopeMode == 1) // L / R
        {
            if (_scopeLineLeft == null || _scopeLineRight == null) return;
            float[] raw = _audioPlayer.GetScopeData(count);
            int frames = raw.Length / 2;
            float peak = 0;
            // Stereo mode takes the peak over both channels, so left and right share one scale.
            for (int i = 0; i < raw.Length; i++) { float a = Math.Abs(raw[i]); if (a > peak) peak = a; }
            ApplyScopeGain(peak);
            double g = halfH * _scopeGain;
            var left  = new PointCollection(count);
            var right = new PointCollection(count);
            for (int i = 0; i < count; i++)
            {
                int fi = (int)((long)i * frames / count); if (fi >= frames) fi = frames - 1;
                left .Add(new Point(i, Math.Clamp(halfH - raw[fi * 2]     * g, 0, h)));
                right.Add(new Point(i, Math.Clamp(halfH - raw[fi * 2 + 1] * g, 0, h)));
            }
            _scopeLineLeft.Points  = left;
            _scopeLineRight.Points = right;
        }
        else // Sum
        {
            if (_scopeLineAudio == null || _scopeLineMusic == null || _scopeLineDrums == null) return;
            // Sum mode asks the player for three separate sources (0, 1 and 2), each
            // stereo-interleaved, and averages each to mono. The common peak keeps all three
            // traces on one scale, and the frame count is taken from the first source.
            float[] audioRaw = _audioPlayer.GetChannelScopeData(0, count);
            float[] musicRaw = _audioPlayer.GetChannelScopeData(1, count);
            float[] drumsRaw = _audioPlayer.GetChannelScopeData(2, count);
            int frames = audioRaw.Length / 2;
            var ca = new float[frames]; var cm = new float[frames]; var cd = new float[frames];
            float peak = 0;
            for (int i = 0; i < frames; i++)
            {
                ca[i] = (audioRaw[i * 2] + audioRaw[i * 2 + 1]) * 0.5f;
                cm[i] = (musicRaw[i * 2] + musicRaw[i * 2 + 1]) * 0.5f;
                cd[i] = (drumsRaw[i * 2] + drumsRaw[i * 2 + 1]) * 0.5f;
                float a;
                a = Math.Abs(ca[i]); if (a > peak) peak = a;
                a = Math.Abs(cm[i]); if (a > peak) peak = a;
                a = Math.Abs(cd[i]); if (a > peak) peak = a;
            }
            ApplyScopeGain(peak);
            double g = halfH * _scopeGain;
            var pa = new PointCollection(count);
            var pm = new PointCollection(count);
            var pd = new PointCollection(count);
            for (int i = 0; i < count; i++)
            {
                int fi = (int)((long)i * frames / count); if (fi >= frames) fi = frames - 1;
                pa.Add(new Point(i, Math.Clamp(halfH - ca[fi] * g, 0, h)));
                pm.Add(new Point(i, Math.Clamp(halfH - cm[fi] * g, 0, h)));
                pd.Add(new Point(i, Math.Clamp(halfH - cd[fi] * g, 0, h)));
            }
            _scopeLineAudio!.Points = pa;
            _scopeLineMusic!.Points = pm;
            _scopeLineDrums!.Points = pd;
        }
    }

    /// <summary>
    /// Aims for the peak to fill 90% of half the height, with the gain capped at 100. A lower
    /// target is taken at once, so a louder passage is scaled down immediately; a higher one is
    /// approached by 20% per tick. At gain 1, a peak of 0.3 targets 3 and the gain becomes 1.4,
    /// while a peak of 1.8 drops the gain straight to 0.5. Near-silence (a peak of at most 0.001)
    /// leaves the gain unchanged.
    /// </summary>
    private void ApplyScopeGain(float peak)
    {
        double target = peak > 0.001 ? 0.9 / peak : _scopeGain;
        target = Math.Min(target, 100.0);
        if (target < _scopeGain) _scopeGain = target;
        else                     _scopeGain = _scopeGain * 0.8 + target * 0.2;
    }

    // ------------------------------------------------------------------
    // Vectorscope (goniometer) — L/R phase correlation, 45° rotated
    // ------------------------------------------------------------------

    private System.Windows.Media.Imaging.WriteableBitmap? _gonioBitmap;
    /// <summary>
    /// Image showing _gonioBitmap, placed at the top-left of the centred square.
    /// </summary>
    private Image? _gonioImage;
    private Line? _gonioDiagLeft;
    private Line? _gonioDiagRight;
    private TextBlock? _gonioLabelL;
    private TextBlock? _gonioLabelR;
    private TextBlock? _gonioLabelM;
    private TextBlock? _gonioLabelS;
    /// <summary>
    /// Top-left corner of the centred square in canvas units. _gonioSize holds its side, first in
    /// canvas units and then, once the bitmap is made, in device pixels.
    /// </summary>
    private double _gonioOffsetX;
    private double _gonioOffsetY;
    private int _gonioSize;

    /// <summary>
    /// Adds the two diagonals first, then the trace image, then the four labels, so the trail draws
    /// over the axes and the labels sit on top.
    /// </summary>
    private void InitializeGoniometer()
    {
        var diagBrush  = new SolidColorBrush(Color.FromRgb(0x2A, 0x3A, 0x48));
        var labelBrush = new SolidColorBrush(Color.FromRgb(0x3E, 0x50, 0x60));

        _gonioDiagLeft  = new Line { Stroke = diagBrush, StrokeThickness = 1 };
        _gonioDiagRight = new Line { Stroke = diagBrush, StrokeThickness = 1 };
        GoniometerCanvas.Children.Add(_gonioDiagLeft);
        GoniometerCanvas.Children.Add(_gonioDiagRight);

        _gonioImage = new Image
        {
            Stretch         = Stretch.None,
            IsHitTestVisible= false
        };
        GoniometerCanvas.Children.Add(_gonioImage);

        _gonioLabelL = new TextBlock { Text = "+L", FontSize = 10, Foreground = labelBrush };
        _gonioLabelR = new TextBlock { Text = "+R", FontSize = 10, Foreground = labelBrush };
        _gonioLabelM = new TextBlock { Text = "M",  FontSize = 10, Foreground = labelBrush };
        _gonioLabelS = new TextBlock { Text = "S",  FontSize = 10, Foreground = labelBrush };
        GoniometerCanvas.Children.Add(_gonioLabelL);
        GoniometerCanvas.Children.Add(_gonioLabelR);
        GoniometerCanvas.Children.Add(_gonioLabelM);
        GoniometerCanvas.Children.Add(_gonioLabelS);
    }

    /// <summary>
    /// Fits the largest centred square into the canvas, draws its diagonals, places the labels, and
    /// allocates a new Bgra32 bitmap at device resolution. At 144 DPI, a 100-unit square becomes
    /// 100 × 144 / 96 = 150 pixels. Each resize replaces the bitmap, so the previous trail is
    /// dropped.
    /// </summary>
    private void UpdateGoniometerLayout()
    {
        double canW = GoniometerCanvas.ActualWidth;
        double canH = GoniometerCanvas.ActualHeight;
        if (canW <= 0 || canH <= 0) return;

        double side = Math.Min(canW, canH);
        double left = (canW - side) / 2.0;
        double top  = (canH - side) / 2.0;

        _gonioOffsetX = left;
        _gonioOffsetY = top;
        _gonioSize    = (int)side;

        // Diagonal axes: M (+L = left→top of square) and S (+R = right→top of square)
        if (_gonioDiagLeft  != null) { _gonioDiagLeft.X1 = left;        _gonioDiagLeft.Y1 = top;        _gonioDiagLeft.X2 = left + side;  _gonioDiagLeft.Y2 = top + side; }
        // One diagonal runs from top-left to bottom-right and the other from top-right to
        // bottom-left. They cross at the centre, where silence plots.
        if (_gonioDiagRight != null) { _gonioDiagRight.X1 = left + side; _gonioDiagRight.Y1 = top;      _gonioDiagRight.X2 = left;        _gonioDiagRight.Y2 = top + side; }

        double cx = left + side / 2.0;

        // +L at left endpoint of M axis (top-left)
        if (_gonioLabelL != null) { Canvas.SetLeft(_gonioLabelL, left + 2);              Canvas.SetTop(_gonioLabelL, top + 2); }
        // +R at right endpoint of S axis (top-right)
        if (_gonioLabelR != null) { Canvas.SetLeft(_gonioLabelR, left + side - 18);      Canvas.SetTop(_gonioLabelR, top + 2); }
        // M at top of square, centered
        if (_gonioLabelM != null) { Canvas.SetLeft(_gonioLabelM, cx - 5);                Canvas.SetTop(_gonioLabelM, top + 2); }
        // S at bottom of square, centered
        if (_gonioLabelS != null) { Canvas.SetLeft(_gonioLabelS, cx - 4);                Canvas.SetTop(_gonioLabelS, top + side - 16); }

        // A side under one unit truncates to 0 and keeps the old bitmap.
        if (_gonioSize > 0)
        {
            var dpi = VisualTreeHelper.GetDpi(this);
            double dpiX = dpi.PixelsPerInchX;
            double dpiY = dpi.PixelsPerInchY;
            int bw = (int)(side * dpiX / 96.0);
            int bh = (int)(side * dpiY / 96.0);
            // Taking the smaller pixel size keeps the bitmap square when horizontal and vertical
            // DPI differ.
            _gonioSize = Math.Min(bw, bh);
            _gonioBitmap = new System.Windows.Media.Imaging.WriteableBitmap(
                _gonioSize, _gonioSize, dpiX, dpiY,
                PixelFormats.Bgra32, null);
            if (_gonioImage != null)
            {
                _gonioImage.Source = _gonioBitmap;
                Canvas.SetLeft(_gonioImage, left);
                Canvas.SetTop(_gonioImage, top);
            }
        }
    }

    /// <summary>
    /// Draws a fading dot trail from up to 512 stereo frames, one 2×2 dot per frame, rotated so
    /// that signals with equal left and right plot on the vertical axis. It auto-gains like the
    /// oscilloscope but aims the peak at 85% instead of 90%. The whole back buffer is written
    /// inside one Lock/Unlock pair and then marked dirty.
    /// </summary>
    private unsafe void UpdateGoniometer()
    {
        if (_gonioBitmap == null || _gonioImage == null) return;
        int pw = _gonioBitmap.PixelWidth, ph = _gonioBitmap.PixelHeight;
        if (pw <= 0 || ph <= 0) return;

        double cx = pw / 2.0, cy = ph / 2.0;
        // Requests 512 frames whatever the bitmap size.
        int n = 512;
        float[] raw = _audioPlayer.GetScopeData(n);
        int frames = raw.Length / 2;

        // Auto-gain
        float peak = 0;
        for (int i = 0; i < raw.Length; i++) { float a = Math.Abs(raw[i]); if (a > peak) peak = a; }
        double gTarget = peak > 0.001 ? 0.85 / peak : _gonioGain;
        gTarget = Math.Min(gTarget, 100.0);
        if (gTarget < _gonioGain) _gonioGain = gTarget;
        else _gonioGain = _gonioGain * 0.8 + gTarget * 0.2;

        // The scale in pixels is half the bitmap width times the gain.
        double g = cx * _gonioGain;
        double rot = 1.0 / Math.Sqrt(2.0); // 45° rotation scale

        // Fade: multiply every pixel by a constant so existing trail dims
        _gonioBitmap.Lock();
        {
            // Every byte, alpha included, is multiplied by 217/256 (about 0.85) on each tick. A
            // fresh dot at 255 reads 216 after one tick, and after ten ticks (half a second at the
            // 50 ms interval) it keeps about 19% of its strength.
            var ptr    = (byte*)_gonioBitmap.BackBuffer;
            int stride = _gonioBitmap.BackBufferStride;
            int total  = stride * ph;
            for (int i = 0; i < total; i += 4)
            {
                byte blue = ptr[i], green = ptr[i + 1], red = ptr[i + 2], alpha = ptr[i + 3];
                ptr[i]     = (byte)(blue  * 217 >> 8);
                ptr[i + 1] = (byte)(green * 217 >> 8);
                ptr[i + 2] = (byte)(red   * 217 >> 8);
                ptr[i + 3] = (byte)(alpha * 217 >> 8);
            }

            // Plot samples as 2x2 bright dots (alpha = 255, no blending issues)
            for (int i = 0; i < frames; i++)
            {
                float left  = raw[i * 2];
                float right = raw[i * 2 + 1];

                // 45° CCW rotation: M = +L (left→top), S = +R (right→top)
                double x = (right - left) * rot * g;
                // The 45° rotation works like this: left only (L = 1, R = 0) gives x = −0.707g and
                // y = +0.707g, up and to the left toward the +L label. Equal L and R plot on the
                // vertical axis, and L = −R lands on the horizontal axis.
                double y = (left + right) * rot * g;

                int px = (int)(cx + x);
                // Screen y grows downward, so y is subtracted from the centre.
                int py = (int)(cy - y);

                for (int dy = 0; dy <= 1; dy++)
                for (int dx = 0; dx <= 1; dx++)
                {
                    int sx = px + dx, sy = py + dy;
                    // The unsigned casts turn negative coordinates into huge values, so one
                    // comparison per axis rejects dots past either edge.
                    if ((uint)sx >= (uint)pw || (uint)sy >= (uint)ph) continue;
                    int idx = sy * stride + sx * 4;
                    // Dots are written in orange at full alpha, overwriting whatever trail was
                    // there.
                    ptr[idx]     = 0;   // B
                    ptr[idx + 1] = 0x98; // G = 152
                    ptr[idx + 2] = 0xFF; // R = 255
                    ptr[idx + 3] = 0xFF;
                }
            }
        }
        _gonioBitmap.AddDirtyRect(new Int32Rect(0, 0, pw, ph));
        _gonioBitmap.Unlock();
    }

    /// <summary>
    /// Applies the same (100 − p)/200 and (100 + p)/200 split as LoadFile to the MSX-AUDIO mix. The
    /// null check covers events raised before the constructor creates the player.
    /// </summary>
    private void AudioPanSlider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        if (_audioPlayer == null) return;
        double value = e.NewValue;
        _audioPlayer.AudioLeftMix = (float)((100 - value) / 200);
        _audioPlayer.AudioRightMix = (float)((100 + value) / 200);
    }

    /// <summary>
    /// Same pan split, applied to the MSX-MUSIC mix.
    /// </summary>
    private void MusicPanSlider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        if (_audioPlayer == null) return;
        double value = e.NewValue;
        _audioPlayer.MusicLeftMix = (float)((100 - value) / 200);
        _audioPlayer.MusicRightMix = (float)((100 + value) / 200);
    }

    /// <summary>
    /// Same pan split, applied to the PSG mix.
    /// </summary>
    private void PsgPanSlider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        if (_audioPlayer == null) return;
        double value = e.NewValue;
        _audioPlayer.PsgLeftMix = (float)((100 - value) / 200);
        _audioPlayer.PsgRightMix = (float)((100 + value) / 200);
    }

    /// <summary>
    /// The slider value is read as a percentage: 75 sets the MSX-AUDIO volume to 0.75.
    /// </summary>
    private void AudioVolumeSlider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        if (_audioPlayer == null) return;
        _audioPlayer.AudioVolume = (float)(e.NewValue / 100.0);
    }

    private void MusicVolumeSlider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        if (_audioPlayer == null) return;
        _audioPlayer.MusicVolume = (float)(e.NewValue / 100.0);
    }

    private void PsgVolumeSlider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        if (_audioPlayer == null) return;
        _audioPlayer.PsgVolume = (float)(e.NewValue / 100.0);
    }

    /// <summary>
    /// Same pan split, applied to the rhythm mix.
    /// </summary>
    private void RhythmPanSlider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        if (_audioPlayer == null) return;
        double value = e.NewValue;
        _audioPlayer.RhythmLeftMix = (float)((100 - value) / 200);
        _audioPlayer.RhythmRightMix = (float)((100 + value) / 200);
    }

    private void RhythmVolumeSlider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        if (_audioPlayer == null) return;
        _audioPlayer.RhythmVolume = (float)(e.NewValue / 100.0);
    }

    /// <summary>
    /// Same pan split, applied to the PCM mix.
    /// </summary>
    private void PcmPanSlider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        if (_audioPlayer == null) return;
        double value = e.NewValue;
        _audioPlayer.PcmLeftMix = (float)((100 - value) / 200);
        _audioPlayer.PcmRightMix = (float)((100 + value) / 200);
    }

    private void PcmVolumeSlider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        if (_audioPlayer == null) return;
        _audioPlayer.PcmVolume = (float)(e.NewValue / 100.0);
    }

    /// <summary>
    /// Toggles between 60 and 50 Hz for the current song only; the next load resets it from the
    /// library entry or to 60.
    /// </summary>
    private void HzBadge_Click(object sender, RoutedEventArgs e)
    {
        _currentHz = _currentHz == 60 ? 50 : 60;
        _audioPlayer.SetRefreshRate(_currentHz);
        HzBadge.Content = $"{_currentHz}Hz";
    }

    /// <summary>
    /// Cycles the chip override Stereo → MSX-Music → MSX-Audio → Stereo. With no override yet, the
    /// file's GlobalChipMode is first translated into override numbering: 0 (MSX-AUDIO) becomes 2,
    /// 1 stays 1, and stereo becomes 0. The first click therefore moves one step on from what the
    /// badge showed, so from MSX-Audio (2) it goes to Stereo (0).
    /// </summary>
    private void ChipBadge_Click(object sender, RoutedEventArgs e)
    {
        int current = _chipModeOverride == -1
            ? (_audioPlayer.GlobalChipMode == 0 ? 2 : _audioPlayer.GlobalChipMode == 1 ? 1 : 0)
            : _chipModeOverride;
        _chipModeOverride = current switch { 0 => 1, 1 => 2, _ => 0 };
        ApplyChipModeOverride();
    }

    /// <summary>
    /// Sends the override to the player, relabels the badge, then refreshes bar colours and row
    /// states. Both read the new mode: UpdateBarColors from the player, and UpdateChannelRowStates
    /// from the badge text.
    /// </summary>
    private void ApplyChipModeOverride()
    {
        _audioPlayer.SetChipMode(_chipModeOverride);
        string label = _chipModeOverride switch
        {
            1 => "MSX-Music",
            2 => "MSX-Audio",
            _ => "Stereo"
        };
        ChipBadge.Content = label;
        UpdateBarColors();
        UpdateChannelRowStates();
    }

    /// <summary>
    /// Reads the badge text, so it must run after the badge is set. MSX-Music disables the Audio
    /// and PCM rows, and MSX-Audio disables the Music, Rhythm and PSG rows. Stereo, or content that
    /// is not a string, enables all five. Disabled rows are dimmed to 35% opacity.
    /// </summary>
    private void UpdateChannelRowStates()
    {
        string current = ChipBadge.Content as string ?? "Stereo";
        bool msxAudioEnabled = current != "MSX-Music";
        bool msxMusicEnabled = current != "MSX-Audio";

        AudioRow.IsEnabled  = msxAudioEnabled;  AudioRow.Opacity  = msxAudioEnabled  ? 1.0 : 0.35;
        PcmRow.IsEnabled    = msxAudioEnabled;  PcmRow.Opacity    = msxAudioEnabled  ? 1.0 : 0.35;
        MusicRow.IsEnabled  = msxMusicEnabled;  MusicRow.Opacity  = msxMusicEnabled  ? 1.0 : 0.35;
        RhythmRow.IsEnabled = msxMusicEnabled;  RhythmRow.Opacity = msxMusicEnabled  ? 1.0 : 0.35;
        PsgRow.IsEnabled    = msxMusicEnabled;  PsgRow.Opacity    = msxMusicEnabled  ? 1.0 : 0.35;
    }

    /// <summary>
    /// Only library songs can be favourites. The button toggles the stored state and then repaints.
    /// </summary>
    private void FavButton_Click(object sender, RoutedEventArgs e)
    {
        if (_currentSongEntry == null) return;
        if (SongStorage.IsFavorite(_currentSongEntry))
            SongStorage.RemoveFavorite(_currentSongEntry);
        else
            SongStorage.AddFavorite(_currentSongEntry);
        UpdateFavButton();
    }

    /// <summary>
    /// The button is gold when the current entry is a favourite and grey otherwise. With no entry
    /// at all it is grey and disabled.
    /// </summary>
    private void UpdateFavButton()
    {
        if (_currentSongEntry != null)
        {
            FavButton.IsEnabled = true;
            bool fav = SongStorage.IsFavorite(_currentSongEntry);
            FavButton.Foreground = new SolidColorBrush(
                fav ? Color.FromRgb(0xE8, 0xC5, 0x47) : Color.FromRgb(0x3E, 0x50, 0x60));
        }
        else
        {
            FavButton.IsEnabled = false;
            FavButton.Foreground = new SolidColorBrush(Color.FromRgb(0x3E, 0x50, 0x60));
        }
    }

    // --- Drag & Drop ---

    private void Window_DragOver(object sender, DragEventArgs e)
    {
        // Any file drop is accepted as a copy; the file types are sorted out only in Window_Drop.
        if (e.Data.GetDataPresent(DataFormats.FileDrop))
            e.Effects = DragDropEffects.Copy;
        else
            e.Effects = DragDropEffects.None;
        e.Handled = true;
    }

    private void Window_Drop(object sender, DragEventArgs e)
    {
        // Checks the dropped files in a fixed order: the first archive wins, otherwise the first
        // .dsk image, otherwise the first .mbm. Other files are ignored, and at most one file is
        // opened.
        if (e.Data.GetDataPresent(DataFormats.FileDrop))
        {
            string[] files = (string[])e.Data.GetData(DataFormats.FileDrop);

            string? archiveFile = files.FirstOrDefault(f =>
            {
                string ext = Path.GetExtension(f).ToLowerInvariant();
                return ext is ".zip" or ".lzh" or ".lha";
            });
            if (archiveFile != null)
            {
                HandleArchiveFile(archiveFile);
                return;
            }

            string? dskFile = files.FirstOrDefault(f => f.EndsWith(".dsk", StringComparison.OrdinalIgnoreCase));
            if (dskFile != null)
            {
                HandleDskFile(dskFile);
                return;
            }

            string? mbmFile = files.FirstOrDefault(f => f.EndsWith(".mbm", StringComparison.OrdinalIgnoreCase));
            if (mbmFile != null)
            {
                LoadFile(mbmFile);
            }
        }
    }

    // --- Position Slider ---

    private void PositionSlider_MouseDown(object sender, MouseButtonEventArgs e)
    {
        _isDraggingPosition = true;
    }

    /// <summary>
    /// Seeks on release to the slider's value, truncated to a whole position. The flag is cleared
    /// first, so timer ticks resume moving the slider.
    /// </summary>
    private void PositionSlider_MouseUp(object sender, MouseButtonEventArgs e)
    {
        if (_isDraggingPosition)
        {
            _isDraggingPosition = false;
            int position = (int)PositionSlider.Value;
            _audioPlayer.Seek(position);
        }
    }

    /// <summary>
    /// While dragging, the read-out previews the target position with pattern and step blanked.
    /// UpdateDisplay sets the slider only while the flag is clear, so its updates change nothing
    /// here.
    /// </summary>
    private void PositionSlider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        if (_isDraggingPosition)
        {
            int pos = (int)e.NewValue;
            PositionText.Text = $"Pos: {pos:D3}/{_audioPlayer.SongLength:D3}  Pat: --  Step: --/15";
        }
    }

    // --- Archive Extraction ---

    private static readonly string[] ArchiveExtensions = { ".zip", ".lzh", ".lha" };

    /// <summary>
    /// True for .zip, .lzh and .lha, compared without regard to case.
    /// </summary>
    private static bool IsArchiveFile(string path)
    {
        string ext = Path.GetExtension(path).ToLowerInvariant();
        return ext is ".zip" or ".lzh" or ".lha";
    }

    /// <summary>
    /// Lists the .dsk images in a ZIP or LHA archive, lets the user pick one if there are several,
    /// extracts it into the MBMPlayer_Archive temp folder, and passes it to HandleDskFile. Deleting
    /// that folder in finally does not affect the loaded song, because HandleDskFile first copies
    /// the chosen MBM and every MBK into its own folder. ZIP entries are kept by their full path
    /// inside the archive, and LHA entries by their stored name.
    /// </summary>
    private void HandleArchiveFile(string archivePath)
    {
        string? tempDir = null;
        try
        {
            string ext = Path.GetExtension(archivePath).ToLowerInvariant();

            List<string> dskFiles;
            if (ext == ".zip")
            {
                using var archive = ZipFile.OpenRead(archivePath);
                dskFiles = archive.Entries
                    .Where(e => e.Name.EndsWith(".dsk", StringComparison.OrdinalIgnoreCase))
                    .Select(e => e.FullName)
                    .ToList();
            }
            else
            {
                var entries = LhaReader.Read(File.ReadAllBytes(archivePath));
                dskFiles = entries.Where(e => e.Name.EndsWith(".dsk", StringComparison.OrdinalIgnoreCase))
                    .Select(e => e.Name).ToList();
            }

            if (dskFiles.Count == 0)
            {
                MessageBox.Show("No DSK disk images found in this archive.", "No DSK Files", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            string selectedDsk;
            if (dskFiles.Count == 1)
            {
                selectedDsk = dskFiles[0];
            }
            else
            {
                // The picker shows bare file names, and the choice is mapped back by index. When
                // two entries share a file name in different folders, IndexOf returns the first.
                var names = dskFiles.Select(e => Path.GetFileName(e)).ToList();
                var dskSelectWindow = new DskFileSelectWindow(names) { Owner = this };
                if (dskSelectWindow.ShowDialog() != true || dskSelectWindow.SelectedFileName == null)
                    return;
                selectedDsk = dskFiles[names.IndexOf(dskSelectWindow.SelectedFileName)];
            }

            tempDir = Path.Combine(Path.GetTempPath(), "MBMPlayer_Archive");
            Directory.CreateDirectory(tempDir);

            string dskPath = Path.Combine(tempDir, Path.GetFileName(selectedDsk));
            if (ext == ".zip")
            {
                // The ZIP is opened a second time for extraction, since the archive used for the
                // listing was disposed when its block ended.
                using var archive = ZipFile.OpenRead(archivePath);
                var e = archive.GetEntry(selectedDsk);
                if (e != null)
                {
                    using var s = e.Open();
                    using var f = File.Create(dskPath);
                    s.CopyTo(f);
                }
            }
            else
            {
                // The LHA archive is read again in full, and the entry is found by its exact
                // stored name.
                var lhaEntry = LhaReader.Read(File.ReadAllBytes(archivePath)).First(e => e.Name == selectedDsk);
                File.WriteAllBytes(dskPath, LhaReader.Unpack(lhaEntry));
            }
            // Builds the status from what HandleDskFile left, with the archive name appended, once
            // it has loaded a song: a cancelled choice or a failure leaves its own text.
            if (HandleDskFile(dskPath))
                StatusText.Text = $"Loaded: {StatusText.Text?.Replace("Loaded: ", "")} (from {Path.GetFileName(archivePath)})";
        }
        catch (Exception ex)
        {
            StatusText.Text = $"Error: {ex.Message}";
            MessageBox.Show($"Failed to read archive:\n{ex.Message}", "Archive Error", MessageBoxButton.OK, MessageBoxImage.Error);
        }
        finally
        {
            if (tempDir != null)
            {
                try { if (Directory.Exists(tempDir)) Directory.Delete(tempDir, true); }
                catch {}
            }
        }
    }

    /// <summary>
    /// Returns true once LoadFile has been called. Invalid images, disks without MBM files, a
    /// cancelled picker and exceptions all return false. The previous extraction folder is deleted
    /// only after a file has been chosen, so a cancelled choice leaves the current song's files in
    /// place.
    /// </summary>
    private bool HandleDskFile(string dskPath)
    {
        try
        {
            if (!MBM.DskReader.IsDskFile(dskPath))
            {
                MessageBox.Show("Not a valid MSX disk image.\nExpected a 360KB or 720KB .dsk file.", "Invalid Disk Image", MessageBoxButton.OK, MessageBoxImage.Error);
                return false;
            }

            var dsk = new MBM.DskReader(File.ReadAllBytes(dskPath));
            var mbmFiles = dsk.ListFiles(".mbm");

            if (mbmFiles.Count == 0)
            {
                MessageBox.Show("No MBM files found in this disk image.", "No MBM Files", MessageBoxButton.OK, MessageBoxImage.Warning);
                return false;
            }

            string selectedFile;
            if (mbmFiles.Count == 1)
            {
                selectedFile = mbmFiles[0];
            }
            else
            {
                var dialog = new DskFileSelectWindow(mbmFiles) { Owner = this };
                if (dialog.ShowDialog() != true || dialog.SelectedFileName == null) return false;
                selectedFile = dialog.SelectedFileName;
            }

            CleanupDskTempFiles();
            _dskTempDir = Path.Combine(Path.GetTempPath(), "MBMPlayer");
            Directory.CreateDirectory(_dskTempDir);

            // Every MBK on the disk is written beside the MBM, so the kit lookup by folder in
            // LoadFile can find the one a library entry names.
            byte[] mbmData = dsk.ExtractFile(selectedFile);
            string tempPath = Path.Combine(_dskTempDir, selectedFile);
            File.WriteAllBytes(tempPath, mbmData);

            foreach (string mbkName in dsk.ListFiles(".mbk"))
            {
                byte[] mbkData = dsk.ExtractFile(mbkName);
                string mbkTempPath = Path.Combine(_dskTempDir, mbkName);
                File.WriteAllBytes(mbkTempPath, mbkData);
            }

            LoadFile(tempPath);
            // Replaces LoadFile's status with one naming the disk, which HandleArchiveFile later
            // extends with the archive name.
            StatusText.Text = $"Loaded: {selectedFile} (from {Path.GetFileName(dskPath)})";
            return true;
        }
        catch (Exception ex)
        {
            StatusText.Text = $"Error: {ex.Message}";
            MessageBox.Show($"Failed to read disk image:\n{ex.Message}", "DSK Error", MessageBoxButton.OK, MessageBoxImage.Error);
            return false;
        }
    }

    /// <summary>
    /// Deletes the extraction folder and forgets it. Errors are ignored, and the field is cleared
    /// even if the deletion failed.
    /// </summary>
    private void CleanupDskTempFiles()
    {
        if (_dskTempDir != null && Directory.Exists(_dskTempDir))
        {
            try
            {
                Directory.Delete(_dskTempDir, true);
            }
            catch
            {
                // Ignore cleanup errors
            }
            _dskTempDir = null;
        }
    }

    // ------------------------------------------------------------------
    // Online Library
    // ------------------------------------------------------------------

    private static readonly HttpClient _httpClient = new();

    /// <summary>
    /// Reads the embedded library, shows the picker, and then downloads and loads the chosen song.
    /// An empty list, which is also what a missing resource yields, shows an error and stops.
    /// </summary>
    private async void LibraryButton_Click(object sender, RoutedEventArgs e)
    {
        var songs = LoadMusicLibrary();
        if (songs.Count == 0)
        {
            MessageBox.Show("Could not load the music library.", "Library Error", MessageBoxButton.OK, MessageBoxImage.Error);
            return;
        }

        var window = new OnlineLibraryWindow(songs) { Owner = this };
        if (window.ShowDialog() != true || window.SelectedSong == null) return;

        var song = window.SelectedSong;
        await LoadSongFromLibrary(song);
    }

    /// <summary>
    /// Parses the embedded music_library.xml resource and keeps only Song elements whose format is
    /// exactly MoonBlaster 1.4. Missing attributes become empty strings, and hertz falls back to 60
    /// when it is missing or not a number.
    /// </summary>
    private static List<SongEntry> LoadMusicLibrary()
    {
        var songs = new List<SongEntry>();
        var assembly = System.Reflection.Assembly.GetExecutingAssembly();
        using var stream = assembly.GetManifestResourceStream("MBMPlayer.music_library.xml");
        if (stream == null) return songs;

        var doc = System.Xml.Linq.XDocument.Load(stream);
        foreach (var song in doc.Descendants("Song"))
        {
            var fmt = song.Attribute("format")?.Value;
            if (fmt != "MoonBlaster 1.4") continue;
            songs.Add(new SongEntry
            {
                Name = song.Attribute("name")?.Value ?? "",
                FileName = song.Attribute("fileName")?.Value ?? "",
                DskName = song.Attribute("dskName")?.Value ?? "",
                ArchiveName = song.Attribute("archiveName")?.Value ?? "",
                ArchiveUrl = song.Attribute("archiveUrl")?.Value ?? "",
                Hertz = int.TryParse(song.Attribute("hertz")?.Value, out var hz) ? hz : 60,
                MbkFile = song.Attribute("mbkfile")?.Value ?? "",
                DiskTitle = song.Attribute("disktitle")?.Value ?? "",
                Publisher = song.Attribute("publisher")?.Value ?? "",
            });
        }
        return songs;
    }

    /// <summary>
    /// Downloaded archives persist here across runs, under the user's local application data
    /// folder.
    /// </summary>
    private static readonly string CacheDir = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "MBMPlayer", "cache");

    /// <summary>
    /// Names the cache file after the last URL segment, unescaped, so a URL ending in
    /// Song%20Pack.lzh is cached as Song Pack.lzh. An existing file with that name is returned
    /// without downloading. Otherwise the whole body is fetched, a non-success status throws, and
    /// the bytes are written to the cache.
    /// </summary>
    private static async Task<string> DownloadOrGetCached(string url, string archiveName)
    {
        Directory.CreateDirectory(CacheDir);
        string fileName = Uri.UnescapeDataString(url.Split('/').Last());
        string cachedPath = Path.Combine(CacheDir, fileName);

        if (File.Exists(cachedPath))
            return cachedPath;

        using var response = await _httpClient.GetAsync(url);
        response.EnsureSuccessStatusCode();
        var data = await response.Content.ReadAsByteArrayAsync();
        await File.WriteAllBytesAsync(cachedPath, data);
        return cachedPath;
    }

    /// <summary>
    /// Disables the library button while it runs, and queues the song as the pending entry before
    /// extraction so that LoadFile applies its rate and kit and records it as recent. Download
    /// errors reach only the status text; HandleArchiveFileForSong reports extraction errors
    /// itself.
    /// </summary>
    private async Task LoadSongFromLibrary(SongEntry song)
    {
        LibraryButton.IsEnabled = false;
        StatusText.Text = $"Downloading {song.ArchiveName}...";

        try
        {
            string archivePath = await DownloadOrGetCached(song.ArchiveUrl, song.ArchiveName);
            StatusText.Text = $"Extracting {song.FileName}...";
            _pendingSongEntry = song;

            // An empty DskName means the MBM sits directly in the archive, which is signalled by
            // passing null.
            if (string.IsNullOrEmpty(song.DskName))
            {
                // Zip containing MBM directly
                HandleArchiveFileForSong(archivePath, null, song.FileName);
            }
            else
            {
                HandleArchiveFileForSong(archivePath, song.DskName, song.FileName);
            }
        }
        catch (Exception ex)
        {
            StatusText.Text = $"Error: {ex.Message}";
        }
        finally
        {
            // An entry that no load took up must not reach the next file opened.
            _pendingSongEntry = null;
            LibraryButton.IsEnabled = true;
        }
    }

    // ------------------------------------------------------------------
    // Startup: load most recent song
    // ------------------------------------------------------------------

    private async Task LoadMostRecentSong()
    {
        // Reloads the first entry SongStorage.GetRecent returns, through the same download and
        // cache path as a library pick, so a cached archive loads without a download.
        var recent = SongStorage.GetRecent();
        if (recent.Count == 0) return;
        await LoadSongFromLibrary(recent[0]);
    }

    /// <summary>
    /// Extracts a named library song without asking the user. With no disk name, the MBM and every
    /// MBK in the archive are written straight into the song folder and loaded. With a disk name,
    /// that image is extracted into MBMPlayer_Archive and handed to HandleDskFileForSong, and the
    /// folder is deleted afterwards. Names are compared without regard to case and to folders
    /// inside the archive.
    /// </summary>
    private void HandleArchiveFileForSong(string archivePath, string? dskName, string mbmFileName)
    {
        string? tempDir = null;
        try
        {
            string ext = Path.GetExtension(archivePath).ToLowerInvariant();

            if (dskName == null)
            {
                // Zip/LHA containing MBM directly
                CleanupDskTempFiles();
                _dskTempDir = Path.Combine(Path.GetTempPath(), "MBMPlayer");
                Directory.CreateDirectory(_dskTempDir);

                if (ext == ".zip")
                {
                    using var archive = ZipFile.OpenRead(archivePath);
                    var ze = archive.Entries.FirstOrDefault(e =>
                        e.Name.Equals(mbmFileName, StringComparison.OrdinalIgnoreCase));
                    if (ze == null)
                    {
                        MessageBox.Show($"Could not find {mbmFileName} in archive.", "Extract Error", MessageBoxButton.OK, MessageBoxImage.Error);
                        return;
                    }
                    string path = Path.Combine(_dskTempDir, ze.Name);
                    // The entry is matched by its file name alone, ignoring any folder inside the
                    // ZIP.
                    using (var zs = ze.Open()) using (var f = File.Create(path)) zs.CopyTo(f);
                    // Also extract matching MBK from the same archive
                    foreach (var mbkEntry in archive.Entries.Where(e =>
                        e.Name.EndsWith(".mbk", StringComparison.OrdinalIgnoreCase)))
                    {
                        // MBK files keep their own names, so the kit lookup in LoadFile can match
                        // them.
                        string mbkPath = Path.Combine(_dskTempDir, mbkEntry.Name);
                        using var ms = mbkEntry.Open(); using var mf = File.Create(mbkPath);
                        ms.CopyTo(mf);
                    }
                    LoadFile(path);
                }
                else
                {
                    var entries = LhaReader.Read(File.ReadAllBytes(archivePath));
                    var le = entries.FirstOrDefault(e =>
                        Path.GetFileName(e.Name).Equals(mbmFileName, StringComparison.OrdinalIgnoreCase));
                    if (le == null)
                    {
                        MessageBox.Show($"Could not find {mbmFileName} in archive.", "Extract Error", MessageBoxButton.OK, MessageBoxImage.Error);
                        return;
                    }
                    string path = Path.Combine(_dskTempDir, Path.GetFileName(le.Name));
                    File.WriteAllBytes(path, LhaReader.Unpack(le));
                    // Also extract matching MBK from the same archive
                    foreach (var mbkEntry in entries.Where(e =>
                        e.Name.EndsWith(".mbk", StringComparison.OrdinalIgnoreCase)))
                    {
                        string mbkPath = Path.Combine(_dskTempDir, Path.GetFileName(mbkEntry.Name));
                        File.WriteAllBytes(mbkPath, LhaReader.Unpack(mbkEntry));
                    }
                    LoadFile(path);
                }

                StatusText.Text = $"Loaded: {mbmFileName} (from online library)";
                return;
            }

            // Only the DSK branch sets this folder, so only it is deleted in finally; the song
            // folder stays until the next extraction or until the window closes.
            tempDir = Path.Combine(Path.GetTempPath(), "MBMPlayer_Archive");
            Directory.CreateDirectory(tempDir);

            string dskPath = Path.Combine(tempDir, dskName);

            if (ext == ".zip")
            {
                using var archive = ZipFile.OpenRead(archivePath);
                var entry = archive.Entries.FirstOrDefault(e => Path.GetFileName(e.FullName).Equals(dskName, StringComparison.OrdinalIgnoreCase));
                if (entry == null)
                {
                    MessageBox.Show($"Could not find {dskName} in archive.", "Extract Error", MessageBoxButton.OK, MessageBoxImage.Error);
                    return;
                }
                using var s = entry.Open();
                using var f = File.Create(dskPath);
                s.CopyTo(f);
            }
            else // .lzh, .lha
            {
                var entries = LhaReader.Read(File.ReadAllBytes(archivePath));
                var entry = entries.FirstOrDefault(e => Path.GetFileName(e.Name).Equals(dskName, StringComparison.OrdinalIgnoreCase));
                if (entry == null)
                {
                    MessageBox.Show($"Could not find {dskName} in archive.", "Extract Error", MessageBoxButton.OK, MessageBoxImage.Error);
                    return;
                }
                File.WriteAllBytes(dskPath, LhaReader.Unpack(entry));
            }

            if (HandleDskFileForSong(dskPath, mbmFileName))
                StatusText.Text = $"Loaded: {mbmFileName} (from {dskName}, online library)";
        }
        catch (Exception ex)
        {
            StatusText.Text = $"Error: {ex.Message}";
            MessageBox.Show($"Failed to extract from archive:\n{ex.Message}", "Archive Error", MessageBoxButton.OK, MessageBoxImage.Error);
        }
        finally
        {
            if (tempDir != null)
            {
                try { if (Directory.Exists(tempDir)) Directory.Delete(tempDir, true); }
                catch {}
            }
        }
    }

    /// <summary>
    /// Picks the named MBM from the disk image, compared without regard to case, writes it and
    /// every MBK on the disk into a fresh song folder, and loads it. It has no catch of its own, so
    /// read and write errors reach the handler in HandleArchiveFileForSong.
    /// </summary>
    private bool HandleDskFileForSong(string dskPath, string mbmFileName)
    {
        if (!MBM.DskReader.IsDskFile(dskPath))
        {
            MessageBox.Show("Not a valid MSX disk image.", "Invalid Disk Image", MessageBoxButton.OK, MessageBoxImage.Error);
            return false;
        }

        var dsk = new MBM.DskReader(File.ReadAllBytes(dskPath));
        var mbmFiles = dsk.ListFiles(".mbm");
        string? matchFile = mbmFiles.FirstOrDefault(f => f.Equals(mbmFileName, StringComparison.OrdinalIgnoreCase));

        if (matchFile == null)
        {
            MessageBox.Show($"Could not find {mbmFileName} in disk image.", "Extract Error", MessageBoxButton.OK, MessageBoxImage.Error);
            return false;
        }

        CleanupDskTempFiles();
        _dskTempDir = Path.Combine(Path.GetTempPath(), "MBMPlayer");
        Directory.CreateDirectory(_dskTempDir);

        byte[] mbmData = dsk.ExtractFile(matchFile);
        string tempPath = Path.Combine(_dskTempDir, matchFile);
        File.WriteAllBytes(tempPath, mbmData);

        foreach (string mbkName in dsk.ListFiles(".mbk"))
        {
            byte[] mbkData = dsk.ExtractFile(mbkName);
            string mbkTempPath = Path.Combine(_dskTempDir, mbkName);
            File.WriteAllBytes(mbkTempPath, mbkData);
        }

        LoadFile(tempPath);
        return true;
    }
}
