using System.Reflection;

// The server prints its start line with the title of this assembly (SystemRunner.Init).
[assembly: AssemblyTitle("plasticd")]
