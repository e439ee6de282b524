using System.Reflection;

// DSystem.Title and Fileversion and DApplicationVersion read these from the start program.
[assembly: AssemblyTitle("Backend")]
[assembly: AssemblyProduct("QUANEDEX Office")]
[assembly: AssemblyVersion("1.0.0.0")]
[assembly: AssemblyFileVersion("1.0.0.0")]
