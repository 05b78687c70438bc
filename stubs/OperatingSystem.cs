// Stand-in for System.OperatingSystem.IsWindowsVersionAtLeast so TORLARIA.Installation runs in the Linux tests;
// it answers as Windows 10 22H2 (10.0.19045.0) would.
namespace System;

public static class OperatingSystem
{
    public static bool IsWindowsVersionAtLeast(int major, int minor = 0, int build = 0, int revision = 0) =>
        new Version(10, 0, 19045, 0) >= new Version(major, minor, build, revision);
}
