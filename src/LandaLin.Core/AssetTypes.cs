namespace LandaLin.Core
{
    /// <summary>
    /// The kinds of design-system resource; the design tools send the number (assetType).
    /// </summary>
    public static class AssetTypes
    {
        public const int Background = 1;
        public const int Thumbnail = 2;
        public const int StickerType = 3;
    }
}
