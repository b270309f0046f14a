using System;
using System.CodeDom.Compiler;
using System.Diagnostics.CodeAnalysis;

/// <summary>
/// Attributes to use at runtime regarding the build.
/// </summary>
/// <remarks>
/// This class is *not* meant to be public, so that all references to it within the assembly it is built into
/// can resolve to the specific assembly's copy of this class.
/// </remarks>
[GeneratedCode("Nerdbank.GitVersioning.Tasks", "3.5.107.25444")]
[ExcludeFromCodeCoverage]
internal static class ThisAssembly
{
	/// <summary>
	/// The version of the assembly.
	/// </summary>
	internal const string AssemblyVersion = "1.0.0.0";

	/// <summary>
	/// The file version of the assembly.
	/// </summary>
	internal const string AssemblyFileVersion = "1.0.33.902";

	/// <summary>
	/// The informational version of the assembly.
	/// </summary>
	internal const string AssemblyInformationalVersion = "1.0.33-beta+03860d22e0";

	/// <summary>
	/// The name of the assembly.
	/// </summary>
	internal const string AssemblyName = "Resto.Front.Api.ECRXConnectGE";

	/// <summary>
	/// The title of the assembly.
	/// </summary>
	internal const string AssemblyTitle = "Resto.Front.Api.ECRXConnectGE";

	/// <summary>
	/// The configuration of the build.
	/// </summary>
	internal const string AssemblyConfiguration = "Release";

	/// <summary>
	/// The value of the RootNamespace property in the project.
	/// </summary>
	internal const string RootNamespace = "Resto.Front.Api.ECRXConnectGE";

	/// <summary>
	/// The value of the GitCommitId property.
	/// </summary>
	internal const string GitCommitId = "03860d22e08e0117dd7773070d4e79573b05f0a0";

	/// <summary>
	/// The value of the GitCommitDateTicks property.
	/// </summary>
	internal static readonly DateTime GitCommitDate = new DateTime(639222219770000000, DateTimeKind.Utc);

	/// <summary>
	/// A value indicating whether this is a prerelease build.
	/// </summary>
	internal const bool IsPrerelease = true;

	/// <summary>
	/// A value indicating whether this build comes from a version tag.
	/// </summary>
	internal const bool IsPublicRelease = false;
}
