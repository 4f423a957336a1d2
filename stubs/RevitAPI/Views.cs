// Stand-in of Revit 2020's API (views, view settings and image export): see README.md.
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;

namespace Autodesk.Revit.DB
{
    public enum ViewDisplayBackgroundType { None = 256, Gradient = 257, Image = 258, SunAndClouds = 512 }

    public class ViewDisplayBackground
    {
        public ViewDisplayBackgroundType Type { get; internal set; } = ViewDisplayBackgroundType.None;
        /// <summary>
        /// The three colours are dropped and the result only records the Gradient type, while
        /// Revit's gradient background keeps its sky, horizon and ground colours.
        /// </summary>
        public static ViewDisplayBackground CreateGradient(Color skyColor, Color horizonColor, Color groundColor)
        {
            return new ViewDisplayBackground { Type = ViewDisplayBackgroundType.Gradient };
        }
    }

    public class ViewFamilyType : ElementType
    {
        public ViewFamily ViewFamily { get { return Get<ViewFamily>("ViewFamily"); } }
    }

    public class ViewOrientation3D
    {
        public ViewOrientation3D(XYZ eyePosition, XYZ upDirection, XYZ forwardDirection) { EyePosition = eyePosition; UpDirection = upDirection; ForwardDirection = forwardDirection; }
        public XYZ EyePosition { get; } public XYZ UpDirection { get; } public XYZ ForwardDirection { get; }
    }

    public class SunAndShadowSettings
    {
        public SunAndShadowType SunAndShadowType { get; set; }
        public bool RelativeToView { get; set; }
        public double Azimuth { get; set; }
        public double Altitude { get; set; }
    }

    public class StartingViewSettings : Element
    {
        public static StartingViewSettings GetStartingViewSettings(Document document)
        {
            return document.All().OfType<StartingViewSettings>().FirstOrDefault() ?? document.Implicitly(() => document.Add(new StartingViewSettings()));
        }
        public ElementId ViewId { get { return Get<ElementId>("View") ?? ElementId.InvalidElementId; } set { Set("View", value); } }
    }

    public class View : Element
    {
        public ViewType ViewType { get { return Get<ViewType>("ViewType"); } }
        /// <summary>
        /// Fixed at false in this stub; Revit returns true for view templates.
        /// </summary>
        public bool IsTemplate { get { return false; } }
        public ElementId ViewTemplateId { get { return Get<ElementId>("Template") ?? ElementId.InvalidElementId; } set { Set("Template", value); } }
        public ViewDetailLevel DetailLevel { get { return Get<ViewDetailLevel>("Detail"); } set { Set("Detail", value); } }
        public DisplayStyle DisplayStyle { get { return Get<DisplayStyle>("Style"); } set { Set("Style", value); } }
        public bool CropBoxActive { get { return Get<bool>("Crop"); } set { Set("Crop", value); } }
        public bool CropBoxVisible { get { return Get<bool>("CropVisible"); } set { Set("CropVisible", value); } }
        public XYZ ViewDirection { get { return Get<XYZ>("Forward").Negate(); } }
        public XYZ RightDirection { get { return Get<XYZ>("Up").CrossProduct(Get<XYZ>("Forward")).Negate().Normalize(); } }
        public XYZ UpDirection { get { return Get<XYZ>("Up"); } }
        /// <summary>The crop box in view coordinates: X right, Y up, Z towards the viewer.</summary>
        public BoundingBoxXYZ CropBox
        {
            get
            {
                var b = Get<BoundingBoxXYZ>("CropBox") ?? new BoundingBoxXYZ { Min = new XYZ(-100, -100, -100), Max = new XYZ(100, 100, 0) };
                var t = Transform.Identity; t.BasisX = RightDirection; t.BasisY = UpDirection; t.BasisZ = ViewDirection; t.Origin = Get<XYZ>("Eye") ?? XYZ.Zero;
                return new BoundingBoxXYZ { Min = b.Min, Max = b.Max, Transform = t };
            }
            set { Set("CropBox", new BoundingBoxXYZ { Min = value.Min, Max = value.Max }); }
        }
        public void IsolateElementsTemporary(ICollection<ElementId> ids) { Set("Isolated", ids.ToList()); }
        public void ConvertTemporaryHideIsolateToPermanent() { Set("Shown", Get<List<ElementId>>("Isolated")); Set("Isolated", null); }
        /// <summary>
        /// Always true here, though Revit returns false for categories that a view cannot hide.
        /// </summary>
        public bool CanCategoryBeHidden(ElementId categoryId) { return true; }
        public void SetCategoryHidden(ElementId categoryId, bool hide) { Set("Hidden:" + categoryId.IntegerValue, hide); }
        public ViewDisplayBackground GetBackground() { return Get<ViewDisplayBackground>("Background") ?? new ViewDisplayBackground(); }
        /// <summary>null makes the view follow the application's background.</summary>
        public void SetBackground(ViewDisplayBackground background) { Set("Background", background); }
        /// <summary>
        /// The option is ignored and all stored state is copied; in Revit it chooses between a
        /// plain duplicate, one with detailing and a dependent view.
        /// </summary>
        public ElementId Duplicate(ViewDuplicateOption option)
        {
            var copy = (View)Activator.CreateInstance(GetType(), true);
            copy.Cat = Cat; copy.LoadState(CopyState());
            Doc.Add(copy); copy.Name = Name + " Copy " + copy.IdValue;
            return copy.Id;
        }
        internal static T Make<T>(Document d, ViewType type, XYZ forward, XYZ up) where T : View, new()
        {
            var v = d.Add(new T { Cat = BuiltInCategory.OST_Views });
            v.Set("ViewType", type); v.Set("Forward", forward); v.Set("Up", up); v.Set("Detail", ViewDetailLevel.Coarse); v.Set("Style", DisplayStyle.Wireframe);
            return v;
        }
    }

