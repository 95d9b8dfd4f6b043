/*
 * Plays one media item's file in a window and adjusts the shared music player while the video
 * runs. On load, if music is playing, the configured behaviour either pauses it or lowers its
 * volume, and RestoreMusic undoes that when the video ends or the window closes. A half-second
 * timer copies the playback position into the seek slider and time text. The _seekLock flag stops
 * those timer-driven slider updates from being treated as user seeks.
 */
using System;
using System.Windows;
using System.Windows.Threading;
using AdvancedMediaGallery.Models;
using AdvancedMediaGallery.Services;
using AdvancedMediaGallery.ViewModels;

namespace AdvancedMediaGallery.Views;

public partial class VideoPlayerWindow : Window
{
    /// <summary>
    /// Started on load and stopped on close; each tick calls UpdateTime.
    /// </summary>
    private readonly DispatcherTimer _timer = new() { Interval = TimeSpan.FromMilliseconds(500) };
    private readonly MediaItem _video;
    private readonly MainViewModel _vm;

    /// <summary>
    /// Captured on load; only the PauseMusic branch passes it on to RestoreAfterVideo.
    /// </summary>
    private bool _musicWasPlaying;
    /// <summary>
    /// Set only when music was playing at load, so RestoreMusic does nothing if no music was
    /// touched.
    /// </summary>
    private bool _musicAdjusted;
    /// <summary>
    /// True only while UpdateTime writes Seek.Value, so Seek_ValueChanged ignores that write
    /// instead of seeking.
    /// </summary>
    private bool _seekLock;

    public VideoPlayerWindow(MediaItem video, MainViewModel vm)
    {
        InitializeComponent();

        _video = video;
        _vm = vm;

        Loaded += VideoPlayerWindow_Loaded;
        Closed += VideoPlayerWindow_Closed;

        Video.MediaEnded += (_, _) => RestoreMusic();
        Video.MediaFailed += (_, e) =>
        {
            _vm.Logger.Log("Video playback failed.", e.ErrorException);
            OverlayDialog.Show(this, "This video could not be played.", "MelmeDor");
        };
        _timer.Tick += (_, _) => UpdateTime();
    }

    private void VideoPlayerWindow_Loaded(object sender, RoutedEventArgs e)
    {
        _musicWasPlaying = _vm.MusicPlayer.IsPlaying;

        if (_musicWasPlaying)
        {
            _musicAdjusted = true;
            if (_vm.Config.VideoMusicBehavior == VideoMusicBehavior.PauseMusic)
            {
                _vm.MusicPlayer.Pause();
            }

            if (_vm.Config.VideoMusicBehavior == VideoMusicBehavior.LowerMusicVolume)
            {
                _vm.MusicPlayer.LowerForVideo();
            }
        }

        Video.Source = new Uri(_video.FilePath);
        Video.Volume = Volume.Value;
        Video.Play();
        _timer.Start();
    }

    private void RestoreMusic()
    {
        // Music is restored once, at the video's end or when the window closes, whichever is first.
        if (!_musicAdjusted) return;
        _musicAdjusted = false;
        if (_vm.Config.VideoMusicBehavior == VideoMusicBehavior.LowerMusicVolume)
        {
            _vm.MusicPlayer.RestoreAfterVideo(false);
        }

        if (_vm.Config.VideoMusicBehavior == VideoMusicBehavior.PauseMusic)
        {
            _vm.MusicPlayer.RestoreAfterVideo(_musicWasPlaying);
        }
    }

    private void VideoPlayerWindow_Closed(object? sender, EventArgs e)
    {
        _timer.Stop();
        Video.Stop();
        RestoreMusic();
    }

    private void Play_Click(object sender, RoutedEventArgs e)
    {
        // The button caption is the play state, so the "Pause" caption must stay in step with
        // actual playback.
        if (PlayButton.Content?.ToString() == "Pause")
        {
            Video.Pause();
            PlayButton.Content = "Play";
        }
        else
        {
            Video.Play();
            PlayButton.Content = "Pause";
        }
    }

    private void Seek_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        // Only changes made while the mouse is captured on the slider, that is a user drag, move
        // the video.
        if (_seekLock || !Seek.IsMouseCaptureWithin)
        {
            return;
        }

        if (Video.NaturalDuration.HasTimeSpan)
        {
            // The slider holds a fraction of the duration: a value of 0.5 on a 120-second video
            // seeks to 60 seconds.
            Video.Position = TimeSpan.FromSeconds(Video.NaturalDuration.TimeSpan.TotalSeconds * Seek.Value);
        }
    }

    private void Volume_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        Video.Volume = e.NewValue;
    }

    private void Fullscreen_Click(object sender, RoutedEventArgs e)
    {
        WindowState = WindowState == WindowState.Maximized ? WindowState.Normal : WindowState.Maximized;
    }

    private void UpdateTime()
    {
        // The duration has no TimeSpan until the media has opened, so early ticks are skipped.
        if (!Video.NaturalDuration.HasTimeSpan)
        {
            return;
        }

        _seekLock = true;
        Seek.Value = Video.Position.TotalSeconds / Video.NaturalDuration.TimeSpan.TotalSeconds;
        _seekLock = false;
        // From one hour on, the hours are shown too.
        var format = Video.NaturalDuration.TimeSpan.TotalHours >= 1 ? @"h\:mm\:ss" : @"mm\:ss";
        // For example, 75 seconds into a 200-second video shows "01:15/03:20".
        TimeText.Text = $"{Video.Position.ToString(format)}/{Video.NaturalDuration.TimeSpan.ToString(format)}";
    }
}
