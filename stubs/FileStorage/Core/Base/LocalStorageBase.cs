// Stand-in for the outside FileStorage library (FileStorage.Core.Base), which no registry serves.
// Shared part of the local-folder storages: safe paths under the root and whole-file writes.
namespace FileStorage.Core.Base;

/// <summary>
/// Keeps files under one folder. Names taken from ids are reduced to safe path parts, and a write
/// goes to a temporary file first and replaces the target only when it is complete.
/// </summary>
public abstract class LocalStorageBase
{
    protected LocalStorageBase(string directory)
    {
        if (string.IsNullOrWhiteSpace(directory))
            throw new ArgumentException("Storage directory is not set.", nameof(directory));
        Directory = Path.GetFullPath(directory);
    }

    /// <summary>Folder that holds this storage's files.</summary>
    public string Directory { get; }

    /// <summary>Turns an id into one path part: letters, digits, '-', '_' and '.' stay, the rest become '_'.</summary>
    public static string ToSafeName(string value)
    {
        if (string.IsNullOrEmpty(value))
            throw new ArgumentException("An id of a stored file can not be empty.", nameof(value));
        var chars = value.Select(c => char.IsLetterOrDigit(c) || c == '-' || c == '_' || c == '.' ? c : '_').ToArray();
        var name = new string(chars);
        return name.Trim('.').Length == 0 ? "_" + name : name;
    }

    protected static Stream OpenRead(string path)
    {
        if (!File.Exists(path))
            return null;
        // The content is copied so the caller's stream does not hold the file open.
        var memory = new MemoryStream();
        using (var file = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
            file.CopyTo(memory);
        memory.Position = 0;
        return memory;
    }

    protected static void Write(Stream stream, string path)
    {
        ArgumentNullException.ThrowIfNull(stream);
        var folder = Path.GetDirectoryName(path)!;
        System.IO.Directory.CreateDirectory(folder);
        var temp = Path.Combine(folder, "." + Path.GetFileName(path) + "." + Guid.NewGuid().ToString("N") + ".tmp");
        try
        {
            using (var file = new FileStream(temp, FileMode.CreateNew, FileAccess.Write))
                stream.CopyTo(file);
            File.Move(temp, path, overwrite: true);
        }
        finally
        {
            if (File.Exists(temp))
                File.Delete(temp);
        }
    }

    protected static bool DeleteFile(string path)
    {
        if (!File.Exists(path))
            return false;
        File.Delete(path);
        return true;
    }
}
