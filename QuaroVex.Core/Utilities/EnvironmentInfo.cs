/*
 * Builds a fresh snapshot of app, OS and process facts on each call. The values are strings,
 * booleans and numbers boxed as objects.
 */
using System;
using System.Collections.Generic;
using System.Reflection;

namespace QuaroVex.Core.Utilities
{
    /// <summary>
    /// The machine and app facts sent with each error report.
    /// </summary>
    public static class EnvironmentInfo
    {
        public static Dictionary<string, object> Create()
        {
            // GetEntryAssembly can be null under a host without a managed entry point, and then
            // this assembly's version is used. WorkingSet is in bytes at the moment of the call.
            return new Dictionary<string, object>
            {
                ["AppVersion"] = (Assembly.GetEntryAssembly() ?? Assembly.GetExecutingAssembly()).GetName().Version.ToString(),
                ["OSVersion"] = Environment.OSVersion.ToString(),
                ["Is64BitOperatingSystem"] = Environment.Is64BitOperatingSystem,
                ["ClrVersion"] = Environment.Version.ToString(),
                ["ProcessorCount"] = Environment.ProcessorCount,
                ["WorkingSet"] = Environment.WorkingSet
            };
        }
    }
}
