namespace BrilaVoBridge
{
    /// <summary>
    /// The image to upload as a case, with its patient's fields
    /// </summary>
    public interface IUploadImage
    {
        string FileName { get; }
        string LastName { get; }
        string FirstName { get; }
        /// <summary>Date of birth as dd.MM.yyyy</summary>
        string DateOfBirth { get; }
        /// <summary>"M" for male, other for female</summary>
        string Sex { get; }
    }
}
