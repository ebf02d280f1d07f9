/*
 * Flag set of storage backends plus an encryption bit; S3Encrypted is 1|4 = 5 and FsEncrypted is
 * 2|4 = 6.
 */
namespace Storage.Server.Contracts.Files
{
    using System;

    [Flags]
    public enum StorageConfigurationType
    {
        Unknown = 0,
        S3 = 1 << 0,
        Fs = 1 << 1,
        /// <summary>
        /// C# lets an enum member refer to Encrypted before that member is declared.
        /// </summary>
        S3Encrypted = S3 | Encrypted,
        FsEncrypted = Fs | Encrypted,
        Encrypted = 1 << 2,
    }
}
