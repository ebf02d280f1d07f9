namespace Storage.Server.Services.FileGroups.Entities
{
    public enum FileGroupValidationReason
    {
        /// <summary>
        /// None is 0, so an unset reason reads as None.
        /// </summary>
        None = 0,
        FileTypeNotAllowed = 1,
        MimeTypeMismatch = 2,
        FileTypeUndetermined = 3,
        /// <summary>The file name is empty after normalisation or holds a path (FileGroupValidationService of 004).</summary>
        ParseError = 4
    }
}
