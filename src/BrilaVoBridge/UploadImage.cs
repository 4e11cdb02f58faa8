namespace BrilaVoBridge
{
    /// <summary>
    /// The image given on the command line: &lt;image file&gt; &lt;last name&gt; &lt;first name&gt; &lt;dd.MM.yyyy&gt; &lt;M|F&gt;
    /// </summary>
    public class UploadImage : IUploadImage
    {
        public string FileName { get; private set; }
        public string LastName { get; private set; }
        public string FirstName { get; private set; }
        public string DateOfBirth { get; private set; }
        public string Sex { get; private set; }

        /// <summary>
        /// Creates the image from the command line
        /// </summary>
        /// <param name="args">Command line arguments</param>
        /// <returns>The image, or null if the command line gives none</returns>
        public static UploadImage FromCommandLine(string[] args)
        {
            if (args.Length < 5)
                return null;

            return new UploadImage { FileName = args[0], LastName = args[1], FirstName = args[2], DateOfBirth = args[3], Sex = args[4] };
        }
    }
}
