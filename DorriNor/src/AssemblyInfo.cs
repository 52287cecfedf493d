using System.Reflection;

[assembly: System.Reflection.AssemblyVersion("1.4.3.0")]
[assembly: System.Reflection.AssemblyFileVersion("1.4.3.0")]
[assembly: System.Reflection.AssemblyProduct("DorriNor")]
