using System;
using System.CodeDom.Compiler;
using System.Diagnostics.CodeAnalysis;
#pragma warning disable 1591

[GeneratedCode("Nerdbank.GitVersioning.Tasks", "3.6.139.59561")]
[ExcludeFromCodeCoverage]
internal static class ThisAssembly
{
    internal const string AssemblyConfiguration = "Release";
    internal const string AssemblyFileVersion = "1.0.25.65239";
    internal const string AssemblyInformationalVersion = "1.0.25+fed7d0b91c";
    internal const string AssemblyName = "Brarovo.Front.Api.EfstaAt";
    internal const string AssemblyTitle = "Brarovo.Front.Api.EfstaAt";
    internal const string AssemblyVersion = "1.0.25.65239";
    internal const string GitCommitId = "fed7d0b91cd83fd26cdf780d0652c5be54327013";
    internal readonly static System.DateTime GitCommitDate = new System.DateTime(638913782600000000, System.DateTimeKind.Utc);
    internal const bool IsPrerelease = false;
    internal const bool IsPublicRelease = true;
    internal const string RootNamespace = "Brarovo.Front.Api.EfstaAt";
}
