/*
 * Shows an overlay of playback controls and reports every button press, key and slider action to
 * its host through events, while the host pushes state back through the public Show, Update and
 * Set methods. A 3-second DispatcherTimer fades only the controls layer, never the window, and
 * most pointer activity restarts that countdown. Loading, dragging the seek slider, an open track
 * menu or an open media-info panel each stop the countdown from hiding anything. SetPlayerMode
 * switches between channel navigation for live content and seekable playback. For seekable
 * content, a 0–1000 slider and the 10-second jump buttons report absolute positions as fractions
 * from 0.0 to 1.0.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Media.Animation;
using System.Windows.Interop;
using System.Windows.Threading;

namespace nordaria.Views
{
    public partial class OSDOverlayWindow : Window
    {
        /// <summary>
        /// The overlay does not control playback itself; these events carry each user action to the
        /// host, and the button handlers raise OnMouseActivity before their specific event.
        /// </summary>
        public event Action OnPreviousChannel;
        public event Action OnNextChannel;
        public event Action OnPlayPause;
        public event Action OnToggleSidebar;
        public event Action OnToggleFullscreen;
        public event Action OnToggleMute;
        public event Action OnMouseActivity;
        public event Action OnClose;
        /// <summary>
        /// The value is an absolute fraction of the total duration, from 0.0 to 1.0, never a time
        /// offset.
        /// </summary>
        public event Action<float> OnSeek;
        /// <summary>
        /// The int is the dictionary key of the chosen entry, as passed to ShowAudioTracks or
        /// ShowSubtitles.
        /// </summary>
        public event Action<int> OnAudioTrackSelect;
        public event Action<int> OnSubtitleSelect;
        public event Action OnShowAudioMenu;
        public event Action OnShowSubtitleMenu;
        /// <summary>
        /// Carries the volume slider value truncated to an int.
        /// </summary>
        public event Action<int> OnVolumeChange;
        public event Action OnCycleAspectRatio;
        /// <summary>
        /// The overlay enters media-info mode only when the host answers this request by calling
        /// ShowMediaInfo.
        /// </summary>
        public event Action OnRequestMediaInfo;
        public event Action OnEscapePressed;
        /// <summary>
        /// Raised by FadeOut once the fade-out animation has started, not when it finishes.
        /// </summary>
        public event Action OnControlsHiding;
        
        /// <summary>
        /// Created lazily on the first ShowAspectRatioToast call and reused after that.
        /// </summary>
        private DispatcherTimer _aspectRatioToastTimer;

        /// <summary>
        /// While true, HideTimer_Tick and FadeOut both refuse to hide the controls.
        /// </summary>
        private bool _isLoading = false;
        /// <summary>
        /// While true, UpdateProgress ignores position reports from the host, so the thumb is not
        /// pulled away from the user's drag.
        /// </summary>
        private bool _isUserDraggingSlider = false;
        /// <summary>
        /// Set around programmatic slider writes so Slider_ValueChanged does not send them back out
        /// as a seek.
        /// </summary>
        private bool _isUpdatingProgress = false; // Flag to avoid event recursion
        /// <summary>
        /// Keeps the controls from auto-hiding, disables double-click fullscreen and adds the menu
        /// area to the hover hit test.
        /// </summary>
        private bool _isSelectionMode = false;
        /// <summary>
        /// Like selection mode, this keeps HideTimer_Tick from fading the controls while the info
        /// panel is open.
        /// </summary>
        private bool _isMediaInfoMode = false;
        private string _currentIconUrl;
        private bool _isPlaying = true;
        /// <summary>
        /// Tells TrackItem_Selected whether a chosen id goes to OnAudioTrackSelect or
        /// OnSubtitleSelect.
        /// </summary>
        private bool _isAudioSelection = true;

        // Animation objects
        private DoubleAnimation _fadeInAnimation;
        /// <summary>
        /// The fade animations target ControlsLayer only, so the window keeps its place and opacity
        /// while the controls vanish.
        /// </summary>
        private DoubleAnimation _fadeOutAnimation;
        private DoubleAnimation _volumeExpandAnimation;
        private DoubleAnimation _volumeCollapseAnimation;
        /// <summary>
        /// A single shared countdown that every interaction restarts through ResetHideTimer.
        /// </summary>
        private DispatcherTimer _hideTimer;
        
        // Window constants
        private const int GWL_EXSTYLE = -20;
        /// <summary>
        /// Extended window style bit that stops the window from becoming the active window when it
        /// is clicked.
        /// </summary>
        private const int WS_EX_NOACTIVATE = 0x08000000;

        /// <summary>
        /// The two user32 calls are used together in OnSourceInitialized to read the extended
        /// style, add a bit and write it back.
        /// </summary>
        [DllImport("user32.dll")]
        private static extern int SetWindowLong(IntPtr hWnd, int nIndex, int dwNewLong);

        [DllImport("user32.dll")]
        private static extern int GetWindowLong(IntPtr hWnd, int nIndex);

        /// <summary>
        /// Shows the loading spinner (blocks UI until finished)
        /// </summary>
        public void ShowLoading()
        {
            // The flag must be set first: ShowControlsImmediate calls ResetHideTimer and restarts
            // the timer, so only this flag keeps the next tick from fading the spinner's panel
            // away.
            _isLoading = true;
            if (LoadingLayer != null) LoadingLayer.Visibility = Visibility.Visible;
            _hideTimer?.Stop(); // PAUSE: Timer must NOT run while loading
            ShowControlsImmediate(); // ForceIMMEDIATE display of panel
        }

        /// <summary>
        /// Hides the loading spinner
        /// </summary>
        public void HideLoading()
        {
            // ResetHideTimer starts a full 3-second countdown from this moment, but only if the
            // window is visible.
            _isLoading = false;
            if (LoadingLayer != null) LoadingLayer.Visibility = Visibility.Collapsed;
            
            // Video started playing -> NOW start countdown
            ResetHideTimer();
        }

        /// <summary>
        /// Sets the theme accent color.
        /// </summary>
        public void SetThemeColor(string hexColor)
        {
            // Replaces the window-level AccentColorBrush resource; any failure, whether from a
            // malformed or a null string, is swallowed and leaves the previous brush in place.
            try
            {
                var color = (Color)ColorConverter.ConvertFromString(hexColor);
                var brush = new SolidColorBrush(color);
                this.Resources["AccentColorBrush"] = brush;
            }
            catch 
            {
                // Fallback to default if invalid
            }
        }

        protected override void OnDeactivated(EventArgs e)
        {
            base.OnDeactivated(e);
            // Do not auto-hide here as it messes up overlay logic
        }

        /// <summary>
        /// Only Escape and Space are handled here; every other key passes through untouched.
        /// </summary>
        protected override void OnPreviewKeyDown(KeyEventArgs e)
        {
            base.OnPreviewKeyDown(e);
            
            // ESC key - close fullscreen
            if (e.Key == Key.Escape)
            {
                OnEscapePressed?.Invoke();
                e.Handled = true;
                return;
            }
            
            // Space - toggle play/pause
            if (e.Key == Key.Space)
            {
                OnPlayPause?.Invoke();
                e.Handled = true;
            }
        }

        public OSDOverlayWindow()
        {
            // InitializeComponent must run first so the named elements exist, and the animations
            // and timer must exist before any Show, FadeIn or ResetHideTimer call uses them.
            InitializeComponent();
            SetupAnimations();
            SetupHideTimer();
        }

        /// <summary>
        /// The native handle exists only from this point on, so the style change cannot be made in
        /// the constructor.
        /// </summary>
        protected override void OnSourceInitialized(EventArgs e)
        {
            base.OnSourceInitialized(e);
            var interopHelper = new WindowInteropHelper(this);
            int exStyle = GetWindowLong(interopHelper.Handle, GWL_EXSTYLE);
            // OR-ing the bit into the current style keeps every other extended style flag as it
            // was.
            SetWindowLong(interopHelper.Handle, GWL_EXSTYLE, exStyle | WS_EX_NOACTIVATE);
        }

        public void HideCloseButton()
        {
            if (CloseButton != null) CloseButton.Visibility = Visibility.Collapsed;
        }

        public void HideSidebarButton()
        {
             if (SidebarButton != null) SidebarButton.Visibility = Visibility.Collapsed;
        }

        /// <summary>
        /// A later SetPlayerMode with Movie or Series makes VodUtils visible again, so this call
        /// must come after the mode is set.
        /// </summary>
        public void HideAudioSubtitleControls()
        {
            if (VodUtils != null) VodUtils.Visibility = Visibility.Collapsed;
            // Also hide selection overlay just in case it was somehow opened
             if (SelectionOverlay != null) SelectionOverlay.Visibility = Visibility.Collapsed;
        }

        private void SetupHideTimer()
        {
            _hideTimer = new DispatcherTimer();
            // Fixed three-second idle period before the controls fade.
            _hideTimer.Interval = TimeSpan.FromSeconds(3);
            _hideTimer.Tick += HideTimer_Tick;
        }

        private void HideTimer_Tick(object sender, EventArgs e)
        {
            // Stopped first, so the new countdown that FadeOut starts over a panel keeps running.
            _hideTimer.Stop();
            // Automatically hide overlay if user isn't doing anything, window is visible, and NOT in menu mode, and NOT loading
            if (!_isUserDraggingSlider && !_isSelectionMode && !_isMediaInfoMode && !_isLoading && IsVisible)
            {
                // FadeOut can still decline and restart the countdown if the pointer is over one
                // of the control panels.
                FadeOut();
            }
        }

        /// <summary>
        /// Stopping before starting restarts the full interval instead of leaving the remaining
        /// time of the old countdown.
        /// </summary>
        private void ResetHideTimer()
        {
            _hideTimer?.Stop();
            
            // Only start if window is visible
            if (this.Visibility == Visibility.Visible)
            {
                _hideTimer?.Start();
            }
        }

        private void SetupAnimations()
        {
            // No From value is set, so the fade starts at the layer's current opacity; an
            // interrupted fade-out turns back smoothly instead of jumping.
            _fadeInAnimation = new DoubleAnimation
            {
                To = 1,
                Duration = TimeSpan.FromMilliseconds(200),
                EasingFunction = new QuadraticEase { EasingMode = EasingMode.EaseOut }
            };

            _fadeOutAnimation = new DoubleAnimation
            {
                To = 0,
                Duration = TimeSpan.FromMilliseconds(150),
                EasingFunction = new QuadraticEase { EasingMode = EasingMode.EaseIn }
            };

            // Animates the volume slider container width to 100 when the pointer enters the volume
            // panel.
            _volumeExpandAnimation = new DoubleAnimation
            {
                To = 100,
                Duration = TimeSpan.FromMilliseconds(200),
                EasingFunction = new QuadraticEase { EasingMode = EasingMode.EaseOut }
            };

            // The 500 ms BeginTime delays the collapse, so a pointer that leaves and quickly
            // re-enters replaces the pending collapse with a new expand before anything shrinks.
            _volumeCollapseAnimation = new DoubleAnimation
            {
                To = 0,
                Duration = TimeSpan.FromMilliseconds(200),
                BeginTime = TimeSpan.FromMilliseconds(500),
                EasingFunction = new QuadraticEase { EasingMode = EasingMode.EaseOut }
            };
        }

        // Double click toggles fullscreen
        protected override void OnPreviewMouseLeftButtonDown(MouseButtonEventArgs e)
        {
            // The window gets this tunneling event before any child does, so it sees every click,
            // including clicks on buttons.
            base.OnPreviewMouseLeftButtonDown(e);
            
            // Do nothing if selection mode is open
            if (_isSelectionMode) return;

            // Double click - toggle fullscreen
            if (e.ClickCount > 0 && e.ClickCount % 2 == 0)
            {
                // Check if click is on a control
                if (IsClickOnControl(e.OriginalSource as DependencyObject)) return;

                // Only even click counts (2, 4, …) toggle fullscreen; a triple click (count 3)
                // does nothing, and clicks on buttons, sliders or list items are left to those
                // controls.
                OnToggleFullscreen?.Invoke();
                e.Handled = true;
            }
        }

        /// <summary>
        /// Marks the press handled, tells the host, then hides the window without closing it; any
        /// exception from Hide is swallowed.
        /// </summary>
        private void Close_PreviewMouseDown(object sender, MouseButtonEventArgs e)
        {
            e.Handled = true;
            OnClose?.Invoke();
            // Since we do not own main window, hide is better
            try { this.Hide(); } catch { }
        }

        public void FadeIn()
        {
            // The countdown starts after Show, because ResetHideTimer starts it only while visible.
            if (!IsVisible) Show();
            // The timer restarts even when the controls are already fully visible, because FadeIn
            // returns early below in that case.
            ResetHideTimer();
            Opacity = 1; // Keep main window 100%
            
            if (ControlsLayer != null)
            {
                // A threshold just under 1 treats a fully faded-in layer as visible and skips
                // restarting the animation, which would cause a flicker.
                if (ControlsLayer.Opacity >= 0.99)
                {
                    // Already visible, do nothing to avoid flickering/re-triggering animation
                    return;
                }
                ControlsLayer.BeginAnimation(OpacityProperty, _fadeInAnimation);
            }
        }

        /// <summary>
        /// Unlike FadeIn, shows the controls at full opacity with no animation; ShowLoading uses
        /// this so the spinner appears at once.
        /// </summary>
        public void ShowControlsImmediate()
        {
            // Set main opacity
            if (!IsVisible) Show();
            ResetHideTimer();
            Opacity = 1;

            // Set layer opacity directly (100%)
            if (ControlsLayer != null)
            {
                // Removing the animation clock is required: a finished fade-out keeps holding
                // opacity at 0, and a held animation value overrides the local value set on the
                // next line.
                ControlsLayer.BeginAnimation(OpacityProperty, null); // Stop animation and set explicit value
                ControlsLayer.Opacity = 1;
            }
        }

        public void FadeOut()
        {
            // Nothing fades while loading, whether the call comes from the timer or from the host.
            if (_isLoading) return;

            // If mouse is over a control (physically over window), DO NOT fade
            if (this.IsMouseOver)
            {
                // The position is converted to screen coordinates because
                // IsMouseOverInteractiveArea compares against each panel's screen position.
                var mousePos = Mouse.GetPosition(this);
                if (IsMouseOverInteractiveArea(PointToScreen(mousePos)))
                {
                    ResetHideTimer();
                    return;
                }
            }

            if (ControlsLayer != null)
            {
                // After the fade, the animation holds the layer at opacity 0; Window_MouseMove
                // sees an opacity below 1 and fades it back in.
                ControlsLayer.BeginAnimation(OpacityProperty, _fadeOutAnimation);
                // Keep main window at 100% opacity so Z-order doesn't change
            }

            // Raised even when ControlsLayer is missing and nothing animates.
            OnControlsHiding?.Invoke();
        }

        /// <summary>
        /// Instantly moves and resizes the OSD window (no animation).
        /// </summary>
        public void UpdatePosition(double left, double top, double width, double height)
        {
            // Sets position and size directly with no animation, letting the host keep the overlay
            // aligned with the video area.
            Left = left;
            Top = top;
            Width = width;
            Height = height;
        }

        /// <summary>
        /// A null name shows the localized loading string; the icon is rebuilt only when the URL
        /// differs from the last one.
        /// </summary>
        public void UpdateChannelInfo(string name, string number, string iconUrl)
        {
            // No channel number display; name goes in top bar
            ChannelName.Text = name ?? App.GetResourceString("str_loading");

            if (iconUrl != _currentIconUrl)
            {
                // The URL is remembered before loading, so a URL that fails is not retried on
                // later calls with the same value.
                _currentIconUrl = iconUrl;
                if (!string.IsNullOrEmpty(iconUrl))
                {
                    try
                    {
                        var bitmap = new BitmapImage();
                        bitmap.BeginInit();
                        // The Uri constructor throws for a malformed or relative string; the catch
                        // below then clears the icon.
                        bitmap.UriSource = new Uri(iconUrl);
                        // OnLoad keeps the decoded image in memory once it has loaded.
                        bitmap.CacheOption = BitmapCacheOption.OnLoad;
                        bitmap.EndInit();
                        ChannelIcon.Source = bitmap;
                    }
                    catch
                    {
                        ChannelIcon.Source = null;
                    }
                }
                else
                {
                    ChannelIcon.Source = null;
                }
            }
        }

        public void UpdateTime(string time, string date)
        {
            // Clock removed from OSD
        }

        public void UpdatePlayPauseState(bool isPlaying)
        {
            // While playing, the button shows the pause glyph (the action it would take), and each
            // glyph gets its own left margin so it looks centred.
            _isPlaying = isPlaying;
            if (isPlaying)
            {
                PlayPauseIcon.Data = (Geometry)FindResource("Icon_Pause");
                PlayPauseIcon.Margin = new Thickness(2, 0, 0, 0); // Pause icon fine-tune
            }
            else
            {
                PlayPauseIcon.Data = (Geometry)FindResource("Icon_Play");
                PlayPauseIcon.Margin = new Thickness(4, 0, 0, 0); // Triangle fine-tune
            }
        }

        // Window events
        private void Window_MouseMove(object sender, MouseEventArgs e)
        {
            // Every mouse move restarts the countdown, and it triggers a fade-in only when the
            // controls are not already fully visible.
            OnMouseActivity?.Invoke();
            ResetHideTimer();
            
            // When mouse moves over OSD, OSD becomes visible
            if (ControlsLayer != null && ControlsLayer.Opacity < 1.0)
            {
                FadeIn();
            }
        }

        public void SetContentType(string type)
        {
            if (TypeBadgeText != null)
            {
                TypeBadgeText.Text = type; 
            }
        }

        // Control events
        private void PreviousChannel_PreviewMouseDown(object sender, MouseButtonEventArgs e)
        {
            // Marking the tunneling press handled also marks the bubbling mouse-down for the same
            // press, so no other handler acts on it; the same pattern repeats in every button
            // handler below.
            e.Handled = true;
            OnMouseActivity?.Invoke();
            OnPreviousChannel?.Invoke();
        }

        private void NextChannel_PreviewMouseDown(object sender, MouseButtonEventArgs e)
        {
            e.Handled = true;
            OnMouseActivity?.Invoke();
            OnNextChannel?.Invoke();
        }

        private void PlayPause_PreviewMouseDown(object sender, MouseButtonEventArgs e)
        {
            e.Handled = true;
            OnMouseActivity?.Invoke();
            OnPlayPause?.Invoke();
        }

        private void ToggleSidebar_PreviewMouseDown(object sender, MouseButtonEventArgs e)
        {
            e.Handled = true;
            OnMouseActivity?.Invoke();
            OnToggleSidebar?.Invoke();
        }

        private void Fullscreen_PreviewMouseDown(object sender, MouseButtonEventArgs e)
        {
            e.Handled = true;
            OnMouseActivity?.Invoke();
            OnToggleFullscreen?.Invoke();
        }

        private void ToggleMute_PreviewMouseDown(object sender, MouseButtonEventArgs e)
        {
            e.Handled = true;
            OnMouseActivity?.Invoke();
            OnToggleMute?.Invoke();
        }

        /// <summary>
        /// Hit-tests the pointer against the rectangles of up to four panels in screen coordinates,
        /// with edges included; the selection menu counts only while selection mode is on.
        /// </summary>
        public bool IsMouseOverInteractiveArea(Point screenPoint)
        {
            // The window might be full screen, so we rely on individual controls.
            
            try 
            {
                // Top Control Panel
                if (TopControlPanel != null && TopControlPanel.IsVisible)
                {
                    // The panel's top-left corner in screen coordinates; for example, at (100,
                    // 900) with a size of 800×80, points with x in 100–900 and y in 900–980 count
                    // as over the panel.
                    var p = TopControlPanel.PointToScreen(new Point(0,0));
                    if (screenPoint.X >= p.X && screenPoint.X <= p.X + TopControlPanel.ActualWidth &&
                        screenPoint.Y >= p.Y && screenPoint.Y <= p.Y + TopControlPanel.ActualHeight)
                        return true;
                }

                // Bottom Control Panel
                if (BottomControlPanel != null && BottomControlPanel.IsVisible)
                {
                    var p = BottomControlPanel.PointToScreen(new Point(0,0));
                    if (screenPoint.X >= p.X && screenPoint.X <= p.X + BottomControlPanel.ActualWidth &&
                        screenPoint.Y >= p.Y && screenPoint.Y <= p.Y + BottomControlPanel.ActualHeight)
                        return true;
                }
                
                // Selection Overlay (if active)
                if (_isSelectionMode && SelectionContentBorder != null && SelectionContentBorder.IsVisible)
                {
                    var p = SelectionContentBorder.PointToScreen(new Point(0,0));
                    if (screenPoint.X >= p.X && screenPoint.X <= p.X + SelectionContentBorder.ActualWidth &&
                        screenPoint.Y >= p.Y && screenPoint.Y <= p.Y + SelectionContentBorder.ActualHeight)
                        return true;
                }

                // Volume Panel
                if (VolumeControlPanel != null && VolumeControlPanel.IsVisible)
                {
                    var p = VolumeControlPanel.PointToScreen(new Point(0,0));
                    if (screenPoint.X >= p.X && screenPoint.X <= p.X + VolumeControlPanel.ActualWidth &&
                        screenPoint.Y >= p.Y && screenPoint.Y <= p.Y + VolumeControlPanel.ActualHeight)
                        return true;
                }
            }
            catch { } // Ignore errors during VisualTree checks

            // Also reached when a PointToScreen call throws, since the empty catch turns any error
            // into "not over a panel".
            return false;
        }

        /// <summary>
        /// Walks up the visual tree from the clicked element until it reaches the window; the first
        /// Button, Slider or ListBoxItem found makes the click count as a click on a control.
        /// </summary>
        private bool IsClickOnControl(DependencyObject source)
        {
            while (source != null && source != this)
            {
                if (source is Button || source is Slider || source is ListBoxItem)
                {
                    return true;
                }
                source = VisualTreeHelper.GetParent(source);
            }
            return false;
        }

        // =============================================
        // VOD / VIDEO CONTROLS
        // =============================================
        
        public enum PlayerMode 
        { 
            /// <summary>
            /// Live shows channel navigation; Movie and Series both show the seek bar and VOD tools
            /// and differ only in whether Prev/Next stay visible.
            /// </summary>
            Live, 
            Movie, 
            Series 
        }

        /// <summary>
        /// These hold the last values passed to UpdateProgress and are the base that SeekRelative
        /// and the slider tooltip work from.
        /// </summary>
        private PlayerMode _currentMode = PlayerMode.Live;
        private long _totalDurationMs = 0;
        private long _currentTimeMs = 0;
        
        /// <summary>
        /// The seek bar and VOD tools appear exactly when the channel icon and sidebar button
        /// disappear, and then the mode picks Prev/Next and Rewind/Forward visibility.
        /// </summary>
        public void SetPlayerMode(PlayerMode mode)
        {
            _currentMode = mode;
            bool showSeek = (mode == PlayerMode.Movie || mode == PlayerMode.Series);

            if (SeekControls != null) SeekControls.Visibility = showSeek ? Visibility.Visible : Visibility.Collapsed;
            if (VodUtils != null) VodUtils.Visibility = showSeek ? Visibility.Visible : Visibility.Collapsed;
            if (ChannelIconBorder != null) ChannelIconBorder.Visibility = showSeek ? Visibility.Collapsed : Visibility.Visible;
            if (SidebarButton != null) SidebarButton.Visibility = showSeek ? Visibility.Collapsed : Visibility.Visible;

            if (mode == PlayerMode.Movie)
            {
                // Movie: Hide Prev/Next, Show Rewind/Forward
                if (BtnPrev != null) BtnPrev.Visibility = Visibility.Collapsed; 
                if (BtnNext != null) BtnNext.Visibility = Visibility.Collapsed; 
                if (BtnRewind != null) BtnRewind.Visibility = Visibility.Visible;
                if (BtnForward != null) BtnForward.Visibility = Visibility.Visible;
            }
            else if (mode == PlayerMode.Series)
            {
                // Series: Show Prev/Next AND Rewind/Forward
                if (BtnPrev != null) BtnPrev.Visibility = Visibility.Visible;
                if (BtnNext != null) BtnNext.Visibility = Visibility.Visible;
                if (BtnRewind != null) BtnRewind.Visibility = Visibility.Visible;
                if (BtnForward != null) BtnForward.Visibility = Visibility.Visible;
            }
            else // Live
            {
                // Live: Show Prev/Next, Hide Rewind/Forward
                if (BtnPrev != null) BtnPrev.Visibility = Visibility.Visible; 
                if (BtnNext != null) BtnNext.Visibility = Visibility.Visible; 
                if (BtnRewind != null) BtnRewind.Visibility = Visibility.Collapsed;
                if (BtnForward != null) BtnForward.Visibility = Visibility.Collapsed;
            }
        }

        // Backward compatibility Helper
        public void SetVodMode(bool isVod) => SetPlayerMode(isVod ? PlayerMode.Movie : PlayerMode.Live);

        /// <summary>
        /// Jumps back 10 seconds; SeekRelative clamps the result at the start.
        /// </summary>
        private void Rewind_PreviewMouseDown(object sender, MouseButtonEventArgs e)
        {
            e.Handled = true;
            OnMouseActivity?.Invoke();
            // The offset is in milliseconds, so 10000 means ten seconds.
            SeekRelative(-10000); // Rewind 10 seconds
        }

        private void Forward_PreviewMouseDown(object sender, MouseButtonEventArgs e)
        {
            e.Handled = true;
            OnMouseActivity?.Invoke();
            SeekRelative(+10000); // Forward 10 seconds
        }

        /// <summary>
        /// Does nothing while the duration is unknown (zero or less), for example before the first
        /// UpdateProgress call.
        /// </summary>
        private void SeekRelative(long offsetMs)
        {
            if (_totalDurationMs <= 0) return;

            // Clamped to the media's bounds: with a total of 600000 and a current time of 595000,
            // +10000 gives 605000, which becomes 600000 and is sent as position 1.0; at 4000,
            // −10000 becomes 0.
            long newTime = _currentTimeMs + offsetMs;
            if (newTime < 0) newTime = 0;
            if (newTime > _totalDurationMs) newTime = _totalDurationMs;

             // ABSOLUTE SEEK: Send percentage (0.0 to 1.0)
             float position = (float)((double)newTime / _totalDurationMs);
             OnSeek?.Invoke(position);
             
             // Optimistic UI Update
             UpdateProgress(newTime, _totalDurationMs);
        }

        /// <summary>
        /// Stores the host's time and length and formats both; for example, 3723000 ms shows as
        /// 01:02:03.
        /// </summary>
        public void UpdateProgress(long timeMs, long lengthMs)
        {
            // If user is dragging the slider, do not overwrite
            if (_isUserDraggingSlider) return;

            // Set before any slider write, so the ValueChanged raised by that write is not sent
            // back to the host as a seek.
            _isUpdatingProgress = true;

            _totalDurationMs = lengthMs;
            _currentTimeMs = timeMs;

            // Format 00:00:00
            CurrentTimeText.Text = TimeSpan.FromMilliseconds(timeMs).ToString(@"hh\:mm\:ss");
            TotalDurationText.Text = TimeSpan.FromMilliseconds(lengthMs).ToString(@"hh\:mm\:ss");

            // With an unknown or zero length the slider is left alone, which also avoids dividing
            // by zero.
            if (lengthMs > 0 && VideoSlider != null)
            {
                VideoSlider.Maximum = 1000; // Fixed 1000 steps for accuracy
                // The slider always runs 0–1000; 1800000 of 3600000 ms sets the value to 500.
                VideoSlider.Value = ((double)timeMs / lengthMs) * 1000.0;
            }

            _isUpdatingProgress = false;
        }

        /// <summary>
        /// While the flag is set, UpdateProgress and Slider_ValueChanged both stand aside, so a
        /// drag produces a single seek when it ends.
        /// </summary>
        private void Slider_DragStarted(object sender, MouseButtonEventArgs e)
        {
            _isUserDraggingSlider = true;
            OnMouseActivity?.Invoke();
            // Dragging flag keeps the OSD from hiding
            ResetHideTimer(); 
        }

        private void Slider_DragCompleted(object sender, MouseButtonEventArgs e)
        {
             if (VideoSlider != null)
             {
                // Converts the thumb position to a fraction; a value of 250 out of 1000 sends
                // 0.25.
                float position = (float)(VideoSlider.Value / VideoSlider.Maximum);
                OnSeek?.Invoke(position);
             }

            // The flag is cleared only after the seek is sent, so the ValueChanged events raised
            // during the drag never sent seeks of their own.
            _isUserDraggingSlider = false;
            OnMouseActivity?.Invoke();
            ResetHideTimer();
        }
        
        /// <summary>
        /// Covers clicks on the track and keyboard changes: each such change, when not dragging and
        /// not programmatic, sends its own absolute seek.
        /// </summary>
        private void Slider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            // Check for programmatic updates
            if (_isUpdatingProgress) return;

            // If dragging ended via mouse up, value already set. If dragged via keyboard or click, update.
            if (!_isUserDraggingSlider && VideoSlider != null)
            {
                 // Simple approach: Treat click-to-move as seek
                 float position = (float)(VideoSlider.Value / VideoSlider.Maximum);
                 OnSeek?.Invoke(position);
            }
        }

        /// <summary>
        /// Shows the hover time preview and restarts the hide countdown.
        /// </summary>
        private void VideoSlider_MouseEnter(object sender, MouseEventArgs e)
        {
             if (TimeTooltip != null) TimeTooltip.Visibility = Visibility.Visible;
             // Pause OSD hiding while hovering over slider
             ResetHideTimer();
        }

        private void VideoSlider_MouseLeave(object sender, MouseEventArgs e)
        {
             if (TimeTooltip != null) TimeTooltip.Visibility = Visibility.Collapsed;
             ResetHideTimer();
        }

        /// <summary>
        /// Maps the pointer's x position to a time; for example, x = 100 on a 400-wide slider with
        /// a total of 3600000 ms gives a ratio of 0.25, which is 900000 ms, shown as 00:15:00.
        /// </summary>
        private void VideoSlider_MouseMove(object sender, MouseEventArgs e)
        {
             if (VideoSlider == null || TimeTooltip == null || _totalDurationMs <= 0) return;

             // Get position relative to the slider
             var pos = e.GetPosition(VideoSlider);
             // The ratio is clamped to 0–1 on the next line because the pointer can sit slightly
             // outside the slider's width.
             double ratio = pos.X / VideoSlider.ActualWidth;
             
             // Clamp
             if (ratio < 0) ratio = 0; if (ratio > 1) ratio = 1;

             // Calculate time
             long ms = (long)(_totalDurationMs * ratio);
             string timeText = TimeSpan.FromMilliseconds(ms).ToString(@"hh\:mm\:ss");

             TimeTooltipText.Text = timeText;
             
             // Position the tooltip
             // Margin calculation: X = pos.X - tooltipWidth/2
             // Also keep it within bounds
             double tooltipX = pos.X - (TimeTooltip.ActualWidth / 2);
             if (tooltipX < 0) tooltipX = 0;
             if (tooltipX > VideoSlider.ActualWidth - TimeTooltip.ActualWidth) 
                 tooltipX = VideoSlider.ActualWidth - TimeTooltip.ActualWidth;

             // Apply margin for positioning
             TimeTooltip.Margin = new Thickness(tooltipX, -35, 0, 0);
        }

        // --- VOLUME CONTROLS ---

        private void VolumePanel_MouseEnter(object sender, MouseEventArgs e)
        {
            // Each call replaces any running width or opacity animation, including a collapse
            // still waiting out its delay.
            VolumeSliderContainer.BeginAnimation(WidthProperty, _volumeExpandAnimation);
            VolumeSliderContainer.BeginAnimation(OpacityProperty, new DoubleAnimation(1, TimeSpan.FromMilliseconds(200)));
            ResetHideTimer();
        }

        private void VolumePanel_MouseLeave(object sender, MouseEventArgs e)
        {
            // The width and opacity both wait 500 ms before collapsing, giving the pointer time to
            // come back.
            VolumeSliderContainer.BeginAnimation(WidthProperty, _volumeCollapseAnimation);
            VolumeSliderContainer.BeginAnimation(OpacityProperty, new DoubleAnimation(0, TimeSpan.FromMilliseconds(200)) { BeginTime = TimeSpan.FromMilliseconds(500) });
            ResetHideTimer();
        }

        private void VolumeSlider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            // Raised for every change to the slider value, including changes made through
            // UpdateVolume.
            OnVolumeChange?.Invoke((int)VolumeSlider.Value);
            
            // Update Icon directly during drag
            UpdateVolumeIcon((int)VolumeSlider.Value, VolumeSlider.Value == 0);
        }

        public void UpdateVolume(int volume)
        {
            // Setting the value raises VolumeSlider_ValueChanged, which also refreshes the icon.
            VolumeSlider.Value = volume;
        }

        public void UpdateMuteState(bool isMuted)
        {
            // Reuses the slider's current value, so unmuting brings back the icon that matches the
            // current level.
            UpdateVolumeIcon((int)VolumeSlider.Value, isMuted);
        }

        private void UpdateVolumeIcon(int volume, bool isMuted)
        {
            if (VolumeIcon == null) return;
            
            string resourceKey;
            // Bands: muted or 0 shows mute, 1–33 low, 34–66 medium, and 67 or more high; for
            // example, 50 shows the medium icon.
            if (isMuted || volume == 0) resourceKey = "Icon_Mute";
            else if (volume <= 33) resourceKey = "Icon_VolumeLow";
            else if (volume <= 66) resourceKey = "Icon_VolumeMedium";
            else resourceKey = "Icon_VolumeHigh";
            
            // Use FindResource to get the geometry from XAML
            try
            {
                // If the resource cannot be found or cast, the exception is swallowed and the
                // previous icon stays.
                VolumeIcon.Data = (Geometry)FindResource(resourceKey);
            }
            catch { }
        }
        
        // --- END VOLUME CONTROLS ---

        // --- SELECTION MENU ---

        private void ToggleAudio_PreviewMouseDown(object sender, MouseButtonEventArgs e)
        {
            e.Handled = true;
            OnMouseActivity?.Invoke();
            // Only asks the host; the menu opens when the host calls ShowAudioTracks.
            OnShowAudioMenu?.Invoke();
        }

        private void ToggleSubtitle_PreviewMouseDown(object sender, MouseButtonEventArgs e)
        {
            e.Handled = true;
            OnMouseActivity?.Invoke();
            OnShowSubtitleMenu?.Invoke();
        }

        /// <summary>
        /// With the default of −999, no entry is marked as current unless a track actually uses
        /// that key.
        /// </summary>
        public void ShowAudioTracks(Dictionary<int, string> tracks, int currentTrackId = -999)
        {
            ShowSelectionMenu(App.GetResourceString("str_audio_tracks"), tracks, isAudio: true, currentTrackId);
        }

        public void ShowSubtitles(Dictionary<int, string> tracks, int currentTrackId = -999)
        {
            ShowSelectionMenu(App.GetResourceString("str_subtitles"), tracks, isAudio: false, currentTrackId);
        }

        /// <summary>
        /// Rebuilds the list from scratch on every call; each item stores its track id in Tag for
        /// TrackItem_Selected.
        /// </summary>
        private void ShowSelectionMenu(string title, Dictionary<int, string> tracks, bool isAudio, int currentTrackId)
        {
            SelectionTitle.Text = title;
            _isAudioSelection = isAudio;
            TrackList.Items.Clear();

            foreach (var track in tracks)
            {
                bool isCurrent = (track.Key == currentTrackId);
                // The padding for entries that are not current roughly matches the width of the
                // checkmark prefix, so all names line up.
                string prefix = isCurrent ? "✓  " : "     ";
                string text = prefix + track.Value;
     
                var item = new ListBoxItem 
                { 
                    Content = text, 
                    Tag = track.Key,
                    IsSelected = isCurrent,
                    FontWeight = isCurrent ? FontWeights.Bold : FontWeights.Normal
                };
                
                // The Selected handler is attached after the initializer has set IsSelected, so
                // marking the current track while building the list does not report it as a new
                // choice.
                item.Selected += TrackItem_Selected;
                TrackList.Items.Add(item);
            }

            SelectionOverlay.Visibility = Visibility.Visible;
            // This flag keeps the controls from auto-hiding and disables double-click fullscreen
            // until the menu closes.
            _isSelectionMode = true;
            // Forcing layout gives SelectionContentBorder a real size right away for
            // IsMouseOverInteractiveArea.
            UpdateLayout();
        }

        private void TrackItem_Selected(object sender, RoutedEventArgs e)
        {
            // Sends the id to whichever event matches the open menu, then closes the menu.
            if (sender is ListBoxItem item && item.Tag is int id)
            {
                if (_isAudioSelection)
                    OnAudioTrackSelect?.Invoke(id);
                else
                    OnSubtitleSelect?.Invoke(id);

                CloseSelection_PreviewMouseDown(null, null);
            }
        }

        /// <summary>
        /// The nullable argument lets internal callers close the menu by passing null.
        /// </summary>
        private void CloseSelection_PreviewMouseDown(object sender, MouseButtonEventArgs? e)
        {
            if (e != null) e.Handled = true;
            SelectionOverlay.Visibility = Visibility.Collapsed;
            _isSelectionMode = false;
        }
        
        private void SelectionOverlay_MouseDown(object sender, MouseButtonEventArgs e)
        {
             // Outside click - close
             e.Handled = true; // Prevent buttons behind from working
             // Only a click on the backdrop itself closes the menu; clicks inside the menu content
             // have a different OriginalSource.
             if (e.OriginalSource == SelectionOverlay) CloseSelection_PreviewMouseDown(null, null);
        }

        private void ToggleAspectRatio_PreviewMouseDown(object sender, MouseButtonEventArgs e)
        {
            e.Handled = true;
            OnMouseActivity?.Invoke();
            // Restarts the countdown so the panel stays visible while the user cycles through
            // ratios.
            ResetHideTimer(); // Keep panel visible
            OnCycleAspectRatio?.Invoke();
        }

        /// <summary>
        /// Shows the ratio name for two seconds; repeated calls keep it up until two seconds after
        /// the last one.
        /// </summary>
        public void ShowAspectRatioToast(string ratioName)
        {
            if (AspectRatioToastText == null || AspectRatioToast == null) return;

            AspectRatioToastText.Text = ratioName;
            AspectRatioToast.Visibility = Visibility.Visible;
            
            // Reset timer if exists to restart 2s countdown
            if (_aspectRatioToastTimer == null)
            {
                _aspectRatioToastTimer = new DispatcherTimer();
                _aspectRatioToastTimer.Interval = TimeSpan.FromSeconds(2);
                _aspectRatioToastTimer.Tick += (s, args) => 
                {
                    AspectRatioToast.Visibility = Visibility.Collapsed;
                    _aspectRatioToastTimer.Stop();
                };
            }
            
            // Stop followed by Start restarts the full two-second interval.
            _aspectRatioToastTimer.Stop();
            _aspectRatioToastTimer.Start();
        }

        /// <summary>
        /// Acts as a toggle: it closes an open panel, otherwise it asks the host for data.
        /// </summary>
        private void ToggleMediaInfo_PreviewMouseDown(object sender, MouseButtonEventArgs e)
        {
            e.Handled = true;
            OnMouseActivity?.Invoke();
            ResetHideTimer();
            
            if (_isMediaInfoMode)
            {
                CloseMediaInfo_PreviewMouseDown(null, null);
            }
            else
            {
                // Request media info - PlayerWindow will call ShowMediaInfo with data
                OnRequestMediaInfo?.Invoke();
            }
        }

        // Same behavior as the media info button
        private void InlineMediaInfo_PreviewMouseDown(object sender, MouseButtonEventArgs e)
        {
            e.Handled = true;
            OnMouseActivity?.Invoke();
            ResetHideTimer();

            if (_isMediaInfoMode)
            {
                CloseMediaInfo_PreviewMouseDown(null, null);
            }
            else
            {
                OnRequestMediaInfo?.Invoke();
            }
        }

        /// <summary>
        /// Rebuilds the rows on each call: each one pairs a grey label with a white value, and a
        /// null value shows as "-".
        /// </summary>
        public void ShowMediaInfo(List<KeyValuePair<string, string>> infoItems)
        {
            if (MediaInfoPanel == null) return;

            MediaInfoPanel.Children.Clear();

            foreach (var item in infoItems)
            {
                var panel = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 4, 0, 4) };
                
                var keyBlock = new TextBlock 
                { 
                    Text = item.Key + ": ", 
                    Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#888888")),
                    FontSize = 13,
                    FontWeight = FontWeights.SemiBold,
                    MinWidth = 120
                };
                
                var valueBlock = new TextBlock 
                { 
                    Text = item.Value ?? "-", 
                    Foreground = Brushes.White,
                    FontSize = 13,
                    TextWrapping = TextWrapping.Wrap
                };

                panel.Children.Add(keyBlock);
                panel.Children.Add(valueBlock);
                MediaInfoPanel.Children.Add(panel);
            }

            MediaInfoOverlay.Visibility = Visibility.Visible;
            // This flag keeps the controls from auto-hiding until the panel is closed.
            _isMediaInfoMode = true;
        }
        
        // Inline Media Info Updates
        public void UpdateInlineMediaInfo(string line1, string? line2 = null, string? line3 = null)
        {
            // A null or empty first line hides the inline panel instead of showing an empty one.
            if (InlineMediaInfoPanel == null) return;
            
            // Show only if the first line has text
            if (!string.IsNullOrEmpty(line1))
            {
                InlineInfoLine1.Text = line1 ?? "";
                InlineMediaInfoPanel.Visibility = Visibility.Visible;
            }
            else
            {
                // Hide otherwise
                InlineMediaInfoPanel.Visibility = Visibility.Collapsed;
            }
        }

        public void HideInlineMediaInfo()
        {
            if (InlineMediaInfoPanel != null) 
                InlineMediaInfoPanel.Visibility = Visibility.Collapsed;
        }

        private void CloseMediaInfo_PreviewMouseDown(object sender, MouseButtonEventArgs? e)
        {
            if (e != null) e.Handled = true;
            // Clearing the flag lets the hide countdown fade the controls again.
            MediaInfoOverlay.Visibility = Visibility.Collapsed;
            _isMediaInfoMode = false;
        }

        private void MediaInfoOverlay_MouseDown(object sender, MouseButtonEventArgs e)
        {
            e.Handled = true;
            // Only a click on the backdrop closes the panel; clicks on the info rows are marked
            // handled but leave it open.
            if (e.OriginalSource == MediaInfoOverlay) CloseMediaInfo_PreviewMouseDown(null, null);
        }
    }
}
