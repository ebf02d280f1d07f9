using System;

namespace Storage.Server.Services.Encryption;

/// <summary>
/// Контракт получения ключа шифрования по идентификатору ключа и типа хранилища.
/// </summary>
public interface IKeyProvider
{
    /// <summary>
    /// Получает ключ шифрования.
    /// Использовать для расшифровки данных.
    /// </summary>
    /// <param name="storageId">Ключ для кого создан шифрованный контент (null - локальный сервер)</param>
    /// <param name="keyId">Ключ шифрования (в зашифрованном файле - storage/ID/scrambler)</param>
    /// <param name="keyMaterial">Ключ</param>
    /// <returns>false - если ключ не был найден</returns>
    bool TryGetKey(long? storageId, string keyId, out ReadOnlyMemory<byte> keyMaterial);
}