    public class ViewPlan : View
    {
        /// <summary>
        /// viewFamilyTypeId is ignored here, while Revit builds the plan from that view family
        /// type.
        /// </summary>
        public static ViewPlan Create(Document document, ElementId viewFamilyTypeId, ElementId levelId)
        {
            var level = (Level)document.GetElement(levelId);
            var v = Make<ViewPlan>(document, ViewType.FloorPlan, -XYZ.BasisZ, XYZ.BasisY);
            v.Set("LevelId", levelId); v.Name = level.Name; return v;
        }
        public Level GenLevel { get { return Doc.GetElement(LevelId) as Level; } }
    }

    public class ViewSection : View { }

    public class View3D : View
    {
        /// <summary>
        /// viewFamilyTypeId is ignored here, while Revit builds the view from that view family
        /// type.
        /// </summary>
        public static View3D CreateIsometric(Document document, ElementId viewFamilyTypeId)
        {
            return Make<View3D>(document, ViewType.ThreeD, new XYZ(-1, 1, -1).Normalize(), new XYZ(-1, 1, 2).Normalize());
        }
        public void SetOrientation(ViewOrientation3D o) { Set("Forward", o.ForwardDirection.Normalize()); Set("Up", o.UpDirection.Normalize()); Set("Eye", o.EyePosition); }
        public void SaveOrientation() { Set("Saved", true); }
        public int SunlightIntensity { get { return Get<int>("Sun"); } set { Set("Sun", value); } }
        public int ShadowIntensity { get { return Get<int>("Shadow"); } set { Set("Shadow", value); } }
        public SunAndShadowSettings SunAndShadowSettings { get { var s = Get<SunAndShadowSettings>("SunSettings"); if (s == null) Set("SunSettings", s = new SunAndShadowSettings()); return s; } }
        public void SetSectionBox(BoundingBoxXYZ box) { Set("Section", new BoundingBoxXYZ { Min = box.Min, Max = box.Max }); }
        public bool IsSectionBoxActive { get { return Get<bool>("SectionOn"); } set { Set("SectionOn", value); } }
    }

