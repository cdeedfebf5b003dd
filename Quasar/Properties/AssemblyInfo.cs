using System.Reflection;

// The runtime carries the same version as the compiler (Quasar.exe): --version and the --help
// banner print it.
[assembly: AssemblyVersion("1.0.*")]
