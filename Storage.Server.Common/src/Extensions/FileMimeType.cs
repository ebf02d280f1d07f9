/*
 * Maps between file names, content types and extensions, and guesses a content type from a
 * stream's leading bytes. One hand-written table, Mimes, keys each content type to a group holding
 * a default extension and a list of extensions. The static constructor inverts it into Mappings,
 * so a name's last extension can be looked up. GetMimeType goes from name to type through
 * Mappings. GetExtension, GetExtensionSafe and GetCurrentOrDefaultExtension go from type to
 * extension through Mimes, so a round trip can change the extension: ".jpe" gives image/jpeg,
 * which gives ".jpg". GetContentType compares hex signatures and uses no table,
 * CanUploadDocByMimeType checks names against a separate refuse list, and all of this state is
 * static, filled once at type initialization.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.IO;

namespace Storage.Server.Common.Extensions;

public static partial class FileMimeType
{
    /// <summary>
    /// Two keys lead to ".svg": this one and the literal "image/svg" further down. Only this group
    /// lists ".svg" in AllExtensions, so GetMimeType("logo.svg") gives image/svg+xml. GetExtension
    /// accepts either type and returns ".svg" for both.
    /// </summary>
    private const string Svg = "image/svg+xml";
    /// <summary>
    /// Key of the largest text group, and also what GetContentType returns for one exact 8-byte
    /// signature. Names such as "main.cs" or "build.sln" resolve here through Mappings, and
    /// GetExtension on this type gives ".txt", so "main.cs" round-trips to ".txt", not ".cs".
    /// </summary>
    private const string TextPlain = "text/plain";
    /// <summary>
    /// Serves three roles: it is the fallback GetMimeType returns for any extension missing from
    /// Mappings, the result GetContentType gives for one recognised prefix group, and the stored
    /// value of every NotUploadMime entry. Its own group makes GetExtension return ".bin", so
    /// "notes.md" goes to application/octet-stream and then back to ".bin".
    /// </summary>
    private const string ApplicationOctetStream = "application/octet-stream";
    private const string TextHtml = "text/html";
    /// <summary>
    /// Shares ".xml" with ApplicationXml below, which is why the static constructor assigns through
    /// the indexer. Both groups have ".xml" as DefaultExtension, so either key returns ".xml" from
    /// GetExtension, even though only one of them can own ".xml" in Mappings.
    /// </summary>
    private const string TextXml = "text/xml";
    private const string TextCsv = "text/csv";
    /// <summary>
    /// Lookups by name for ".aspx", ".resx", ".config" and similar entries land here. GetExtension
    /// on this type gives ".xml", so GetMimeType("Site.aspx") followed by GetExtension turns the
    /// name into ".xml".
    /// </summary>
    private const string ApplicationXml = "application/xml";
    /// <summary>
    /// Reached by name through ".jpg", ".jpeg" and ".jpe", and by content through one exact
    /// signature and four prefixes in GetContentType. GetExtension returns ".jpg", so "photo.jpeg"
    /// round-trips to ".jpg". The separate "image/pjpeg" key owns ".jfif", so a ".jfif" name gives
    /// image/pjpeg, not this type.
    /// </summary>
    private const string ImageJpeg = "image/jpeg";
    /// <summary>
    /// GetContentType returns this for two exact 8-byte signatures and for no prefix test. By name,
    /// ".png" and ".pnz" both map here, and GetExtension gives ".png".
    /// </summary>
    private const string ImagePng = "image/png";
    private const string ImageBmp = "image/bmp";
    /// <summary>
    /// ".tif" is listed first, but DefaultExtension is ".tiff", so GetMimeType("scan.tif") gives
    /// image/tiff and GetExtension turns it back into ".tiff".
    /// </summary>
    private const string ImageTiff = "image/tiff";
    /// <summary>
    /// GetContentType returns this for three exact 8-byte signatures that differ only in their
    /// fourth byte. By name it covers ".mp4" and ".mp4v". ".m4v" belongs to the separate
    /// video/x-m4v group.
    /// </summary>
    private const string VideoMp4 = "video/mp4";
    /// <summary>
    /// Names ending ".mpg", ".m2v", ".mod" and the others listed map here, and GetExtension gives
    /// ".mpeg" for all of them. ".mp3" belongs to audio/mpeg instead.
    /// </summary>
    private const string VideoMpeg = "video/mpeg";
    private const string AudioMpeg = "audio/mpeg";
    /// <summary>
    /// GetContentType returns this only for one exact 8-byte signature. A stream that matches just
    /// its first four bytes reaches the image/webp prefix test or ends with an empty string. By
    /// name it covers ".wav" and ".wave".
    /// </summary>
    private const string AudioWav = "audio/wav";
    /// <summary>
    /// By content, GetContentType reaches this through a 5-byte prefix test in its default branch.
    /// By name only ".pdf" maps here, and GetExtension gives ".pdf" back.
    /// </summary>
    private const string ApplicationPdf = "application/pdf";
    /// <summary>
    /// GetContentType has a separate result string, "application/doc", which is not this key. Only
    /// names ending ".doc", ".dot", ".wbk" or ".wiz" reach this type, and GetExtension gives ".doc"
    /// for it.
    /// </summary>
    private const string ApplicationMsWord = "application/msword";
    /// <summary>
    /// Only name lookup and GetExtension reach this key. GetContentType has no branch that returns
    /// it.
    /// </summary>
    private const string ApplicationDocx = "application/vnd.openxmlformats-officedocument.wordprocessingml.document";
    /// <summary>
    /// Covers only the older extensions listed. ".xlsx", ".xlsm", ".xlsb" and the template types
    /// each map to their own keys further down.
    /// </summary>
    private const string ApplicationMsExcel = "application/vnd.ms-excel";
    /// <summary>
    /// GetContentType reports archives as "application/zip", which is not a key of Mimes, so
    /// GetExtension on a sniffed result gives an empty string. By name, ".zip" maps to this type
    /// instead, so name and content lookups return different strings for the same archive.
    /// </summary>
    private const string ApplicationZipCompressed = "application/x-zip-compressed";
    private const string ApplicationMsPowerPoint = "application/vnd.ms-powerpoint";


    /// <summary>
    /// Public constants are compiled into the assemblies that use them. A changed value reaches
    /// those callers only when they are rebuilt.
    /// </summary>
    public const string TextCalendar = "text/calendar";
    /// <summary>
    /// Not a key of Mimes: GetExtension returns an empty string for it, and ".ics" maps by name to
    /// TextCalendar. GetCurrentOrDefaultExtension(ApplicationIcs, "invite") therefore gives an
    /// empty string.
    /// </summary>
    public const string ApplicationIcs = "application/ics";
    
    /// <summary>
    /// Maps a content type to its extensions. Keys are compared ordinally ignoring case, so
    /// "IMAGE/PNG" finds "image/png", and two keys differing only in case would collide. Keys must
    /// be unique: the initializer calls Add, and a duplicate throws during type initialization.
    /// After that, every member of this class throws TypeInitializationException.
    /// </summary>
    private static readonly Dictionary<string, MimeGroup> Mimes = new(StringComparer.OrdinalIgnoreCase)
    {
        {
            TextPlain, new MimeGroup
            {
                DefaultExtension = ".txt",
                AllExtensions = new List<string>
                {
                    ".asm", ".bas", ".c", ".cc", ".cd", ".cpp", ".cs", ".csproj", ".cxx", ".def",
                    ".h", ".hpp", ".hxx", ".i", ".idl", ".inc", ".inl", ".mak", ".map", ".rc",
                    ".s", ".txt", ".vb", ".vcs", ".sol", ".sor", ".srf", ".tlh", ".tli", ".user",
                    ".xdr", ".XOML", ".csdproj", ".dbproj", ".dsw", ".ipproj", ".lst", ".mk",
                    ".odh", ".odl", ".pkgdef", ".pkgundef", ".rc2", ".rct", ".rgs", ".sln",
                    ".vspscc", ".vsscc", ".vssscc", ".vdproj", ".vbproj", ".vddproj", ".vbdproj",
                    ".jsxbin",".cnf"
                }
            }
        },
        {
            TextHtml, new MimeGroup
            {
                DefaultExtension = ".html",
                AllExtensions = new List<string> { ".htm", ".html", ".shtml", ".hxt" }
            }
        },
        {
            TextXml, new MimeGroup
            {
                DefaultExtension = ".xml",
                AllExtensions = new List<string>
                {
                    ".xml", ".AddIn", ".dtd", ".xsd", ".xsl", ".xslt", ".vml", ".vsct",
                    ".vsixlangpack", ".vsixmanifest", ".vssettings", ".xsf", ".wsdl", ".xrm-ms",
                    ".disco", ".dll.config", ".dtsConfig", ".exe.config", ".mno", ".SSISDeploymentManifest",
                    ".vstemplate"
                }
            }
        },
        {
            ApplicationXml, new MimeGroup
            {
                DefaultExtension = ".xml",
                AllExtensions = new List<string>
                {
                    ".xml", ".asa", ".asax", ".ascx", ".ashx", ".asmx", ".aspx", ".config", ".coverage", ".datasource",
                    ".dgml", ".filters", ".generictest", ".hxa", ".hxc", ".hxe", ".hxf", ".hxk", ".hxv", ".loadtest",
                    ".master", ".mtx", ".orderedtest", ".psess", ".rdlc", ".resx", ".ruleset", ".settings", ".sitemap",
                    ".skin", ".snippet", ".svc", ".testrunconfig", ".testsettings", ".trx", ".vscontent", ".vsmdi",
                    ".webtest", ".wiq", ".xmta", ".xsc", ".xss", ".vcproj", ".vcxproj"
                }
            }
        },
        {
            ImageJpeg, new MimeGroup
            {
                DefaultExtension = ".jpg",
                AllExtensions = new List<string> { ".jpg", ".jpeg", ".jpe" }
            }
        },
        {
            ImagePng, new MimeGroup
            {
                DefaultExtension = ".png",
                AllExtensions = new List<string> { ".png", ".pnz" }
            }
        },
        {
            ImageBmp, new MimeGroup
            {
                DefaultExtension = ".bmp",
                AllExtensions = new List<string> { ".bmp", ".dib" }
            }
        },
        {
            ImageTiff, new MimeGroup
            {
                DefaultExtension = ".tiff",
                AllExtensions = new List<string> { ".tif", ".tiff" }
            }
        },
        {
            VideoMp4, new MimeGroup
            {
                DefaultExtension = ".mp4",
                AllExtensions = new List<string> { ".mp4", ".mp4v" }
            }
        },
        {
            VideoMpeg, new MimeGroup
            {
                DefaultExtension = ".mpeg",
                AllExtensions = new List<string>
                {
                    ".mpeg", ".m1v", ".m2v", ".mod", ".mp2", ".mp2v", ".mpa", ".mpe", ".mpg", ".mpv2", ".vbk"
                }
            }
        },
        {
            AudioMpeg, new MimeGroup
            {
                DefaultExtension = ".mp3",
                AllExtensions = new List<string> { ".mp3" }
            }
        },
        {
            AudioWav, new MimeGroup
            {
                DefaultExtension = ".wav",
                AllExtensions = new List<string> { ".wav", ".wave" }
            }
        },
        {
            ApplicationPdf, new MimeGroup
            {
                DefaultExtension = ".pdf",
                AllExtensions = new List<string> { ".pdf" }
            }
        },
        {
            ApplicationMsWord, new MimeGroup
            {
                DefaultExtension = ".doc",
                AllExtensions = new List<string> { ".doc", ".dot", ".wbk", ".wiz" }
            }
        },
        {
            ApplicationDocx, new MimeGroup
            {
                DefaultExtension = ".docx",
                AllExtensions = new List<string> { ".docx" }
            }
        },
        {
            ApplicationMsExcel, new MimeGroup
            {
                DefaultExtension = ".xls",
                AllExtensions = new List<string>
                {
                    ".xls", ".xla", ".xlc", ".xld", ".xlk", ".xll", ".xlm", ".xlt", ".xlw", ".slk",
                }
            }
        },
        {
            ApplicationZipCompressed, new MimeGroup
            {
                DefaultExtension = ".zip",
                AllExtensions = new List<string> { ".zip" }
            }
        },  
        {
            ApplicationOctetStream, new MimeGroup
            {
                DefaultExtension = ".bin",
                AllExtensions = new List<string>
                {
                    ".bin", ".aaf", ".aca", ".afm", ".asd", ".asi", ".cab", ".chm", ".cur", ".dat",
                    ".deploy", ".dsp", ".dwp", ".emz", ".eot", ".exe", ".fla", ".hhk", ".hhp", ".hxd",
                    ".hxh", ".hxi", ".hxq", ".hxr", ".hxs", ".hxw", ".inf", ".jpb", ".lpk", ".lzh",
                    ".mdp", ".mix", ".msi", ".mso", ".ocx", ".pcx", ".pcz", ".pfb", ".pfm", ".prm",
                    ".prx", ".psd", ".psm", ".psp", ".qxd", ".rar", ".sea", ".smi", ".snp", ".thn", ".toc",
                    ".ttf", ".u32", ".xsn", ".xtp", ".java"
                }
            }
        },
        {
            Svg, new MimeGroup
            {
                DefaultExtension = ".svg",
                AllExtensions = new List<string> { ".svg" }
            }
        },
        {
            ApplicationMsPowerPoint, new MimeGroup
            {
                DefaultExtension = ".ppt",
                AllExtensions = new List<string> { ".ppt", ".pot", ".pps", ".ppa", ".pwz" }
            }
        },
        {
            TextCsv, new MimeGroup
            {
                DefaultExtension = ".csv",
                AllExtensions = new List<string> { ".csv" }
            }
        },
        {
            "video/3gpp", new MimeGroup
            {
                DefaultExtension = ".3gp",
                AllExtensions = new List<string> { ".3gp", ".3gpp" }
            }
        },
        {
            "video/3gpp2", new MimeGroup
            {
                DefaultExtension = ".3g2",
                AllExtensions = new List<string> { ".3g2", ".3gp2" }
            }
        },
        {
            "application/msaccess", new MimeGroup
            {
                DefaultExtension = ".accdb",
                AllExtensions = new List<string> { ".accdb", ".accde", ".accdt", ".ade", ".adp", ".mda", ".mde" }
            }
        },
        {
            "audio/aiff", new MimeGroup
            {
                DefaultExtension = ".aiff",
                AllExtensions = new List<string> { ".aiff", ".aifc", ".cdda" }
            }
        },
        {
            "video/x-ms-asf", new MimeGroup
            {
                DefaultExtension = ".asf",
                AllExtensions = new List<string> { ".asf", ".asr", ".asx", ".nsc" }
            }
        },
        {
            "application/postscript", new MimeGroup
            {
                DefaultExtension = ".ps",
                AllExtensions = new List<string> { ".ps", ".ai", ".eps" }
            }
        },
        {
            "video/x-dv", new MimeGroup
            {
                DefaultExtension = ".dv",
                AllExtensions = new List<string> { ".dv", ".dif" }
            }
        },
        {
            "message/rfc822", new MimeGroup
            {
                DefaultExtension = ".eml",
                AllExtensions = new List<string> { ".eml", ".mht", ".mhtml", ".nws" }
            }
        },
        {
            "video/vnd.dlna.mpeg-tts", new MimeGroup
            {
                DefaultExtension = ".ts",
                AllExtensions = new List<string> { ".ts", ".tts", ".m2t", ".m2ts", ".mts" }
            }
        },
        {
            "application/vnd.visio", new MimeGroup
            {
                DefaultExtension = ".vsd",
                AllExtensions = new List<string> { ".vsd", ".vss", ".vst", ".vsw", ".vsx", ".vtx" }
            }
        },
        {
            "x-world/x-vrml", new MimeGroup
            {
                DefaultExtension = ".wrl",
                AllExtensions = new List<string> { ".wrl", ".flr", ".wrz", ".xaf", ".xof" }
            }
        },
        {
            "application/x-compress", new MimeGroup
            {
                DefaultExtension = ".z",
                AllExtensions = new List<string> { ".z" }
            }
        },
        {
            "image/x-xwindowdump", new MimeGroup
            {
                DefaultExtension = ".xwd",
                AllExtensions = new List<string> { ".xwd" }
            }
        },
        {
            "application/vnd.ms-xpsdocument", new MimeGroup
            {
                DefaultExtension = ".xps",
                AllExtensions = new List<string> { ".xps" }
            }
        },
        {
            "image/x-xpixmap", new MimeGroup
            {
                DefaultExtension = ".xpm",
                AllExtensions = new List<string> { ".xpm" }
            }
        },
        {
            "application/vnd.openxmlformats-officedocument.spreadsheetml.template", new MimeGroup
            {
                DefaultExtension = ".xltx",
                AllExtensions = new List<string> { ".xltx" }
            }
        },
        {
            "application/vnd.ms-excel.template.macroEnabled.12", new MimeGroup
            {
                DefaultExtension = ".xltm",
                AllExtensions = new List<string> { ".xltm" }
            }
        },
        {
            "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet", new MimeGroup
            {
                DefaultExtension = ".xlsx",
                AllExtensions = new List<string> { ".xlsx" }
            }
        },
        {
            "application/vnd.ms-excel.sheet.macroEnabled.12", new MimeGroup
            {
                DefaultExtension = ".xlsm",
                AllExtensions = new List<string> { ".xlsm" }
            }
        },
        {
            "application/vnd.ms-excel.sheet.binary.macroEnabled.12", new MimeGroup
            {
                DefaultExtension = ".xlsb",
                AllExtensions = new List<string> { ".xlsb" }
            }
        },
        {
            "application/vnd.ms-excel.addin.macroEnabled.12", new MimeGroup
            {
                DefaultExtension = ".xlam",
                AllExtensions = new List<string> { ".xlam" }
            }
        },
        {
            "application/xhtml+xml", new MimeGroup
            {
                DefaultExtension = ".xhtml",
                AllExtensions = new List<string> { ".xhtml", ".xht", ".xaml" }
            }
        },
        {
            "image/x-xbitmap", new MimeGroup
            {
                DefaultExtension = ".xbm",
                AllExtensions = new List<string> { ".xbm" }
            }
        },
        {
            "application/x-ms-xbap", new MimeGroup
            {
                DefaultExtension = ".xbap",
                AllExtensions = new List<string> { ".xbap" }
            }
        },
        {
            "application/x-silverlight-app", new MimeGroup
            {
                DefaultExtension = ".xap",
                AllExtensions = new List<string> { ".xap" }
            }
        },
        {
            "application/directx", new MimeGroup
            {
                DefaultExtension = ".x",
                AllExtensions = new List<string> { ".x" }
            }
        },
        {
            "video/x-ms-wvx", new MimeGroup
            {
                DefaultExtension = ".wvx",
                AllExtensions = new List<string> { ".wvx" }
            }
        },
        {
            "text/scriptlet", new MimeGroup
            {
                DefaultExtension = ".sct",
                AllExtensions = new List<string> { ".sct", ".wsc" }
            }
        },
        {
            "application/x-mswrite", new MimeGroup
            {
                DefaultExtension = ".wri",
                AllExtensions = new List<string> { ".wri" }
            }
        },
        {
            "application/vnd.ms-works", new MimeGroup
            {
                DefaultExtension = ".wks",
                AllExtensions = new List<string> { ".wps", ".wks", ".wcm", ".wdb" }
            }
        },
        {
            "application/vnd.ms-wpl", new MimeGroup
            {
                DefaultExtension = ".wpl",
                AllExtensions = new List<string> { ".wpl" }
            }
        },
        {
            "application/x-ms-wmz", new MimeGroup
            {
                DefaultExtension = ".wmz",
                AllExtensions = new List<string> { ".wmz" }
            }
        },
        {
            "video/x-ms-wm", new MimeGroup
            {
                DefaultExtension = ".wm",
                AllExtensions = new List<string> { ".wm" }
            }
        },
        {
            "video/x-ms-wmx", new MimeGroup
            {
                DefaultExtension = ".wmx",
                AllExtensions = new List<string> { ".wmx" }
            }
        },
        {
            "video/x-ms-wmv", new MimeGroup
            {
                DefaultExtension = ".wmv",
                AllExtensions = new List<string> { ".wmv" }
            }
        },
        {
            "video/x-ms-wmp", new MimeGroup
            {
                DefaultExtension = ".wmp",
                AllExtensions = new List<string> { ".wmp" }
            }
        },
        {
            "application/vnd.wap.wmlscriptc", new MimeGroup
            {
                DefaultExtension = ".wmlsc",
                AllExtensions = new List<string> { ".wmlsc" }
            }
        },
        {
            "text/vnd.wap.wmlscript", new MimeGroup
            {
                DefaultExtension = ".wmls",
                AllExtensions = new List<string> { ".wmls" }
            }
        },
        {
            "application/vnd.wap.wmlc", new MimeGroup
            {
                DefaultExtension = ".wmlc",
                AllExtensions = new List<string> { ".wmlc" }
            }
        },
        {
            "text/vnd.wap.wml", new MimeGroup
            {
                DefaultExtension = ".wml",
                AllExtensions = new List<string> { ".wml" }
            }
        },
        {
            "application/x-msmetafile", new MimeGroup
            {
                DefaultExtension = ".wmf",
                AllExtensions = new List<string> { ".wmf" }
            }
        },
        {
            "application/x-ms-wmd", new MimeGroup
            {
                DefaultExtension = ".wmd",
                AllExtensions = new List<string> { ".wmd" }
            }
        },
        {
            "audio/x-ms-wma", new MimeGroup
            {
                DefaultExtension = ".wma",
                AllExtensions = new List<string> { ".wma" }
            }
        },
        {
            "application/x-wlpg3-detect", new MimeGroup
            {
                DefaultExtension = ".wlpginstall3",
                AllExtensions = new List<string> { ".wlpginstall3" }
            }
        },
        {
            "application/x-wlpg-detect", new MimeGroup
            {
                DefaultExtension = ".wlpginstall",
                AllExtensions = new List<string> { ".wlpginstall" }
            }
        },
        {
            "application/wlmoviemaker", new MimeGroup
            {
                DefaultExtension = ".WLMP",
                AllExtensions = new List<string> { ".WLMP" }
            }
        },
        {
            "application/x-safari-webarchive", new MimeGroup
            {
                DefaultExtension = ".webarchive",
                AllExtensions = new List<string> { ".webarchive" }
            }
        },
        {
            "image/vnd.ms-photo", new MimeGroup
            {
                DefaultExtension = ".wdp",
                AllExtensions = new List<string> { ".wdp" }
            }
        },
        {
            "application/onenote", new MimeGroup
            {
                DefaultExtension = ".one",
                AllExtensions = new List<string> { ".one", ".onea", ".onepkg", ".onetmp", ".onetoc", ".onetoc2" }
            }
        },
        {
            "audio/x-smd", new MimeGroup
            {
                DefaultExtension = ".smd",
                AllExtensions = new List<string> { ".smd", ".smx", ".smz" }
            }
        },
        {
            "application/x-perfmon", new MimeGroup
            {
                DefaultExtension = ".pma",
                AllExtensions = new List<string> { ".pma", ".pmc", ".pml", ".pmr", ".pmw" }
            }
        },
        {
            "image/vnd.wap.wbmp", new MimeGroup
            {
                DefaultExtension = ".wbmp",
                AllExtensions = new List<string> { ".wbmp" }
            }
        },
        {
            TextCalendar,
            new MimeGroup
            {
                DefaultExtension = ".ics",
                AllExtensions = new List<string> { ".ics" }
            }
        },
        {
            "application/vnd.ms-powerpoint.template.macroEnabled.12", new MimeGroup
            {
                DefaultExtension = ".potm",
                AllExtensions = new List<string> { ".potm" }
            }
        },
        {
            "audio/x-ms-wax", new MimeGroup
            {
                DefaultExtension = ".wax",
                AllExtensions = new List<string> { ".wax" }
            }
        },
        {
            "application/vnd.ms-visio.viewer", new MimeGroup
            {
                DefaultExtension = ".vdx",
                AllExtensions = new List<string> { ".vdx" }
            }
        },
        {
            "application/ms-vsi", new MimeGroup
            {
                DefaultExtension = ".vsi",
                AllExtensions = new List<string> { ".vsi" }
            }
        },
        {
            "application/vsix", new MimeGroup
            {
                DefaultExtension = ".vsix",
                AllExtensions = new List<string> { ".vsix" }
            }
        },
        {
            "application/x-ms-vsto", new MimeGroup
            {
                DefaultExtension = ".vsto",
                AllExtensions = new List<string> { ".vsto" }
            }
        },
        {
            "text/vbscript", new MimeGroup
            {
                DefaultExtension = ".vbs",
                AllExtensions = new List<string> { ".vbs" }
            }
        },
        {
            "text/x-vcard", new MimeGroup
            {
                DefaultExtension = ".vcf",
                AllExtensions = new List<string> { ".vcf" }
            }
        },
        {
            "text/iuls", new MimeGroup
            {
                DefaultExtension = ".uls",
                AllExtensions = new List<string> { ".uls" }
            }
        },
        {
            "application/x-ustar", new MimeGroup
            {
                DefaultExtension = ".ustar",
                AllExtensions = new List<string> { ".ustar" }
            }
        },
        {
            "application/x-msterminal", new MimeGroup
            {
                DefaultExtension = ".trm",
                AllExtensions = new List<string> { ".trm" }
            }
        },
        {
            "text/tab-separated-values", new MimeGroup
            {
                DefaultExtension = ".tsv",
                AllExtensions = new List<string> { ".tsv" }
            }
        },
        {
            "application/x-troff", new MimeGroup
            {
                DefaultExtension = ".t",
                AllExtensions = new List<string> { ".t", ".tr", ".roff" }
            }
        },
        {
            "application/x-troff-man", new MimeGroup
            {
                DefaultExtension = ".man",
                AllExtensions = new List<string> { ".man" }
            }
        },
        {
            "application/x-troff-me", new MimeGroup
            {
                DefaultExtension = ".me",
                AllExtensions = new List<string> { ".me" }
            }
        },
        {
            "application/x-troff-ms", new MimeGroup
            {
                DefaultExtension = ".ms",
                AllExtensions = new List<string> { ".ms" }
            }
        },
        {
            "application/x-texinfo", new MimeGroup
            {
                DefaultExtension = ".texi",
                AllExtensions = new List<string> { ".texi", ".texinfo" }
            }
        },
        {
            "application/x-compressed", new MimeGroup
            {
                DefaultExtension = ".tgz",
                AllExtensions = new List<string> { ".tgz" }
            }
        },
        {
            "application/vnd.ms-officetheme", new MimeGroup
            {
                DefaultExtension = ".thmx",
                AllExtensions = new List<string> { ".thmx" }
            }
        },
        {
            "application/x-shockwave-flash", new MimeGroup
            {
                DefaultExtension = ".swf",
                AllExtensions = new List<string> { ".swf", ".mfp" }
            }
        },
        {
            "application/x-tar", new MimeGroup
            {
                DefaultExtension = ".tar",
                AllExtensions = new List<string> { ".tar" }
            }
        },
        {
            "application/x-tcl", new MimeGroup
            {
                DefaultExtension = ".tcl",
                AllExtensions = new List<string> { ".tcl" }
            }
        },
        {
            "application/x-tex", new MimeGroup
            {
                DefaultExtension = ".tex",
                AllExtensions = new List<string> { ".tex" }
            }
        },
        {
            "text/h323", new MimeGroup
            {
                DefaultExtension = ".323",
                AllExtensions = new List<string> { ".323" }
            }
        },
        {
            "application/x-7z-compressed", new MimeGroup
            {
                DefaultExtension = ".7z",
                AllExtensions = new List<string> { ".7z" }
            }
        },
        {
            "audio/audible", new MimeGroup
            {
                DefaultExtension = ".aa",
                AllExtensions = new List<string> { ".aa" }
            }
        },
        {
            "audio/aac", new MimeGroup
            {
                DefaultExtension = ".aac",
                AllExtensions = new List<string> { ".aac", ".adts" }
            }
        },
        {
            "application/streamingmedia", new MimeGroup
            {
                DefaultExtension = ".ssm",
                AllExtensions = new List<string> { ".ssm" }
            }
        },
        {
            "application/vnd.ms-pki.certstore", new MimeGroup
            {
                DefaultExtension = ".sst",
                AllExtensions = new List<string> { ".sst" }
            }
        },
        {
            "application/vnd.ms-pki.stl", new MimeGroup
            {
                DefaultExtension = ".stl",
                AllExtensions = new List<string> { ".stl" }
            }
        },
        {
            "application/x-sv4cpio", new MimeGroup
            {
                DefaultExtension = ".sv4cpio",
                AllExtensions = new List<string> { ".sv4cpio" }
            }
        },
        {
            "application/x-sv4crc", new MimeGroup
            {
                DefaultExtension = ".sv4crc",
                AllExtensions = new List<string> { ".sv4crc" }
            }
        },
        {
            "application/futuresplash", new MimeGroup
            {
                DefaultExtension = ".spl",
                AllExtensions = new List<string> { ".spl" }
            }
        },
        {
            "application/x-wais-source", new MimeGroup
            {
                DefaultExtension = ".src",
                AllExtensions = new List<string> { ".src" }
            }
        },
        {
            "application/x-pkcs7-certificates", new MimeGroup
            {
                DefaultExtension = ".p7b",
                AllExtensions = new List<string> { ".p7b", ".spc" }
            }
        },
        {
            "audio/basic", new MimeGroup
            {
                DefaultExtension = ".au",
                AllExtensions = new List<string> { ".au", ".snd" }
            }
        },
        {
            "application/x-ms-license", new MimeGroup
            {
                DefaultExtension = ".slupkg-ms",
                AllExtensions = new List<string> { ".slupkg-ms" }
            }
        },
        {
            "application/x-sh", new MimeGroup
            {
                DefaultExtension = ".sh",
                AllExtensions = new List<string> { ".sh" }
            }
        },
        {
            "application/x-shar", new MimeGroup
            {
                DefaultExtension = ".shar",
                AllExtensions = new List<string> { ".shar" }
            }
        },
        {
            "application/x-stuffit", new MimeGroup
            {
                DefaultExtension = ".sit",
                AllExtensions = new List<string> { ".sit" }
            }
        },
        {
            "application/vnd.ms-powerpoint.slide.macroEnabled.12", new MimeGroup
            {
                DefaultExtension = ".sldm",
                AllExtensions = new List<string> { ".sldm" }
            }
        },
        {
            "application/vnd.openxmlformats-officedocument.presentationml.slideshow", new MimeGroup
            {
                DefaultExtension = ".ppsx",
                AllExtensions = new List<string> { ".ppsx" }
            }
        },
        {
            "application/vnd.openxmlformats-officedocument.presentationml.slide", new MimeGroup
            {
                DefaultExtension = ".sldx",
                AllExtensions = new List<string> { ".sldx" }
            }
        },
        {
            "audio/x-sd2", new MimeGroup
            {
                DefaultExtension = ".sd2",
                AllExtensions = new List<string> { ".sd2" }
            }
        },
        {
            "application/sdp", new MimeGroup
            {
                DefaultExtension = ".sdp",
                AllExtensions = new List<string> { ".sdp" }
            }
        },
        {
            "application/windows-search-connector+xml", new MimeGroup
            {
                DefaultExtension = ".searchConnector-ms",
                AllExtensions = new List<string> { ".searchConnector-ms" }
            }
        },
        {
            "application/set-payment-initiation", new MimeGroup
            {
                DefaultExtension = ".setpay",
                AllExtensions = new List<string> { ".setpay" }
            }
        },
        {
            "application/set-registration-initiation", new MimeGroup
            {
                DefaultExtension = ".setreg",
                AllExtensions = new List<string> { ".setreg" }
            }
        },
        {
            "application/x-sgimb", new MimeGroup
            {
                DefaultExtension = ".sgimb",
                AllExtensions = new List<string> { ".sgimb" }
            }
        },
        {
            "text/sgml", new MimeGroup
            {
                DefaultExtension = ".sgml",
                AllExtensions = new List<string> { ".sgml" }
            }
        },
        {
            "audio/x-pn-realaudio-plugin", new MimeGroup
            {
                DefaultExtension = ".rpm",
                AllExtensions = new List<string> { ".rpm" }
            }
        },
        {
            "text/x-ms-rqy", new MimeGroup
            {
                DefaultExtension = ".rqy",
                AllExtensions = new List<string> { ".rqy" }
            }
        },
        {
            "application/rtf", new MimeGroup
            {
                DefaultExtension = ".rtf",
                AllExtensions = new List<string> { ".rtf" }
            }
        },
        {
            "text/richtext", new MimeGroup
            {
                DefaultExtension = ".rtx",
                AllExtensions = new List<string> { ".rtx" }
            }
        },
        {
            "application/x-safari-safariextz", new MimeGroup
            {
                DefaultExtension = ".safariextz",
                AllExtensions = new List<string> { ".safariextz" }
            }
        },
        {
            "application/x-msschedule", new MimeGroup
            {
                DefaultExtension = ".scd",
                AllExtensions = new List<string> { ".scd" }
            }
        },
        {
            "image/x-quicktime", new MimeGroup
            {
                DefaultExtension = ".qti",
                AllExtensions = new List<string> { ".qti", ".qtif" }
            }
        },
        {
            "application/vnd.ms-powerpoint.addin.macroEnabled.12", new MimeGroup
            {
                DefaultExtension = ".ppam",
                AllExtensions = new List<string> { ".ppam" }
            }
        },
        {
            "application/vnd.ms-powerpoint.slideshow.macroEnabled.12", new MimeGroup
            {
                DefaultExtension = ".ppsm",
                AllExtensions = new List<string> { ".ppsm" }
            }
        },
        {
            "application/vnd.ms-powerpoint.presentation.macroEnabled.12", new MimeGroup
            {
                DefaultExtension = ".pptm",
                AllExtensions = new List<string> { ".pptm" }
            }
        },
        {
            "application/vnd.openxmlformats-officedocument.presentationml.presentation", new MimeGroup
            {
                DefaultExtension = ".pptx",
                AllExtensions = new List<string> { ".pptx" }
            }
        },
        {
            "application/vnd.openxmlformats-officedocument.presentationml.template", new MimeGroup
            {
                DefaultExtension = ".potx",
                AllExtensions = new List<string> { ".potx" }
            }
        },
        {
            "image/pict", new MimeGroup
            {
                DefaultExtension = ".pct",
                AllExtensions = new List<string> { ".pct", ".pic", ".pict" }
            }
        },
        {
            "text/x-html-insertion", new MimeGroup
            {
                DefaultExtension = ".qht",
                AllExtensions = new List<string> { ".qht", ".qhtm" }
            }
        },
        {
            "audio/mid", new MimeGroup
            {
                DefaultExtension = ".mid",
                AllExtensions = new List<string> { ".mid", ".midi", ".rmi" }
            }
        },
        {
            "image/x-macpaint", new MimeGroup
            {
                DefaultExtension = ".pntg",
                AllExtensions = new List<string> { ".pntg", ".mac", ".pnt" }
            }
        },
        {
            "audio/m4a", new MimeGroup
            {
                DefaultExtension = ".m4a",
                AllExtensions = new List<string> { ".m4a" }
            }
        },
        {
            "audio/m4b", new MimeGroup
            {
                DefaultExtension = ".m4b",
                AllExtensions = new List<string> { ".m4b" }
            }
        },
        {
            "audio/m4p", new MimeGroup
            {
                DefaultExtension = ".m4p",
                AllExtensions = new List<string> { ".m4p" }
            }
        },
        {
            "application/x-msmediaview", new MimeGroup
            {
                DefaultExtension = ".mvb",
                AllExtensions = new List<string> { ".mvb", ".m13", ".m14" }
            }
        },
        {
            "application/pkcs7-mime", new MimeGroup
            {
                DefaultExtension = ".p7m",
                AllExtensions = new List<string> { ".p7m", ".p7c" }
            }
        },
        {
            "image/x-cmu-raster", new MimeGroup
            {
                DefaultExtension = ".ras",
                AllExtensions = new List<string> { ".ras" }
            }
        },
        {
            "application/rat-file", new MimeGroup
            {
                DefaultExtension = ".rat",
                AllExtensions = new List<string> { ".rat" }
            }
        },
        {
            "image/vnd.rn-realflash", new MimeGroup
            {
                DefaultExtension = ".rf",
                AllExtensions = new List<string> { ".rf" }
            }
        },
        {
            "image/x-rgb", new MimeGroup
            {
                DefaultExtension = ".rgb",
                AllExtensions = new List<string> { ".rgb" }
            }
        },
        {
            "application/vnd.rn-realmedia", new MimeGroup
            {
                DefaultExtension = ".rm",
                AllExtensions = new List<string> { ".rm" }
            }
        },
        {
            "application/vnd.rn-rn_music_package", new MimeGroup
            {
                DefaultExtension = ".rmp",
                AllExtensions = new List<string> { ".rmp" }
            }
        },
        {
            "audio/x-pn-realaudio", new MimeGroup
            {
                DefaultExtension = ".ra",
                AllExtensions = new List<string> { ".ra", ".ram" }
            }
        },
        {
            "image/x-portable-pixmap", new MimeGroup
            {
                DefaultExtension = ".ppm",
                AllExtensions = new List<string> { ".ppm" }
            }
        },
        {
            "application/x-quicktimeplayer", new MimeGroup
            {
                DefaultExtension = ".qtl",
                AllExtensions = new List<string> { ".qtl" }
            }
        },
        {
            "video/quicktime", new MimeGroup
            {
                DefaultExtension = ".mov",
                AllExtensions = new List<string> { ".mov", ".qt", ".mqv" }
            }
        },
        {
            "audio/x-mpegurl", new MimeGroup
            {
                DefaultExtension = ".m3u",
                AllExtensions = new List<string> { ".m3u", ".m3u8" }
            }
        },
        {
            "application/PowerShell", new MimeGroup
            {
                DefaultExtension = ".psc1",
                AllExtensions = new List<string> { ".psc1" }
            }
        },
        {
            "application/x-mspublisher", new MimeGroup
            {
                DefaultExtension = ".pub",
                AllExtensions = new List<string> { ".pub" }
            }
        },
        {
            "application/vnd.ms-pki.pko", new MimeGroup
            {
                DefaultExtension = ".pko",
                AllExtensions = new List<string> { ".pko" }
            }
        },
        {
            "audio/scpls", new MimeGroup
            {
                DefaultExtension = ".pls",
                AllExtensions = new List<string> { ".pls" }
            }
        },
        {
            "image/x-portable-anymap", new MimeGroup
            {
                DefaultExtension = ".pnm",
                AllExtensions = new List<string> { ".pnm" }
            }
        },
        {
            "application/pics-rules", new MimeGroup
            {
                DefaultExtension = ".prf",
                AllExtensions = new List<string> { ".prf" }
            }
        },
        {
            "application/x-pkcs12", new MimeGroup
            {
                DefaultExtension = ".pfx",
                AllExtensions = new List<string> { ".pfx", ".p12" }
            }
        },
        {
            "image/x-portable-graymap", new MimeGroup
            {
                DefaultExtension = ".pgm",
                AllExtensions = new List<string> { ".pgm" }
            }
        },
        {
            "application/pkcs10", new MimeGroup
            {
                DefaultExtension = ".p10",
                AllExtensions = new List<string> { ".p10" }
            }
        },
        {
            "application/x-pkcs7-certreqresp", new MimeGroup
            {
                DefaultExtension = ".p7r",
                AllExtensions = new List<string> { ".p7r" }
            }
        },
        {
            "application/pkcs7-signature", new MimeGroup
            {
                DefaultExtension = ".p7s",
                AllExtensions = new List<string> { ".p7s" }
            }
        },
        {
            "image/x-portable-bitmap", new MimeGroup
            {
                DefaultExtension = ".pbm",
                AllExtensions = new List<string> { ".pbm" }
            }
        },
        {
            "application/x-podcast", new MimeGroup
            {
                DefaultExtension = ".pcast",
                AllExtensions = new List<string> { ".pcast" }
            }
        },
        {
            "application/oda", new MimeGroup
            {
                DefaultExtension = ".oda",
                AllExtensions = new List<string> { ".oda" }
            }
        },
        {
            "text/x-ms-odc", new MimeGroup
            {
                DefaultExtension = ".odc",
                AllExtensions = new List<string> { ".odc" }
            }
        },
        {
            "application/vnd.oasis.opendocument.presentation", new MimeGroup
            {
                DefaultExtension = ".odp",
                AllExtensions = new List<string> { ".odp" }
            }
        },
        {
            "application/vnd.oasis.opendocument.spreadsheet", new MimeGroup
            {
                DefaultExtension = ".ods",
                AllExtensions = new List<string> { ".ods" }
            }
        },
        {
            "application/vnd.oasis.opendocument.text", new MimeGroup
            {
                DefaultExtension = ".odt",
                AllExtensions = new List<string> { ".odt" }
            }
        },
        {
            "application/opensearchdescription+xml", new MimeGroup
            {
                DefaultExtension = ".osdx",
                AllExtensions = new List<string> { ".osdx" }
            }
        },
        {
            "application/vnd.ms-mediapackage", new MimeGroup
            {
                DefaultExtension = ".mpf",
                AllExtensions = new List<string> { ".mpf" }
            }
        },
        {
            "application/vnd.ms-project", new MimeGroup
            {
                DefaultExtension = ".mpp",
                AllExtensions = new List<string> { ".mpp" }
            }
        },
        {
            "application/x-miva-compiled", new MimeGroup
            {
                DefaultExtension = ".mvc",
                AllExtensions = new List<string> { ".mvc" }
            }
        },
        {
            "application/x-mmxp", new MimeGroup
            {
                DefaultExtension = ".mxp",
                AllExtensions = new List<string> { ".mxp" }
            }
        },
        {
            "application/x-netcdf", new MimeGroup
            {
                DefaultExtension = ".nc",
                AllExtensions = new List<string> { ".nc" }
            }
        },
        {
            "video/x-m4v", new MimeGroup
            {
                DefaultExtension = ".m4v",
                AllExtensions = new List<string> { ".m4v" }
            }
        },
        {
            "application/x-ms-manifest", new MimeGroup
            {
                DefaultExtension = ".manifest",
                AllExtensions = new List<string> { ".manifest" }
            }
        },
        {
            "video/x-la-asf", new MimeGroup
            {
                DefaultExtension = ".lsf",
                AllExtensions = new List<string> { ".lsf", ".lsx" }
            }
        },
        {
            "audio/x-m4r", new MimeGroup
            {
                DefaultExtension = ".m4r",
                AllExtensions = new List<string> { ".m4r" }
            }
        },
        {
            "application/x-msaccess", new MimeGroup
            {
                DefaultExtension = ".mdb",
                AllExtensions = new List<string> { ".mdb" }
            }
        },
        {
            "application/x-smaf", new MimeGroup
            {
                DefaultExtension = ".mmf",
                AllExtensions = new List<string> { ".mmf" }
            }
        },
        {
            "application/x-msmoney", new MimeGroup
            {
                DefaultExtension = ".mny",
                AllExtensions = new List<string> { ".mny" }
            }
        },
        {
            "video/x-sgi-movie", new MimeGroup
            {
                DefaultExtension = ".movie",
                AllExtensions = new List<string> { ".movie" }
            }
        },
        {
            "application/liquidmotion", new MimeGroup
            {
                DefaultExtension = ".jck",
                AllExtensions = new List<string> { ".jck", ".jcz" }
            }
        },
        {
            "text/jscript", new MimeGroup
            {
                DefaultExtension = ".jsx",
                AllExtensions = new List<string> { ".jsx" }
            }
        },
        {
            "application/x-latex", new MimeGroup
            {
                DefaultExtension = ".latex",
                AllExtensions = new List<string> { ".latex" }
            }
        },
        {
            "application/windows-library+xml", new MimeGroup
            {
                DefaultExtension = ".library-ms",
                AllExtensions = new List<string> { ".library-ms" }
            }
        },
        {
            "application/x-ms-reader", new MimeGroup
            {
                DefaultExtension = ".lit",
                AllExtensions = new List<string> { ".lit" }
            }
        },
        {
            "application/x-itunes-ipa", new MimeGroup
            {
                DefaultExtension = ".ipa",
                AllExtensions = new List<string> { ".ipa" }
            }
        },
        {
            "application/x-itunes-ipg", new MimeGroup
            {
                DefaultExtension = ".ipg",
                AllExtensions = new List<string> { ".ipg" }
            }
        },
        {
            "application/x-itunes-ipsw", new MimeGroup
            {
                DefaultExtension = ".ipsw",
                AllExtensions = new List<string> { ".ipsw" }
            }
        },
        {
            "text/x-ms-iqy", new MimeGroup
            {
                DefaultExtension = ".iqy",
                AllExtensions = new List<string> { ".iqy" }
            }
        },
        {
            "application/x-itunes-ite", new MimeGroup
            {
                DefaultExtension = ".ite",
                AllExtensions = new List<string> { ".ite" }
            }
        },
        {
            "application/x-itunes-itlp", new MimeGroup
            {
                DefaultExtension = ".itlp",
                AllExtensions = new List<string> { ".itlp" }
            }
        },
        {
            "application/x-itunes-itms", new MimeGroup
            {
                DefaultExtension = ".itms",
                AllExtensions = new List<string> { ".itms" }
            }
        },
        {
            "application/x-itunes-itpc", new MimeGroup
            {
                DefaultExtension = ".itpc",
                AllExtensions = new List<string> { ".itpc" }
            }
        },
        {
            "video/x-ivf", new MimeGroup
            {
                DefaultExtension = ".IVF",
                AllExtensions = new List<string> { ".IVF" }
            }
        },
        {
            "application/java-archive", new MimeGroup
            {
                DefaultExtension = ".jar",
                AllExtensions = new List<string> { ".jar" }
            }
        },
        {
            "image/pjpeg", new MimeGroup
            {
                DefaultExtension = ".jfif",
                AllExtensions = new List<string> { ".jfif" }
            }
        },
        {
            "application/x-java-jnlp-file", new MimeGroup
            {
                DefaultExtension = ".jnlp",
                AllExtensions = new List<string> { ".jnlp" }
            }
        },
        {
            "application/x-javascript", new MimeGroup
            {
                DefaultExtension = ".js",
                AllExtensions = new List<string> { ".js" }
            }
        },
        {
            "application/json", new MimeGroup
            {
                DefaultExtension = ".json",
                AllExtensions = new List<string> { ".json" }
            }
        },
        {
            "application/x-internet-signup", new MimeGroup
            {
                DefaultExtension = ".isp",
                AllExtensions = new List<string> { ".isp", ".ins" }
            }
        },
        {
            "application/mac-binhex40", new MimeGroup
            {
                DefaultExtension = ".hqx",
                AllExtensions = new List<string> { ".hqx" }
            }
        },
        {
            "application/hta", new MimeGroup
            {
                DefaultExtension = ".hta",
                AllExtensions = new List<string> { ".hta" }
            }
        },
        {
            "text/x-component", new MimeGroup
            {
                DefaultExtension = ".htc",
                AllExtensions = new List<string> { ".htc" }
            }
        },
        {
            "text/webviewhtml", new MimeGroup
            {
                DefaultExtension = ".htt",
                AllExtensions = new List<string> { ".htt" }
            }
        },
        {
            "image/x-icon", new MimeGroup
            {
                DefaultExtension = ".ico",
                AllExtensions = new List<string> { ".ico" }
            }
        },
        {
            "image/ief", new MimeGroup
            {
                DefaultExtension = ".ief",
                AllExtensions = new List<string> { ".ief" }
            }
        },
        {
            "application/x-iphone", new MimeGroup
            {
                DefaultExtension = ".iii",
                AllExtensions = new List<string> { ".iii" }
            }
        },
        {
            "text/x-ms-group", new MimeGroup
            {
                DefaultExtension = ".group",
                AllExtensions = new List<string> { ".group" }
            }
        },
        {
            "audio/x-gsm", new MimeGroup
            {
                DefaultExtension = ".gsm",
                AllExtensions = new List<string> { ".gsm" }
            }
        },
        {
            "application/x-gtar", new MimeGroup
            {
                DefaultExtension = ".gtar",
                AllExtensions = new List<string> { ".gtar" }
            }
        },
        {
            "application/x-gzip", new MimeGroup
            {
                DefaultExtension = ".gz",
                AllExtensions = new List<string> { ".gz" }
            }
        },
        {
            "application/x-hdf", new MimeGroup
            {
                DefaultExtension = ".hdf",
                AllExtensions = new List<string> { ".hdf" }
            }
        },
        {
            "text/x-hdml", new MimeGroup
            {
                DefaultExtension = ".hdml",
                AllExtensions = new List<string> { ".hdml" }
            }
        },
        {
            "application/x-oleobject", new MimeGroup
            {
                DefaultExtension = ".hhc",
                AllExtensions = new List<string> { ".hhc" }
            }
        },
        {
            "application/winhlp", new MimeGroup
            {
                DefaultExtension = ".hlp",
                AllExtensions = new List<string> { ".hlp" }
            }
        },
        {
            "video/x-flv", new MimeGroup
            {
                DefaultExtension = ".flv",
                AllExtensions = new List<string> { ".flv" }
            }
        },
        {
            "application/fsharp-script", new MimeGroup
            {
                DefaultExtension = ".fsx",
                AllExtensions = new List<string> { ".fsx", ".fsscript" }
            }
        },
        {
            "image/gif", new MimeGroup
            {
                DefaultExtension = ".gif",
                AllExtensions = new List<string> { ".gif" }
            }
        },
        {
            "application/x-director", new MimeGroup
            {
                DefaultExtension = ".dcr",
                AllExtensions = new List<string> { ".dcr", ".dir", ".dxr" }
            }
        },
        {
            "application/etl", new MimeGroup
            {
                DefaultExtension = ".etl",
                AllExtensions = new List<string> { ".etl" }
            }
        },
        {
            "text/x-setext", new MimeGroup
            {
                DefaultExtension = ".etx",
                AllExtensions = new List<string> { ".etx" }
            }
        },
        {
            "application/envoy", new MimeGroup
            {
                DefaultExtension = ".evy",
                AllExtensions = new List<string> { ".evy" }
            }
        },
        {
            "application/vnd.fdf", new MimeGroup
            {
                DefaultExtension = ".fdf",
                AllExtensions = new List<string> { ".fdf" }
            }
        },
        {
            "application/fractals", new MimeGroup
            {
                DefaultExtension = ".fif",
                AllExtensions = new List<string> { ".fif" }
            }
        },
        {
            "text/dlm", new MimeGroup
            {
                DefaultExtension = ".dlm",
                AllExtensions = new List<string> { ".dlm" }
            }
        },
        {
            "application/vnd.ms-word.document.macroEnabled.12", new MimeGroup
            {
                DefaultExtension = ".docm",
                AllExtensions = new List<string> { ".docm" }
            }
        },
        {
            "application/vnd.ms-word.template.macroEnabled.12", new MimeGroup
            {
                DefaultExtension = ".dotm",
                AllExtensions = new List<string> { ".dotm" }
            }
        },
        {
            "application/vnd.openxmlformats-officedocument.wordprocessingml.template", new MimeGroup
            {
                DefaultExtension = ".dotx",
                AllExtensions = new List<string> { ".dotx" }
            }
        },
        {
            "application/x-dvi", new MimeGroup
            {
                DefaultExtension = ".dvi",
                AllExtensions = new List<string> { ".dvi" }
            }
        },
        {
            "drawing/x-dwf", new MimeGroup
            {
                DefaultExtension = ".dwf",
                AllExtensions = new List<string> { ".dwf" }
            }
        },
        {
            "application/x-draw", new MimeGroup
            {
                DefaultExtension = ".draw",
                AllExtensions = new List<string> { ".draw" }
            }
        },
        {
            "application/x-x509-ca-cert", new MimeGroup
            {
                DefaultExtension = ".cer",
                AllExtensions = new List<string> { ".cer", ".crt", ".der" }
            }
        },
        {
            "application/x-msdownload", new MimeGroup
            {
                DefaultExtension = ".dll",
                AllExtensions = new List<string> { ".dll" }
            }
        },
        {
            "image/x-cmx", new MimeGroup
            {
                DefaultExtension = ".cmx",
                AllExtensions = new List<string> { ".cmx" }
            }
        },
        {
            "image/cis-cod", new MimeGroup
            {
                DefaultExtension = ".cod",
                AllExtensions = new List<string> { ".cod" }
            }
        },
        {
            "text/x-ms-contact", new MimeGroup
            {
                DefaultExtension = ".contact",
                AllExtensions = new List<string> { ".contact" }
            }
        },
        {
            "application/x-cpio", new MimeGroup
            {
                DefaultExtension = ".cpio",
                AllExtensions = new List<string> { ".cpio" }
            }
        },
        {
            "application/x-mscardfile", new MimeGroup
            {
                DefaultExtension = ".crd",
                AllExtensions = new List<string> { ".crd" }
            }
        },
        {
            "application/pkix-crl", new MimeGroup
            {
                DefaultExtension = ".crl",
                AllExtensions = new List<string> { ".crl" }
            }
        },
        {
            "application/x-csh", new MimeGroup
            {
                DefaultExtension = ".csh",
                AllExtensions = new List<string> { ".csh" }
            }
        },
        {
            "text/css", new MimeGroup
            {
                DefaultExtension = ".css",
                AllExtensions = new List<string> { ".css" }
            }
        },
        {
            "video/x-msvideo", new MimeGroup
            {
                DefaultExtension = ".avi",
                AllExtensions = new List<string> { ".avi" }
            }
        },
        {
            "application/olescript", new MimeGroup
            {
                DefaultExtension = ".axs",
                AllExtensions = new List<string> { ".axs" }
            }
        },
        {
            "application/x-bcpio", new MimeGroup
            {
                DefaultExtension = ".bcpio",
                AllExtensions = new List<string> { ".bcpio" }
            }
        },
        {
            "image/svg", new MimeGroup
            {
                DefaultExtension = ".svg",
                AllExtensions = new List<string>()
            }
        },
        {
            "audio/x-caf", new MimeGroup
            {
                DefaultExtension = ".caf",
                AllExtensions = new List<string> { ".caf" }
            }
        },
        {
            "application/vnd.ms-office.calx", new MimeGroup
            {
                DefaultExtension = ".calx",
                AllExtensions = new List<string> { ".calx" }
            }
        },
        {
            "application/vnd.ms-pki.seccat", new MimeGroup
            {
                DefaultExtension = ".cat",
                AllExtensions = new List<string> { ".cat" }
            }
        },
        {
            "application/x-cdf", new MimeGroup
            {
                DefaultExtension = ".cdf",
                AllExtensions = new List<string> { ".cdf" }
            }
        },
        {
            "application/x-java-applet", new MimeGroup
            {
                DefaultExtension = ".class",
                AllExtensions = new List<string> { ".class" }
            }
        },
        {
            "application/x-msclip", new MimeGroup
            {
                DefaultExtension = ".clp",
                AllExtensions = new List<string> { ".clp" }
            }
        },
        {
            "audio/vnd.audible.aax", new MimeGroup
            {
                DefaultExtension = ".aax",
                AllExtensions = new List<string> { ".aax" }
            }
        },
        {
            "audio/ac3", new MimeGroup
            {
                DefaultExtension = ".ac3",
                AllExtensions = new List<string> { ".ac3" }
            }
        },
        {
            "application/msaccess.addin", new MimeGroup
            {
                DefaultExtension = ".accda",
                AllExtensions = new List<string> { ".accda" }
            }
        },
        {
            "application/msaccess.cab", new MimeGroup
            {
                DefaultExtension = ".accdc",
                AllExtensions = new List<string> { ".accdc" }
            }
        },
        {
            "application/msaccess.runtime", new MimeGroup
            {
                DefaultExtension = ".accdr",
                AllExtensions = new List<string> { ".accdr" }
            }
        },
        {
            "application/msaccess.webapplication", new MimeGroup
            {
                DefaultExtension = ".accdw",
                AllExtensions = new List<string> { ".accdw" }
            }
        },
        {
            "application/msaccess.ftemplate", new MimeGroup
            {
                DefaultExtension = ".accft",
                AllExtensions = new List<string> { ".accft" }
            }
        },
        {
            "application/internet-property-stream", new MimeGroup
            {
                DefaultExtension = ".acx",
                AllExtensions = new List<string> { ".acx" }
            }
        },
        {
            "application/x-bridge-url", new MimeGroup
            {
                DefaultExtension = ".adobebridge",
                AllExtensions = new List<string> { ".adobebridge" }
            }
        },
        {
            "audio/vnd.dlna.adts", new MimeGroup
            {
                DefaultExtension = ".ADT",
                AllExtensions = new List<string> { ".ADT" }
            }
        },
        {
            "audio/x-aiff", new MimeGroup
            {
                DefaultExtension = ".aif",
                AllExtensions = new List<string> { ".aif" }
            }
        },
        {
            "application/vnd.adobe.air-application-installer-package+zip", new MimeGroup
            {
                DefaultExtension = ".air",
                AllExtensions = new List<string> { ".air" }
            }
        },
        {
            "application/x-mpeg", new MimeGroup
            {
                DefaultExtension = ".amc",
                AllExtensions = new List<string> { ".amc" }
            }
        },
        {
            "application/x-ms-application", new MimeGroup
            {
                DefaultExtension = ".application",
                AllExtensions = new List<string> { ".application" }
            }
        },
        {
            "image/x-jg", new MimeGroup
            {
                DefaultExtension = ".art",
                AllExtensions = new List<string> { ".art" }
            }
        },
        {
            "application/atom+xml", new MimeGroup
            {
                DefaultExtension = ".atom",
                AllExtensions = new List<string> { ".atom" }
            }
        },
    };

    /// <summary>
    /// Extensions refused by CanUploadDocByMimeType; only the keys are looked up. The comparer
    /// ignores case, so ".EXE" is refused just like ".exe". This list is separate from Mimes:
    /// ".exe", ".js", ".vbs" and ".msi" still resolve to content types through GetMimeType.
    /// </summary>
    private static readonly Dictionary<string, string> NotUploadMime = new(StringComparer.InvariantCultureIgnoreCase)
    {
        { ".exe", ApplicationOctetStream },
        { ".com", ApplicationOctetStream },
        { ".bat", ApplicationOctetStream },
        { ".cmd", ApplicationOctetStream },
        { ".cpl", ApplicationOctetStream },
        { ".js", ApplicationOctetStream },
        { ".jse", ApplicationOctetStream },
        { ".vbs", ApplicationOctetStream },
        { ".vbe", ApplicationOctetStream },
        { ".wsf", ApplicationOctetStream },
        { ".wsh", ApplicationOctetStream },
        { ".ps1", ApplicationOctetStream },
        { ".psm1", ApplicationOctetStream },
        { ".psd1", ApplicationOctetStream },
        { ".scr", ApplicationOctetStream },
        { ".pif", ApplicationOctetStream },
        { ".msi", ApplicationOctetStream }
    };

    /// <summary>
    /// Maps an extension to a content type, built once from Mimes. Keys keep the casing written in
    /// Mimes and use the default comparer, which is case-sensitive. GetMimeType always looks up a
    /// lowercased key.
    /// </summary>
    private static readonly Dictionary<string, string> Mappings;
    
    /// <summary>
    /// Static field initializers run before this body, so Mimes is already filled when it is walked
    /// here. This runs once, before the first use of any member.
    /// </summary>
    static FileMimeType()
    {
        // Uses the default comparer, which is ordinal and case-sensitive, unlike the comparers on
        // Mimes and NotUploadMime.
        Mappings = new Dictionary<string, string>();

        // Walks every group in Mimes once, and each extension in the group becomes a key that
        // points back to the group's content type. Nothing in this class changes Mimes after
        // initialization, so Mappings is a fixed snapshot. A new extension must be added to a
        // group in Mimes to reach GetMimeType.
        foreach (var mime in Mimes)
        {
            // AllExtensions is iterated directly, so every group must set it to a list, which may
            // be empty. A missing list would throw here, inside type initialization. The
            // "image/svg" group has an empty list and adds no keys.
            foreach (var ext in mime.Value.AllExtensions)
            {
                // The indexer is used instead of Add because some extensions appear in more than
                // one group. ".xml" is under both text/xml and application/xml. Add would throw
                // on the second one. With the indexer, the group enumerated later overwrites the
                // earlier one for that extension.
                Mappings[ext] = mime.Key;
            }
        }
    }

    /// <summary>
    /// Maps a file name to a content type using its last extension. "Report.PDF" becomes ".pdf" and
    /// gives "application/pdf". An unknown extension falls back to application/octet-stream rather
    /// than an empty string.
    /// </summary>
    public static string GetMimeType(this string fileName)
    {
        // An empty name throws ArgumentNullException, the same as null.
        if (string.IsNullOrEmpty(fileName))
        {
            // A name of only spaces passes this check. It has no dot, is looked up as ". " and
            // gets application/octet-stream.
            throw new ArgumentNullException(nameof(fileName));
        }
        
        // Only the text after the last dot is used, so "archive.tar.gz" gives "gz". A name with no
        // dot, such as "README", is taken whole and becomes ".readme", which finds nothing.
        // "name." gives an empty part and so ".". Multi-dot entries such as ".dll.config" are
        // never the lookup key: "app.dll.config" is looked up as ".config".
        var extension = fileName.Split('.').LastOrDefault();
        if (extension == null)
        {
            return string.Empty;
        }

        // The extension is lowercased because lookups go against the lowercase keys in Mappings.
        extension = ("." + extension).ToLowerInvariantLocal();

        // The lookup is case-sensitive against keys kept in their written casing, which is why the
        // extension was lowercased first. Traces: "photo.JPE" becomes ".jpe" and gives image/jpeg;
        // "song.Mp3" becomes ".mp3" and gives audio/mpeg; "notes.md" becomes ".md", finds no key
        // and gets the generic binary type.
        return Mappings.TryGetValue(extension, out var mime) ? mime : ApplicationOctetStream;
    }
    
    /// <summary>
    /// Reverse lookup returning the group's DefaultExtension; for example, "image/jpeg" gives
    /// ".jpg". It never throws: null, empty or unknown types give an empty string. Only an exact
    /// type matches, so "text/plain; charset=utf-8" finds nothing.
    /// </summary>
    public static string GetExtensionSafe(this string mimeType)
    {
        // Null and empty are checked together. A string of spaces passes, finds no key and still
        // ends with an empty string.
        if (string.IsNullOrEmpty(mimeType))
        {
            // An empty string stands for both missing input and an unknown type, so callers cannot
            // tell the two apart from the result.
            return string.Empty;
        }
        
        // Mimes already compares keys ignoring case, so for these ASCII keys lowercasing does not
        // change which group matches. The mixed-case key "application/PowerShell" is found from
        // "application/powershell" only because of that comparer.
        var lowerInvariant = mimeType.ToLowerInvariantLocal();

        // Returns DefaultExtension, not the first item of AllExtensions: for
        // application/vnd.ms-works that is ".wks". Traces: "text/calendar" gives ".ics";
        // "image/svg" gives ".svg" although its list is empty; "application/ics" gives an empty
        // string.
        return Mimes.TryGetValue(lowerInvariant, out var mimeGroup) ? mimeGroup.DefaultExtension : string.Empty;
    }

    /// <summary>
    /// Guesses a content type from the first 12 bytes or fewer, taken from the stream's current
    /// position. The file name plays no part. Returns an empty string when the stream cannot be
    /// sniffed or no signature fits.
    /// </summary>
    public  static string GetContentType(this Stream stream)
    {
        // A null stream throws, unlike the empty and non-seekable cases, which return an empty
        // string.
        ArgumentNullException.ThrowIfNull(stream);

        // Length is only valid on a seekable stream, so CanSeek must be tested first. The
        // short-circuit || keeps Length from being read on a non-seekable stream. Both cases
        // return an empty string, not the generic binary type.
        if (!stream.CanSeek || stream.Length == 0)
        {
            // Returning before any read leaves Position untouched. The unmatched path at the end
            // of the default branch resets Position to 0 instead.
            return string.Empty;
        }

        // At most 12 bytes are read, which become 24 hex characters. A 5-byte stream gives a
        // 5-byte buffer and 10 characters. Stream.Length is the total length, not what remains
        // after the current position. The test for the 52494646 prefix needs all 12 bytes.
        var buffer = new byte[stream.Length < 12 ? stream.Length : 12];

        // Reading starts at the stream's current position. A stream that has already been partly
        // read is sniffed from that point, not from its start.
        stream.ReadAsync(buffer, 0, buffer.Length).Wait();

        // Convert.ToHexString writes two uppercase characters per byte. Every signature literal
        // compared below must therefore be uppercase hex with no separators.
        var fileSignature = Convert.ToHexString(buffer).ToUpperInvariant();
        // The switch compares exactly the first 8 bytes, which is 16 hex characters. A stream
        // shorter than 8 bytes gives a shorter string, and that string can only match a case of
        // the same length. So the 14-character case below matches only a stream of exactly 7
        // bytes. Longer streams with that prefix fall through to the StartsWith tests.
        var leadingSignature = fileSignature.Length > 16 ? fileSignature.Substring(0, 16) : fileSignature;

        // The exact 8-byte cases are tried before the prefix tests in the default branch, so an
        // exact case wins over a broader prefix that also fits. For example, a stream beginning
        // 504B030414000600 takes its own case and never reaches the 504B0304 test. Some returned
        // strings, such as "application/zip", "image/webp" and "application/mp3", are not keys of
        // Mimes, so GetExtension returns an empty string for them.
        switch (leadingSignature)
        {
            // Only this exact 8-byte value yields text/plain. A text stream that starts with other
            // bytes matches no case and no prefix below, so it gets an empty string.
            case "EFBBBF282822D09F":
                return TextPlain;
            // Unlike "application/zip", this result is a key of Mimes, so GetExtension on it gives
            // ".gz".
            case "1F8B080000000000":
                return "application/x-gzip";
            // Both labels sharing this return also start with prefixes tested in the default
            // branch, so they would give "application/zip" even without these cases. The cases
            // only settle the result earlier.
            case "526172211A0700CF":
            case "504B030414000200":
                return "application/zip";
            // Only this one 8-byte value yields text/csv. A CSV stream that starts with any other
            // bytes is not recognised by content.
            case "EFBBBF3B46726965":
                return TextCsv;
            case "504B030414000600":
                return "application/zip";
            // None of the JPEG prefixes in the default branch matches the first four bytes of this
            // label. A stream that shares only those four bytes therefore gets no JPEG result and,
            // unless another prefix fits, ends with an empty string.
            case "FFD8FFE000104A46":
                return ImageJpeg;
            // This 7-byte label can match only when the whole stream is 7 bytes long. For any
            // stream of 8 bytes or more, leadingSignature is 16 characters.
            case "526172211A0700":
            // This label and the next are not covered by any prefix in the default branch.
            // Removing either case would turn its result into an empty string.
            case "08000482CB5009DB":
            case "526172211A070100":
                return "application/zip";
            case "424DB61213000000":
            case "89504E470D0A1A0A":
                return ImagePng;
            // Matches only when the six bytes after the first two are all zero. No prefix test in
            // the default branch returns image/bmp, so other streams with the same first two bytes
            // fall through.
            case "424D000000000000":
                return ImageBmp;
            // This string is not a key of Mimes, so GetExtension and GetExtensionSafe both return
            // an empty string for it.
            case "EFBBBFD0B0D180D1":
                return "text";
            // The three labels differ only in their fourth byte, and their last four bytes are
            // identical. A stream with any other fourth byte is not reported as video/mp4, because
            // no prefix test returns that type.
            case "0000002066747970":
            case "0000001966747970":
            case "0000001866747970":
                return VideoMp4;
            // This case and the next also fix bytes 4–7. Streams that share only the first four
            // bytes with them go on to the 52494646 prefix test further down.
            case "52494646CA890000":
                return AudioWav;
            // "video/avi" is not a Mimes key, because the avi group is keyed "video/x-msvideo".
            // GetExtension on this result gives an empty string, while a name ending ".avi" maps
            // to video/x-msvideo.
            case "5249464676F9CD00":
                return "video/avi";
            case "255044462В312У35":
                return ApplicationPdf;
            // Reached by every stream whose first eight bytes match no label. It is also reached
            // by every stream shorter than eight bytes, except a 7-byte one equal to the
            // 14-character label.
            default:
                {
                    // The prefix groups run in the order written, and the first hit returns. A
                    // stream matching prefixes from two groups gets the earlier group's type.
                    if (fileSignature.StartsWith("526172211A0700"
                                                 , StringComparison.InvariantCulture)
                        ||
                        fileSignature.StartsWith("504B0304",
                        StringComparison.InvariantCulture)
                        ||
                        fileSignature.StartsWith("504B0506",
                        StringComparison.InvariantCulture)
                        ||
                        fileSignature.StartsWith("504B0708",
                        StringComparison.InvariantCulture))
                    {
                        // InvariantCulture comparison gives the same answer as an ordinal test for
                        // these ASCII hex digits. A stream of exactly four bytes equal to one of
                        // the 4-byte prefixes also matches, because StartsWith accepts a string
                        // equal to the prefix.
                        return "application/zip";
                    }
                    // These prefixes share no leading bytes with the archive prefixes above, so
                    // the order of the two groups does not change any result today. One prefix
                    // here is 5 bytes long, and the other three are 4.
                    if (fileSignature.StartsWith("FFD8FFDB",
                        StringComparison.InvariantCulture)
                        ||
                        fileSignature.StartsWith("FFD8FFEE"
                        , StringComparison.InvariantCulture)
                        ||
                        fileSignature.StartsWith("7869660000"
                        , StringComparison.InvariantCulture)
                        ||
                        fileSignature.StartsWith("FFD8FFE1",
                        StringComparison.InvariantCulture))
                    {
                        return ImageJpeg;
                    }
                    // A PDF stream needs at least 5 bytes to be recognised. A 4-byte stream
                    // holding the first four of these bytes gives 8 hex characters, which cannot
                    // start with this 10-character prefix.
                    if (fileSignature.StartsWith("255044462D",
                        StringComparison.InvariantCulture))
                    {
                        return ApplicationPdf;
                    }
                    // Bytes 0–3 and bytes 8–11 must both match; hex characters 16–23 are bytes
                    // 8–11. The Length check stops Substring from throwing on streams shorter than
                    // 12 bytes, which yield fewer than 24 characters.
                    if (fileSignature.StartsWith("52494646",
                        StringComparison.InvariantCulture)
                        &&
                        fileSignature.Length >= 24
                        &&
                        fileSignature.Substring(16, 8) == "57454250")
                    {
                        // Reached only when the first eight bytes match neither of the two exact
                        // labels that begin 52494646. Those labels return earlier, even when bytes
                        // 8 to 11 would also fit this test.
                        return "image/webp";
                    }
                    // These prefixes are 3 and 2 bytes, the shortest in this method, so very short
                    // streams can still match. Trace: a 3-byte stream FFFB00 gives "FFFB00",
                    // matches no label or earlier prefix, and returns application/mp3.
                    if (fileSignature.StartsWith("494433",
                        StringComparison.InvariantCulture)
                        ||
                        fileSignature.StartsWith("FFFB"
                        , StringComparison.InvariantCulture))
                    {
                        // Not a key of Mimes, so GetExtension gives an empty string for it. A name
                        // ending ".mp3" maps to audio/mpeg, so name and content results differ for
                        // the same file.
                        return "application/mp3";
                    }

                    // Both prefixes are tested late, so a stream that fits any earlier group never
                    // gets this far.
                    if (fileSignature.StartsWith("4344303031",
                            StringComparison.InvariantCulture)
                        ||
                        fileSignature.StartsWith("454D5533",
                            StringComparison.InvariantCulture))
                    {
                        // This group returns the generic binary type rather than an empty string.
                        // Callers can tell these recognised prefixes apart from a stream where
                        // nothing matched.
                        return ApplicationOctetStream;
                    }

                    // The only 8-byte prefix in the default branch. Because this is a prefix test
                    // rather than a case label, a longer stream matches whatever its later bytes
                    // are. A stream shorter than 8 bytes can never match.
                    if (fileSignature.StartsWith("D0CF11E0A1B11AE1", StringComparison.InvariantCulture))
                    {
                        // "application/doc" is not a Mimes key, because the Word group is keyed
                        // "application/msword". GetExtension on this result gives an empty string,
                        // while names ending ".doc" map to application/msword.
                        return "application/doc";
                    }
                    // The rewind runs only when nothing matched, and it goes to 0 rather than to
                    // the position where reading began. On every match, the stream is left just
                    // past the bytes read.
                    stream.Position = 0;

                    // An empty string means unrecognised, the same value given for a non-seekable
                    // or empty stream.
                    return string.Empty;
                }
        }
    }
    
    /// <summary>
    /// Same lookup as GetExtensionSafe, except null or empty throws ArgumentNullException. An
    /// unknown type still returns an empty string.
    /// </summary>
    public static string GetExtension(this string mimeType)
    {
        // Same check as GetExtensionSafe, except that it throws. A string of spaces still passes,
        // finds no key and returns an empty string.
        if (string.IsNullOrEmpty(mimeType))
        {
            // An empty string also gets ArgumentNullException, the same choice GetMimeType makes
            // for an empty name.
            throw new ArgumentNullException(nameof(mimeType));
        }

        var lowerInvariant = mimeType.ToLowerInvariantLocal();

        // Feeding GetMimeType's result here gives the group default, not the original extension.
        // "clip.mpg" goes to video/mpeg and back as ".mpeg", and "photo.tif" goes to image/tiff
        // and back as ".tiff".
        return Mimes.TryGetValue(lowerInvariant, out var mimeGroup) ? mimeGroup.DefaultExtension : string.Empty;
    }
    
    /// <summary>
    /// Null passes through as null instead of throwing, so the caller has to handle a null result.
    /// </summary>
    public static string ToLowerInvariantLocal(this string value)
    {
        // The invariant culture keeps results independent of the current culture, so "FILE.PDF"
        // lowers to "file.pdf" everywhere. Every caller in this class passes a non-null string,
        // either built from "." plus text or an argument already checked.
        return value?.ToLowerInvariant();
    }
    
    /// <summary>
    /// Prefers the extension already on fileName, lowercased, even when Mimes has no group for it.
    /// ("image/png", "Scan.TIFF") gives ".tiff". ("image/png", "scan") gives ".png".
    /// </summary>
    public static string GetCurrentOrDefaultExtension(this string mimeType, string fileName)
    {
        // When a name is given, its own extension wins over the content type. The content type is
        // consulted only for names that have no extension.
        if (!string.IsNullOrEmpty(fileName))
        {
            // Path.GetExtension takes the part from the last dot, so "a.tar.gz" gives ".gz". It
            // returns an empty string when there is no dot.
            var currentExtension = Path.GetExtension(fileName).ToLowerInvariantLocal();
            // Path.GetExtension looks only at the final path segment, so a dot in a folder name
            // does not count. ("image/png", "old.v2/scan") has no extension and falls through to
            // the content type, giving ".png".
            if (!string.IsNullOrEmpty(currentExtension) && currentExtension != ".")
            {
                // The extension is returned as found, lowercased, without checking Mimes or
                // NotUploadMime. ("image/png", "tool.EXE") gives ".exe".
                return currentExtension;
            }
        }

        // If the name has no usable extension and there is no type, the result is an empty string
        // when a name was given. It throws only when both are null or empty.
        if (string.IsNullOrEmpty(mimeType))
        {
            if(!string.IsNullOrEmpty(fileName))
            {
                return string.Empty;
            }
            // The exception names mimeType as the bad argument, although fileName was also null or
            // empty.
            throw new ArgumentNullException(nameof(mimeType));
        }
        
        
        var lowerInvariant = mimeType.ToLowerInvariantLocal();

        // Same lookup as GetExtension. ("image/svg", "logo") gives ".svg", ("IMAGE/PNG", "scan")
        // gives ".png", and ("text/foo", "scan") gives an empty string.
        return Mimes.TryGetValue(lowerInvariant, out var mimeGroup) ? mimeGroup.DefaultExtension : string.Empty;
    }



    /// <summary>
    /// Decides by the text after the last dot, once trailing dots and spaces are trimmed; content
    /// and content type are not checked.
    /// "setup.EXE" is refused. "setup.exe.zip" is allowed, because only ".zip" is checked. "run"
    /// has no dot, is checked as ".run" and allowed.
    /// </summary>
    public static bool CanUploadDocByMimeType(this string fileName)
    {
        // A null or empty name is allowed, not refused.
        if (string.IsNullOrEmpty(fileName))
        {
            return true;
        }

        // TrimEnd strips any mix of trailing dots and spaces before splitting, so "setup.exe. ."
        // trims to "setup.exe" and is checked as ".exe". A name made only of dots and spaces trims
        // to "", splits into one empty part and is checked as ".", which is allowed. GetMimeType
        // does not trim, so the two methods can see different extensions for the same name.
        var extension = fileName.TrimEnd('.', ' ').Split('.').LastOrDefault();

        if (extension == null)
        {
            return true;
        }

        // NotUploadMime already ignores case, so lowercasing does not change the match. It does
        // give the same key form that GetMimeType builds.
        extension = ("." + extension).ToLowerInvariantLocal();

        // Path separators are not treated specially. "dir.exe/readme" splits into "dir" and
        // "exe/readme", is checked as ".exe/readme" and is allowed.
        if (NotUploadMime.ContainsKey(extension))
        {
            // Refusal depends only on the name. ".ps1" is refused here, while GetMimeType on the
            // same name returns application/octet-stream, because ".ps1" is not in Mappings.
            return false;
        }

        // Every extension not in NotUploadMime is allowed, including ones such as ".html" or
        // ".jar" that map to specific types through GetMimeType.
        return true;
    }

    /// <summary>
    /// Holds one content type's extensions. AllExtensions feeds Mappings for name lookups, and
    /// DefaultExtension is returned for type lookups. DefaultExtension need not be the first item
    /// in AllExtensions; under application/vnd.ms-works, ".wks" is listed second. The properties
    /// are init-only, but the lists they hold stay mutable.
    /// </summary>
    private class MimeGroup
    {
        /// <summary>
        /// Returned unchanged by GetExtension, GetExtensionSafe and GetCurrentOrDefaultExtension,
        /// in the casing written in Mimes. "video/x-ivf" gives ".IVF" and
        /// "application/wlmoviemaker" gives ".WLMP", because only extensions taken from a file name
        /// get lowercased.
        /// </summary>
        public string DefaultExtension { get; init; }
        /// <summary>
        /// Read only by the static constructor, which copies each entry into Mappings as written.
        /// GetMimeType looks up a lowercased key with a leading dot, so an entry is matched by name
        /// only when written in that form.
        /// </summary>
        public List<string> AllExtensions { get; init; }
    }
}
