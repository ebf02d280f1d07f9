/*
 * Builds the list of file types offered for upload, one entry per extension. Categories fixes the
 * extensions and their order, and CategoryNames supplies display names per culture. GetTypes
 * combines them with the expected MIME type and the detection code that FileMimeRules computes for
 * each extension.
 */
using Storage.Server.Common.Consts;
using Storage.Server.Common.Extensions;

namespace Storage.Server.Services.Impl.FileGroups;

/// <summary>
/// One extension as returned to callers: the dot-prefixed extension, its localized category name,
/// the expectation from GetExpectedMimeType and the one-letter code from GetDetectionSupport.
/// </summary>
public sealed class FileTypeDefinition
{
    public string Extension { get; init; }
    public string Category { get; init; }
    public string ExpectedMimeType { get; init; }
    public string DetectionSupport { get; init; }
}

public static class FileUploadPolicyCatalog
{
    /// <summary>
    /// Lowercase extensions without dots, split on single spaces, so a doubled space would yield an
    /// entry for a bare "." extension. The array order becomes the output order.
    /// </summary>
    private static readonly (string Category, string Extensions)[] Categories =
    [
        ("Programs", "exe com cpl dll ocx scr pif msi sys vxd bin efi lnk scf"),
        ("Scripts", "bat cmd sh ps1 psm1 psd1 vbs vbe wsf wsh reg"),
        ("SourceCode", "js jse mjs cjs wasm"),
        ("WebPages", "asp aspx cgi css mht mhtml html htm shtml shtm xhtml xht hta xml xsl xslt svg svgz"),
        ("Archives", "zip rar 7z tar gz tgz bz2 xz"),
        ("Backups", "bak old accdb accde accdr accdt adn"),
        ("Temporary", "tmp temp"),
        ("Documents", "doc docx docm dot dotx dotm odt fodt ott rtf txt md log"),
        ("Spreadsheets", "xls xlsx xlsm xlt xltx xltm ods fods ots csv"),
        ("Presentations", "ppt pptx pptm pps ppsx ppsm pot potx potm odp fodp otp"),
        ("Images", "bmp dib eps gif jpeg jpg png ico tif tiff webp"),
        ("Mail", "eml idx mbox"),
        ("EBooks", "fb2 epub"),
        ("PrintFormats", "pdf djvu xps oxps"),
        ("Audio", "aif aiff au aac flac m4a mp3 oga ogg wav"),
        ("Video", "asf asx avi f4v m4v mov mp4 ogv webm mpg mpeg wmv")
    ];

    /// <summary>
    /// Keys are the internal category names used in Categories; a name missing for a culture falls
    /// back to that internal name in GetTypes.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, Dictionary<string, string>> CategoryNames = new Dictionary<string, Dictionary<string, string>>
    {
        [CultureConst.Ru] = new()
        {
            ["Programs"] = "Программы и установщики",
            ["Scripts"] = "Системные скрипты",
            ["SourceCode"] = "Исходный код",
            ["WebPages"] = "Веб-страницы и разметка",
            ["Archives"] = "Архивы",
            ["Backups"] = "Резервные копии и базы данных",
            ["Temporary"] = "Временные файлы",
            ["Documents"] = "Документы",
            ["Spreadsheets"] = "Электронные таблицы",
            ["Presentations"] = "Презентации",
            ["Images"] = "Изображения",
            ["Mail"] = "Почта",
            ["EBooks"] = "Электронные книги",
            ["PrintFormats"] = "Печатные форматы",
            ["Audio"] = "Аудио",
            ["Video"] = "Видео"
        },
        [CultureConst.En] = new()
        {
            ["Programs"] = "Programs and installers",
            ["Scripts"] = "System scripts",
            ["SourceCode"] = "Source code",
            ["WebPages"] = "Web pages and markup",
            ["Archives"] = "Archives",
            ["Backups"] = "Backups and databases",
            ["Temporary"] = "Temporary files",
            ["Documents"] = "Documents",
            ["Spreadsheets"] = "Spreadsheets",
            ["Presentations"] = "Presentations",
            ["Images"] = "Images",
            ["Mail"] = "Mail",
            ["EBooks"] = "E-books",
            ["PrintFormats"] = "Print formats",
            ["Audio"] = "Audio",
            ["Video"] = "Video"
        },
        [CultureConst.Th] = new()
        {
            ["Programs"] = "โปรแกรมและตัวติดตั้ง",
            ["Scripts"] = "สคริปต์ระบบ",
            ["SourceCode"] = "ซอร์สโค้ด",
            ["WebPages"] = "หน้าเว็บและมาร์กอัป",
            ["Archives"] = "ไฟล์บีบอัด",
            ["Backups"] = "ข้อมูลสำรองและฐานข้อมูล",
            ["Temporary"] = "ไฟล์ชั่วคราว",
            ["Documents"] = "เอกสาร",
            ["Spreadsheets"] = "สเปรดชีต",
            ["Presentations"] = "งานนำเสนอ",
            ["Images"] = "รูปภาพ",
            ["Mail"] = "อีเมล",
            ["EBooks"] = "หนังสืออิเล็กทรอนิกส์",
            ["PrintFormats"] = "รูปแบบสำหรับพิมพ์",
            ["Audio"] = "เสียง",
            ["Video"] = "วิดีโอ"
        }
    };

    public static IReadOnlyList<FileTypeDefinition> GetTypes(string? culture = null)
    {
        // When TrySelectByCulture reports no match, the CultureConst.Default entry is indexed
        // directly, so that constant has to be one of the keys above or the lookup throws.
        var names = CategoryNames.TrySelectByCulture(culture, out var selected)
            ? selected!
            : CategoryNames[CultureConst.Default];
        // Example: "docx" in Documents becomes ".docx" with its localized category, the
        // expectation looked up for "file.docx", and code "B" because ".docx" is in ZipExtensions.
        // Each call builds a new array.
        return Categories
            .SelectMany(category => category.Extensions.Split(' ')
                .Select(extension => new FileTypeDefinition
                {
                    Extension = "." + extension,
                    Category = names.GetValueOrDefault(category.Category, category.Category),
                    ExpectedMimeType = FileMimeRules.GetExpectedMimeType("file." + extension, "." + extension),
                    DetectionSupport = FileMimeRules.GetDetectionSupport("." + extension)
                }))
            .ToArray();
    }
}
