using System.IO;
using System.Security;

namespace LandaLin.Core.Helpers
{
    public static class StringHelper
    {
        public static string ReadAllText(string path)
        {
            return File.ReadAllText(path);
        }
    }

    /// <summary>
    /// What a SKU tells: yearbook SKUs begin with YB.
    /// </summary>
    public static class SKUUtil
    {
        public static bool IsYearbook(string sku)
        {
            return sku != null && sku.StartsWith("YB");
        }
    }

    public static class XMLEncode
    {
        /// <summary>
        /// The text with the characters XML does not allow in text (&lt; &gt; &amp; and quotes) escaped.
        /// </summary>
        public static string EncodeNonAllowedXMLChars(string text)
        {
            return SecurityElement.Escape(text ?? "");
        }
    }
}
