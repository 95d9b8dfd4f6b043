// Stand-in for LibVLCSharp.WPF.VideoView (package LibVLCSharp.WPF, not served here): a WPF element
// hosting a Windows Forms panel whose native window handle is given to the LibVLC MediaPlayer (Hwnd),
// so that LibVLC draws the video into it. Only the member the app uses (MediaPlayer) is provided.
using System.Windows.Forms.Integration;
using LibVLCSharp.Shared;

namespace LibVLCSharp.WPF;

public class VideoView : WindowsFormsHost
{
    private readonly System.Windows.Forms.Panel _surface = new() { BackColor = System.Drawing.Color.Black };
    private MediaPlayer? _mediaPlayer;

    public VideoView()
    {
        Child = _surface;
        // The panel gets its handle once the host is shown; a player set before then is bound here.
        _surface.HandleCreated += (_, _) => Bind();
    }

    /// <summary>
    /// The player drawing into this view; null detaches the previous player from the surface.
    /// </summary>
    public MediaPlayer? MediaPlayer
    {
        get => _mediaPlayer;
        set
        {
            if (ReferenceEquals(_mediaPlayer, value))
            {
                return;
            }

            if (_mediaPlayer != null)
            {
                _mediaPlayer.Hwnd = IntPtr.Zero;
            }

            _mediaPlayer = value;
            Bind();
        }
    }

    private void Bind()
    {
        if (_mediaPlayer != null && _surface.IsHandleCreated)
        {
            _mediaPlayer.Hwnd = _surface.Handle;
        }
    }
}
