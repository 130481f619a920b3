// Stand-in for the Windows Media Player COM interop (WMPLib), which can't be had here.
// It holds only the members the game calls: it plays nothing, keeps the URL it is given
// and always reports a stopped player.
namespace WMPLib
{
    public enum WMPPlayState
    {
        wmppsStopped,
        wmppsReady
    }

    public class WindowsMediaPlayer
    {
        public WindowsMediaPlayerControls controls { get; } = new WindowsMediaPlayerControls();

        public string URL { get; set; }

        public WMPPlayState playState => WMPPlayState.wmppsStopped;
    }

    public class WindowsMediaPlayerControls
    {
        public void play()
        {
        }

        public void stop()
        {
        }
    }
}
