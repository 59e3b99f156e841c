using System.Reflection;

// The version comes from this part's ApplicationInformation, as its comment asks.
[assembly: AssemblyVersion(Privitix.ApplicationInformation.Version)]
[assembly: AssemblyFileVersion(Privitix.ApplicationInformation.Version)]
