// Stand-in for the media-centre host's Microsoft.MediaCenter.UI.Image: it holds the address
// of the picture and draws nothing.
namespace Microsoft.MediaCenter.UI
{
    public class Image
    {
        public Image(string source)
        {
            Source = source;
        }

        public string Source { get; private set; }
    }
}
