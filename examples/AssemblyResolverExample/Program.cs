using System;
using System.IO;
using IQ.Platform.Bootstrap;

namespace AssemblyResolverExample
{
    // Installs IqAssemblyResolver for the plugins/ folder next to the example
    // (ExamplePlugin.dll is copied there at build time) and loads a type from it
    // by name: the default load context cannot find the assembly, raises its
    // Resolving event, and the resolver loads plugins/ExamplePlugin.dll.
    public static class Program
    {
        public static int Main()
        {
            string plugins = Path.Combine(AppContext.BaseDirectory, "plugins");
            using (IqAssemblyResolver resolver = IqAssemblyResolver.Install(plugins, new[] { "ExamplePlugin" }, Console.WriteLine))
            {
                Console.WriteLine("directory: " + resolver.Directory);
                Console.WriteLine("whitelist: " + string.Join(", ", resolver.WhitelistedNames));

                Type greeter = Type.GetType("ExamplePlugin.Greeter, ExamplePlugin", true);
                Console.WriteLine((string)greeter.GetMethod("Hello").Invoke(null, null));

                // A name outside the whitelist is left alone (nothing is traced, nothing found).
                Type other = Type.GetType("Other.Thing, OtherPlugin", false);
                Console.WriteLine("OtherPlugin: " + (other == null ? "not resolved" : "resolved"));
                return other == null ? 0 : 1;
            }
        }
    }
}
