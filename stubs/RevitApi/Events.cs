// Stand-in for Autodesk.Revit.DB.Events (Revit is a host program and is not rebuilt here): the event
// arguments DraraNex reads.
namespace Autodesk.Revit.DB.Events
{
    public class RevitAPIEventArgs : EventArgs { }
    public class DocumentChangedEventArgs : RevitAPIEventArgs
    {
        public DocumentChangedEventArgs(Document doc, ICollection<ElementId> added, ICollection<ElementId> modified, ICollection<ElementId> deleted, IList<string> names)
        { _doc = doc; _added = added; _modified = modified; _deleted = deleted; _names = names; }
        private readonly Document _doc; private readonly ICollection<ElementId> _added, _modified, _deleted; private readonly IList<string> _names;
        public Document GetDocument() => _doc;
        public ICollection<ElementId> GetAddedElementIds() => _added;
        public ICollection<ElementId> GetModifiedElementIds() => _modified;
        public ICollection<ElementId> GetDeletedElementIds() => _deleted;
        public IList<string> GetTransactionNames() => _names;
        public UndoOperation Operation { get; init; } = UndoOperation.TransactionCommitted;
    }
    public class DocumentClosingEventArgs : RevitAPIEventArgs { public DocumentClosingEventArgs(Document d) { Document = d; } public Document Document { get; } }
    public class FileExportingEventArgs : RevitAPIEventArgs { public FileExportingEventArgs(Document d, string path, string format) { Document = d; Path = path; Format = format; } public Document Document { get; } public string Path { get; } public string Format { get; } public bool BackgroundOperation { get; init; } }
    /// <summary>
    /// The exported args derive from the exporting args here, so a type test for
    /// FileExportingEventArgs also matches them; in Revit the two are separate pre-event and
    /// post-event classes.
    /// </summary>
    public class FileExportedEventArgs : FileExportingEventArgs { public FileExportedEventArgs(Document d, string path, string format, RevitAPIEventStatus status) : base(d, path, format) { Status = status; } public RevitAPIEventStatus Status { get; } }
    public class DocumentSavedEventArgs : RevitAPIEventArgs { public DocumentSavedEventArgs(Document d) { Document = d; } public Document Document { get; } }
    public enum UndoOperation { TransactionCommitted, TransactionUndone, TransactionRedone, TransactionRolledBack, TransactionGroupRolledBack }
    public enum RevitAPIEventStatus { Succeeded, Failed, Cancelled }
}
