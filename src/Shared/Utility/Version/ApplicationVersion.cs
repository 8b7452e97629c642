namespace Shared.Utility.Version;

using System.Reflection;

/// <summary>
/// The version of the client program (its assembly's informational version, without build metadata).
/// </summary>
public class ApplicationVersion
{
    private ApplicationVersion(string version)
    {
        Version = version;
    }

    public string Version { get; }

    public static ApplicationVersion Current()
    {
        var assembly = typeof(ApplicationVersion).Assembly;
        var version = assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion ?? assembly.GetName().Version?.ToString() ?? "0.0.0";
        return new ApplicationVersion(version.Split('+')[0]);
    }
}
