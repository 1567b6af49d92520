// Stand-in for the Revit API (RevitAPIUI.dll): a host program that is not on these machines. It holds
// only the members that the add-in calls, as plain settable state and plain events, under Revit's own
// names so that the add-in built against it binds to Revit's assemblies inside Revit.
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI.Events;

namespace Autodesk.Revit.UI
{
    public enum Result { Failed = -1, Succeeded = 0, Cancelled = 1 }

    public enum ExternalEventRequest { Accepted, Pending, Denied, TimedOut }

    public interface IExternalApplication
    {
        Result OnStartup(UIControlledApplication application);
        Result OnShutdown(UIControlledApplication application);
    }

    public interface IExternalCommand
    {
        Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements);
    }

    public interface IExternalEventHandler
    {
        void Execute(UIApplication app);
        string GetName();
    }

    public class UIApplication
    {
        public UIApplication(Application application) { Application = application; }
        public Application Application { get; }
        public UIDocument ActiveUIDocument { get; set; }
        public IntPtr MainWindowHandle { get; set; }
    }

    public class UIDocument
    {
        public UIDocument(Document document) { Document = document; }
        public Document Document { get; }
        public IList<UIView> GetOpenUIViews() { return Enumerable.Range(0, Document.OpenViewCount).Select(i => new UIView()).ToList(); }
    }

    public class UIView { }

    public class ExternalCommandData
    {
        public UIApplication Application { get; set; }
    }

    public class ExternalEvent : IDisposable
    {
        private ExternalEvent() { }
        public static ExternalEvent Create(IExternalEventHandler handler) { return new ExternalEvent(); }
        /// <summary>
        /// Raise always reports Accepted here and never runs the handler, unlike Revit, which calls
        /// the handler's Execute later.
        /// </summary>
        public ExternalEventRequest Raise() { return ExternalEventRequest.Accepted; }
        public void Dispose() { }
    }

    public class UIControlledApplication
    {
        public event EventHandler<IdlingEventArgs> Idling;
        public event EventHandler<ViewActivatedEventArgs> ViewActivated;
        public RibbonPanel CreateRibbonPanel(string panelName) { return new RibbonPanel(); }
    }

    public class RibbonPanel
    {
        public RibbonItem AddItem(RibbonItemData itemData) { return new RibbonItem(); }
    }

    public class RibbonItem { }

    public abstract class RibbonItemData
    {
        public string ToolTip { get; set; }
        public string LongDescription { get; set; }
    }

    public abstract class ButtonData : RibbonItemData { }

    public class PushButtonData : ButtonData
    {
        public PushButtonData(string name, string text, string assemblyName, string className) { }
    }
}

namespace Autodesk.Revit.UI.Events
{
    public class IdlingEventArgs : EventArgs { }
    public class ViewActivatedEventArgs : EventArgs { }
}
