// Stand-in for the ExifReader library (not served on NuGet): the members UserImageUpload calls to read a picture's
// EXIF properties. It hands on to Magick.NET, which reads the EXIF profile without decoding the pixels (Ping).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using ImageMagick;

namespace ExifReader
{
    public enum PropertyTagId
    {
        Orientation = 0x0112
    }

    public sealed class ExifReader : IDisposable
    {
        private readonly ReadOnlyCollection<ExifProperty> properties;

        /// <summary>Reads the file's EXIF properties; a file without EXIF has none.</summary>
        public ExifReader(string path)
        {
            using (var image = new MagickImage())
            {
                image.Ping(path);
                IExifProfile profile = image.GetExifProfile();
                properties = (profile == null ? new List<ExifProperty>() : profile.Values
                    .Select(value => new ExifProperty(value))
                    .Where(property => property.ExifValue.Count > 0)
                    .ToList()).AsReadOnly();
            }
        }

        public ReadOnlyCollection<ExifProperty> GetExifProperties()
        {
            return properties;
        }

        public void Dispose()
        {
        }
    }

    public sealed class ExifProperty
    {
        internal ExifProperty(IExifValue value)
        {
            RawExifTagId = (ushort)value.Tag;
            ExifTag = (PropertyTagId)RawExifTagId;
            ExifPropertyName = value.Tag.ToString();
            ExifValue = new ExifValue(value.GetValue());
        }

        public PropertyTagId ExifTag { get; }

        public int RawExifTagId { get; }

        /// <summary>The tag's name, such as "Orientation" or "Make" (its number when Magick.NET has no name for it).</summary>
        public string ExifPropertyName { get; }

        public ExifValue ExifValue { get; }

        /// <summary>The value as text ("6" for an orientation of 6); an array's values joined by ", ".</summary>
        public override string ToString()
        {
            return string.Join(", ", ExifValue.Values.Cast<object>());
        }
    }

    public sealed class ExifValue
    {
        private readonly object[] values;

        /// <summary>
        /// Takes Magick.NET's value apart: an array into its items, a rational into a double, a number into a uint.
        /// Byte arrays and undefined data stay bytes, so callers can skip them.
        /// </summary>
        internal ExifValue(object value)
        {
            IEnumerable items = value == null ? new object[0] : value is Array array ? array : new[] { value };
            values = items.Cast<object>().Select(Plain).ToArray();
            ValueType = values.Length > 0 ? values[0].GetType() : typeof(byte);
        }

        /// <summary>The CLR type of the values (byte, string, ushort, uint, double, ...).</summary>
        public Type ValueType { get; }

        public int Count => values.Length;

        public IEnumerable Values => values;

        private static object Plain(object value)
        {
            switch (value)
            {
                case Rational rational:
                    return rational.ToDouble();
                case SignedRational rational:
                    return rational.ToDouble();
                case Number number:
                    return (uint)number;
                case float single:
                    return (double)single;
                default:
                    return value;
            }
        }
    }
}
