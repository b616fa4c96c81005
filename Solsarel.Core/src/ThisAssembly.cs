using System;
using System.CodeDom.Compiler;
using System.Diagnostics.CodeAnalysis;
using System.Reflection;

/// <summary>
/// Provides programmatic access to the assembly and package version numbers as defined in the current project's build configuration.
/// </summary>
[GeneratedCode("Nerdbank.GitVersioning.Tasks", "3.4.220.64166")]
[ExcludeFromCodeCoverage]
static class ThisAssembly {
    /// <summary>
    /// The value of the MSBuild $(Configuration) property.
    /// </summary>
    internal const string AssemblyConfiguration = "Release";

    /// <summary>
    /// The Win32 file version (e.g. "1.2.3.456").
    /// </summary>
    internal const string AssemblyFileVersion = "4.0.79.38233";

    /// <summary>
    /// The informational version (e.g. "1.2.3+abcdef1234").
    /// </summary>
    internal const string AssemblyInformationalVersion = "4.0.79+5995aed73a";

    /// <summary>
    /// The name of the assembly.
    /// </summary>
    internal const string AssemblyName = "Solsarel.Core";

    /// <summary>
    /// The title of the assembly.
    /// </summary>
    internal const string AssemblyTitle = "Solsarel.Core";

    /// <summary>
    /// The version of the assembly (e.g. "1.2.3.0").
    /// </summary>
    internal const string AssemblyVersion = "4.0.0.0";

    /// <summary>
    /// The SHA-1 Git commit ID of the most recent commit.
    /// </summary>
    internal const string GitCommitId = "5995aed73a456bd2b466a164429221219d9c664f";

    /// <summary>
    /// The date of the most recent commit.
    /// </summary>
    internal static readonly DateTime GitCommitDate = new DateTime(639236187010000000L, DateTimeKind.Utc);

    /// <summary>
    /// Indicates whether this build is a prerelease version.
    /// </summary>
    internal const bool IsPrerelease = false;

    /// <summary>
    /// Indicates whether this build is a public release.
    /// </summary>
    internal const bool IsPublicRelease = true;

    /// <summary>
    /// The root namespace of all public types declared in this project.
    /// </summary>
    internal const string RootNamespace = "Solsarel.Core";
}
