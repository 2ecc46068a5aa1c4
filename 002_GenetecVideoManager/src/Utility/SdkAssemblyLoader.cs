using System;
using System.IO;
using System.Reflection;

namespace GenetecVideoManager.Utility
{
    /// <summary>
    /// Lets the Genetec SDK assemblies load from the SDK's install folder, named by the
    /// GENETEC_SDK_FOLDER environment variable, else the executable's folder.
    /// </summary>
    public static class SdkAssemblyLoader
    {
        private static string _sdkFolder;

        public static void Start()
        {
            _sdkFolder = Environment.GetEnvironmentVariable("GENETEC_SDK_FOLDER") ?? AppDomain.CurrentDomain.BaseDirectory;
            AppDomain.CurrentDomain.AssemblyResolve += OnAssemblyResolve;
        }

        public static void Stop()
        {
            AppDomain.CurrentDomain.AssemblyResolve -= OnAssemblyResolve;
        }

        private static Assembly OnAssemblyResolve(object sender, ResolveEventArgs args)
        {
            string assemblyPath = Path.Combine(_sdkFolder, new AssemblyName(args.Name).Name + ".dll");
            return File.Exists(assemblyPath) ? Assembly.LoadFrom(assemblyPath) : null;
        }
    }
}
