using System;

/// <content>
/// The ThisAssembly class.
/// </content>
[System.CodeDom.Compiler.GeneratedCodeAttribute("Nerdbank.GitVersioning.Tasks", "3.10.94.57001")]
[global::System.Diagnostics.CodeAnalysis.ExcludeFromCodeCoverageAttribute]
internal static class ThisAssembly
{
	/// <summary>
	/// The full git commit hash of the repo when this assembly was built.
	/// </summary>
	internal const string GitCommitId = "d663e7998aec42c2c22d6af8e42261fa5f616b08";

	/// <summary>
	/// The commit date from HEAD of the repo when this assembly was built.
	/// </summary>
	internal static readonly DateTime GitCommitDate = new DateTime(639284737080000000, DateTimeKind.Utc);

	/// <summary>
	/// The author date of the commit from HEAD of the repo when this assembly was built.
	/// </summary>
	internal static readonly DateTime GitCommitAuthorDate = new DateTime(639284737080000000, DateTimeKind.Utc);

	/// <summary>
	/// The root namespace of the projects where this file was included.
	/// </summary>
	internal const string RootNamespace = "Brarovo.Front.Api.LoyaltyPosAssistant";

	/// <summary>
	/// The configuration of the build.
	/// </summary>
	internal const string AssemblyConfiguration = "Release";

	/// <summary>
	/// The assembly name of the assembly produced by the project where this file was included.
	/// </summary>
	internal const string AssemblyName = "Brarovo.Front.Api.LoyaltyPosAssistant";

	/// <summary>
	/// The title of the assembly produced by the project where this file was included.
	/// </summary>
	internal const string AssemblyTitle = "Brarovo.Front.Api.LoyaltyPosAssistant";

	/// <summary>
	/// The inferred version of the assembly produced by the project where this file was included.
	/// </summary>
	internal const string AssemblyVersion = "1.0.0.0";

	/// <summary>
	/// The informational version of the assembly produced by the project where this file was included.
	/// </summary>
	internal const string AssemblyInformationalVersion = "1.0.21+d663e7998a";

	/// <summary>
	/// The file version of the assembly produced by the project where this file was included.
	/// </summary>
	internal const string AssemblyFileVersion = "1.0.21.54883";

	/// <summary>
	/// A value indicating whether the version is a prerelease.
	/// </summary>
	internal const bool IsPrerelease = false;

	/// <summary>
	/// A value indicating whether this is a public release.
	/// </summary>
	internal const bool IsPublicRelease = true;
}
