// Stand-in of Revit 2020's API (application, UI and the API thread's external events): see README.md.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Autodesk.Revit.DB;

[assembly: System.Runtime.CompilerServices.InternalsVisibleTo("Revit")]
[assembly: System.Runtime.CompilerServices.InternalsVisibleTo("CampusTests")]

namespace Autodesk.Revit.ApplicationServices
{
    public class Application
    {
        internal readonly List<Document> Documents = new List<Document>();
        public string VersionNumber { get { return "2020"; } }
        public Color BackgroundColor { get; set; } = new Color(255, 255, 255);

        public Document NewProjectDocument(UnitSystem unitSystem) { var d = DefaultContent.Project(this); Documents.Add(d); return d; }
        /// <summary>
        /// Requires the template file to exist but ignores its content, giving the stub's default
        /// project, whereas Revit builds the new project from the template.
        /// </summary>
        public Document NewProjectDocument(string templateFileName)
        {
            if (!File.Exists(templateFileName)) throw new FileNotFoundException("The template does not exist.", templateFileName);
            return NewProjectDocument(UnitSystem.Metric);
        }
        public Document NewFamilyDocument(string templateFileName)
        {
            if (!File.Exists(templateFileName)) throw new FileNotFoundException("The template does not exist.", templateFileName);
            var d = DefaultContent.Family(this, File.ReadAllText(templateFileName), Path.GetFileNameWithoutExtension(templateFileName));
            Documents.Add(d); return d;
        }
        internal void Closed(Document d) { Documents.Remove(d); }
    }
}

namespace Autodesk.Revit.UI
{
    using Autodesk.Revit.ApplicationServices;

    public enum Result { Succeeded, Failed, Cancelled }
    public enum ExternalEventRequest { Accepted, Pending, Denied, TimedOut }

    public interface IExternalApplication
    {
        Result OnStartup(UIControlledApplication application);
        Result OnShutdown(UIControlledApplication application);
    }

    public interface IExternalEventHandler
    {
        void Execute(UIApplication app);
        string GetName();
    }

    public class UIControlledApplication
    {
        internal UIControlledApplication(Application app) { ControlledApplication = app; }
        public Application ControlledApplication { get; }
    }

    /// <summary>Queues handlers for the API thread, which the host program runs.</summary>
    public class ExternalEvent : IDisposable
    {
        internal static readonly System.Collections.Concurrent.BlockingCollection<ExternalEvent> Queue = new System.Collections.Concurrent.BlockingCollection<ExternalEvent>();
        private readonly IExternalEventHandler handler;
        private bool queued, disposed;
        private readonly object gate = new object();
        private ExternalEvent(IExternalEventHandler h) { handler = h; }
        public static ExternalEvent Create(IExternalEventHandler handler) { return new ExternalEvent(handler); }
        public ExternalEventRequest Raise()
        {
            lock (gate)
            {
                if (disposed) return ExternalEventRequest.Denied;
                if (queued) return ExternalEventRequest.Pending;
                queued = true;
            }
            Queue.Add(this);
            return ExternalEventRequest.Accepted;
        }
        internal void Run(UIApplication app)
        {
            lock (gate) { queued = false; if (disposed) return; }
            handler.Execute(app);
        }
        public void Dispose() { lock (gate) disposed = true; }
    }

    public class UIApplication
    {
        private UIDocument active;
        internal UIApplication(Application app) { Application = app; }
        public Application Application { get; }
        public UIDocument ActiveUIDocument { get { return active != null && active.Document.IsValidObject ? active : null; } }
        /// <summary>
        /// Opens only files saved earlier in this process, while Revit opens any project file on
        /// disk.
        /// </summary>
        public UIDocument OpenAndActivateDocument(string fileName)
        {
            string full = Path.GetFullPath(fileName);
            Document saved;
            if (!File.Exists(full) || !Document.Saved.TryGetValue(full, out saved)) throw new FileNotFoundException("Revit cannot open this file.", full);
            if (saved.IsValidObject) throw new InvalidOperationException("The document is already open.");
            var d = saved.Reopen();
            Application.Documents.Add(d);
            active = new UIDocument(d);
            return active;
        }
    }

    public class UIDocument
    {
        private readonly List<UIView> views = new List<UIView>();
        private View activeView;
        internal UIDocument(Document d)
        {
            Document = d;
            var start = StartingViewSettings.GetStartingViewSettings(d).ViewId;
            ActiveView = d.GetElement(start) as View ?? new FilteredElementCollector(d).OfClass(typeof(View)).Cast<View>().First(v => !v.IsTemplate);
        }
        public Document Document { get; }
        public View ActiveView
        {
            get { return activeView; }
            set
            {
                if (value == null || value.Document != Document) throw new ArgumentException("The view is not in this document.");
                activeView = value;
                if (!views.Any(v => v.ViewId == value.Id)) views.Add(new UIView(value));
            }
        }
        public IList<UIView> GetOpenUIViews() { return views.Where(v => Document.GetElement(v.ViewId) != null).ToList(); }
        /// <summary>
        /// Does nothing in this stub, while Revit redraws the active view.
        /// </summary>
        public void RefreshActiveView() { }
    }

    /// <summary>A view's window: its zoom corners are model points on the view plane.</summary>
    public class UIView
    {
        private XYZ low, high;
        internal UIView(View v)
        {
            ViewId = v.Id;
            var box = v.get_BoundingBox(null) ?? new BoundingBoxXYZ { Min = new XYZ(-50, -50, 0), Max = new XYZ(50, 50, 0) };
            low = box.Min; high = box.Max;
        }
        public ElementId ViewId { get; }
        public IList<XYZ> GetZoomCorners() { return new List<XYZ> { low, high }; }
        public void ZoomAndCenterRectangle(XYZ viewCorner1, XYZ viewCorner2) { low = viewCorner1; high = viewCorner2; }
    }
}
