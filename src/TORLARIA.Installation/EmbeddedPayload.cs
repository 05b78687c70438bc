/*
 * Serves the application payload stored as two manifest resources in the setup assembly. Load
 * deserializes the manifest once and keeps a factory that reopens the zip resource on each
 * OpenArchive call. OpenFile opens an entry only when its size matches the manifest, and
 * ValidateEncoding rejects file names Windows cannot store.
 */
using System.IO.Compression;
using System.Reflection;
using System.Text;
using System.Text.Json;

namespace TORLARIA.Installation;

/// <summary>The offline application payload: a manifest and a zip, embedded into TORLARIASetup.exe by scripts/Build-Installer.ps1.</summary>
public sealed class EmbeddedPayload
{
    public const string ManifestResource="TORLARIA.Payload.manifest.json";
    public const string ArchiveResource="TORLARIA.Payload.zip";
    private readonly Func<Stream> openArchive;

    public EmbeddedPayload(PayloadManifest manifest,Func<Stream> openArchive){Manifest=manifest;this.openArchive=openArchive;}

    public PayloadManifest Manifest { get; }

    /// <summary>Loads the payload embedded in the installer; null when the installer was built without one.</summary>
    public static EmbeddedPayload? Load(Assembly assembly)
    {
        using Stream? manifest=assembly.GetManifestResourceStream(ManifestResource);
        // A missing archive counts the same as a missing manifest: Load returns null rather than
        // half a payload.
        if(manifest==null||assembly.GetManifestResourceInfo(ArchiveResource)==null)return null;
        // A manifest whose JSON is the literal null deserializes to null and is turned into an
        // error here.
        PayloadManifest value=JsonSerializer.Deserialize<PayloadManifest>(manifest,JsonDefaults.Options)??throw new InvalidDataException("The embedded payload manifest is empty.");
        return new(value,()=>assembly.GetManifestResourceStream(ArchiveResource)!);
    }

    /// <summary>
    /// Because leaveOpen is false, disposing the archive also disposes the resource stream the
    /// factory opened for it.
    /// </summary>
    public ZipArchive OpenArchive() => new(openArchive(),ZipArchiveMode.Read,leaveOpen:false);

    /// <summary>
    /// ZipArchiveEntry.Length is the uncompressed size. For example, an entry that unpacks to 4096
    /// bytes opens only if the manifest also says 4096; otherwise it throws before any byte is
    /// read.
    /// </summary>
    public Stream OpenFile(ZipArchiveEntry entry,PayloadFile file) => entry.Length==file.Length?entry.Open():throw new InvalidDataException("Payload file size mismatch: "+file.Path);

    public static void ValidateEncoding(PayloadFile file)
    {
        // A name is accepted only if it is already in Unicode form C and contains no control
        // character and none of the characters listed.
        if(!file.Path.IsNormalized(NormalizationForm.FormC)||file.Path.Any(c=>char.IsControl(c)||"<>\"|?*".Contains(c)))throw new InvalidDataException("The payload contains a file name Windows cannot store: "+file.Path);
    }
}
