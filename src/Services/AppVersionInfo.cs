using System.Reflection;

namespace RadialMenuApp.Services;

public static class AppVersionInfo
{
    /// <summary>The informational version without a source-revision suffix, else the assembly version.</summary>
    public static string Current { get; } =
        (typeof(AppVersionInfo).Assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion
         ?? typeof(AppVersionInfo).Assembly.GetName().Version?.ToString()
         ?? "0.0.0").Split('+')[0];
}
