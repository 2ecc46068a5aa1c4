/*
 * Starts the SDK assembly loader before anything else, then runs GenetecVideoManager. In an
 * interactive session it calls TestStartupAndStop; otherwise it runs as a Windows service. The
 * loader is stopped after either path returns.
 */
using log4net.Config;
using System;
using System.ServiceProcess;
using GenetecVideoManager.Utility;

[assembly: XmlConfigurator(Watch = true)]

namespace GenetecVideoManager
{
  static class Program
  {
    static void Main(string[] args)
    {
      SdkAssemblyLoader.Start();

      if (Environment.UserInteractive)
      {
        var genetecVideoManager = new GenetecVideoManager();
        genetecVideoManager.TestStartupAndStop(args);
      }
      else
      {
        ServiceBase.Run(new GenetecVideoManager());
      }

      SdkAssemblyLoader.Stop();
    }
  }
}
