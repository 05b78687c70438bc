/*
 * Stages deletion of the current user's settings files so it can be undone. Begin moves each file
 * that exists into a uniquely named staging folder under the settings root. Commit then deletes
 * that folder and any settings folders left empty, while Dispose moves the staged files back. The
 * moved list is the shared state: both Commit and Dispose set it to null, so whichever runs first
 * acts and the other returns at once.
 */
namespace TORLARIA.Installation;

/// <summary>Stages removal of the current user's settings files: Commit deletes them, Dispose without Commit puts them back.</summary>
public sealed class CurrentUserSettingsRemoval : IDisposable
{
    private static readonly string[] Files={Path.Combine("MidiX","audio-settings.json"),"midix-gpu.json"};
    private readonly string root,staging;
    private List<string>? moved=[];

    /// <summary>
    /// The "N" format gives 32 hex digits with no dashes, so each instance stages into a folder of
    /// its own beside the real settings.
    /// </summary>
    private CurrentUserSettingsRemoval(string root){this.root=root;staging=Path.Combine(root,".removing-"+Guid.NewGuid().ToString("N"));}

    internal static CurrentUserSettingsRemoval Begin(InstallationEnvironment env)
    {
        var removal=new CurrentUserSettingsRemoval(env.SettingsRoot);
        // If any move throws, the catch moves back the files already staged and rethrows, so Begin
        // leaves either every present file staged or none.
        try{
            foreach(string file in Files.Where(file=>File.Exists(Path.Combine(removal.root,file)))){
                Directory.CreateDirectory(Path.GetDirectoryName(Path.Combine(removal.staging,file))!);
                // A file is recorded only after its move succeeds, so Dispose never tries to bring
                // back a file that was never moved.
                File.Move(Path.Combine(removal.root,file),Path.Combine(removal.staging,file));removal.moved!.Add(file);
            }
        }catch{removal.Dispose();throw;}
        return removal;
    }

    public void Commit()
    {
        if(moved==null)return;
        moved=null;
        if(Directory.Exists(staging))Directory.Delete(staging,true);
        // Only empty folders are deleted, and the nested subfolder goes first so the root can be
        // empty when its turn comes; a folder still holding anything stays.
        foreach(string folder in new[]{Path.Combine(root,"MidiX"),root})if(Directory.Exists(folder)&&!Directory.EnumerateFileSystemEntries(folder).Any())Directory.Delete(folder);
    }

    public void Dispose()
    {
        List<string>? files=moved;
        moved=null;
        if(files==null)return;
        // The destination folders still exist because Begin only moves files, so each file returns
        // to its original place.
        foreach(string file in files)File.Move(Path.Combine(staging,file),Path.Combine(root,file));
        if(Directory.Exists(staging))Directory.Delete(staging,true);
    }
}
