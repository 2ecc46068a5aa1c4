namespace Braroro.Elvovia.TC.GenetecAdapter;

using System;
using System.Diagnostics;
using System.IO;
using System.ServiceProcess;
using System.Threading;
using Braroro.Elvovia.Libs.DependencyInjection.Unity;
using Braroro.Elvovia.TC.Libs.Abstractions.ServiceHosting;
using Braroro.Elvovia.TC.Libs.StatusMap;
using Braroro.Elvovia.TC.Libs.Abstractions.Util;
using Braroro.Elvovia.TC.Libs.Messaging;
using Braroro.Elvovia.TC.GenetecAdapter.Config;

/// <summary>
/// Main program class.
/// </summary>
public static class Program
{
    /// <summary>
    /// Defines the main entry point for the application.
    /// </summary>
    public static void Main()
    {
        // Its token is passed to the started services and cancelled in the finally block so they
        // stop on every exit path.
        var cancellationTokenSource = new CancellationTokenSource();

        // Set the current directory to the executable path.
        Directory.SetCurrentDirectory(Path.GetDirectoryName(Process.GetCurrentProcess().MainModule.FileName));

        try
        {
            // Start Genetec SDK loader
            SdkAssemblyLoader.Start();

            // Construct DI factory
            var di = new DependencyFactory();
            // Unity must be selected before the defaults are registered, and Initialize
            // must run before StartServices and before any Resolve below.
            di.UseDependencyInjectionUnity()
              .UseMicroserviceDefaults()
              .Initialize()
              .StartServices(cancellationTokenSource.Token);

            // Resolve services.
            var config = di.Resolve<IGenetecAdapterConfig>();
            var statusMap = di.Resolve<IStatusMap>();
            var crypter = di.Resolve<ICrypter>();
            var messageBroker = di.Resolve<IMessageBroker>();
            var cameraConfig = di.Resolve<ICameraConfig>();

            // Create service base object
            var genetecAdapter = new GenetecAdapter(config, statusMap, crypter, messageBroker, cameraConfig);

            // Run service.
            if (Environment.UserInteractive)
            {
                // Start service as console application.
                Console.WriteLine("Startup");
                // In a console session the adapter runs directly, since ServiceBase.Run only works
                // when launched by the service control manager.
                genetecAdapter.TestStartup();
            }
            else
            {
                ServiceBase[] servicesToRun = new ServiceBase[] { genetecAdapter };
                // Blocks until the service control manager stops the service.
                ServiceBase.Run(servicesToRun);
            }

            Console.WriteLine("Stop");
            // Reached only after the adapter returns; a failure skips it and goes to the error
            // log.
            SdkAssemblyLoader.Stop();
        }
        catch (Exception exception)
        {
            // Write error to log file.
            var errorLog = File.CreateText(Path.Combine(Directory.GetCurrentDirectory(), "err.log"));
            // The file is overwritten each time, so only the latest startup failure is kept.
            errorLog.WriteLine(exception.ToString());
            errorLog.Flush();
            errorLog.Close();

            throw;
        }
        finally
        {
            cancellationTokenSource?.Cancel();
            cancellationTokenSource?.Dispose();
        }

        // Ends the process with 0 after a normal stop; a failure is rethrown above and reaches
        // the runtime's own handler instead.
        Environment.Exit(0);
    }

    private static readonly ManualResetEvent canExit = new ManualResetEvent(false);
}
