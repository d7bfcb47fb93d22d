/*
 * Stores bundle and plugin state. It loads and saves that state with or without an explicit state
 * file, registers and looks up bundles by symbolic name and version, and applies the install,
 * uninstall, enable, disable and clear actions to a bundle.
 */
using System;
using Amazon.ZalraLor.Config.Internal.Model;

namespace Amazon.ZalraLor.Config.Internal.Repository
{
    internal interface IBundleRepository
    {
        void LoadBundlesState(string statefile);

        void SaveBundlesState(string statefile);

        void LoadPluginsState(string statefile);

        void SavePluginsState(string statefile);

        void Register(Model.BundleStateDto bundle, bool refreshPlugins);

        bool Unregister(BundleStateDto bundle, bool refreshPlugins);

        BundleStateDto GetBundle(string symbolicName, Version version);

        BundleStateDto[] GetBundles(string symbolicName);

        void Install(IBundle bundle);

        void Uninstall(IBundle bundle);

        void Enable(IBundle bundle);

        void Disable(IBundle bundle);

        void Clear(IBundle bundle);

        void LoadState();

        void SaveState();

    }
}
