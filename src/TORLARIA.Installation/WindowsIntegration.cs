/*
 * Reads and writes the PATH value and the installed-apps key in the hive and key paths that the
 * environment selects for a scope. Registry values travel as text snapshots: Text turns a value
 * into text and Value turns it back. PATH is edited as a list of ';'-separated entries, so adding
 * and removing an entry are exact inverses. Shortcut builds a .lnk file byte by byte instead of
 * going through the shell.
 */
using System.Globalization;
using System.Runtime.InteropServices;
using System.Text;
using Microsoft.Win32;

namespace TORLARIA.Installation;

/// <summary>PATH, the Installed Apps entry and shortcuts.</summary>
internal static class WindowsIntegration
{
    public static RegistryValueSnapshot? ReadPath(InstallationEnvironment env,InstallScope scope)
    {
        using RegistryKey hive=env.OpenHive(scope);using RegistryKey? key=hive.OpenSubKey(env.PathKey(scope));
        // DoNotExpandEnvironmentNames keeps %VAR% references as written, so writing the value back
        // preserves them. A missing key or a value that is not a string gives null.
        return key?.GetValue("Path",null,RegistryValueOptions.DoNotExpandEnvironmentNames) is string text?new(){Name="Path",Text=text,Kind=key.GetValueKind("Path")}:null;
    }

    public static void WritePath(InstallationEnvironment env,InstallScope scope,RegistryValueSnapshot? value)
    {
        using(RegistryKey hive=env.OpenHive(scope))using(RegistryKey key=hive.CreateSubKey(env.PathKey(scope))){
            // A null Text deletes the value; a value that is already missing is ignored.
            if(value?.Text==null)key.DeleteValue("Path",false);else key.SetValue("Path",value.Text,value.Kind);
            key.Flush();
        }
        // Other programs are told through a "Environment" message with a 1000 ms timeout; isolated
        // environments skip it.
        if(!env.IsIsolated)SendMessageTimeout(0xFFFF,0x001A,0,"Environment",0x0002,1000,out _);
    }

    /// <summary>
    /// The comparison uses normalized full paths, so "C:\Tor\" matches "c:\tor". Relative entries,
    /// and entries that fail to normalize, never match.
    /// </summary>
    public static bool ContainsPath(string? path,string directory) => Entries(path).Any(entry=>Path.IsPathRooted(entry)&&Same(entry,directory));

    /// <summary>
    /// Unlike ContainsPath, this compares entries as exact text (ignoring case), matching the way
    /// AddPath wrote the entry.
    /// </summary>
    public static bool ContainsOwnedPath(string? path,string directory) => Entries(path).Contains(directory,StringComparer.OrdinalIgnoreCase);

    public static RegistryValueSnapshot AddPath(RegistryValueSnapshot? path,string directory)
    {
        string? text=path?.Text;
        // Examples: no value gives "C:\T" as ExpandString; "A;" gives "A;C:\T", reusing the
        // separator; "A" gives "A;C:\T". The existing value kind is kept.
        return new(){Name="Path",Text=string.IsNullOrEmpty(text)?directory:text.EndsWith(';')?text+directory:text+";"+directory,Kind=path?.Kind??RegistryValueKind.ExpandString};
    }

    public static RegistryValueSnapshot? RemovePath(RegistryValueSnapshot? path,string directory,bool reusedTrailingSeparator)
    {
        List<string> entries=Entries(path?.Text).ToList();
        // Only the last matching entry is removed, since AddPath always appends at the end.
        int index=entries.FindLastIndex(entry=>string.Equals(entry,directory,StringComparison.OrdinalIgnoreCase));
        if(index<0)return path;
        entries.RemoveAt(index);
        // Example: "A;" plus "D" was stored as "A;D". Removing index 1 leaves one entry, which
        // equals the index, so the reused ';' is restored and "A;" results.
        string text=string.Join(';',entries)+(reusedTrailingSeparator&&index==entries.Count?";":"");
        // An empty result becomes null, which WritePath turns into deleting the value.
        return text.Length==0?null:new(){Name="Path",Text=text,Kind=path!.Kind};
    }

    public static RegistrySnapshot ReadApp(InstallationEnvironment env,InstallScope scope)
    {
        using RegistryKey hive=env.OpenHive(scope);using RegistryKey? key=hive.OpenSubKey(env.RegistryKeyPath);
        // A missing key yields an empty list, which RestoreApp treats as a key to delete.
        return new(){Values=key?.GetValueNames().Select(name=>new RegistryValueSnapshot{Name=name,Text=Text(key.GetValue(name,null,RegistryValueOptions.DoNotExpandEnvironmentNames)),Kind=key.GetValueKind(name)}).ToList()??[]};
    }

    public static void RestoreApp(InstallationEnvironment env,InstallScope scope,RegistrySnapshot? snapshot)
    {
        using RegistryKey hive=env.OpenHive(scope);
        // The whole key is deleted first, so restoring replaces it instead of merging with values
        // written since the snapshot.
        hive.DeleteSubKeyTree(env.RegistryKeyPath,false);
        if(snapshot==null||snapshot.Values.Count==0)return;
        using RegistryKey key=hive.CreateSubKey(env.RegistryKeyPath);
        foreach(RegistryValueSnapshot value in snapshot.Values)key.SetValue(value.Name,Value(value),value.Kind);
        key.Flush();
    }

