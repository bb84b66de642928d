// Stand-in for the Revit host: reads an add-in's .addin manifest (Revit's XML format). Not Autodesk code.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;

namespace RevitHost
{
    /// <summary>One &lt;AddIn&gt; entry of a manifest.</summary>
    internal sealed class AddInEntry
    {
        public string Type;           // "Application" or "Command"
        public string Name;           // <Name>
        public string Text;           // <Text> (commands)
        public string AssemblyPath;   // <Assembly>, resolved against the manifest's folder
        public string FullClassName;  // <FullClassName>

        public string Label => !string.IsNullOrEmpty(Text) ? Text : !string.IsNullOrEmpty(Name) ? Name : FullClassName;
    }

    internal static class Manifest
    {
        public static List<AddInEntry> Read(string path)
        {
            var folder = Path.GetDirectoryName(Path.GetFullPath(path));
            var root = XDocument.Load(path).Root;
            if (root == null || root.Name.LocalName != "RevitAddIns")
                throw new InvalidDataException(path + " is not a Revit add-in manifest (no <RevitAddIns> root).");
            var entries = new List<AddInEntry>();
            foreach (var addIn in root.Elements().Where(e => e.Name.LocalName == "AddIn"))
            {
                string Child(string name) => addIn.Elements().FirstOrDefault(e => e.Name.LocalName == name)?.Value.Trim();
                var type = (string)addIn.Attribute("Type");
                // Only Application and Command are accepted here, and any other Type throws
                // InvalidDataException; Revit itself also loads entries of Type DBApplication,
                // which this stub rejects.
                if (type != "Application" && type != "Command")
                    throw new InvalidDataException("An <AddIn> in " + path + " has Type '" + type + "'; expected Application or Command.");
                var assembly = (Child("Assembly") ?? throw new InvalidDataException("An <AddIn> in " + path + " has no <Assembly>."))
                    .Replace('\\', Path.DirectorySeparatorChar);
                entries.Add(new AddInEntry
                {
                    Type = type,
                    Name = Child("Name"),
                    Text = Child("Text"),
                    AssemblyPath = Path.IsPathRooted(assembly) ? assembly : Path.GetFullPath(Path.Combine(folder, assembly)),
                    FullClassName = Child("FullClassName") ?? throw new InvalidDataException("An <AddIn> in " + path + " has no <FullClassName>."),
                });
            }
            return entries;
        }
    }
}
