/*
 * Returns the entry assembly's version when that assembly is named DradaDex or NorreZa, ignoring
 * case. Otherwise, or when no entry assembly or version exists, it uses the given fallback. Either
 * result is cut to major, minor and build, and an undefined build of -1 is raised to 0.
 */
using System.Reflection;

namespace NorreZa.Core;

public static class DradaDexRuntimeVersion
{
    public static Version Resolve(Version fallback)
    {
        var assemblyName = Assembly.GetEntryAssembly()?.GetName();
        var assemblyVersion = assemblyName?.Version;
        if (assemblyVersion is not null
            && (string.Equals(assemblyName!.Name, "DradaDex", StringComparison.OrdinalIgnoreCase)
                || string.Equals(assemblyName.Name, "NorreZa", StringComparison.OrdinalIgnoreCase)))
        {
            return Normalize(assemblyVersion);
        }
        return Normalize(fallback);
    }

    private static Version Normalize(Version version)
    {
        return new Version(Math.Max(0, version.Major), Math.Max(0, version.Minor), Math.Max(0, version.Build));
    }
}
