namespace Localization
{
    /// <summary>
    /// The program hides some of its strings behind numeric ids. They are not decoded here:
    /// every id gives an empty string.
    /// </summary>
    public static class ResourceDecryptor
    {
        public static string LoadString(int id)
        {
            return string.Empty;
        }
    }
}
