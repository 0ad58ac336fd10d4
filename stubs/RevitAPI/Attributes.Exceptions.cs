// Stand-in for Revit's API, namespaces Autodesk.Revit.Attributes and Autodesk.Revit.Exceptions: only
// the attribute and the exceptions the SolraZo add-in names, written from those uses.
namespace Autodesk.Revit.Attributes
{
    public enum TransactionMode { ReadOnly }

    [AttributeUsage(AttributeTargets.Class)]
    public class TransactionAttribute : Attribute
    {
        public TransactionAttribute(TransactionMode mode) => Mode = mode;
        public TransactionMode Mode { get; }
    }
}

namespace Autodesk.Revit.Exceptions
{
    public class OperationCanceledException : Exception
    {
        public OperationCanceledException(string message) : base(message) { }
    }

    public class InvalidOperationException : Exception
    {
        public InvalidOperationException(string message) : base(message) { }
    }
}
