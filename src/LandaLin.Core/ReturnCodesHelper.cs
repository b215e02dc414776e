namespace LandaLin.Core
{
    /// <summary>
    /// Builds the reply envelope of the XML services: &lt;ServiceResult&gt;&lt;Result&gt;{code}&lt;/Result&gt;{content}&lt;/ServiceResult&gt;.
    /// </summary>
    public static class ReturnCodesHelper
    {
        public static string BuildResultXML(ReturnCodes code)
        {
            return BuildResultXML(code, "");
        }

        /// <summary>
        /// The content is an XML fragment (or text) placed as is after the &lt;Result&gt; element; an XML declaration
        /// at its start (a serialised document) is left out.
        /// </summary>
        public static string BuildResultXML(ReturnCodes code, string content)
        {
            if (content.StartsWith("<?xml"))
            {
                content = content.Substring(content.IndexOf("?>") + 2);
            }
            return "<ServiceResult><Result>" + (int)code + "</Result>" + content + "</ServiceResult>";
        }

        /// <summary>
        /// The JSON form of the envelope: {"Result":"{code}"}.
        /// </summary>
        public static string BuildResultJSON(ReturnCodes code)
        {
            return "{\"Result\":\"" + (int)code + "\"}";
        }

        /// <summary>
        /// The JSON form of the envelope with content (an XML fragment or text) as a string: {"Result":"{code}","Content":"..."}.
        /// </summary>
        public static string BuildResultJSON(ReturnCodes code, string content)
        {
            return "{\"Result\":\"" + (int)code + "\",\"Content\":" + Newtonsoft.Json.JsonConvert.ToString(content) + "}";
        }
    }
}
