namespace Braroro.Elvovia.TC.GenetecAdapter;

using System;
using System.IO;
using System.Reflection;

/// <summary>
/// Lets the Genetec SDK assemblies load from the SDK's install folder, named by the
/// GENETEC_SDK_FOLDER environment variable, else the executable's folder.
/// </summary>
public static class SdkAssemblyLoader
{
    private static string sdkFolder;

    /// <summary>
    /// Adds the resolve handler; called before any SDK type is touched.
    /// </summary>
    public static void Start()
    {
        sdkFolder = Environment.GetEnvironmentVariable("GENETEC_SDK_FOLDER") ?? AppDomain.CurrentDomain.BaseDirectory;
        AppDomain.CurrentDomain.AssemblyResolve += OnAssemblyResolve;
    }

    /// <summary>
    /// Removes the resolve handler.
    /// </summary>
    public static void Stop()
    {
        AppDomain.CurrentDomain.AssemblyResolve -= OnAssemblyResolve;
    }

    private static Assembly OnAssemblyResolve(object sender, ResolveEventArgs args)
    {
        var assemblyPath = Path.Combine(sdkFolder, new AssemblyName(args.Name).Name + ".dll");
        return File.Exists(assemblyPath) ? Assembly.LoadFrom(assemblyPath) : null;
    }
}
