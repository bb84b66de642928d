using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Runtime.Loader;

namespace IQ.Platform.Bootstrap
{
    /// <summary>
    /// Deterministic, scoped assembly resolution for an IQ ecosystem add-in.
    ///
    /// <list type="bullet">
    ///   <item>Handles <c>Resolving</c> on the load context that loaded this assembly
    ///   (falling back to <c>AssemblyLoadContext.Default</c>).</item>
    ///   <item>Never touches <c>AppDomain.AssemblyResolve</c>.</item>
    ///   <item>Loads only simple names the caller explicitly whitelisted: from its own
    ///   cache, then from an assembly already loaded in this or the default context,
    ///   then as <c>name.dll</c> from its single directory.</item>
    ///   <item>Logs every decision and every exception, so failures are visible.</item>
    /// </list>
    /// </summary>
    public sealed class IqAssemblyResolver : IDisposable
    {
        /// <summary>
        /// Guards Installed. Install and Dispose both take this lock before any instance's _gate,
        /// and that fixed order keeps the two from deadlocking.
        /// </summary>
        private static readonly object InstalledGate = new object();
        private static readonly List<IqAssemblyResolver> Installed = new List<IqAssemblyResolver>();

        // Per-thread reentrancy guard so loading a whitelisted probe cannot
        // recursively re-enter this resolver for the very same name.
        [ThreadStatic]
        private static HashSet<string> _resolving;

        private readonly string _directory;
        private readonly HashSet<string> _whitelist;
        private readonly Action<string> _diagnostics;
        private readonly AssemblyLoadContext _context;
        private readonly object _gate = new object();
        private readonly Dictionary<string, Assembly> _cache =
            new Dictionary<string, Assembly>(StringComparer.OrdinalIgnoreCase);
        private bool _disposed;
        /// <summary>
        /// Starts at 1 for the creating Install, and every reuse adds one. The resolver unhooks
        /// only after Dispose has been called once per Install that returned it.
        /// </summary>
        private int _refCount = 1;

        private IqAssemblyResolver(string directory, HashSet<string> whitelist, Action<string> diagnostics, AssemblyLoadContext context)
        {
            _directory = directory;
            _whitelist = whitelist;
            _diagnostics = diagnostics;
            _context = context;
        }

        /// <summary>Directory this resolver probes for files it is willing to load.</summary>
        public string Directory
        {
            get { return _directory; }
        }

        /// <summary>Snapshot of the simple names this resolver manages.</summary>
        public IReadOnlyCollection<string> WhitelistedNames
        {
            // Copied under _gate because a later Install for the same directory can add names to
            // this set.
            get { lock (_gate) { return new List<string>(_whitelist).AsReadOnly(); } }
        }

        /// <summary>
        /// Whitelist-gated probe, the same path as the <c>Resolving</c> handler.
        /// </summary>
        internal Assembly Resolve(AssemblyName requested)
        {
            return ResolveSafe(requested);
        }

        /// <summary>
        /// Installs a resolver that probes the directory of the assembly containing
        /// this resolver type.
        /// </summary>
        public static IqAssemblyResolver InstallForCallingAddin(IEnumerable<string> assemblyNames, Action<string> diagnostics = null)
        {
            return InstallForAssembly(typeof(IqAssemblyResolver).Assembly, assemblyNames, diagnostics);
        }

        /// <summary>
        /// Installs a resolver that probes the directory of the supplied assembly
        /// (the add-in entry assembly).
        /// </summary>
        public static IqAssemblyResolver InstallForAssembly(Assembly addinAssembly, IEnumerable<string> assemblyNames, Action<string> diagnostics = null)
        {
            if (addinAssembly == null)
                throw new ArgumentNullException("addinAssembly");

            // Null or empty for an assembly loaded from bytes, which leaves no directory to probe.
            string location = SafeLocation(addinAssembly);
            string directory = string.IsNullOrEmpty(location) ? null : Path.GetDirectoryName(location);

            if (string.IsNullOrEmpty(directory))
            {
                throw new InvalidOperationException(
                    "IqAssemblyResolver could not determine a probe directory for assembly '"
                    + addinAssembly.FullName + "' (it may be loaded from memory). Use Install(directory, ...).");
            }

            return Install(directory, assemblyNames, diagnostics);
        }

