namespace FontAwesome
{
    /// <summary>
    /// Font Awesome glyphs used as FontImageSource glyphs with the FontAwesomeSolid font.
    /// </summary>
    public static class FontAwesomeIcons
    {
        public const string Download = "\uf019";
        public const string Cloud = "\uf0c2";
        public const string FileDownload = "\uf56d";
        public const string MobileAlt = "\uf3cd";
    }
}