    public class ImageExportOptions : IDisposable
    {
        private List<ElementId> views = new List<ElementId>();
        public ExportRange ExportRange { get; set; }
        public string FilePath { get; set; }
        public ImageFileType HLRandWFViewsFileType { get; set; }
        public ImageFileType ShadowViewsFileType { get; set; }
        public ZoomFitType ZoomType { get; set; }
        public int PixelSize { get; set; } = 512;
        public FitDirectionType FitDirection { get; set; }
        public void SetViewsAndSheets(IList<ElementId> ids) { views = ids.ToList(); }
        internal IList<ElementId> Views { get { return views; } }
        public void Dispose() { }
    }

    public partial class Document
    {
        /// <summary>Writes one plain PNG per view: FilePath plus " - " and the view's name.</summary>
        public void ExportImage(ImageExportOptions options)
        {
            // Nothing is rendered, unlike Revit, which draws each view. Every file is a plain
            // white image that is PixelSize wide and takes the crop box's height-to-width ratio,
            // clamped to 0.1 to 10. For example, 512 with a 200 by 100 crop gives 512 by 256.
            // ExportRange, the file types, ZoomType and FitDirection are ignored, and every view
            // that is not 3D is named as a floor plan.
            foreach (var id in options.Views)
            {
                var view = (View)GetElement(id);
                string file = options.FilePath + " - " + (view is View3D ? "3D View" : "Floor Plan") + " - " + view.Name + ".png";
                var crop = view.CropBox;
                double aspect = Math.Max(.1, Math.Min(10, (crop.Max.Y - crop.Min.Y) / Math.Max(1e-9, crop.Max.X - crop.Min.X)));
                Png.Write(file, options.PixelSize, (int)Math.Max(1, Math.Round(options.PixelSize * aspect)));
            }
        }
    }

    internal static class Png
    {
        public static void Write(string path, int width, int height)
        {
            var raw = new MemoryStream();
            var row = new byte[1 + width * 3];
            for (int i = 1; i < row.Length; i++) row[i] = 255;
            using (var z = new DeflateStream(raw, CompressionLevel.Fastest, true))
                for (int y = 0; y < height; y++) z.Write(row, 0, row.Length);
            byte[] data = raw.ToArray();
            uint adler = Adler(row, height);
            var idat = new MemoryStream();
            idat.WriteByte(0x78); idat.WriteByte(0x01); idat.Write(data, 0, data.Length); Big(idat, adler);
            using (var f = File.Create(path))
            {
                f.Write(new byte[] { 137, 80, 78, 71, 13, 10, 26, 10 }, 0, 8);
                var ihdr = new MemoryStream(); Big(ihdr, (uint)width); Big(ihdr, (uint)height); ihdr.Write(new byte[] { 8, 2, 0, 0, 0 }, 0, 5);
                Chunk(f, "IHDR", ihdr.ToArray()); Chunk(f, "IDAT", idat.ToArray()); Chunk(f, "IEND", new byte[0]);
            }
        }
        private static uint Adler(byte[] row, int times)
        {
            uint a = 1, b = 0;
            for (int t = 0; t < times; t++) foreach (byte x in row) { a = (a + x) % 65521; b = (b + a) % 65521; }
            return b << 16 | a;
        }
        private static void Big(Stream s, uint v) { s.WriteByte((byte)(v >> 24)); s.WriteByte((byte)(v >> 16)); s.WriteByte((byte)(v >> 8)); s.WriteByte((byte)v); }
        private static void Chunk(Stream s, string type, byte[] data)
        {
            Big(s, (uint)data.Length);
            var body = System.Text.Encoding.ASCII.GetBytes(type).Concat(data).ToArray();
            s.Write(body, 0, body.Length);
            uint c = 0xffffffff;
            foreach (byte x in body) { c ^= x; for (int k = 0; k < 8; k++) c = (c & 1) != 0 ? 0xedb88320 ^ (c >> 1) : c >> 1; }
            Big(s, c ^ 0xffffffff);
        }
    }
}