        /// <summary>
        /// Installs a resolver that loads the exact simple names in
        /// <paramref name="assemblyNames"/> from <paramref name="addinDirectory"/>.
        ///
        /// If a resolver for the same directory already exists, its whitelist is
        /// <b>extended</b> with <paramref name="assemblyNames"/> and that instance
        /// is returned — one per directory (dedupe, not reset; no event leak).
        /// </summary>
        public static IqAssemblyResolver Install(string addinDirectory, IEnumerable<string> assemblyNames, Action<string> diagnostics = null)
        {
            if (addinDirectory == null)
                throw new ArgumentNullException("addinDirectory");
            if (assemblyNames == null)
                throw new ArgumentNullException("assemblyNames");

            string normalized = NormalizeDirectory(addinDirectory);
            // Names compare case-insensitively. Blank entries are dropped and the rest trimmed, so
            // " Foo " and "foo" count once.
            HashSet<string> whitelist = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (string name in assemblyNames)
            {
                if (!string.IsNullOrWhiteSpace(name))
                    whitelist.Add(name.Trim());
            }
            if (whitelist.Count == 0)
                throw new ArgumentException("At least one assembly name must be whitelisted.", "assemblyNames");

            // Resolution is hooked on the context that loaded this type; the default context is
            // used only when none is reported.
            AssemblyLoadContext context =
                AssemblyLoadContext.GetLoadContext(typeof(IqAssemblyResolver).Assembly)
                ?? AssemblyLoadContext.Default;

            lock (InstalledGate)
            {
                foreach (IqAssemblyResolver existing in Installed)
                {
                    // A resolver is reused only if it is live and matches both the normalized
                    // directory (case-insensitively) and the load context; otherwise a new one is
                    // created.
                    if (!existing._disposed
                        && PathsEqual(existing._directory, normalized)
                        && ReferenceEquals(existing._context, context))
                    {
                        lock (existing._gate)
                        {
                            foreach (string add in whitelist)
                                existing._whitelist.Add(add);
                            existing._refCount++;
                        }

                        existing.Trace("REUSE existing resolver @ " + normalized
                            + " (whitelist now: " + existing.WhitelistSnapshot() + ")");
                        return existing;
                    }
                }

                // Only a newly created resolver subscribes, so repeated Install calls for one
                // directory never add a second Resolving handler.
                IqAssemblyResolver resolver = new IqAssemblyResolver(normalized, whitelist, diagnostics, context);
                context.Resolving += resolver.OnContextResolving;
                Installed.Add(resolver);
                resolver.Trace("INSTALL resolver @ " + normalized + " (whitelist: " + resolver.WhitelistSnapshot() + ")");
                return resolver;
            }
        }

        // ------------------------------------------------------------------
        // Event handling
        // ------------------------------------------------------------------

        private Assembly OnContextResolving(AssemblyLoadContext context, AssemblyName requested)
        {
            return ResolveSafe(requested);
        }

        private Assembly ResolveSafe(AssemblyName requested)
        {
            // Any exception becomes null. A failed probe therefore never throws out of the
            // Resolving event, and later handlers or the runtime's own load failure still apply.
            try
            {
                return ResolveCore(requested);
            }
            catch (Exception ex)
            {
                Trace("ERROR resolving " + Describe(requested) + " => " + ex.GetType().Name + ": " + ex.Message);
                return null;
            }
        }

        private Assembly ResolveCore(AssemblyName requested)
        {
            if (requested == null)
                return null;

            string simpleName = requested.Name;
            if (string.IsNullOrEmpty(simpleName))
                return null;

            bool whitelisted;
            lock (_gate)
            {
                if (_disposed)
                    return null;
                whitelisted = _whitelist.Contains(simpleName);
            }

            if (!whitelisted)
                return null; // Not ours: leave it to other handlers.

            // Created lazily because a ThreadStatic field initializer would run only on the first
            // thread, leaving the field null on every other thread.
            HashSet<string> resolving = _resolving ?? (_resolving = new HashSet<string>(StringComparer.OrdinalIgnoreCase));
            // Add fails when this thread is already resolving the same name further up the stack.
            if (!resolving.Add(simpleName))
            {
                // Loading the whitelisted probe recursively re-entered this delegate
                // for the same name. Fall through rather than recurse forever.
                Trace("SKIP (reentrant) " + simpleName);
                return null;
            }

            try
            {
                // The lock is held across the disk load. Monitor locks are reentrant, so a
                // dependency resolved on the same thread during that load can re-enter; another
                // thread asking meanwhile waits.
                lock (_gate)
                {
                    // Checked again because Dispose may have run between the first check and
                    // taking the lock.
                    if (_disposed)
                        return null;

                    Assembly cached;
                    if (_cache.TryGetValue(simpleName, out cached))
                    {
                        Trace("RESOLVE " + Describe(requested) + " => CACHED " + Describe(cached));
                        return cached;
                    }

                    // An already loaded match is preferred over the file on disk, so a second copy
                    // is not loaded into the context.
                    Assembly loaded = FindAlreadyLoaded(requested);
                    if (loaded != null)
                    {
                        _cache[simpleName] = loaded;
                        Trace("RESOLVE " + Describe(requested) + " => LOADED " + Describe(loaded));
                        return loaded;
                    }

                    Assembly fromDisk = LoadFromDirectory(simpleName);
                    if (fromDisk != null)
                    {
                        _cache[simpleName] = fromDisk;
                        Trace("RESOLVE " + Describe(requested) + " => DISK " + Describe(fromDisk));
                        return fromDisk;
                    }

                    Trace("RESOLVE " + Describe(requested) + " => null (not found in " + _directory + ")");
                    return null;
                }
            }
            finally
            {
                // Runs on every exit, including the early returns inside the lock, so this thread
                // can resolve the name again later.
                resolving.Remove(simpleName);
            }
        }

