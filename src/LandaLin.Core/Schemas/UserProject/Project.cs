using System.ComponentModel;
using System.Xml;
using System.Xml.Serialization;

namespace LandaLin.Core.Schemas.UserProject
{
    /// <summary>
    /// A user project document as the clients write it (root element Project). The members the server reads are
    /// declared; every other element and attribute is kept as it came, so the document goes back to the clients whole.
    /// </summary>
    [XmlRoot("Project")]
    public class Project
    {
        public string id;
        public string name;
        public int type;
        public int style;

        /// <summary>
        /// The cover the project is made with (for books), when it says.
        /// </summary>
        public string cover;

        /// <summary>
        /// The version of the project document's format; 3 when the document does not say.
        /// </summary>
        [DefaultValue(3)]
        public int version = 3;

        /// <summary>
        /// For an ad: the server's id of the project the ad is made for (a yearbook, ...); 0 for other projects.
        /// </summary>
        [DefaultValue(0L)]
        public long parentProjectID;

        public ProjectImages images;
        public ProjectPages pages;

        [XmlAnyElement]
        public XmlElement[] Any;

        [XmlAnyAttribute]
        public XmlAttribute[] AnyAttr;
    }

    public class ProjectImages
    {
        [XmlElement("image")]
        public ProjectImagesImage[] image;
    }

    public class ProjectImagesImage
    {
        public string id;
        public bool isServerResource;

        [XmlAnyElement]
        public XmlElement[] Any;
    }

    public class ProjectPages
    {
        [XmlElement("page")]
        public ProjectPagesPage[] page;
    }

    public class ProjectPagesPage
    {
        public string id;

        [XmlAnyElement]
        public XmlElement[] Any;
    }
}
