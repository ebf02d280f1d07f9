/*
 * Prepares a local sync work folder and reads its saved configuration. StartFromServer calls Init,
 * which creates the work folder and a hidden subfolder if they are missing. It then reads
 * configure.json from that hidden folder when the file exists.
 */
using System.IO;

namespace Storage.Server.Services.Impl.Sync
{
    /// <summary>
    /// Only WorkFolder is read by the service.
    /// </summary>
    public sealed class SyncLocalRequest
    {
        public string Password { get; set; }
        public string User { get; set; }
        public string ApiUrl { get; set; }
        public string WorkFolder { get; set; }
    }

    public sealed class SyncLocalService : ISyncLocalService
    {
        readonly string _fileName = "configure.json";
        readonly string _hiddenFolderName = "hidden";

        public void StartFromServer(SyncLocalRequest request)
        {
            var workFolder = Init(request);

            var filePath = Path.Combine(workFolder, _fileName);
            var json = string.Empty;

            if (File.Exists(filePath))
            {
                json = File.ReadAllText(filePath);
            }
        }

        private string Init(SyncLocalRequest request)
        {
            if (!Directory.Exists(request.WorkFolder))
            {
                Directory.CreateDirectory(request.WorkFolder);
            }

            var hiddenFolder = Path.Combine(request.WorkFolder, _hiddenFolderName);
            if (!Directory.Exists(hiddenFolder))
            {
                var directory = Directory.CreateDirectory(hiddenFolder);

                // The Hidden attribute is set only when the folder is created here; an existing
                // folder keeps its attributes.
                directory.Attributes = FileAttributes.Hidden | FileAttributes.Directory;
            }

            return hiddenFolder;
        }
    }
}
