using System.Reflection;

// DSystem.Title and DDialog's window titles read this when no program assembly started the process.
[assembly: AssemblyTitle("QuanedexCommon")]
