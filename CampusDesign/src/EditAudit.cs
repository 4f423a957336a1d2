/*
 * Measures and probes how far the campus model stays editable, returning anonymous result objects
 * or writing text files. Family instances are chosen by the shared Editable(Document) filter.
 * Their parameters pass through Editable(Parameter) and are formatted by Value. Summary and
 * FollowApplication work on the 3D view passed in. Only FollowApplication and Flex open
 * transactions, and Flex always rolls its transaction back, so every other method reads the model
 * and changes only files on disk.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Autodesk.Revit.DB;

namespace CampusDesign
{
    // 可编辑性核查：鸟瞰视图背景、残留 DirectShape、可编辑族实例及其参数。
    internal static class EditAudit
    {
        /// <summary>
        /// EditableForms names every family file "校园 · NNN · …", so the loaded families carry that
        /// prefix.
        /// </summary>
        const string EditablePrefix = "校园 · ";

        /// <summary>
        /// Returns every FamilyInstance whose type's family name starts with EditablePrefix;
        /// instances with a null Symbol are dropped before FamilyName is read.
        /// </summary>
        static List<FamilyInstance> Editable(Document d)
        {
            return new FilteredElementCollector(d).OfClass(typeof(FamilyInstance)).Cast<FamilyInstance>()
                .Where(f => f.Symbol != null && f.Symbol.FamilyName.StartsWith(EditablePrefix)).ToList();
        }
        static int Count(Document d, Type type) { return new FilteredElementCollector(d).OfClass(type).GetElementCount(); }
        /// <summary>
        /// Uses the instance Comments text as the label and falls back to the element's Name only
        /// when AsString gives null.
        /// </summary>
        static string Label(Element e) { return e.get_Parameter(BuiltInParameter.ALL_MODEL_INSTANCE_COMMENTS).AsString() ?? e.Name; }

        public static object Summary(Document d, View3D view)
        {
            var background = view.GetBackground().Type;
            var editable = Editable(d);
            // follows_application is true only for background type None, which FollowApplication
            // sets. editable_families counts distinct family names and editable_instances counts
            // placements, so three instances of two families give 2 and 3.
            return new
            {
                view = view.Name, background = background.ToString(),
                follows_application = background == ViewDisplayBackgroundType.None,
                direct_shapes = Count(d, typeof(DirectShape)),
                editable_families = editable.Select(f => f.Symbol.FamilyName).Distinct().Count(),
                editable_instances = editable.Count,
                walls = Count(d, typeof(Wall)), floors = Count(d, typeof(Floor)), roofs = Count(d, typeof(RoofBase))
            };
        }

        public static void FollowApplication(Document d, View3D view)
        {
            // Returns before any transaction is opened when the view already follows the
            // application, so a repeated call adds no undo step.
            if (view.GetBackground().Type == ViewDisplayBackgroundType.None) return;
            using (var t = new Transaction(d, "鸟瞰背景跟随应用程序"))
            {
                t.Start();
                // No background of its own: Revit fills the view with the application's colour.
                view.SetBackground(null);
                // Commit can end as RolledBack instead of Committed when failures force a
                // rollback; that case becomes an exception rather than passing silently.
                if (t.Commit() != TransactionStatus.Committed) throw new InvalidOperationException("Revit 未能设置鸟瞰背景。");
            }
        }

        public static object WallConnections(Document d)
        {
            // Keeps only walls that have a curve location and whose Label differs from Name. These
            // are walls carrying a Comments text other than their own name.
            var walls = new FilteredElementCollector(d).OfClass(typeof(Wall)).Cast<Wall>().Where(w => w.Location is LocationCurve && Label(w) != w.Name).ToList();
            var free = new List<object>();
            int joined = 0;
            foreach (var w in walls)
                for (int end = 0; end < 2; end++)
                {
                    // Ends 0 and 1 are the two ends of the location curve. An end counts as joined
                    // when any element other than the wall itself is at that join, so two walls
                    // meeting at one corner give 4 ends: 2 joined and 2 free.
                    if (((LocationCurve)w.Location).get_ElementsAtJoin(end).Cast<Element>().Any(e => e.Id != w.Id)) joined++;
                    else free.Add(new { wall = w.Id.IntegerValue, label = Label(w), end });
                }
            return new { walls = walls.Count, joined_ends = joined, free_ends = free.ToArray() };
        }

        static bool Editable(Parameter p)
        {
            // Keeps writable parameters that hold a value and store a number or an element id;
            // String parameters are left out. As a method group in Where, this Parameter overload
            // is chosen over Editable(Document).
            return !p.IsReadOnly && p.HasValue && (p.StorageType == StorageType.Double || p.StorageType == StorageType.Integer || p.StorageType == StorageType.ElementId);
        }
        static string Value(Document d, Parameter p)
        {
            // A double is read in Revit's internal feet and shown in millimetres to one decimal,
            // so 0.5 ft × 304.8 gives 152.4 mm. An id with no element behind it shows as "-".
            if (p.StorageType == StorageType.Double) return Math.Round(p.AsDouble() * 304.8, 1) + " mm";
            if (p.StorageType == StorageType.ElementId) { var e = d.GetElement(p.AsElementId()); return e == null ? "-" : e.Name; }
            return p.AsInteger().ToString();
        }

        public static object WriteParameters(Document d, string directory)
        {
            var lines = new List<string>(); int count = 0;
            var editable = Editable(d);
            foreach (var f in editable)
            {
                // Sorts by name so each line lists its parameters in a stable order; count adds
                // them up over all instances.
                var ps = f.Parameters.Cast<Parameter>().Where(Editable).OrderBy(p => p.Definition.Name).ToList();
                count += ps.Count;
                // Writes one line per instance: the label, # and the element id, then name = value
                // pairs joined by a full-width semicolon.
                lines.Add(Label(f) + " #" + f.Id.IntegerValue + " · " + string.Join("；", ps.Select(p => p.Definition.Name + " = " + Value(d, p))));
            }
            string file = Path.Combine(directory, "可编辑实例参数.txt");
            // Overwrites any earlier file and writes UTF-8 without a byte-order mark.
            File.WriteAllLines(file, lines, new UTF8Encoding(false));
            return new { file, instances = editable.Count, parameters = count };
        }

        public static object WriteFamilies(Document d, string assetDir, string directory)
        {
            var lines = new List<string>(); int families = 0, types = 0;
            var loaded = new FilteredElementCollector(d).OfClass(typeof(Family)).Cast<Family>().ToList();
            // Walks every .rfa under assetDir, subfolders included, in path order. families counts
            // the files whether they are loaded or not, while types counts only the types of
            // loaded ones.
            foreach (string rfa in Directory.GetFiles(assetDir, "*.rfa", SearchOption.AllDirectories).OrderBy(x => x))
            {
                families++;
                // A file matches a loaded Family when the family's name equals the file name
                // without extension. A file with no match gets a not-loaded mark and no type
                // lines.
                var family = loaded.FirstOrDefault(f => f.Name == Path.GetFileNameWithoutExtension(rfa));
                lines.Add(Path.GetFileName(rfa) + (family == null ? " · 未载入项目" : ""));
                if (family == null) continue;
                foreach (var symbol in family.GetFamilySymbolIds().Select(id => (FamilySymbol)d.GetElement(id)).OrderBy(s => s.Name))
                {
                    types++;
                    // Indents type lines by two spaces. Unlike in WriteParameters, their
                    // parameters keep the order that the Parameters set yields.
                    lines.Add("  " + symbol.Name + " · " + string.Join("；", symbol.Parameters.Cast<Parameter>().Where(Editable).Select(p => p.Definition.Name + " = " + Value(d, p))));
                }
            }
            string file = Path.Combine(directory, "族类型参数.txt");
            File.WriteAllLines(file, lines, new UTF8Encoding(false));
            return new { file, families, types };
        }

        public static object Flex(Document d, View3D view)
        {
            var results = new List<object>(); int moved = 0;
            using (var t = new Transaction(d, "参数驱动试验（回滚）"))
            {
                t.Start();
                // The finally block rolls the transaction back whether the loop finishes or
                // throws, so no trial value survives; an exception still reaches the caller.
                try
                {
                    // Tries only the first instance of each family, so many instances of one
                    // family cost one round of trials.
                    foreach (var f in Editable(d).GroupBy(x => x.Symbol.FamilyName).Select(g => g.First()))
                        foreach (var p in f.Parameters.Cast<Parameter>().Where(p => !p.IsReadOnly && p.StorageType == StorageType.Double && p.Definition.ParameterType == ParameterType.Length).ToList())
                        {
                            var before = f.get_BoundingBox(view);
                            double old = p.AsDouble();
                            // Sets each writable length parameter to old × 1.25 plus Campus.F(.1)
                            // and regenerates before the box is read again. The old value is put
                            // back before the next parameter is tried.
                            p.Set(old * 1.25 + Campus.F(.1));
                            d.Regenerate();
                            var after = f.get_BoundingBox(view);
                            // A corner that moves by more than 1e-6 counts as a change. A missing
                            // box before or after counts as unchanged.
                            bool changed = before != null && after != null && (before.Min.DistanceTo(after.Min) > 1e-6 || before.Max.DistanceTo(after.Max) > 1e-6);
                            p.Set(old); if (changed) moved++;
                            results.Add(new { family = f.Symbol.FamilyName, parameter = p.Definition.Name, changed });
                        }
                }
                finally { t.RollBack(); }
            }
            return new { tested = results.Count, changed = moved, results = results.ToArray() };
        }
    }
}
