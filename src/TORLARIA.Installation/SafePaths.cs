/*
 * Path rules for installation folders and payload paths. InstallationDirectory normalizes a chosen
 * folder and refuses blanks and drive roots. Resolve joins a manifest-relative path to a root only
 * if Relative accepts its form and the result stays inside the root. NoReparse checks the path and
 * every ancestor for links. Hash and HasHash compare SHA-256 digests as hex text, and AtomicJson
 * replaces a JSON file through a temporary file.
 */
using System.Security.Cryptography;
using System.Text.Json;

namespace TORLARIA.Installation;

/// <summary>Path rules for files TORLARIA owns: no escaping relative paths, no reparse points, verified hashes.</summary>
public static class SafePaths
{
    public static string InstallationDirectory(string directory)
    {
        if(string.IsNullOrWhiteSpace(directory))throw new ArgumentException("Choose a TORLARIA installation folder.");
        string full=Path.TrimEndingDirectorySeparator(Path.GetFullPath(directory.Trim()));
        // "D:\" is refused because it equals its own root, while "D:\Apps" passes; the comparison
        // ignores case.
        if(string.Equals(full,Path.TrimEndingDirectorySeparator(Path.GetPathRoot(full)!),StringComparison.OrdinalIgnoreCase))throw new ArgumentException("Choose a dedicated TORLARIA folder, rather than a drive root.");
        NoReparse(full);
        return full;
    }

    public static string Resolve(string root,string relative)
    {
        Relative(relative);
        string full=Path.GetFullPath(Path.Combine(root,relative));
        if(!Within(root,full))throw new InvalidDataException("A path leaves its TORLARIA folder: "+relative);
        NoReparse(full);
        return full;
    }

    public static void Relative(string path)
    {
        // Rejected examples: "a/../b", "C:x", "a//b" (empty part), "dir./f" and "f " (Windows
        // drops trailing dots and spaces, so such names do not stay as written).
        if(string.IsNullOrEmpty(path)||path.Length>1024||Path.IsPathRooted(path)||path.StartsWith('/')||path.StartsWith('\\')||path.Contains(':')||path.Any(char.IsControl)||
           path.Split('/','\\').Any(part=>part.Length==0||part=="."||part==".."||part.EndsWith(' ')||part.EndsWith('.')))
            throw new InvalidDataException("An unsafe relative path was refused: "+path);
    }

    public static bool Same(string? first,string? second) => first is not null&&second is not null&&string.Equals(Normalize(first),Normalize(second),StringComparison.OrdinalIgnoreCase);

    public static bool Within(string root,string path)
    {
        if(string.IsNullOrEmpty(root)||string.IsNullOrEmpty(path))return false;
        // The separator is appended so that "C:\Tor" is not taken as containing "C:\Torx\f". It
        // also means a root is never Within itself.
        string parent=Normalize(root)+Path.DirectorySeparatorChar;
        return Normalize(path).StartsWith(parent,StringComparison.OrdinalIgnoreCase);
    }

    public static void NoReparse(string path)
    {
        // The walk goes from the full path up to the drive root; parts that do not exist yet are
        // skipped, not refused.
        for(string? item=Path.GetFullPath(path);item!=null;item=Path.GetDirectoryName(item))
            if((File.Exists(item)||Directory.Exists(item))&&(File.GetAttributes(item)&FileAttributes.ReparsePoint)!=0)throw new IOException("Setup refuses a link or junction in a TORLARIA path: "+item);
    }

    public static string Hash(string file)
    {
        using FileStream stream=new(file,FileMode.Open,FileAccess.Read,FileShare.Read);
        // Convert.ToHexString gives uppercase hex, which is why HasHash compares ignoring case.
        return Convert.ToHexString(SHA256.HashData(stream));
    }

    public static bool HasHash(string file,string sha256) => File.Exists(file)&&string.Equals(Hash(file),sha256,StringComparison.OrdinalIgnoreCase);

    public static void AtomicJson<T>(string path,T value)
    {
        NoReparse(path);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        string temp=path+".tmp";
        // The data is flushed to disk before the temporary file replaces the target.
        using(FileStream stream=new(temp,FileMode.Create,FileAccess.Write,FileShare.None)){JsonSerializer.Serialize(stream,value,JsonDefaults.Options);stream.Flush(true);}
        File.Move(temp,path,true);
    }

    private static string Normalize(string path) => Path.TrimEndingDirectorySeparator(Path.GetFullPath(path));
}
