/*
 * Builds metric-sized geometry in a Revit document as DirectShape elements. Mat finds or creates a
 * named material and caches it. Prism traces a polygon into an extruded solid. Solid wraps that
 * solid in a DirectShape and Mark copies the name into the element's comments. Doc must be set
 * before any of these are called.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Autodesk.Revit.DB;

namespace CampusDesign
{
    internal sealed class Campus
    {
        public Document Doc;
        public Level[] Levels = new Level[8];
        public string AssetDir;
        public View3D Bird;
        private Dictionary<string, Material> palette = new Dictionary<string, Material>();

        /// <summary>
        /// Converts meters to Revit's internal feet, so 3.048 m becomes 10 ft.
        /// </summary>
        public static double F(double meters) { return meters / 0.3048; }
        public static XYZ P(double x, double y, double z = 0.0) { return new XYZ(F(x), F(y), F(z)); }

        public Material Mat(string name, int r, int g, int b, int transparency = 0)
        {
            Material existing;
            // A cached material is reused only while it is still valid. Otherwise it is found by
            // name or created, and its color and transparency are overwritten in either case.
            if (palette.TryGetValue(name, out existing) && existing.IsValidObject) return existing;
            var found = new FilteredElementCollector(Doc).OfClass(typeof(Material)).Cast<Material>().FirstOrDefault(x => x.Name == name);
            if (found == null) found = (Material)Doc.GetElement(Material.Create(Doc, name));
            found.Color = new Color((byte)r, (byte)g, (byte)b);
            found.Transparency = transparency;
            palette[name] = found;
            return found;
        }

        public DirectShape Prism(string name, double[][] xy, double z, double height, Material mat, BuiltInCategory category = BuiltInCategory.OST_GenericModel)
        {
            var loop = new CurveLoop();
            for (int i = 0; i < xy.Length; i++)
            {
                // The modulo wraps the last vertex back to the first to close the loop. Four
                // points give four edges, the last from xy[3] to xy[0].
                var a = xy[i]; var b = xy[(i + 1) % xy.Length];
                loop.Append(Line.CreateBound(P(a[0], a[1], z), P(b[0], b[1], z)));
            }
            // Extrudes upward by height meters from the base elevation z.
            var solid = GeometryCreationUtilities.CreateExtrusionGeometry(new List<CurveLoop> { loop }, XYZ.BasisZ, F(height), new SolidOptions(mat.Id, ElementId.InvalidElementId));
            return Solid(name, solid, mat, category);
        }

        public DirectShape Solid(string name, Solid solid, Material mat, BuiltInCategory category)
        {
            ElementId cat = new ElementId(category);
            // Falls back to Generic Model when DirectShape does not accept the requested category.
            if (!DirectShape.IsValidCategoryId(cat, Doc)) cat = new ElementId(BuiltInCategory.OST_GenericModel);
            var ds = DirectShape.CreateElement(Doc, cat);
            ds.ApplicationId = "Revit2020Campus";
            // Each shape gets a new GUID, written as 32 hex digits with no dashes.
            ds.ApplicationDataId = Guid.NewGuid().ToString("N");
            ds.Name = name;
            ds.SetShape(new GeometryObject[] { solid });
            Mark(ds, name);
            return ds;
        }

        public void Mark(Element elem, string name)
        {
            var p = elem.get_Parameter(BuiltInParameter.ALL_MODEL_INSTANCE_COMMENTS);
            // The name is written only if the parameter exists, is writable and holds a string.
            if (p != null && !p.IsReadOnly && p.StorageType == StorageType.String) p.Set(name);
        }
    }
}
