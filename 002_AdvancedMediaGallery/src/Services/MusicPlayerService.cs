/*
 * Plays music from a queue of MediaItems through one WPF MediaPlayer, with _index pointing at the
 * current entry or -1 for none. End and failure events move along the queue through Next, and a
 * 500 ms dispatcher timer raises StateChanged so listeners can refresh position and state. Video
 * playback lowers the volume with LowerForVideo and restores it with RestoreAfterVideo, which
 * share the saved volume.
 */
using System.Windows.Media;
using AdvancedMediaGallery.Models;

namespace AdvancedMediaGallery.Services;

public sealed class MusicPlayerService
{
    private readonly MediaPlayer _player = new();
    private readonly System.Windows.Threading.DispatcherTimer _timer = new() { Interval = TimeSpan.FromMilliseconds(500) };
    private readonly ErrorLogger _logger;
    private List<MediaItem> _queue = new();
    private int _index = -1;
    private int _failuresInRow;
    public event Action? StateChanged;
    /// <summary>
    /// An index of -1 or any index outside the queue yields null.
    /// </summary>
    public MediaItem? CurrentTrack => _index >= 0 && _index < _queue.Count ? _queue[_index] : null;
    public bool IsPlaying { get; private set; }
    public bool Shuffle { get; set; }
    public bool Repeat { get; set; }
    public double Volume { get => _player.Volume; set { _player.Volume = Math.Clamp(value, 0, 1); StateChanged?.Invoke(); } }
    public bool IsMuted { get => _player.IsMuted; set { _player.IsMuted = value; StateChanged?.Invoke(); } }
    public TimeSpan Position { get => _player.Position; set => _player.Position = value; }
    /// <summary>
    /// Null while the length is unknown, such as before a file has opened.
    /// </summary>
    public TimeSpan? Duration => _player.NaturalDuration.HasTimeSpan ? _player.NaturalDuration.TimeSpan : null;

    public MusicPlayerService(ErrorLogger logger)
    {
        _logger = logger;
        // Both ending and failure advance and play the next track; after as many failures in a row
        // as the queue holds, playback stops instead of cycling through unplayable files.
        _player.MediaEnded += (_, _) => Next(true);
        _player.MediaOpened += (_, _) => _failuresInRow = 0;
        // With three queued tracks, two failures in a row advance twice and the third resets the
        // counter and stops; a queue of one stops on its first failure.
        _player.MediaFailed += (_, e) => { _logger.Log("Music playback failed.", e.ErrorException); if (++_failuresInRow < _queue.Count) Next(true); else { _failuresInRow = 0; Stop(); } };
        _timer.Tick += (_, _) => StateChanged?.Invoke();
        _timer.Start();
        // Goes through the setter, so the value is clamped and StateChanged fires.
        Volume = 0.8;
    }
    public void SetQueue(IEnumerable<MediaItem> tracks, MediaItem? start = null)
    {
        // With no start, the current track keeps its place.
        start ??= CurrentTrack;
        _queue = tracks.Where(t => t.MediaType == MediaType.Music).ToList();
        // If start is not in the filtered queue, _index becomes -1 and CurrentTrack turns null.
        // The player is not reopened here.
        _index = start == null ? (_queue.Count > 0 ? 0 : -1) : _queue.FindIndex(t => t.FilePath == start.FilePath);
    }
    /// <summary>
    /// Opens the track without playing it. A track missing from the queue is inserted at the front,
    /// shifting the rest, so the next Next call moves on to the former first track.
    /// </summary>
    public void Load(MediaItem track, IEnumerable<MediaItem>? tracks = null)
    {
        try
        {
            if (tracks != null) SetQueue(tracks, track);
            var i = _queue.FindIndex(t => t.FilePath == track.FilePath);
            if (i < 0) { _queue.Insert(0, track); i = 0; }
            _index = i;
            _player.Open(new Uri(track.FilePath));
            IsPlaying = false;
            StateChanged?.Invoke();
        }
        catch (Exception ex) { _logger.Log("Unable to load music.", ex); }
    }
    public void Play(MediaItem? track = null)
    {
        try
        {
            if (track != null)
            {
                var i = _queue.FindIndex(t => t.FilePath == track.FilePath);
                if (i < 0) { _queue.Insert(0, track); i = 0; }
                _index = i;
                _player.Open(new Uri(track.FilePath));
            }
            else if (CurrentTrack != null && _player.Source == null) _player.Open(new Uri(CurrentTrack.FilePath));
            _player.Play();
            IsPlaying = true;
            StateChanged?.Invoke();
        }
        catch (Exception ex) { _logger.Log("Unable to play music.", ex); }
    }
    public void Pause() { _player.Pause(); IsPlaying = false; StateChanged?.Invoke(); }
    public void Stop() { _player.Stop(); IsPlaying = false; StateChanged?.Invoke(); }
    public void Toggle() { if (IsPlaying) Pause(); else Play(); }
    public void Next(bool play = true)
    {
        if (_queue.Count == 0) return;
        // Shuffle may pick the same index again; the queue wraps only with Repeat, otherwise
        // playback stops after the last track.
        if (Shuffle) _index = Random.Shared.Next(_queue.Count);
        else if (Repeat || _index + 1 < _queue.Count) _index = (_index + 1) % _queue.Count;
        else { Stop(); return; }
        _player.Open(new Uri(CurrentTrack!.FilePath));
        if (play) Play(); else { IsPlaying = false; StateChanged?.Invoke(); }
    }
    public void Previous(bool play = true)
    {
        if (_queue.Count == 0) return;
        // Previous always wraps and ignores Shuffle and Repeat, so index 0 moves to the last
        // track.
        _index = (_index - 1 + _queue.Count) % _queue.Count;
        _player.Open(new Uri(CurrentTrack!.FilePath));
        if (play) Play(); else { IsPlaying = false; StateChanged?.Invoke(); }
    }
    /// <summary>
    /// Only lowers: a volume already below 0.18 is kept. The earlier volume is saved for
    /// RestoreAfterVideo.
    /// </summary>
    public void LowerForVideo() { _savedVolume = Volume; Volume = Math.Min(Volume, 0.18); }
    /// <summary>
    /// Resumes only when asked and a current track exists; Play with no argument continues the
    /// loaded track.
    /// </summary>
    public void RestoreAfterVideo(bool resumeIfPaused) { Volume = _savedVolume; if (resumeIfPaused && CurrentTrack != null) Play(); }
    private double _savedVolume = 0.8;
}
