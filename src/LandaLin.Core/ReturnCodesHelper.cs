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
        /// The content is an XML fragment (or text) placed as is after the &lt;Result&gt; element.
        /// </summary>
        public static string BuildResultXML(ReturnCodes code, string content)
        {
            return "<ServiceResult><Result>" + (int)code + "</Result>" + content + "</ServiceResult>";
        }
    }
}
