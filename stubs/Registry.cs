// Stand-in for the Windows registry (Microsoft.Win32.RegistryKey) so TORLARIA.Installation runs in the Linux tests;
// an in-memory store with one tree per hive, shared by all views, holding only the members the library calls.
using System.Collections.Concurrent;
using System.Globalization;

namespace Microsoft.Win32;

public enum RegistryHive { CurrentUser, LocalMachine }

public enum RegistryView { Registry64, Registry32 }

public enum RegistryValueKind { String = 1, ExpandString = 2, Binary = 3, DWord = 4, MultiString = 7, QWord = 11 }

public enum RegistryValueOptions { DoNotExpandEnvironmentNames = 1 }

public sealed class RegistryKey : IDisposable
{
    private static readonly ConcurrentDictionary<string, OrderedDictionary<string, (object Value, RegistryValueKind Kind)>> Keys = new(StringComparer.OrdinalIgnoreCase);
    private readonly string path;
    private readonly bool writable;

    private RegistryKey(string path, bool writable)
    {
        this.path = path;
        this.writable = writable;
    }

    // Values keep their insertion order, as Windows enumerates them.
    private T Values<T>(Func<OrderedDictionary<string, (object Value, RegistryValueKind Kind)>, T> action)
    {
        if (!Keys.TryGetValue(path, out var values)) throw new IOException("Illegal operation attempted on a registry key that has been marked for deletion.");
        lock (values) return action(values);
    }

    public static RegistryKey OpenBaseKey(RegistryHive hive, RegistryView view)
    {
        Keys.TryAdd(hive.ToString(), new(StringComparer.OrdinalIgnoreCase));
        return new(hive.ToString(), true);
    }

    /// <summary>
    /// A null name gives a NullReferenceException in this stub, where the real method throws
    /// ArgumentNullException.
    /// </summary>
    public RegistryKey? OpenSubKey(string name, bool writable = false) => Keys.ContainsKey(Child(name)) ? new(Child(name), writable) : null;

    public RegistryKey CreateSubKey(string name)
    {
        Writable();
        for (string key = Child(name); key != path; key = key[..key.LastIndexOf('\\')])
            Keys.TryAdd(key, new(StringComparer.OrdinalIgnoreCase));
        return new(Child(name), true);
    }

    public void DeleteSubKeyTree(string name, bool throwOnMissingSubKey)
    {
        Writable();
        string key = Child(name);
        if (!Keys.ContainsKey(key))
        {
            if (throwOnMissingSubKey) throw new ArgumentException("The registry key does not exist: " + name);
            return;
        }
        foreach (string item in Keys.Keys)
            if (item.Equals(key, StringComparison.OrdinalIgnoreCase) || item.StartsWith(key + "\\", StringComparison.OrdinalIgnoreCase))
                Keys.TryRemove(item, out _);
    }

    public object? GetValue(string name, object? defaultValue = null, RegistryValueOptions options = 0) => Values(values =>
        !values.TryGetValue(name, out var value) ? defaultValue
        : value.Kind == RegistryValueKind.ExpandString && options != RegistryValueOptions.DoNotExpandEnvironmentNames ? Environment.ExpandEnvironmentVariables((string)value.Value)
        : value.Value);

    public RegistryValueKind GetValueKind(string name) =>
        Values(values => values.TryGetValue(name, out var value) ? value.Kind : throw new IOException("The specified registry value does not exist: " + name));

    public string[] GetValueNames() => Values(values => values.Keys.ToArray());

    public void SetValue(string name, object value) =>
        SetValue(name, value, value switch { int => RegistryValueKind.DWord, string[] => RegistryValueKind.MultiString, byte[] => RegistryValueKind.Binary, _ => RegistryValueKind.String });

    public void SetValue(string name, object value, RegistryValueKind kind)
    {
        Writable();
        Values(values => values[name] = (kind switch
        {
            RegistryValueKind.DWord => Convert.ToInt32(value, CultureInfo.InvariantCulture),
            RegistryValueKind.QWord => Convert.ToInt64(value, CultureInfo.InvariantCulture),
            RegistryValueKind.MultiString => (string[])value,
            RegistryValueKind.Binary => (byte[])value,
            _ => value.ToString()!,
        }, kind));
    }

    public void DeleteValue(string name, bool throwOnMissingValue)
    {
        Writable();
        if (!Values(values => values.Remove(name)) && throwOnMissingValue) throw new ArgumentException("No value exists with that name: " + name);
    }

    /// <summary>
    /// Flush does nothing in this stub, unlike the Windows registry, where it writes the key's
    /// pending changes to disk.
    /// </summary>
    public void Flush() { }

    /// <summary>
    /// Dispose does nothing in this stub, so a disposed key still works, whereas the real
    /// RegistryKey closes its handle and throws ObjectDisposedException on later use.
    /// </summary>
    public void Dispose() { }

    private string Child(string name) => path + "\\" + name.TrimEnd('\\');

    private void Writable()
    {
        if (!writable) throw new UnauthorizedAccessException("Cannot write to the registry key.");
    }
}
