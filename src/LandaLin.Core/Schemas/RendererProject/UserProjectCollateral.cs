using System.Xml.Serialization;

namespace LandaLin.Core.Schemas.RendererProject
{
    /// <summary>
    /// What the renderer makes of a shared project: its pages, one image file a page, in the share's preview folder.
    /// </summary>
    public class UserProjectCollateral
    {
        public int numPages;
        public string title;
        public string style;
        public string subtype;
        public string cover;
        public string theme;
        public double ratio;
        [XmlIgnore] public bool ratioSpecified;
        public UserProjectCollateralItems items;
    }

    public class UserProjectCollateralItems
    {
        [XmlElement("filename")] public string[] filename;
    }
}
