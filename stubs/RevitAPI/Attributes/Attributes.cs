// Stand-in for Autodesk Revit's API (RevitAPI.dll), written from the add-in's calls; not Autodesk code.
using System;

namespace Autodesk.Revit.Attributes
{
    public enum TransactionMode
    {
        Manual = 1,
        ReadOnly = 2,
    }

    /// <summary>How a command uses transactions; ReadOnly commands may not start any.</summary>
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = false, Inherited = false)]
    public partial class TransactionAttribute : Attribute
    {
        public TransactionAttribute(TransactionMode mode) { Mode = mode; }
        public TransactionMode Mode { get; }
    }

    public enum RegenerationOption
    {
        Manual = 1,
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = false, Inherited = false)]
    public partial class RegenerationAttribute : Attribute
    {
        /// <summary>
        /// The option is dropped here. Revit's attribute keeps it in Option.
        /// </summary>
        public RegenerationAttribute(RegenerationOption option) { }
    }
}
