/*
 * Creates and checks folders for all-users installations so that only LocalSystem, Administrators
 * and TrustedInstaller may own or change them. Protected builds a fresh access list that does not
 * inherit: Administrators as owner, full control for LocalSystem and Administrators, and
 * read/execute for Users. CreateProtectedDirectory applies that list on creation or repair and
 * always ends with ValidateProtectedDirectory. GiveApplicationReadAccess replaces a single file's
 * list with the same rules.
 */
using System.Security.AccessControl;
using System.Security.Principal;

namespace TORLARIA.Installation;

/// <summary>ACLs of all-users folders and files.</summary>
internal static class MachineSecurity
{
    /// <summary>
    /// Any allow rule carrying even one of these bits counts as a write grant; a Modify grant to
    /// Users, for example, includes Write and Delete and is rejected.
    /// </summary>
    private const FileSystemRights Writes=FileSystemRights.Write|FileSystemRights.Delete|FileSystemRights.DeleteSubdirectoriesAndFiles|FileSystemRights.ChangePermissions|FileSystemRights.TakeOwnership|(FileSystemRights)0x50000000; // GENERIC_ALL|GENERIC_WRITE
    private static readonly SecurityIdentifier LocalSystem=new(WellKnownSidType.LocalSystemSid,null),Administrators=new(WellKnownSidType.BuiltinAdministratorsSid,null),Users=new(WellKnownSidType.BuiltinUsersSid,null),
        CreatorOwner=new(WellKnownSidType.CreatorOwnerSid,null),TrustedInstaller=new("S-1-5-80-956008885-3418522649-1831038044-1850103520-2282736869");

    public static void ValidateProtectedDirectory(string path)
    {
        DirectoryInfo directory=new(path);
        DirectorySecurity security=directory.GetAccessControl(AccessControlSections.Owner|AccessControlSections.Access);
        // An owner that is not one of the three trusted accounts fails, including an owner not
        // read as a SecurityIdentifier.
        bool trustedOwner=security.GetOwner(typeof(SecurityIdentifier)) is SecurityIdentifier owner&&Trusted(owner);
        // Both explicit and inherited rules are checked. CREATOR OWNER is skipped because such an
        // entry is a template for objects created later, not a grant to an existing account.
        bool userWritable=security.GetAccessRules(true,true,typeof(SecurityIdentifier)).Cast<FileSystemAccessRule>().Any(rule=>rule.AccessControlType==AccessControlType.Allow&&(rule.FileSystemRights&Writes)!=0&&
            rule.IdentityReference is SecurityIdentifier sid&&!Trusted(sid)&&sid!=CreatorOwner);
        // A folder that is a link or junction fails even when its owner and rules pass.
        if((directory.Attributes&FileAttributes.ReparsePoint)!=0||!trustedOwner||userWritable)
            throw new UnauthorizedAccessException("The all-users TORLARIA folder "+path+" is writable by standard users. Repair its permissions or choose another folder.");
    }

    public static void CreateProtectedDirectory(string path,bool repairExisting=false,bool requireNew=false)
    {
        DirectoryInfo directory=new(path);
        // A missing folder is created with the protected list already applied. An existing one is
        // refused when requireNew is set, is reset when repairExisting is set and it is not a
        // reparse point, and is otherwise left as found; the validation that follows then decides
        // in every case.
        if(!directory.Exists)directory.Create(Protected(new DirectorySecurity(),InheritanceFlags.ContainerInherit|InheritanceFlags.ObjectInherit));
        else if(requireNew)throw new IOException("A TORLARIA folder that setup must create already exists: "+path);
        else if(repairExisting&&(directory.Attributes&FileAttributes.ReparsePoint)==0)directory.SetAccessControl(Protected(new DirectorySecurity(),InheritanceFlags.ContainerInherit|InheritanceFlags.ObjectInherit));
        ValidateProtectedDirectory(path);
    }

    /// <summary>
    /// A file takes no inheritance flags, so its rules use InheritanceFlags.None.
    /// </summary>
    public static void GiveApplicationReadAccess(string path) => new FileInfo(path).SetAccessControl(Protected(new FileSecurity(),InheritanceFlags.None));

    private static bool Trusted(SecurityIdentifier sid) => sid==LocalSystem||sid==Administrators||sid==TrustedInstaller;

    private static T Protected<T>(T security,InheritanceFlags inheritance) where T:FileSystemSecurity
    {
        // Protecting the list and discarding inherited rules means that only the rules added below
        // apply.
        security.SetAccessRuleProtection(true,false);
        security.SetOwner(Administrators);
        foreach((SecurityIdentifier sid,FileSystemRights rights) in new[]{(LocalSystem,FileSystemRights.FullControl),(Administrators,FileSystemRights.FullControl),(Users,FileSystemRights.ReadAndExecute)})
            security.AddAccessRule(new FileSystemAccessRule(sid,rights,inheritance,PropagationFlags.None,AccessControlType.Allow));
        return security;
    }
}
