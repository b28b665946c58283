namespace MiriRio.Services.Environment
{
    [ClassName("Path")]
    public static class Path
    {
        /// <summary>
        /// The extension in lower case with its dot, or empty where the path has none or is not a valid path.
        /// </summary>
        public static string GetSafeExtension(string path)
        {
            try
            {
                return System.IO.Path.GetExtension(path).ToLowerInvariant();
            }
            catch (System.ArgumentException)
            {
                return string.Empty;
            }
        }
    }
}
