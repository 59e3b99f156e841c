namespace Privitix
{
    /// <summary>
    ///   This static class provides easy access to some information about this application.
    /// </summary>
    public static class ApplicationInformation
    {
        /// <summary>
        ///   Product version number.
        /// </summary>
        public const string Version = "3.0.0.2583";
    }
}
