using System.Reflection;

namespace Medulla.Properties
{
    internal static class AssemblyInfo
    {
        /// <summary>Compile information: the version and the source revision that the build recorded.</summary>
        public static string cinfo => typeof(AssemblyInfo).Assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()!.InformationalVersion;
    }
}
