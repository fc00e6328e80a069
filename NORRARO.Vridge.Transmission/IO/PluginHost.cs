using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using NORRARO.Vridge.API.Server.Services.Interfaces.RPC;
using NORRARO.Vridge.Transmission.Diagnostic;

namespace NORRARO.Vridge.Transmission.IO
{
    /// <summary>
    /// Loads the plug-ins found in the Plugins folder beside the program: every public class of
    /// their assemblies with a public constructor taking the router's RPC surface (the one the API
    /// services use: tracking, controllers, streaming control) is created once, with the router.
    /// A plug-in that fails to load is logged and skipped.
    /// </summary>
    internal class PluginHost
    {
        private readonly List<object> plugins = new List<object>();

        public void Init()
        {
            var folder = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Plugins");
            if (!Directory.Exists(folder))
                return;

            foreach (var file in Directory.GetFiles(folder, "*.dll"))
            {
                try
                {
                    var types = Assembly.LoadFrom(file).GetExportedTypes()
                        .Where(t => t.IsClass && !t.IsAbstract && t.GetConstructor(new[] { typeof(IRouterRPC) }) != null);
                    foreach (var type in types)
                    {
                        plugins.Add(Activator.CreateInstance(type, (IRouterRPC)Router.Instance));
                        Logger.Info("Plug-in loaded: " + type.FullName);
                    }
                }
                catch (Exception e)
                {
                    Logger.Warn($"Plug-in {Path.GetFileName(file)} not loaded: {e.Message}");
                }
            }
        }
    }
}
