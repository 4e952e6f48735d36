// Stand-in for UnityEngine.Video: a clip and a player that plays a clip or a URL.
namespace UnityEngine.Video
{
    public enum VideoSource
    {
        VideoClip = 0,
        Url = 1
    }

    public class VideoClip : Object
    {
    }

    public class VideoPlayer : Behaviour
    {
        public VideoClip clip { get; set; }

        public string url { get; set; }

        public VideoSource source { get; set; }
    }
}
