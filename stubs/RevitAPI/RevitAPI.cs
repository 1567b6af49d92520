// Stand-in for the Revit API (RevitAPI.dll): a host program that is not on these machines. It holds
// only the members that the add-in calls, as plain settable state, under Revit's own names so that
// the add-in built against it binds to Revit's assemblies inside Revit.
using System;
using System.Collections;
using System.Collections.Generic;

namespace Autodesk.Revit.DB
{
    public class Document
    {
        public bool IsValidObject { get; set; } = true;
        public bool IsLinked { get; set; }
        public bool IsFamilyDocument { get; set; }
        public string PathName { get; set; } = "";
        public string Title { get; set; } = "";
        public bool IsWorkshared { get; set; }
        public bool IsModelInCloud { get; set; }
        public bool IsReadOnly { get; set; }
        public bool IsModified { get; set; }
        public bool IsModifiable { get; set; }
        /// <summary>Stand-in state: how many views the document shows in the stand-in UI.</summary>
        public int OpenViewCount { get; set; }
        public void Save() { IsModified = false; }
    }

    public class DocumentSet : IEnumerable
    {
        private readonly List<Document> _documents = new List<Document>();
        public bool Insert(Document item) { _documents.Add(item); return true; }
        public IEnumerator GetEnumerator() { return _documents.GetEnumerator(); }
    }

    public class ElementSet : IEnumerable
    {
        public IEnumerator GetEnumerator() { yield break; }
    }
}

namespace Autodesk.Revit.ApplicationServices
{
    public class Application
    {
        public Autodesk.Revit.DB.DocumentSet Documents { get; } = new Autodesk.Revit.DB.DocumentSet();
        public string VersionNumber { get; set; } = "";
    }
}

namespace Autodesk.Revit.Exceptions
{
    public class ApplicationException : System.ApplicationException { }
    public class ArgumentException : ApplicationException { }
    public class InvalidOperationException : ApplicationException { }
}

namespace Autodesk.Revit.Attributes
{
    public enum TransactionMode { Automatic, Manual, ReadOnly }

    [AttributeUsage(AttributeTargets.Class)]
    public class TransactionAttribute : Attribute
    {
        public TransactionAttribute(TransactionMode mode) { Mode = mode; }
        public TransactionMode Mode { get; }
    }
}
