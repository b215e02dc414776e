using System.Collections.Generic;
using System.Data.SqlClient;
using System.Globalization;
using System.Linq;
using System.Xml;
using LandaLin.Core.Helpers;

namespace LandaLin.Core.Objects
{
    /// <summary>
    /// The kinds of server image (DALVellevanImage), by what they are for.
    /// </summary>
    public enum VellevanImageType
    {
        CalendarPageBackground = 1,
        AlbumPageTileableBackground = 2,
        Bookpage8x8Background = 3,
        PreviewImage8x8 = 4,
        PreviewImage46x36 = 5,
        PreviewImageSquare = 6,
    }

    /// <summary>
    /// A design (theme) being made from a project: its pages register themselves, their wells and captions with them,
    /// and an image with the well it fills. Client types: 101 books, 102 cards, 103 card backers.
    /// </summary>
    public class ThemeProject
    {
        internal readonly List<ProjectPage> pages = new List<ProjectPage>();

        public string Name { get; set; }
        public string UserProjectClientID { get; set; }
        public int ClientTypeID { get; set; }
        public bool IsBacker { get; set; }
        public bool IsFixed { get; set; }
        public string DesignCategory { get; set; }
        public int? LayoutCategory { get; set; }
        public ProjectImage DesignPreview { get; set; }
        public ProjectFont DefaultFont { get; } = new ProjectFont();

        public bool IsBook { get { return ClientTypeID == 101; } }
        public bool IsCard { get { return ClientTypeID == 102; } }
        public bool IsBackerType { get { return ClientTypeID == 103; } }

        public IEnumerable<ProjectPage> Pages { get { return pages; } }
        public IEnumerable<ProjectCaption> Captions { get { return pages.SelectMany(p => p.captions); } }

        public IEnumerable<ProjectImage> BackgroundImages
        {
            get { return pages.Where(p => p.Background != null && p.Background.ImageAsset != null).Select(p => p.Background.ImageAsset); }
        }

        public IEnumerable<ProjectImage> WellImages
        {
            get { return pages.SelectMany(p => p.Wells).Where(w => w.ImageAsset != null).Select(w => w.ImageAsset); }
        }

        public IEnumerable<ProjectImage> Images { get { return BackgroundImages.Concat(WellImages).ToList(); } }
    }

    /// <summary>
    /// A design's default font; FontStyle is "Regular", "Bold", "Italic" or "Bold Italic".
    /// </summary>
    public class ProjectFont
    {
        public string FontFace { get; set; }
        public float FontSize { get; set; }
        public int FontColor { get; set; }
        public bool IsBold { get; set; }
        public bool IsItalic { get; set; }

        public string FontStyle
        {
            get { return IsBold && IsItalic ? "Bold Italic" : IsBold ? "Bold" : IsItalic ? "Italic" : "Regular"; }
        }
    }

    /// <summary>
    /// A page of a design: P pages, C custom cover pages.
    /// </summary>
    public class ProjectPage
    {
        private readonly List<PageWell> wells = new List<PageWell>();
        internal readonly List<ProjectCaption> captions = new List<ProjectCaption>();

        public ProjectPage(ThemeProject theme, char pageType, short pageIndex)
        {
            PageType = pageType;
            PageIndex = pageIndex;
            theme.pages.Add(this);
        }

        public char PageType { get; }
        public short PageIndex { get; }
        public string LayoutID { get; set; }
        public bool IsRepeatable { get; set; }
        public BackgroundWell Background { get; internal set; }
        public IEnumerable<PageWell> Wells { get { return wells; } }

        /// <summary>
        /// The page's well of the index, made when it has none.
        /// </summary>
        public PageWell GetWell(byte wellIndex)
        {
            PageWell well = wells.FirstOrDefault(w => w.WellIndex == wellIndex);
            if (well == null)
            {
                well = new PageWell(this, wellIndex);
                wells.Add(well);
            }
            return well;
        }
    }

    /// <summary>
    /// A place on a page that holds an image.
    /// </summary>
    public abstract class ImageWell
    {
        protected ImageWell(ProjectPage page)
        {
            Page = page;
        }

        public ProjectPage Page { get; }
        public ProjectImage ImageAsset { get; internal set; }
    }

    /// <summary>
    /// A picture well, with its border ("color|thickness") if it has one.
    /// </summary>
    public class PageWell : ImageWell
    {
        internal PageWell(ProjectPage page, byte wellIndex) : base(page)
        {
            WellIndex = wellIndex;
        }

        public byte WellIndex { get; }
        public string Border { get; set; }
        public int BorderColor { get { return int.Parse(Border.Split('|')[0], CultureInfo.InvariantCulture); } }
        public int BorderThickness { get { return int.Parse(Border.Split('|')[1], CultureInfo.InvariantCulture); } }
    }

    /// <summary>
    /// A page's background.
    /// </summary>
    public class BackgroundWell : ImageWell
    {
        public BackgroundWell(ProjectPage page) : base(page)
        {
            page.Background = this;
        }
    }

    /// <summary>
    /// An image of a design, which fills the well it is given: a user's image until it is registered as a server image
    /// (IsServerAsset), or one of the design system's own (IsInMDS).
    /// </summary>
    public class ProjectImage
    {
        public ProjectImage(string guidString, string originalUrl, string imageName = null, string thumbnailUrl = null, ImageWell well = null)
        {
            GuidString = guidString;
            OriginalUrl = originalUrl;
            ImageName = imageName;
            ThumbnailUrl = thumbnailUrl;
            Well = well;
            if (well != null)
            {
                well.ImageAsset = this;
            }
        }

        public string GuidString { get; set; }
        public bool IsServerAsset { get; set; }
        public bool IsInMDS { get; set; }
        public string ImageName { get; set; }
        public string OriginalUrl { get; set; }
        public string WorkUrl { get; set; }
        public string ThumbnailUrl { get; set; }
        public ImageWell Well { get; }
        public string ImageGuid { get { return GuidString; } }
    }

    /// <summary>
    /// A caption of a design's page, from the project's &lt;caption&gt;.
    /// </summary>
    public class ProjectCaption
    {
        private XmlNode xml;

        public ProjectCaption(ProjectPage page, byte captionIndex)
        {
            Page = page;
            CaptionIndex = captionIndex;
            page.captions.Add(this);
        }

        public ProjectPage Page { get; }
        public byte CaptionIndex { get; }

        public void ParseXml(XmlNode captionXml)
        {
            xml = captionXml;
        }

        private object Value(string name)
        {
            XmlNode node = xml.SelectSingleNode("descendant::" + name);
            return node == null ? null : node.InnerText;
        }

        /// <summary>
        /// Adds the caption to the design's page; false when the design has no such page.
        /// </summary>
        public bool AddCaptionToDB(string themeID)
        {
            var parameters = new List<SqlParameter>
            {
                DBHelper.NewParameter("@themePK", themeID, false),
                DBHelper.NewParameter("@pageType", Page.PageType, false),
                DBHelper.NewParameter("@pageIndex", Page.PageIndex, false),
                DBHelper.NewParameter("@captionIndex", CaptionIndex, false),
            };
            foreach (string name in new[] { "positionX", "positionY", "width", "height", "fontFamily", "fontSize", "fontColor", "fontAlignment" })
            {
                parameters.Add(DBHelper.NewParameter("@" + name, Value(name), true));
            }
            parameters.Add(DBHelper.NewParameter("@isBold", (string)Value("isBold") == "true", false));
            return new DBHelper("default", "default").GetQueryScalar<int>("AddCaptionToTheme", parameters) > 0;
        }
    }
}
