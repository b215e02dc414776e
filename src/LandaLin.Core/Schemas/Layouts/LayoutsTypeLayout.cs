/*
 * Maps entries of the layout catalogue onto objects for XmlSerializer. Each TypeLayout element
 * becomes a LayoutsTypeLayout whose settings come from its attributes. Its GraphicItem and
 * CaptionItem children are read into the two arrays, and every item carries its own page index,
 * position, size and styling.
 */
using System.Xml.Serialization;

namespace LandaLin.Core.Schemas.Layouts
{
    /// <summary>
    /// A page layout as the layout catalogue gives it: &lt;Layouts&gt;&lt;TypeLayout&gt;&lt;GraphicItem/&gt;...&lt;CaptionItem/&gt;...
    /// </summary>
    [XmlType("TypeLayout")]
    public class LayoutsTypeLayout
    {
        [XmlAttribute] public string id;
        [XmlAttribute] public int clientTypeID;
        [XmlAttribute] public string applyTo;
        [XmlAttribute] public string categories;
        /// <summary>
        /// XmlElement on an array means each GraphicItem element sits directly under TypeLayout,
        /// repeated, with no wrapping element; CaptionItems below works the same way.
        /// </summary>
        [XmlElement("GraphicItem")] public LayoutsTypeLayoutGraphicItem[] GraphicItems;
        [XmlElement("CaptionItem")] public LayoutsTypeLayoutCaptionItem[] CaptionItems;
    }

    /// <summary>
    /// An image well of a layout.
    /// </summary>
    public class LayoutsTypeLayoutGraphicItem
    {
        /// <summary>
        /// XmlSerializer reads numeric attributes through XmlConvert, so values need a dot as
        /// decimal point, and a value it cannot parse makes the whole deserialization fail.
        /// </summary>
        [XmlAttribute] public int pageIndex;
        [XmlAttribute] public float positionX;
        [XmlAttribute] public float positionY;
        [XmlAttribute] public float width;
        [XmlAttribute] public float height;
        [XmlAttribute] public float rotation;
        [XmlAttribute] public int whiteBorder;
        [XmlAttribute] public int shadow;
        [XmlAttribute] public string maskShape;
    }

    /// <summary>
    /// A caption of a layout.
    /// </summary>
    public class LayoutsTypeLayoutCaptionItem
    {
        [XmlAttribute] public int pageIndex;
        [XmlAttribute] public float captionLocationX;
        [XmlAttribute] public float captionLocationY;
        [XmlAttribute] public float captionWidth;
        [XmlAttribute] public float captionHeight;
        [XmlAttribute] public string captionFontName;
        [XmlAttribute] public float captionFontSize;
        [XmlAttribute] public string captionFontColor;
        [XmlAttribute] public string captionJustification;
        [XmlAttribute] public string captionFontStyle;
    }
}
