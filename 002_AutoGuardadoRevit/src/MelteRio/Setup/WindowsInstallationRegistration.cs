using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Win32;

namespace MelteRio.Setup
{
    /// <summary>
    /// The product's entry in the list of installed programs. Capture and Restore let InstallEngine
    /// roll the entry back together with the files.
    /// </summary>
    internal interface IInstallationRegistration
    {
        object Capture(string root);
        void Restore(object state);
        void Register(string root, string maintenancePath, string version);
        void Remove(string root);
    }

    /// <summary>
    /// The per-user uninstall entry under HKCU; a null key path means the product's own key.
    /// </summary>
    internal sealed class WindowsInstallationRegistration : IInstallationRegistration
    {
        private const string DefaultKey = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\FENDELOR_AutoSave";
        private readonly string keyPath;

        internal WindowsInstallationRegistration(string keyPath) { this.keyPath = keyPath ?? DefaultKey; }

        /// <summary>
        /// Returns the key's values with their kinds, or null when the key is absent.
        /// </summary>
        public object Capture(string root)
        {
            using (RegistryKey key = Registry.CurrentUser.OpenSubKey(keyPath))
                return key == null ? null : key.GetValueNames().ToDictionary(name => name,
                    name => Tuple.Create(key.GetValue(name, null, RegistryValueOptions.DoNotExpandEnvironmentNames), key.GetValueKind(name)));
        }

        public void Restore(object state)
        {
            Registry.CurrentUser.DeleteSubKeyTree(keyPath, false);
            var values = state as Dictionary<string, Tuple<object, RegistryValueKind>>;
            if (values == null) return;
            using (RegistryKey key = Registry.CurrentUser.CreateSubKey(keyPath))
                foreach (var value in values) key.SetValue(value.Key, value.Value.Item1, value.Value.Item2);
        }

        /// <summary>
        /// Uninstalling from the list of programs starts the maintenance copy with --uninstall.
        /// </summary>
        public void Register(string root, string maintenancePath, string version)
        {
            using (RegistryKey key = Registry.CurrentUser.CreateSubKey(keyPath))
            {
                key.SetValue("DisplayName", "FENDELOR AutoSave");
                key.SetValue("DisplayVersion", version);
                key.SetValue("Publisher", "FENDELOR ARCHITECTS");
                key.SetValue("InstallLocation", root);
                key.SetValue("DisplayIcon", maintenancePath);
                key.SetValue("UninstallString", "\"" + maintenancePath + "\" --uninstall");
            }
        }

        public void Remove(string root) { Registry.CurrentUser.DeleteSubKeyTree(keyPath, false); }
    }
}
