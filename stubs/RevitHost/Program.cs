// Stand-in for the Revit host program (the add-in's side of Revit.exe). Not Autodesk code.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Autodesk.Revit.DB;
using RevitApp = Autodesk.Revit.ApplicationServices.Application;

namespace RevitHost
{
    internal sealed class Options
    {
        public string ModelPath;
        public string ManifestPath;
        public List<ElementId> Select = new List<ElementId>();
        public string Press;
        public string SavePath;
    }

    internal static class Program
    {
        private const string Usage =
            "usage: RevitHost <model.json> <path/to/AddIn.addin> [--select <id,id,...>] [--press <button name>] [--save <file>]\n" +
            "  --select  the selection to start with\n" +
            "  --press   press this button (ribbon name or text, or a Command entry's name) once started\n" +
            "  --save    save the model to <file> after each command; with --press the host closes after that command";

        [STAThread]
        private static int Main(string[] args)
        {
            Options options;
            try { options = Parse(args); }
            catch (ArgumentException ex)
            {
                Console.Error.WriteLine(ex.Message);
                Console.Error.WriteLine(Usage);
                return 2;
            }

            AppDomain.CurrentDomain.AssemblyResolve += ResolveFromLoaded;
            Application.SetUnhandledExceptionMode(UnhandledExceptionMode.CatchException);
            Application.ThreadException += (s, e) =>
            {
                Console.WriteLine("[Host] unhandled: " + e.Exception);
                MessageBox.Show(e.Exception.GetType().Name + ": " + e.Exception.Message, "RevitHost", MessageBoxButtons.OK, MessageBoxIcon.Error);
            };
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);

            var revit = new RevitApp();
            Document doc;
            List<AddInEntry> entries;
            try
            {
                // Revit opens its own model files, while this stub loads the model from the JSON
                // file named as the first plain argument.
                doc = Document.Load(options.ModelPath, revit);
                // Revit finds .addin manifests by scanning its Addins folders at startup, while
                // this host reads only the one manifest given on the command line.
                entries = Manifest.Read(options.ManifestPath);
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine("RevitHost: " + ex.Message);
                return 2;
            }

            int exitCode;
            using (var form = new HostForm(revit, doc, entries, options))
            {
                Application.Run(form);
                exitCode = form.ExitCode;
            }
            Console.Out.Flush();
            return exitCode;
        }

        private static Options Parse(string[] args)
        {
            var o = new Options();
            var plain = new List<string>();
            for (int i = 0; i < args.Length; i++)
            {
                string Next() => i + 1 < args.Length ? args[++i] : throw new ArgumentException(args[i] + " needs a value.");
                switch (args[i])
                {
                    case "--select":
                        foreach (var part in Next().Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries))
                        {
                            if (!long.TryParse(part.Trim(), out var id)) throw new ArgumentException("--select: '" + part + "' is not an element id.");
                            o.Select.Add(new ElementId(id));
                        }
                        break;
                    case "--press": o.Press = Next(); break;
                    case "--save": o.SavePath = Path.GetFullPath(Next()); break;
                    default:
                        if (args[i].StartsWith("--", StringComparison.Ordinal)) throw new ArgumentException("Unknown option " + args[i] + ".");
                        plain.Add(args[i]);
                        break;
                }
            }
            if (plain.Count != 2) throw new ArgumentException("Give a model file and a manifest.");
            o.ModelPath = plain[0];
            o.ManifestPath = plain[1];
            return o;
        }

        /// <summary>An add-in's references resolve to what is loaded already (RevitAPI above all), else next to the asking assembly.</summary>
        private static Assembly ResolveFromLoaded(object sender, ResolveEventArgs e)
        {
            var name = new AssemblyName(e.Name).Name;
            var loaded = AppDomain.CurrentDomain.GetAssemblies().FirstOrDefault(a => a.GetName().Name == name);
            if (loaded != null) return loaded;
            var folder = e.RequestingAssembly != null && !string.IsNullOrEmpty(e.RequestingAssembly.Location)
                ? Path.GetDirectoryName(e.RequestingAssembly.Location) : null;
            var candidate = folder != null ? Path.Combine(folder, name + ".dll") : null;
            return candidate != null && File.Exists(candidate) ? Assembly.LoadFrom(candidate) : null;
        }
    }
}
