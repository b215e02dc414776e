using System.Xml.Serialization;
using LandaLin.Core.Schemas.UserProject;

namespace LandaLin.Core.Schemas.RendererJob
{
    /// <summary>
    /// A render job for the render farm: the ordered item and the project document to render with its images.
    /// </summary>
    public class RendererJob
    {
        public int jobID;
        public string orderNumber;
        public int orderLine;
        public string status;
        public string server;
        public RendererJobOrder order;
    }

    public class RendererJobOrder
    {
        public string projectClientID;
        public string userID;
        public long sharedVersion;
        public string sku;
        public string description;
        public int quantity;
        public int pageCount;
        [XmlArrayItem("image")] public RendererJobOrderImage[] images;
        public Project project;
    }

    /// <summary>
    /// An image of the project: the user's, at its object store key, or one of the server's resources.
    /// </summary>
    public class RendererJobOrderImage
    {
        public string id;
        public bool isServerResource;
        public string path;
    }
}
