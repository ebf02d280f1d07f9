using System;

namespace Storage.Server.Services.Encryption;

/// <summary>
/// Контракт шифрования данных в потоке с помощью AEAD-алгоритма.
/// </summary>
public interface IContentCipher
{
    /// <summary>
    /// Шифрует данные из потока
    /// </summary>
    /// <param name="plain">Читаемые данные</param>
    /// <param name="cipher">Шифруемый блок данных</param>
    /// <param name="tag">Хеш-метка</param>
    /// <param name="key">Ключ шифрования</param>
    /// <param name="nonce">Соль алгоритма</param>
    /// <param name="aad">Идентификатор данных для проверки достоверности данных файла (при расшифровке)</param>
    void Encrypt(
        ReadOnlySpan<byte> plain,
        Span<byte> cipher,
        Span<byte> tag,
        ReadOnlySpan<byte> key,
        ReadOnlySpan<byte> nonce,
        ReadOnlySpan<byte> aad);

    /// <summary>
    /// Расшифровывает данные из потока.
    /// При любом изменении cipher / tag / aad выбрасывает <see cref="ContentCipherException"/>.
    /// </summary>
    /// <param name="cipher">Шифровка</param>
    /// <param name="tag">Проверочный хеш</param>
    /// <param name="plain">Расшифрованные данные</param>
    /// <param name="key">Ключ шифрования</param>
    /// <param name="nonce">Соль алгоритма</param>
    /// <param name="aad">Идентификатор данных для проверки повторной шифровки (должен быть неизменным)</param>
    void Decrypt(
        ReadOnlySpan<byte> cipher,
        ReadOnlySpan<byte> tag,
        Span<byte> plain,
        ReadOnlySpan<byte> key,
        ReadOnlySpan<byte> nonce,
        ReadOnlySpan<byte> aad);
}
