using System;
using System.IO;
using System.Reflection;
using IQ.Platform.Bootstrap;
using Xunit;

namespace Velrato.Shared.Addin.Tests
{
    public class IqAssemblyResolverTests
    {
        [Fact]
        public void InstalledForAFolderResolvesAWhitelistedAssemblyFromItAndNothingElse()
        {
            // probe/ holds ResolverProbe.dll (copied there at build time) and a copy
            // of it as NotWhitelisted.dll, which the resolver must leave alone.
            string probe = Path.Combine(AppContext.BaseDirectory, "probe");
            // Overwrites so a rerun does not fail on the copy left by an earlier run.
            File.Copy(Path.Combine(probe, "ResolverProbe.dll"), Path.Combine(probe, "NotWhitelisted.dll"), true);

            using (IqAssemblyResolver resolver = IqAssemblyResolver.Install(probe, new[] { "ResolverProbe" }))
            {
                Assert.Null(resolver.Resolve(new AssemblyName("NotWhitelisted")));
                // The resolver declines the name, so loading fails as if no resolver were
                // installed.
                Assert.Throws<FileNotFoundException>(() => Assembly.Load(new AssemblyName("NotWhitelisted")));

                // The default context cannot find ResolverProbe; its Resolving event loads it from probe/.
                Type marker = Type.GetType("ResolverProbe.Marker, ResolverProbe", true);
                // The location proves the assembly came from probe/.
                Assert.Equal(Path.Combine(probe, "ResolverProbe.dll"), marker.Assembly.Location);
            }
        }
    }
}