    public static void WriteApp(InstallationEnvironment env,InstallationRecord record,long totalBytes,string manifestSha256)
    {
        using RegistryKey hive=env.OpenHive(record.Scope);using RegistryKey key=hive.CreateSubKey(env.RegistryKeyPath);
        string uninstall="\""+Path.Combine(record.Directory,"TORLARIAUninstall.exe")+"\"";
        key.SetValue("DisplayName","TORLARIA");key.SetValue("Publisher","GALMENIX");key.SetValue("DisplayVersion",record.Version);
        key.SetValue("DisplayIcon",Path.Combine(record.Directory,"TORLARIA.exe"));key.SetValue("InstallLocation",record.Directory);
        key.SetValue("UninstallString",uninstall);key.SetValue("QuietUninstallString",uninstall+" /silent");
        // The size is given in KB, rounded up: 1025 bytes becomes 2. The result is capped at
        // int.MaxValue.
        key.SetValue("EstimatedSize",(int)Math.Min(int.MaxValue,(totalBytes+1023)/1024));
        key.SetValue("TORLARIAManifestSha256",manifestSha256);key.SetValue("TORLARIAScope",record.Scope.ToString());
        key.Flush();
    }

    /// <summary>Writes a Shell Link (.lnk, MS-SHLLINK) to a local target: header, LinkInfo with the target path, then name, working folder and arguments.</summary>
    public static void Shortcut(string path,string target,string arguments,string description,string workingDirectory)
    {
        byte[] ansi=Encoding.ASCII.GetBytes(target+"\0"),unicode=Encoding.Unicode.GetBytes(target+"\0");
        // The LinkInfo header is nine 4-byte fields (0x24 bytes), and the VolumeID after it takes
        // 17 bytes (four ints and an empty label byte). For target "C:\a", basePath is 53, suffix
        // 58, unicodePath 59 and unicodeSuffix 69, giving a LinkInfo size of 71.
        int basePath=0x24+17,suffix=basePath+ansi.Length,unicodePath=suffix+1,unicodeSuffix=unicodePath+unicode.Length;
        using MemoryStream stream=new();using BinaryWriter writer=new(stream);
        // Header: size, LinkCLSID, HasLinkInfo|HasName|HasWorkingDir|[HasArguments]|IsUnicode, FILE_ATTRIBUTE_NORMAL, zero times/size/icon, SW_SHOWNORMAL, no hot key.
        writer.Write(0x4C);writer.Write(new Guid("00021401-0000-0000-C000-000000000046").ToByteArray());
        writer.Write(0x02|0x04|0x10|(arguments.Length>0?0x20:0)|0x80);writer.Write(0x80);writer.Write(new byte[32]);writer.Write(1);writer.Write(new byte[12]);
        // LinkInfo: VolumeIDAndLocalBasePath with ANSI and Unicode base path and empty common suffix; VolumeID of a fixed drive, serial 0, empty label.
        foreach(int field in new[]{unicodeSuffix+2,0x24,1,0x24,basePath,0,suffix,unicodePath,unicodeSuffix,17,3,0,0x10})writer.Write(field);
        // Each base path is followed by its empty common suffix: one zero byte for ANSI and two
        // for Unicode.
        writer.Write((byte)0);writer.Write(ansi);writer.Write((byte)0);writer.Write(unicode);writer.Write((short)0);
        // Each string is written as a 16-bit count of UTF-16 code units followed by those units,
        // in the order the header flags declare them.
        foreach(string text in arguments.Length>0?new[]{description,workingDirectory,arguments}:new[]{description,workingDirectory}){writer.Write((ushort)text.Length);writer.Write(Encoding.Unicode.GetBytes(text));}
        // A four-byte zero ends the file as an empty extra-data block.
        writer.Write(0);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllBytes(path,stream.ToArray());
    }

    /// <summary>
    /// A null or empty PATH yields one empty entry, which matches no directory.
    /// </summary>
    private static IEnumerable<string> Entries(string? path) => (path??"").Split(';');

    private static bool Same(string entry,string directory)
    {
        // Full-path normalization can throw on malformed PATH entries; such an entry counts as
        // different instead of stopping the search.
        try{return SafePaths.Same(entry,directory);}catch(Exception ex)when(ex is ArgumentException or IOException or NotSupportedException){return false;}
    }

    /// <summary>
    /// Numbers are written in invariant culture so Value can parse them back on any system locale.
    /// </summary>
    private static string Text(object? value) => value switch{byte[] bytes=>Convert.ToHexString(bytes),string[] lines=>string.Join('\0',lines),_=>Convert.ToString(value,CultureInfo.InvariantCulture)??""};

    private static object Value(RegistryValueSnapshot value)
    {
        string text=value.Text??"";
        // An empty multi-string text becomes an empty array, not an array holding one empty
        // string.
        return value.Kind switch{RegistryValueKind.DWord=>int.Parse(text,CultureInfo.InvariantCulture),RegistryValueKind.QWord=>long.Parse(text,CultureInfo.InvariantCulture),
            RegistryValueKind.MultiString=>text.Length==0?Array.Empty<string>():text.Split('\0'),RegistryValueKind.Binary=>Convert.FromHexString(text),_=>text};
    }

    [DllImport("user32.dll",CharSet=CharSet.Unicode,EntryPoint="SendMessageTimeoutW")]
    private static extern IntPtr SendMessageTimeout(IntPtr window,uint message,UIntPtr wParam,string lParam,uint flags,uint timeout,out UIntPtr result);
}