        /// <summary>
        /// Finds an already loaded assembly whose simple name matches <paramref name="requested"/>
        /// among this context's assemblies and those of the default context.
        /// <para>
        /// Version policy: a candidate is rejected when its version is lower than the
        /// requested version; among accepted candidates the highest version wins.
        /// </para>
        /// </summary>
        private Assembly FindAlreadyLoaded(AssemblyName requested)
        {
            // Example: a request for 2.0 with 1.5 and 3.0 loaded gives 3.0, and 1.5 is rejected. A
            // request without a version accepts any version, and a candidate without one is never
            // filtered out.
            Version wanted = requested.Version;

            Assembly best = null;
            Version bestVersion = null;

            foreach (Assembly loaded in EnumerateLoaded())
            {
                AssemblyName loadedName;
                try
                {
                    loadedName = loaded.GetName();
                }
                catch (Exception)
                {
                    continue;
                }

                if (!string.Equals(loadedName.Name, requested.Name, StringComparison.OrdinalIgnoreCase))
                    continue;

                Version candidate = loadedName.Version;

                // Lower versions never satisfy the request.
                if (wanted != null && candidate != null && candidate < wanted)
                    continue;

                if (best == null)
                {
                    best = loaded;
                    bestVersion = candidate;
                    continue;
                }

                // A versionless candidate replaces nothing, while a versioned one replaces a
                // versionless pick.
                if (candidate != null && (bestVersion == null || candidate > bestVersion))
                {
                    best = loaded;
                    bestVersion = candidate;
                }
            }

            return best;
        }

        private IEnumerable<Assembly> EnumerateLoaded()
        {
            // Only this context's loaded assemblies, plus those of the default context.
            HashSet<Assembly> seen = new HashSet<Assembly>();

            foreach (Assembly assembly in _context.Assemblies)
            {
                if (seen.Add(assembly))
                    yield return assembly;
            }

            // When this context is the default, its assemblies were already yielded. The seen set
            // also drops any assembly listed twice.
            if (!ReferenceEquals(_context, AssemblyLoadContext.Default))
            {
                foreach (Assembly assembly in AssemblyLoadContext.Default.Assemblies)
                {
                    if (seen.Add(assembly))
                        yield return assembly;
                }
            }
        }

        private Assembly LoadFromDirectory(string simpleName)
        {
            // Strictly the file name within this resolver's directory.
            string candidate = Path.Combine(_directory, simpleName + ".dll");
            // Only <directory>\<name>.dll is tried; for the name "Foo" that is Foo.dll directly in
            // the probe directory.
            if (!File.Exists(candidate))
                return null;

            // LoadFromAssemblyPath rejects relative paths, hence GetFullPath.
            return _context.LoadFromAssemblyPath(Path.GetFullPath(candidate));
        }

        // ------------------------------------------------------------------
        // IDisposable / logging
        // ------------------------------------------------------------------

        public void Dispose()
        {
            lock (InstalledGate)
            {
                lock (_gate)
                {
                    if (_disposed)
                        return;
                    // Earlier Install callers still hold this instance, so only the last Dispose
                    // tears it down.
                    if (--_refCount > 0)
                        return;
                    _disposed = true;

                    // Unhooked under both locks so a concurrent Install cannot hand out an
                    // instance that is being torn down.
                    _context.Resolving -= OnContextResolving;
                    _cache.Clear();
                }

                Installed.Remove(this);
            }

            Trace("DISPOSE resolver @ " + _directory);
        }

        private string WhitelistSnapshot()
        {
            lock (_gate)
            {
                return string.Join(", ", new List<string>(_whitelist).ToArray());
            }
        }

        private void Trace(string message)
        {
            Action<string> sink = _diagnostics;
            if (sink == null)
                return;

            try
            {
                sink("[IqAssemblyResolver] " + message);
            }
            catch (Exception)
            {
                // Diagnostics must never break resolution.
            }
        }

        // ------------------------------------------------------------------
        // Small helpers
        // ------------------------------------------------------------------

        private static string SafeLocation(Assembly assembly)
        {
            try
            {
                return assembly.Location;
            }
            catch (Exception)
            {
                return null; // NotSupportedException for in-memory assemblies
            }
        }

        private static string NormalizeDirectory(string directory)
        {
            string full;
            try
            {
                full = Path.GetFullPath(directory);
            }
            catch (Exception)
            {
                full = directory;
            }
            // Trailing separators are trimmed so "C:\Addin\" and "C:\Addin" match. If GetFullPath
            // fails, the raw input is compared as given.
            return full.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        }

        private static bool PathsEqual(string a, string b)
        {
            return string.Equals(a, b, StringComparison.OrdinalIgnoreCase);
        }

        private static string Describe(Assembly a)
        {
            if (a == null)
                return "null";
            try
            {
                AssemblyName n = a.GetName();
                string loc = SafeLocation(a);
                return n.Name + " " + n.Version
                    + (string.IsNullOrEmpty(loc) ? "" : " @ " + loc);
            }
            catch (Exception)
            {
                return "?";
            }
        }

        private static string Describe(AssemblyName n)
        {
            if (n == null)
                return "null";
            return n.Name + (n.Version != null ? " " + n.Version : "");
        }
    }
}
