/*
 * Plays a live channel, a catch-up programme, a movie or an episode through LibVLC into the
 * VideoPanel's window handle. The controls live in a separate OSD overlay window owned by this
 * one: Window_Loaded wires its events to the methods here, and the player's events come back
 * through Ui onto the window's thread. PlayCurrent builds the address and options for the current
 * item and swaps in a new Media. Step and the channel sidebar change the current item and call it
 * again. A one-second timer updates the progress bar, and every tenth tick saves the position for
 * movies and episodes; stepping episodes and closing also save it. Closing sets _closed so queued
 * player events are dropped, then stops and disposes the player.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using LibVLCSharp.Shared;
using LibVLCSharp.Shared.Structures;
using nordaria.Models;
using nordaria.Services;

namespace nordaria.Views
{
    /// <summary>
    /// The player. Pages open it with ShowDialog; positions are in milliseconds.
    /// </summary>
    public partial class PlayerWindow : Window
    {
        // The aspect ratios the OSD button cycles through, as AppSettings.VlcAspectRatio stores them,
        // and their names as the settings page shows them.
        private static readonly string[] AspectRatios = { "Default", "16:9", "4:3", "Fill" };
        /// <summary>
        /// Same order as AspectRatios, so _aspect indexes both.
        /// </summary>
        private static readonly string[] AspectRatioNames = { "Best fit", "16:9", "4:3", "Fill" };

        /// <summary>
        /// Static, so it is shared by every player window: it is created on the first successful
        /// load and reused, and this class never disposes it.
        /// </summary>
        private static LibVLC? _libVLC;
        private MediaPlayer? _player;
        private Media? _media;
        private OSDOverlayWindow _osd;
        private readonly DispatcherTimer _timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
        /// <summary>
        /// Counts timer ticks; every tenth one saves progress, so about every ten seconds.
        /// </summary>
        private int _ticks;
        /// <summary>
        /// _closed makes queued callbacks do nothing. _audioChosen and _spuChosen record that a
        /// track decision is made for the current media, by the menu or by ChooseTrack. PlayCurrent
        /// resets them.
        /// </summary>
        private bool _closed, _muted, _fullscreen, _audioChosen, _spuChosen;
        private WindowState _stateBeforeFullscreen;
        /// <summary>
        /// Index into AspectRatios and AspectRatioNames.
        /// </summary>
        private int _aspect;
        /// <summary>
        /// Shown as the window title once the Playing event arrives. Until then the title shows the
        /// loading text.
        /// </summary>
        private string _title = "";

        // What plays: a live channel (with its list), a catch-up programme, a movie or an episode.
        private LiveStream? _channel;
        /// <summary>
        /// Set only by the live constructor, so IsLive is true only there; a catch-up programme is
        /// not live.
        /// </summary>
        private readonly List<LiveStream>? _channels;
        private readonly EPGItem? _programme;
        private readonly VodStream? _movie;
        private readonly string? _containerExtension;
        private readonly SeriesStream? _series;
        private SeriesEpisode? _episode;
        private readonly List<SeriesEpisode>? _episodes;
        /// <summary>
        /// Milliseconds. PlayCurrent uses it once and then zeroes it.
        /// </summary>
        private long _startPosition;

        /// <summary>A live channel, with the list it was chosen from for previous, next and the sidebar.</summary>
        public PlayerWindow(LiveStream channel, List<LiveStream> channels)
        {
            InitializeComponent();
            // A one-item list when none is given, so Step's modulo never divides by zero.
            _channels = channels != null && channels.Count > 0 ? channels : new List<LiveStream> { channel };
            // Uses the list's own object with the same StreamId, so IndexOf in Step and the
            // sidebar's SelectedItem refer to it. Falls back to the passed object.
            _channel = _channels.FirstOrDefault(c => c.StreamId == channel.StreamId) ?? channel;
        }

        /// <summary>A past programme of a channel with archive, through the catch-up (timeshift) address.</summary>
        public PlayerWindow(LiveStream channel, EPGItem programme)
        {
            // No channel list: IsLive is false, so previous, next and the sidebar do nothing for
            // catch-up.
            InitializeComponent();
            _channel = channel;
            _programme = programme;
        }

        /// <summary>A movie, from startPosition.</summary>
        public PlayerWindow(VodStream movie, string? containerExtension, long startPosition = 0)
        {
            // Neither _channels nor _episodes is set, so Step does nothing for a movie.
            InitializeComponent();
            _movie = movie;
            _containerExtension = containerExtension;
            _startPosition = startPosition;
        }

        /// <summary>An episode, with its season's episodes for previous and next, from startPosition.</summary>
        public PlayerWindow(SeriesStream series, SeriesEpisode episode, List<SeriesEpisode> seasonEpisodes, long startPosition = 0)
        {
            InitializeComponent();
            _series = series;
            // Same fallback as the live list: an empty or null season still gives a one-item list.
            _episodes = seasonEpisodes != null && seasonEpisodes.Count > 0 ? seasonEpisodes : new List<SeriesEpisode> { episode };
            _episode = _episodes.FirstOrDefault(ep => ep.Id == episode.Id) ?? episode;
            _startPosition = startPosition;
        }

        private static string T(string key) => App.GetResourceString(key);

        private bool IsLive => _channels != null;

        // SeriesView cuts a series history name at its last " - E".
        private string EpisodeName => $"{_series!.Name} - E{_episode!.EpisodeNum}";

        /// <summary>
        /// Order matters: LibVLC, then the player, its events, the OSD and the settings, and
        /// PlayCurrent last, because it needs both _player and _osd.
        /// </summary>
        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            var s = ConfigService.Instance.Settings;
            if (_libVLC == null)
            {
                // Only attempted while no LibVLC exists. A failure here shows the error and closes
                // the window before anything else is created.
                try { Core.Initialize(); }
                catch
                {
                    ModernDialog.ShowError(T("str_vlc_lib_not_found"), T("str_error"), this);
                    Close();
                    return;
                }
            }
            try
            {
                _libVLC ??= new LibVLC();
                // Video renders into the panel's handle. With mouse and key input off, libvlc does
                // not handle input on the video itself.
                _player = new MediaPlayer(_libVLC) { Hwnd = VideoPanel.Handle, EnableMouseInput = false, EnableKeyInput = false };
            }
            catch (Exception ex)
            {
                ModernDialog.ShowError(string.Format(T("str_player_init_failed"), ex.Message), T("str_error"), this);
                Close();
                return;
            }

            // libvlc raises these on its own threads.
            _player.Playing += (o, a) => Ui(() => { _osd.HideLoading(); _osd.UpdatePlayPauseState(true); Title = _title; });
            _player.Paused += (o, a) => Ui(() => _osd.UpdatePlayPauseState(false));
            _player.Stopped += (o, a) => Ui(() => _osd.UpdatePlayPauseState(false));
            _player.EndReached += (o, a) => Ui(() => _osd.UpdatePlayPauseState(false));
            // Runs again for each track libvlc adds, so the language choice is retried as tracks
            // appear.
            _player.ESAdded += (o, a) => Ui(ApplyTrackSettings);
            _player.EncounteredError += (o, a) => Ui(() =>
            {
                _osd.HideLoading();
                _osd.UpdatePlayPauseState(false);
                ModernDialog.ShowError(string.Format(T("str_playing_error"), T("str_media_load_error")), T("str_error"), this);
            });

            // The handlers above use _osd only inside Ui callbacks. Those are queued on the
            // dispatcher and run after this method finishes, when _osd is already set.
            _osd = new OSDOverlayWindow { Owner = this };
            _osd.MediaInfoTitle.Text = T("str_media_info");
            // A catch-up programme gets the movie controls (seekable), but the archive label.
            _osd.SetPlayerMode(_movie != null || _programme != null ? OSDOverlayWindow.PlayerMode.Movie
                : _series != null ? OSDOverlayWindow.PlayerMode.Series : OSDOverlayWindow.PlayerMode.Live);
            _osd.SetContentType(T(_movie != null ? "str_movie_label" : _series != null ? "str_series_label" : _programme != null ? "str_archive" : "str_live"));
            _osd.OnPlayPause += PlayPause;
            _osd.OnPreviousChannel += () => Step(-1);
            _osd.OnNextChannel += () => Step(1);
            // Toggles only for live. Otherwise it always collapses.
            _osd.OnToggleSidebar += () => ChannelList.Visibility = IsLive && ChannelList.Visibility != Visibility.Visible ? Visibility.Visible : Visibility.Collapsed;
            _osd.OnToggleFullscreen += ToggleFullscreen;
            _osd.OnToggleMute += () => { _muted = !_muted; _player.Mute = _muted; _osd.UpdateMuteState(_muted); };
            _osd.OnVolumeChange += v => _player.Volume = v;
            // f is LibVLC's position fraction from 0 to 1. It is ignored when the stream can't
            // seek.
            _osd.OnSeek += f => { if (_player.IsSeekable) _player.Position = f; };
            _osd.OnShowAudioMenu += () => _osd.ShowAudioTracks(Tracks(_player.AudioTrackDescription), _player.AudioTrack);
            _osd.OnShowSubtitleMenu += () => _osd.ShowSubtitles(Tracks(_player.SpuDescription), _player.Spu);
            // A menu choice sets the flag, so ApplyTrackSettings no longer overrides it for this
            // media.
            _osd.OnAudioTrackSelect += id => { _audioChosen = true; _player.SetAudioTrack(id); };
            _osd.OnSubtitleSelect += id => { _spuChosen = true; _player.SetSpu(id); };
            _osd.OnCycleAspectRatio += () =>
            {
                // Wraps: from "Fill" (3), (3 + 1) % 4 gives 0, "Default".
                _aspect = (_aspect + 1) % AspectRatios.Length;
                ApplyAspectRatio();
                _osd.ShowAspectRatioToast(AspectRatioNames[_aspect]);
            };
            _osd.OnRequestMediaInfo += ShowMediaInfo;
            _osd.OnEscapePressed += Escape;
            _osd.OnClose += Close;
            _osd.OnControlsHiding += () => _osd.Cursor = Cursors.None;
            _osd.OnMouseActivity += () => _osd.Cursor = null;

            UpdateOsdPosition();
            _osd.Show();
            _player.Volume = s.VlcDefaultVolume;
            _osd.UpdateVolume(s.VlcDefaultVolume);
            // IndexOf returns -1 for an unknown stored value, and Math.Max turns that into 0
            // (Default).
            _aspect = Math.Max(0, Array.IndexOf(AspectRatios, s.VlcAspectRatio));
            ApplyAspectRatio();

            if (IsLive)
            {
                ChannelList.ItemsSource = _channels;
                // This raises ChannelList_SelectionChanged, but the item equals _channel, so it
                // doesn't start a second play.
                ChannelList.SelectedItem = _channel;
            }
            _timer.Tick += Timer_Tick;
            _timer.Start();
            PlayCurrent();
        }

        // Runs an action for a libvlc event on the window's thread, unless the window has closed.
        private void Ui(Action action) => Dispatcher.InvokeAsync(() => { if (!_closed) action(); });

        /// <summary>
        /// Builds the address, title and icon for whichever item is set. Movie, series and
        /// programme are checked before live, then media options come from the settings.
        /// </summary>
        private void PlayCurrent()
        {
            var api = ApiService.Instance;
            string url, icon;
            if (_movie != null)
            {
                url = api.GetMovieUrl(_movie.StreamId, _containerExtension);
                _title = _movie.Name;
                icon = _movie.StreamIcon;
            }
            else if (_series != null)
            {
                url = api.GetEpisodeUrl(_episode!.Id, _episode.ContainerExtension);
                _title = string.IsNullOrEmpty(_episode.Title) ? EpisodeName : $"{EpisodeName} {_episode.Title}";
                icon = _series.Cover;
            }
            else if (_programme != null)
            {
                // Duration in whole minutes, rounded up: 20:00 to 21:30:30 is 90.5 minutes, so 91.
                url = api.GetCatchupUrl(_channel!.StreamId, _programme.StartTime, (int)Math.Ceiling((_programme.EndTime - _programme.StartTime).TotalMinutes));
                _title = $"{_channel.Name} - {_programme.Title}";
                icon = _channel.StreamIcon;
            }
            else
            {
                url = api.GetLiveStreamUrl(_channel!.StreamId);
                _title = _channel.Name;
                icon = _channel.StreamIcon;
            }

            // Movies and episodes have no channel, so the number is empty.
            _osd.UpdateChannelInfo(_title, _channel?.Num ?? "", icon);
            _osd.UpdateProgress(0, 0);
            _osd.ShowLoading();
            Title = T("str_stream_loading");

            var s = ConfigService.Instance.Settings;
            // libvlc reads network-caching in milliseconds. avcodec-hw selects hardware or
            // software decoding.
            var options = new List<string>
            {
                $":network-caching={s.VlcNetworkCaching}",
                s.VlcHardwareDecoding ? ":avcodec-hw=any" : ":avcodec-hw=none"
            };
            // Keeps libvlc from loading subtitle files found next to the media.
            if (!s.VlcSubtitlesEnabled) options.Add(":no-sub-autodetect-file");
            // Seconds, formatted with the invariant culture so the decimal point is a dot: 95500
            // ms becomes "95.5".
            if (_startPosition > 0) options.Add(":start-time=" + (_startPosition / 1000.0).ToString(CultureInfo.InvariantCulture));
            // Zeroed so a later replay or step starts from the beginning.
            _startPosition = 0;
            _audioChosen = _spuChosen = false;

            // The old Media is disposed only after the player has been given the new one.
            var old = _media;
            _media = new Media(_libVLC!, url, FromType.FromLocation, options.ToArray());
            _player!.Play(_media);
            old?.Dispose();
        }

        // Subtitles off, or with automatic selection the preferred languages, once the media's
        // tracks are known (libvlc reports each track as it finds it); a choice made from the menu stays.
        private void ApplyTrackSettings()
        {
            var s = ConfigService.Instance.Settings;
            // Retried on each new track until ChooseTrack returns true. That happens when a track
            // matches or when no language is set.
            if (!_audioChosen && s.AutoSelectAudioSubtitleEnabled)
                _audioChosen = ChooseTrack(TrackType.Audio, _player!.AudioTrackDescription, s.PreferredAudioLanguage, id => _player.SetAudioTrack(id));
            if (_spuChosen) return;
            if (!s.VlcSubtitlesEnabled)
            {
                // Subtitles are disabled, so any track libvlc turns on is switched off. This
                // repeats on each new track, because _spuChosen stays false.
                if (_player!.Spu != -1) _player.SetSpu(-1);
            }
            else if (s.AutoSelectAudioSubtitleEnabled)
                _spuChosen = ChooseTrack(TrackType.Text, _player!.SpuDescription, s.PreferredSubtitleLanguage, id => _player.SetSpu(id));
        }

        // Picks the first track in the language (a three-letter code from the settings); false while none fits.
        private bool ChooseTrack(TrackType type, TrackDescription[] tracks, string language, Func<int, bool> select)
        {
            // No preference counts as decided, which stops further attempts.
            if (string.IsNullOrEmpty(language) || language == "off") return true;
            // The neutral culture for the three-letter code supplies the two-letter code and the
            // English name for the other two tests.
            var culture = CultureInfo.GetCultures(CultureTypes.NeutralCultures).FirstOrDefault(c => c.ThreeLetterISOLanguageName == language);
            var mediaTracks = _media?.Tracks ?? Array.Empty<MediaTrack>();
            foreach (var track in tracks)
            {
                // The language tag comes from the Media's track list, matched by type and id, and
                // is lowercased.
                var code = mediaTracks.FirstOrDefault(t => t.TrackType == type && t.Id == track.Id).Language?.ToLowerInvariant();
                // A track matches if its tag equals the setting ("eng"), equals the culture's
                // two-letter code ("en"), or its name contains the English name ("English"). The
                // first match wins.
                if (code == language || (culture != null && (code == culture.TwoLetterISOLanguageName
                    || (track.Name ?? "").Contains(culture.EnglishName, StringComparison.OrdinalIgnoreCase))))
                    return select(track.Id);
            }
            // False leaves the flag unset, so the next ESAdded tries again.
            return false;
        }

        /// <summary>
        /// Id to display name for the OSD menus. With duplicate ids the first name is kept, and an
        /// unnamed track shows its id.
        /// </summary>
        private static Dictionary<int, string> Tracks(TrackDescription[] tracks) =>
            tracks.GroupBy(t => t.Id).ToDictionary(g => g.Key, g => g.First().Name ?? g.Key.ToString());

        private void PlayPause()
        {
            // Playing: pause, or stop when the stream can't pause. Paused: resume. Any other state
            // (stopped, ended, error): rebuild the media through PlayCurrent, from the start.
            if (_player!.IsPlaying)
            {
                if (_player.CanPause) _player.SetPause(true);
                else _player.Stop();
            }
            else if (_player.State == VLCState.Paused) _player.SetPause(false);
            else PlayCurrent();
        }

        // Previous or next: the channel list (wrapping round) or the season's episodes.
        private void Step(int delta)
        {
            if (IsLive)
            {
                // Wraps both ways. With 5 channels, index 4 + 1 gives (4 + 1 + 5) % 5 = 0, and
                // index 0 - 1 gives 4. Adding Count keeps the left side non-negative, since C#'s %
                // keeps the sign.
                int i = (_channels!.IndexOf(_channel!) + delta + _channels.Count) % _channels.Count;
                _channel = _channels[i];
                // The handler this raises sees channel == _channel and doesn't play again.
                ChannelList.SelectedItem = _channel;
                ChannelList.ScrollIntoView(_channel);
                PlayCurrent();
            }
            else if (_episodes != null)
            {
                int i = _episodes.IndexOf(_episode!) + delta;
                // Episodes don't wrap: at the first or last episode nothing happens.
                if (i < 0 || i >= _episodes.Count) return;
                // Saved before _episode changes, because SaveProgress stores under the current
                // episode's id.
                SaveProgress();
                _episode = _episodes[i];
                PlayCurrent();
            }
        }

        private void ChannelList_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // _player is null before load and after closing.
            if (_player != null && ChannelList.SelectedItem is LiveStream channel && channel != _channel)
            {
                _channel = channel;
                PlayCurrent();
            }
        }

        private void ApplyAspectRatio()
        {
            if (_player == null) return;
            // Fill stretches the picture to the video area's own ratio.
            _player.AspectRatio = AspectRatios[_aspect] switch
            {
                "16:9" or "4:3" => AspectRatios[_aspect],
                "Fill" when VideoHost.ActualWidth > 0 && VideoHost.ActualHeight > 0 => $"{(int)VideoHost.ActualWidth}:{(int)VideoHost.ActualHeight}",
                _ => null
            };
        }

        private void ShowMediaInfo()
        {
            var tracks = _media?.Tracks ?? Array.Empty<MediaTrack>();
            var video = tracks.Where(t => t.TrackType == TrackType.Video).ToList();
            // Sorting by "is current" descending puts the selected audio track first, so its codec
            // and channels are the ones shown.
            var audio = tracks.Where(t => t.TrackType == TrackType.Audio).OrderByDescending(t => t.Id == _player!.AudioTrack).ToList();
            string Codec(List<MediaTrack> list, TrackType type) => list.Count > 0 ? _media!.CodecDescription(type, list[0].Codec) : T("str_unknown");
            _osd.ShowMediaInfo(new List<KeyValuePair<string, string>>
            {
                new(T("str_resolution"), video.Count > 0 ? $"{video[0].Data.Video.Width}x{video[0].Data.Video.Height}" : T("str_unknown")),
                new(T("str_video_codec"), Codec(video, TrackType.Video)),
                new(T("str_audio_codec"), Codec(audio, TrackType.Audio)),
                new(T("str_audio_channels"), audio.Count > 0 ? audio[0].Data.Audio.Channels.ToString() : T("str_unknown")),
                new(T("str_duration"), _player!.Length > 0 ? TimeSpan.FromMilliseconds(_player.Length).ToString(@"hh\:mm\:ss") : T("str_live"))
            });
        }

        private void Timer_Tick(object? sender, EventArgs e)
        {
            if (_player == null) return;
            // Live has no progress bar. Negative time or length values are shown as 0.
            if (!IsLive) _osd.UpdateProgress(Math.Max(0, _player.Time), Math.Max(0, _player.Length));
            if (++_ticks % 10 == 0) SaveProgress();
        }

        // Movies and episodes: the position for the dashboard's recently watched, the history and resuming.
        private void SaveProgress()
        {
            // Only movies and episodes are saved. Nothing is saved while loading, after stopping,
            // or when time or length isn't positive.
            if (_player == null || (_movie == null && _series == null)) return;
            if (_player.State != VLCState.Playing && _player.State != VLCState.Paused) return;
            long position = _player.Time, duration = _player.Length;
            if (position <= 0 || duration <= 0) return;
            // Fire-and-forget. The episode is stored under its own id with the series cover,
            // category and series id.
            if (_movie != null)
                _ = DatabaseService.Instance.SavePlaybackProgressAsync("movie", _movie.StreamId, _movie.Name, _movie.StreamIcon, position, duration, _movie.CategoryId);
            else
                _ = DatabaseService.Instance.SavePlaybackProgressAsync("series", _episode!.Id, EpisodeName, _series!.Cover, position, duration, _series.CategoryId, _series.SeriesId);
        }

        private void ToggleFullscreen()
        {
            _fullscreen = !_fullscreen;
            if (_fullscreen)
            {
                // Remembers the state to restore when leaving fullscreen.
                _stateBeforeFullscreen = WindowState;
                WindowStyle = WindowStyle.None;
                // Going through Normal lets the borderless maximized window cover the taskbar.
                WindowState = WindowState.Normal;
                WindowState = WindowState.Maximized;
            }
            else
            {
                WindowStyle = WindowStyle.SingleBorderWindow;
                WindowState = _stateBeforeFullscreen;
            }
        }

        private void Escape()
        {
            // Escape first leaves fullscreen, and only then closes.
            if (_fullscreen) ToggleFullscreen();
            else Close();
        }

        // The OSD never takes focus, so its keys arrive here.
        private void Window_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Escape) Escape();
            else if (e.Key == Key.Space && _player != null) PlayPause();
            else return;
            e.Handled = true;
        }

        private void Window_LayoutChanged(object? sender, EventArgs e)
        {
            UpdateOsdPosition();
            // Fill depends on the area's size, so it is recomputed whenever the layout changes.
            if (AspectRatios[_aspect] == "Fill") ApplyAspectRatio();
        }

        // Keeps the OSD window over the video area.
        private void UpdateOsdPosition()
        {
            // Without a presentation source (not shown yet or being torn down) there is no
            // transform, so the OSD is left where it is.
            if (_osd == null || PresentationSource.FromVisual(VideoHost) is not { CompositionTarget: { } target }) return;
            // PointToScreen returns device pixels. TransformFromDevice turns them into the
            // device-independent units the OSD window uses, e.g. 300 px at 150% scaling becomes
            // 200.
            var topLeft = target.TransformFromDevice.Transform(VideoHost.PointToScreen(new Point(0, 0)));
            _osd.UpdatePosition(topLeft.X, topLeft.Y, VideoHost.ActualWidth, VideoHost.ActualHeight);
        }

        protected override void OnClosing(CancelEventArgs e)
        {
            base.OnClosing(e);
            // Saved first, while the player still exists and has a position.
            SaveProgress();
            _closed = true;
            _timer.Stop();
            _osd?.Close();
            var player = _player;
            // _player is cleared before it is stopped and disposed, so the timer and sidebar
            // handlers see null and do nothing.
            _player = null;
            player?.Stop();
            player?.Dispose();
            _media?.Dispose();
        }
    }
}
