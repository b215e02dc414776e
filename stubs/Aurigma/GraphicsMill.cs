// Stand-in for Aurigma Graphics Mill (commercial, Windows-oriented, not to be had): the members UserImageUpload
// calls to bring a JPEG to sRGB. It hands on to Magick.NET: a Bitmap is a MagickImage, its ColorProfile is the
// image's embedded ICC profile, and ColorManagement.Convert transforms the pixels to the destination profile.
using System;
using ImageMagick;

namespace Aurigma.GraphicsMill
{
    public enum ColorSpace
    {
        Unknown,
        RGB,
        CMYK,
        Grayscale
    }

    public sealed class Bitmap : IDisposable
    {
        internal readonly MagickImage Image;

        public Bitmap(string path)
        {
            Image = new MagickImage(path);
            ColorManagement = new ColorManagement(this);
        }

        /// <summary>The embedded ICC profile, or null. Setting it replaces the profile without touching the pixels.</summary>
        public ColorProfile ColorProfile
        {
            get
            {
                IColorProfile profile = Image.GetColorProfile();
                return profile == null ? null : new ColorProfile(profile);
            }
            set
            {
                Image.RemoveProfile("icc");
                if (value != null)
                {
                    Image.SetProfile(value.Profile);
                }
            }
        }

        public ColorManagement ColorManagement { get; }

        public bool HasAlpha => Image.HasAlpha;

        public PixelFormat PixelFormat => new PixelFormat(Image.Depth > 8);

        /// <summary>Writes the image in the format its file name says (JPEG for .jpg).</summary>
        public void Save(string path)
        {
            Image.Write(path);
        }

        public void Dispose()
        {
            Image.Dispose();
        }
    }

    public sealed class PixelFormat
    {
        internal PixelFormat(bool isExtended)
        {
            IsExtended = isExtended;
        }

        /// <summary>More than 8 bits a channel.</summary>
        public bool IsExtended { get; }
    }

    public sealed class ColorProfile
    {
        internal readonly IColorProfile Profile;

        internal ColorProfile(IColorProfile profile)
        {
            Profile = profile;
        }

        public string Description => Profile.Description;

        public ColorSpace ColorSpace
        {
            get
            {
                switch (Profile.ColorSpace)
                {
                    case ImageMagick.ColorSpace.sRGB:
                    case ImageMagick.ColorSpace.RGB:
                        return ColorSpace.RGB;
                    case ImageMagick.ColorSpace.CMYK:
                        return ColorSpace.CMYK;
                    case ImageMagick.ColorSpace.Gray:
                        return ColorSpace.Grayscale;
                    default:
                        return ColorSpace.Unknown;
                }
            }
        }

        public static ColorProfile FromSrgb()
        {
            return new ColorProfile(ColorProfiles.SRGB);
        }
    }

    public sealed class ColorManagement
    {
        private readonly Bitmap bitmap;

        internal ColorManagement(Bitmap bitmap)
        {
            this.bitmap = bitmap;
        }

        public ColorProfile DestinationProfile { get; set; }

        /// <summary>Kept for the caller; Magick.NET (Little CMS) does the work whatever it says.</summary>
        public Transforms.ColorManagementEngine ColorManagementEngine { get; set; }

        /// <summary>
        /// Transforms the pixels from the bitmap's profile to DestinationProfile (sRGB when unset), which the image
        /// then carries. An image without a profile is taken as sRGB, or as US Web Coated SWOP when it is CMYK.
        /// The colour space follows the destination profile; hasAlpha and extended are Graphics Mill's pixel-format
        /// hints, which Magick.NET does not need.
        /// </summary>
        public void Convert(ColorSpace colorSpace, bool hasAlpha, bool extended)
        {
            MagickImage image = bitmap.Image;
            IColorProfile source = image.ColorSpace == ImageMagick.ColorSpace.CMYK ? ColorProfiles.USWebCoatedSWOP : ColorProfiles.SRGB;
            IColorProfile destination = (DestinationProfile ?? ColorProfile.FromSrgb()).Profile;
            image.TransformColorSpace(source, destination);
        }
    }
}

namespace Aurigma.GraphicsMill.Transforms
{
    public enum ColorManagementEngine
    {
        Buildin
    }
}
