using System.Reflection;

// The version comes from this project's ApplicationInformation.
[assembly: AssemblyVersion(Privitix.ApplicationInformation.Version)]
[assembly: AssemblyFileVersion(Privitix.ApplicationInformation.Version)]
