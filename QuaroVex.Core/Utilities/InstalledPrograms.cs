/*
 * Lists installed programs by name and version from three registry places in turn: 64-bit
 * machine-wide, 32-bit machine-wide and the current user's. Everything goes into one list, and
 * duplicates are not removed.
 */
using System.Collections.Generic;
using Microsoft.Win32;
using QuaroVex.Core.Models;

namespace QuaroVex.Core.Utilities
{
    /// <summary>
    /// The programs installed on this computer, as the registry's Uninstall keys list them.
    /// </summary>
    public static class InstalledPrograms
    {
        private const string UninstallKey = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall";

        public static List<Program> GetInstalledPrograms()
        {
            var programs = new List<Program>();
            Read(RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64), programs);
            Read(RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32), programs);
            Read(RegistryKey.OpenBaseKey(RegistryHive.CurrentUser, RegistryView.Default), programs);
            return programs;
        }

        private static void Read(RegistryKey baseKey, List<Program> programs)
        {
            // Each base key is disposed here, so the caller hands over a freshly opened one. A
            // view without the Uninstall key adds nothing.
            using (baseKey)
            using (var uninstall = baseKey.OpenSubKey(UninstallKey))
            {
                if (uninstall == null) return;
                foreach (var name in uninstall.GetSubKeyNames())
                {
                    // key can be null if an entry disappears between listing and opening. A
                    // DisplayVersion that isn't a string value leaves InstalledVersion null.
                    using (var key = uninstall.OpenSubKey(name))
                    {
                        // Entries without a DisplayName are updates and parts, not programs.
                        if (!(key?.GetValue("DisplayName") is string displayName)) continue;
                        programs.Add(new Program
                        {
                            Name = displayName,
                            InstalledVersion = key.GetValue("DisplayVersion") as string
                        });
                    }
                }
            }
        }
    }
}
