/*
 * Records the identity of a loaded assembly (simple name, assembly version, manifest module
 * version id and informational version) so that it can be written as one log line. Capture reads
 * each value and passes the text values through Bounded, which drops any that are unusable.
 * Failures while reading are stored in the record and not thrown. ToLogFields then renders every
 * field with a placeholder for missing values.
 */
using System;
using System.Reflection;

namespace Norretro.Bridge.Core.Diagnostics
{
    /// <summary>
    /// Correlates deployed bytes with their build identity.
    /// </summary>
    public sealed class LoadedModuleIdentity
    {
        public string? Name { get; private set; }
        public string? ModuleVersionId { get; private set; }
        public string? InformationalVersion { get; private set; }
        public string? AssemblyVersion { get; private set; }
        public string? CaptureError { get; private set; }

        /// <summary>
        /// A null assembly throws. Any other exception keeps the fields already set and stores only
        /// the exception's type name in CaptureError.
        /// </summary>
        public static LoadedModuleIdentity Capture(Assembly assembly)
        {
            if (assembly is null) throw new ArgumentNullException(nameof(assembly));
            var identity = new LoadedModuleIdentity();
            try
            {
                var name = assembly.GetName();
                identity.Name = Bounded(name.Name);
                identity.AssemblyVersion = Bounded(name.Version?.ToString());
                var mvid = assembly.ManifestModule.ModuleVersionId;
                // An empty GUID is treated as absent so the log shows "unknown". The "D" format
                // writes 32 hex digits separated by hyphens.
                identity.ModuleVersionId = mvid == Guid.Empty ? null : mvid.ToString("D");
                identity.InformationalVersion = Bounded(assembly
                    .GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion);
            }
            catch (Exception ex)
            {
                identity.CaptureError = ex.GetType().Name;
            }
            return identity;
        }

        /// <summary>
        /// Produces space-separated key=value pairs. Missing values print "unknown", and the
        /// absence of a capture error prints "none".
        /// </summary>
        public string ToLogFields() =>
            "name=" + (Name ?? "unknown") +
            " mvid=" + (ModuleVersionId ?? "unknown") +
            " informationalVersion=" + (InformationalVersion ?? "unknown") +
            " assemblyVersion=" + (AssemblyVersion ?? "unknown") +
            " captureError=" + (CaptureError ?? "none");

        /// <summary>
        /// Returns null for null or whitespace text, for text longer than 256 characters and for
        /// text containing CR or LF, so each field stays on the single log line.
        /// </summary>
        private static string? Bounded(string? value) =>
            !string.IsNullOrWhiteSpace(value) && value.Length <= 256 &&
            value.IndexOfAny(new[] { '\r', '\n' }) < 0 ? value : null;
    }
}
