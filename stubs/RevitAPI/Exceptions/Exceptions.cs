// Stand-in for Autodesk Revit's API (RevitAPI.dll), written from the add-in's calls; not Autodesk code.
using System;

namespace Autodesk.Revit.Exceptions
{
    /// <summary>Thrown when the user cancels an interactive step (a pick, Esc).</summary>
    public partial class OperationCanceledException : Exception
    {
        public OperationCanceledException() : base("The user aborted the pick operation.") { }
    }
}
