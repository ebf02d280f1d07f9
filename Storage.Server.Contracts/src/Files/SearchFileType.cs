/*
 * File type filter for search. Any is 0, the value of an unset field, and Other closes the list at
 * 13.
 */
namespace Storage.Server.Contracts.Files
{
    public enum SearchFileType
    {
        Any = 0,

        Folder = 1,

        Document = 2,

        Spreadsheet = 3,

        Presentation = 4,

        Diagram = 5,

        Image = 6,

        Audio = 7,

        Video = 8,

        Archive = 9,

        Shortcut = 10,

        WebPage = 11,

        Pdf = 12,

        Other = 13,
    }
}
