/*
 * Server-wide constants: the server version string and event category.
 */
namespace LandaLin.Core
{
    public static class Constant
    {
        public const string VellevanServerVersion = "0.1.0";
        public const short VellevanServerEventCategory = 0;
    }
}
