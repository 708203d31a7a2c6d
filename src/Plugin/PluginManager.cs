/*
 * Discovers plug-ins once, at construction. Every .dll in the given folder is loaded, and each
 * concrete class in it that implements IPlugin is created through its public parameterless
 * constructor. Each instance is paired with a PluginContext whose download folder is Downloads
 * under the temp path, plus the plug-in's UniqueID. A missing folder is logged and leaves the list
 * empty. The host later raises a plug-in's StateChanged through the context's OnStateChanged.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using Torritix.Obviria.FrameworkCore.Utility;
using Torritix.Obviria.Logger;

namespace Torritix.Obviria.Update.Plugin
{
    /// <summary>
    /// Loads each assembly in a folder and creates each plug-in type in it.
    /// </summary>
    public class PluginManager
    {
        private static readonly ILog _Logger = LogManager.GetLogger(typeof(PluginManager));

        public PluginManager(string pluginFolder)
        {
            // Made before the folder check, so the list is empty rather than null when the folder
            // is missing.
            PluginHoodList = new List<PluginHood>();
            if (!Directory.Exists(pluginFolder))
            {
                _Logger.Warn("Plug-in folder not found: " + pluginFolder);
                return;
            }

            foreach (string assemblyPathName in Directory.GetFiles(pluginFolder, "*.dll"))
            {
                // Interfaces and abstract classes are filtered out because they cannot be created.
                // An assembly that fails to load, or whose types can't all be loaded, throws out
                // of the constructor.
                foreach (Type pluginType in Assembly.LoadFrom(assemblyPathName).GetTypes().Where(type => typeof(IPlugin).IsAssignableFrom(type) && type.IsClass && !type.IsAbstract))
                {
                    IPlugin plugin = (IPlugin)Activator.CreateInstance(pluginType);
                    // The folder is named by UniqueID, so plug-ins that share an id would share a
                    // download folder.
                    PluginHoodList.Add(new PluginHood(plugin, new PluginContext(Path.Combine(FilePathUtility.TempPath, "Downloads", plugin.UniqueID.ToString()))));
                    _Logger.Info($"Loaded plug-in {pluginType.FullName} ({plugin.UniqueID}) from {assemblyPathName}");
                }
            }
        }

        public List<PluginHood> PluginHoodList { get; }
    }

    /// <summary>
    /// A loaded plug-in with its context.
    /// </summary>
    public class PluginHood
    {
        public PluginHood(IPlugin plugin, PluginContext pluginContext)
        {
            Plugin = plugin;
            PluginContext = pluginContext;
        }

        public IPlugin Plugin { get; }

        public PluginContext PluginContext { get; }
    }

    /// <summary>
    /// What the host gives a plug-in: its download folder and the host's state changes.
    /// </summary>
    public class PluginContext
    {
        public PluginContext(string downloadFolder)
        {
            DownloadFolder = downloadFolder;
        }

        public string DownloadFolder { get; }

        public event EventHandler<StateChangedEventArgs> StateChanged;

        public void OnStateChanged(StateChangedEventArgs e)
        {
            StateChanged?.Invoke(this, e);
        }
    }

    public enum HostStage
    {
        InProgress
    }

    public class StateChangedEventArgs : EventArgs
    {
        public StateChangedEventArgs(HostStage hostStage, ResponseItemInfo responseItem)
        {
            HostStage = hostStage;
            ResponseItem = responseItem;
        }

        public HostStage HostStage { get; }

        public ResponseItemInfo ResponseItem { get; }
    }
}
