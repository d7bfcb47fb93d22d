/*
 * Keeps the known plugin states in memory and persists them as a JSON array of PluginStateDto.
 * Load replaces the list from a file, Get and Set look entries up by Name and are synchronized on
 * the instance, and Save writes the list back. A missing state file leaves the list empty, and
 * each plugin without an entry is reported as Enabled. A file that cannot be deserialized is
 * deleted while the list keeps its previous contents. Save creates the target directory but writes
 * nothing when the list is empty, so an existing file is then left as it was.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using Amazon.ZalraLor.Config.Contracts;
using Amazon.ZalraLor.Config.Impl;
using Newtonsoft.Json;

namespace Amazon.ZalraLor.Config.Internal.Model
{
    internal class PluginStateDao
    {
        private static readonly ILogger Log = LogFactory.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// Load replaces this list as a whole, so a list read earlier through PluginStateDtos may
        /// refer to the old one.
        /// </summary>
        IList<PluginStateDto> pluginStateDtos;

        public PluginStateDao()
        {
            pluginStateDtos = new Collection<PluginStateDto>();
        }

        public IEnumerable<PluginStateDto> PluginStateDtos { get { return pluginStateDtos; } }

        public void Load(string pluginStateFile)
        {
            Guard.AgainstEmptyOrWhiteSpace(pluginStateFile, "pluginStateFile");

            if (!File.Exists(pluginStateFile))
            {
                Log.Debug("No knowns plugins exist");
                Log.Debug("Plugin Store is clean");
                return;
            }

            try
            {
                using (StreamReader reader = File.OpenText(pluginStateFile))
                {
                    var ser = new JsonSerializer();
                    // A file holding JSON null yields an empty collection instead of a null list.
                    pluginStateDtos = (IList<PluginStateDto>)ser.Deserialize(reader, typeof(IList<PluginStateDto>)) ?? new Collection<PluginStateDto>();
                }
            }
            catch (Exception ex)
            {
                Log.Error("Failed to desereialize the plugin state file " + pluginStateFile, ex);
                Log.Debug("Deleting the possible corrupt file which framework will query and create again. " + pluginStateFile);
                // On failure the in-memory list is left unchanged, empty for a new instance, and
                // the bad file is removed.
                File.Delete(pluginStateFile);
            }
        }

        public void Save(string pluginStateFile)
        {
            Guard.AgainstEmptyOrWhiteSpace(pluginStateFile, "pluginStateFile");

            var serializer = new JsonSerializer { Formatting = Formatting.Indented };

            var dir = Path.GetDirectoryName(pluginStateFile);
            // A bare file name has no directory part, so nothing is created for it.
            if (!string.IsNullOrEmpty(dir))
            {
                Directory.CreateDirectory(dir);
            }

            // With no entries nothing is written, so an existing state file stays as it was
            // instead of being emptied.
            if (PluginStateDtos == null || !PluginStateDtos.Any()) return;
            
            using (var sw = new StreamWriter(pluginStateFile))
            {
                using (var writer = new JsonTextWriter(sw))
                {
                    serializer.Serialize(writer, PluginStateDtos);
                }
            }
        }

        public void LogPluginsState()
        {
            if (PluginStateDtos != null)
                foreach (PluginStateDto pluginStateDto in PluginStateDtos)
                {
                    Log.Debug(pluginStateDto.ToString());
                }
        }

        [MethodImpl(MethodImplOptions.Synchronized)]
        public void GetPluginState(PluginStateDto pluginStateDto)
        {
            Guard.AgainstNull(pluginStateDto, "pluginStateDto");

            // Names are compared ordinally and case-sensitively, so "Foo" and "foo" are different
            // plugins.
            IEnumerable<PluginStateDto> pluginStates = PluginStateDtos.Where(p => string.Equals(p.Name, pluginStateDto.Name));
            if (!pluginStates.Any()) 
            {
                //unknown by default its enabled
                pluginStateDto.State = PluginStateEnum.Enabled;
                return;
            }

            // The first match wins; unlike SetPluginState, duplicate names are not treated as an
            // error here.
            pluginStateDto.State = pluginStates.First().State; 
        }

        [MethodImpl(MethodImplOptions.Synchronized)]
        public void SetPluginState(PluginStateDto pluginStateDto)
        {
            Guard.AgainstNull(pluginStateDto, "pluginStateDto");

            IEnumerable<PluginStateDto> pluginStates = PluginStateDtos.Where(p => string.Equals(p.Name, pluginStateDto.Name));

            if (!pluginStates.Any())
            {
                // The caller's object itself is stored, so later changes to it also change the
                // store.
                pluginStateDtos.Add(pluginStateDto);
                return;
            }

            //there must be no more than one plugin known by name in our store
            if (pluginStates.Count() == 1)
            {
                // Only State is copied; the stored ClassName, Type and AssemblyPath stay as they
                // were.
                pluginStates.First().State = pluginStateDto.State;
                return;
            }

            // Reached only when two or more stored entries share the name.
            throw new Exception("Inconsistent plugin store exception");
        }
    }
}
