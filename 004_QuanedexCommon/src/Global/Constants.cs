namespace Quanedex.Global
{
    public static class Constants
    {
        public static class CorporateIdentity
        {
            /// <summary>
            /// The background colour of the product as 0xRRGGBB (light blue, 208/224/240).
            /// </summary>
            public const int BackgroundColor = 0xD0E0F0;
        }
    }
}
