using System.Xml.Serialization;

namespace LandaLin.Core.Schemas.Backgrounds
{
    /// <summary>
    /// Backgrounds by navigation element: &lt;BackgroundsNavigation&gt;&lt;backgrounds&gt;&lt;navElement&gt;&lt;background&gt;...
    /// </summary>
    public class BackgroundsNavigation
    {
        [XmlArrayItem("navElement")] public BackgroundsNavigationNavElement[] backgrounds;
    }

    public class BackgroundsNavigationNavElement
    {
        [XmlElement("background")] public b_background[] background;
    }

    /// <summary>
    /// A background and the URLs of its renditions.
    /// </summary>
    public class b_background
    {
        public string id;
        public string name;
        public string thumbnail;
        public string lowres;
        public string highres;
    }
}
