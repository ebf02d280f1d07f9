using Storage.Server.Contracts.Entities;

namespace Storage.Server.Services.Files
{
    /// <summary>
    /// CanConvert answers for the same fileType and outputType pair that Convert takes. Convert
    /// returns the whole result as a byte array held in memory.
    /// </summary>
    public interface IConvertFileService
    {
        /// <summary>
        /// Возвращает true, если поддерживается конвертации из одного типа в другой
        /// </summary>
        bool CanConvert(string fileType, string outputType);

        /// <summary>
        /// Возвращает типы, которые умеет конвертировать сервер
        /// </summary>
        ConversionFormatsModel GetConversionFormats();

        /// <summary>
        /// Конвертирует файл из одного формата в другой
        /// </summary>
        byte[] Convert(LinkItem singleCall, string fileType, string outputType, string name);
    }
}
