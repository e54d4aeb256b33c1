/// <summary>
/// Build metadata for this assembly. The string and bool members are const, so their values are
/// fixed into any code reading them when it compiles. GitCommitDate is static readonly because a
/// DateTime cannot be const, and it is built from UTC ticks.
/// </summary>
internal static class ThisAssembly
{
    /// <summary>
    /// The assembly version.
    /// </summary>
    internal const string AssemblyVersion = "1.0.0.0";
    /// <summary>
    /// The assembly file version.
    /// </summary>
    internal const string AssemblyFileVersion = "1.0.119.29161";
    /// <summary>
    /// The assembly informational version.
    /// </summary>
    internal const string AssemblyInformationalVersion = "1.0.119+e9716fb5b9";
    /// <summary>
    /// The assembly title.
    /// </summary>
    internal const string AssemblyName = "Brarovo.Front.Api.TelsaLin";
    /// <summary>
    /// The assembly configuration.
    /// </summary>
    internal const string AssemblyConfiguration = "Release";
    /// <summary>
    /// The git commit id, if available.
    /// </summary>
    internal const string GitCommitId = "e9716fb5b9145072e619d8debfb81c79c460a3b7";
    /// <summary>
    /// The git commit date, if available.
    /// </summary>
    internal static readonly global::System.DateTime GitCommitDate = new global::System.DateTime(639147048570000000L, global::System.DateTimeKind.Utc);
    /// <summary>
    /// Whether a public release version.
    /// </summary>
    internal const bool IsPublicRelease = true;
    /// <summary>
    /// Whether a prerelease version.
    /// </summary>
    internal const bool IsPrerelease = false;
    /// <summary>
    /// The originating project's assembly name.
    /// </summary>
    internal const string RootNamespace = "Brarovo.Front.Api.TelsaLin";
}
