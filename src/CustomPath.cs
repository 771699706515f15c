/*
 * Exposes the directory of the running assembly, for locating files beside it.
 */
using System.IO;
using System.Reflection;

internal static class CustomPath 
{
    public static string AssemblyFolder => Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
}
