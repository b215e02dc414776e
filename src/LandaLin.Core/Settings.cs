namespace LandaLin.Core
{
    public static class Settings
    {
        /// <summary>
        /// The product name and version, the source under which the pages log.
        /// </summary>
        public static string ServerProductVersion
        {
            get { return "Vellevan Server, Version " + Constant.VellevanServerVersion; }
        }
    }
}
