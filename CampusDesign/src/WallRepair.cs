/*
 * Audits, and optionally repairs, the join permissions at wall ends in one specific Revit project.
 * Members reads every wall that has a bound location curve and attaches a Rule only when the
 * wall's comment label, basic kind and type name all match a known entry. Candidates pairs
 * straight, ruled, non-parallel walls of the same group and level whose ends meet in plan, and
 * marks a pair as skipped when it is restricted, ambiguous or crowded by other walls, unless
 * ReferenceCorner recognises the spot. In apply mode, Run enables the disallowed ends inside a
 * transaction group. It then compares wall lines, per-end neighbours, permissions and curtain
 * pieces against snapshots, and rolls everything back on any unexpected difference.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace CampusDesign
{
    // 园区专用修复器：只修复校园项目中已知名称/类型的墙。
    public static class WallRepair
    {
        /// <summary>
        /// The expected group, wall type name and count for one label. Group decides which walls
        /// may pair with each other. Count is the most walls that may carry the label before it is
        /// treated as ambiguous.
        /// </summary>
        private sealed class Rule
        {
            public string Group;
            public string Type;
            public int Count;

            public Rule(string group, string type, int count)
            {
                Group = group;
                Type = type;
                Count = count;
            }
        }

        /// <summary>
        /// Per-wall data read once by Members. Path is the tessellated location curve, and Bottom
        /// and Top come from the bounding box. Rule stays null for walls that match no rule, but
        /// such walls still count as neighbours.
        /// </summary>
        private sealed class Member
        {
            public Wall Wall;
            public int Id;
            public int Level;
            public string Label;
            public Rule Rule;
            public XYZ[] Path;
            public double Bottom;
            public double Top;
            public bool Line;
            public bool Restricted;

            /// <summary>
            /// End 0 gives the first tessellated point and any other value gives the last, so only
            /// ends 0 and 1 are used.
            /// </summary>
            public XYZ Point(int end) { return end == 0 ? Path[0] : Path[Path.Length - 1]; }
            public bool Allowed(int end) { return WallUtils.IsWallJoinAllowedAtEnd(Wall, end); }
            /// <summary>
            /// Queries the live join list on each call, so after the transaction it reflects the
            /// changed model rather than cached data.
            /// </summary>
            public int[] Neighbours(int end)
            {
                LocationCurve location = (LocationCurve)Wall.Location;
                // Drops the wall's own id, removes duplicates and sorts, so before and after lists
                // can be compared by content.
                return location.get_ElementsAtJoin(end).Cast<Element>().Select(e => e.Id.IntegerValue)
                    .Where(id => id != Id).Distinct().OrderBy(id => id).ToArray();
            }
        }

        private sealed class Pair
        {
            public Member A;
            public Member B;
            public int I;
            public int J;
            public string Skip;
            public string Detail;
            public bool BeforeA;
            public bool BeforeB;
            public bool BeforeJoin;

            /// <summary>
            /// Both walls must list each other at the matching ends; a join seen from only one side
            /// does not count.
            /// </summary>
            public bool Joined()
            {
                return A.Neighbours(I).Contains(B.Id) && B.Neighbours(J).Contains(A.Id);
            }

            /// <summary>
            /// Before values come from the stored fields, while after values are queried live, so
            /// in audit mode the two normally agree.
            /// </summary>
            public object Report()
            {
                return new
                {
                    first = A.Id, first_end = I, first_label = A.Label,
                    second = B.Id, second_end = J, second_label = B.Label,
                    before_allowed = new[] { BeforeA, BeforeB },
                    after_allowed = new[] { A.Allowed(I), B.Allowed(J) },
                    before_joined = BeforeJoin, after_joined = Joined(),
                    skipped = Skip, detail = Detail
                };
            }
        }

        /// <summary>
        /// Snapshot of one wall: its curve endpoints, plus the neighbour ids and permission flag
        /// for each end, indexed 0 and 1.
        /// </summary>
        private sealed class State
        {
            public XYZ A;
            public XYZ B;
            public int[][] Peers;
            public bool[] Allowed;
        }

        private const double Match = 0.00032808398950131233; // 0.1 mm in feet.
        private const string Main = "行政主楼 · ";

        /// <summary>
        /// Builds the label-to-rule table. Each outbuilding label is its own group, so those walls
        /// pair only with walls of the same label. The management building's exterior wall allows 8
        /// walls, the other outbuilding parts 4, and the glass lobby return 2.
        /// </summary>
        private static Dictionary<string, Rule> Rules()
        {
            var rules = new Dictionary<string, Rule>();
            string limestone = "主楼 · 240 石灰石围护", glass = "主楼 · 90 海蓝双层玻璃带";
            rules[Main + "交通核心筒"] = new Rule("core", limestone, 3);
            rules[Main + "核心筒西门垛"] = new Rule("core", limestone, 1);
            rules[Main + "核心筒东门垛"] = new Rule("core", limestone, 1);
            rules[Main + "北端实体围护"] = new Rule("envelope", limestone, 1);
            rules[Main + "侧翼隔热玻璃带"] = new Rule("envelope", glass, 4);
            foreach (string name in new[] { "东翼玻璃围护", "西翼玻璃围护",
                "西门垛上部窗带", "东门垛上部窗带", "玻璃门厅侧返" })
                rules[Main + name] = new Rule("envelope", glass, name == "玻璃门厅侧返" ? 2 : 1);
            foreach (string scope in new[] { "后勤用房", "园区配套小屋", "管理小楼" })
                foreach (string part in new[] { "外墙", "屋面女儿墙" })
                {
                    string name = scope + " · " + part;
                    rules[name] = new Rule(name, "附房 · 外墙 220", scope == "管理小楼" && part == "外墙" ? 8 : 4);
                }
            return rules;
        }

        /// <summary>
        /// Builds Member entries for all walls in the document, including curtain and unruled
        /// walls, because they are needed later as nearby walls and for snapshots.
        /// </summary>
        private static List<Member> Members(Document d)
        {
            var rules = Rules();
            var walls = new List<Member>();
            foreach (Wall w in new FilteredElementCollector(d).OfClass(typeof(Wall)).Cast<Wall>())
            {
                LocationCurve location = w.Location as LocationCurve;
                BoundingBoxXYZ box = w.get_BoundingBox(null);
                // Walls without a bound curve or a bounding box are dropped entirely, so they
                // never pair, never count as nearby and are never verified.
                if (location == null || !location.Curve.IsBound || box == null) continue;
                string label = w.get_Parameter(BuiltInParameter.ALL_MODEL_INSTANCE_COMMENTS).AsString() ?? "";
                Rule rule;
                // A rule survives only if the label, the basic kind and the type name all match;
                // otherwise Rule is set to null.
                if (!rules.TryGetValue(label, out rule) || w.WallType.Kind != WallKind.Basic ||
                    w.WallType.Name != rule.Type) rule = null;
                // Restricted covers pinned walls, walls in a group or design option, and walls
                // checked out by another user in a workshared file; pairs involving them are
                // skipped.
                walls.Add(new Member {
                    Wall = w, Id = w.Id.IntegerValue, Level = w.LevelId.IntegerValue, Label = label,
                    Rule = rule, Path = location.Curve.Tessellate().ToArray(),
                    Line = location.Curve is Line, Bottom = box.Min.Z, Top = box.Max.Z,
                    Restricted = w.Pinned || w.GroupId != ElementId.InvalidElementId ||
                        w.DesignOption != null || (d.IsWorkshared &&
                        WorksharingUtils.GetCheckoutStatus(d, w.Id) == CheckoutStatus.OwnedByOtherUser)
                });
            }
            return walls;
        }

        /// <summary>
        /// Plan distance only; Z is ignored.
        /// </summary>
        private static double DistanceXY(XYZ a, XYZ b)
        {
            double dx = a.X - b.X, dy = a.Y - b.Y;
            return Math.Sqrt(dx * dx + dy * dy);
        }

        /// <summary>
        /// Projects p onto each tessellated segment in XY, clamping t to 0..1, and uses the start
        /// point for a zero-length segment. For example, with segment (0,0)-(10,0) and p=(12,1), t
        /// is clamped from 1.2 to 1, the closest point is (10,0), and the distance is about 2.24.
        /// </summary>
        private static bool Within(Member w, XYZ p, double radius)
        {
            for (int i = 1; i < w.Path.Length; i++)
            {
                XYZ a = w.Path[i - 1], b = w.Path[i];
                double dx = b.X - a.X, dy = b.Y - a.Y, len = dx * dx + dy * dy;
                double t = len == 0 ? 0 : Math.Max(0, Math.Min(1, ((p.X - a.X) * dx + (p.Y - a.Y) * dy) / len));
                if (DistanceXY(p, new XYZ(a.X + t * dx, a.Y + t * dy, 0)) <= radius) return true;
            }
            return false;
        }

        /// <summary>
        /// Records the permissions and joined state before any change, for the report and for
        /// deciding what to change.
        /// </summary>
        private static Pair Observed(Member a, int i, Member b, int j)
        {
            Pair pair = new Pair { A = a, B = b, I = i, J = j, BeforeA = a.Allowed(i), BeforeB = b.Allowed(j) };
            pair.BeforeJoin = pair.Joined();
            return pair;
        }

        /// <summary>
        /// x and y are given in metres and converted to feet; for example, 6.35 m becomes about
        /// 20.833 ft, matched within Match.
        /// </summary>
        private static bool At(XYZ p, double x, double y)
        {
            return DistanceXY(p, new XYZ(x / 0.3048, y / 0.3048, 0)) <= Match;
        }

        /// <summary>
        /// Bottom and top are in metres and are compared against the bounding box Z values in feet.
        /// </summary>
        private static bool Spans(Member w, double bottom, double top)
        {
            return Math.Abs(w.Bottom - bottom / 0.3048) < Match && Math.Abs(w.Top - top / 0.3048) < Match;
        }

        /// <summary>
        /// Converts the width from feet to millimetres and allows a tolerance of 0.1 mm.
        /// </summary>
        private static bool WidthIs(Member w, double mm)
        {
            return Math.Abs(w.Wall.Width * 0.3048 * 1000 - mm) < 0.1;
        }

        /// <summary>
        /// Applies only to straight walls; the two ends may match in either order.
        /// </summary>
        private static bool Between(Member w, double x, double y, double xx, double yy)
        {
            return w.Line && ((At(w.Point(0), x, y) && At(w.Point(1), xx, yy)) ||
                              (At(w.Point(1), x, y) && At(w.Point(0), xx, yy)));
        }

        // 原始模型中已知的参考构造转角；按名称、坐标与标高逐项匹配，不按类型通配。
        private static bool ReferenceCorner(Pair pair, List<Member> near, List<Pair> extra, List<string> duplicated)
        {
            // Exactly one nearby wall is accepted.
            if (near.Count != 1) return false;
            Member other = near[0];
            Member glass = pair.A.Label == Main + "西翼玻璃围护" || pair.A.Label == Main + "东翼玻璃围护"
                ? pair.A : (pair.B.Label == Main + "西翼玻璃围护" || pair.B.Label == Main + "东翼玻璃围护" ? pair.B : null);
            if (glass == null) return false;
            // side mirrors the x coordinates: the east wall must run from x=6.35 to 19 at y=5, and
            // the west wall from -6.35 to -19.
            int side = glass.Label == Main + "东翼玻璃围护" ? 1 : -1;
            Member glass2 = glass.Id == pair.A.Id ? pair.B : pair.A;
            XYZ point = pair.A.Point(pair.I);
            if (!Between(glass, side * 6.35, 5, side * 19, 5) || !Spans(glass, 0, 29.4) ||
                !WidthIs(glass, 90) || !WidthIs(glass2, 90)) return false;

            // Outer corner at x=±19 with the curtain cut-corner screen nearby. No extra pairs are
            // added and the screen is left untouched; only Detail is set.
            if (At(point, side * 19, 5) && glass2.Label == Main + "侧翼隔热玻璃带" &&
                Between(glass2, side * 19, 5, side * 20, 8) && Spans(glass2, 0, 29.4) &&
                other.Label == "主楼 · 外层穿孔幕墙 · 切角" && other.Wall.WallType.Kind == WallKind.Curtain &&
                other.Wall.WallType.Name == "主楼 · 穿孔屏外层幕墙" &&
                Between(other, side * 18.8, 4.55, side * 20.4, 8) && Spans(other, 4.2, 16.8))
            {
                pair.Detail = "外包玻璃转角；独立切角屏 " + other.Id + " 保留原轴线及全部幕墙节点";
                return true;
            }

            // Three-wall corner at x=±6.35. The upper window band must itself be ruled,
            // unrestricted, not ambiguous, and 90 mm wide.
            if (!At(point, side * 6.35, 5) || glass2.Label != Main + "玻璃门厅侧返" ||
                !Between(glass2, side * 6.35, 3.9, side * 6.35, 5) || !Spans(glass2, 0, 12.6) ||
                other.Rule == null || other.Restricted || duplicated.Contains(other.Label) ||
                other.Label != Main + (side > 0 ? "东门垛上部窗带" : "西门垛上部窗带") ||
                !Between(other, side * 6.35, 5, side * 2.35, 5) ||
                !Spans(other, 12.6, 29.4) || !WidthIs(other, 90)) return false;
            // Picks whichever end of the band lies at the corner point.
            int glassEnd = At(other.Point(0), side * 6.35, 5) ? 0 : 1;
            // Each wall of the original pair also gets a pair with the band. These extra pairs get
            // no Skip check, so they become changes whenever an end is disallowed.
            Pair second = Observed(pair.A, pair.I, other, glassEnd);
            Pair third = Observed(pair.B, pair.J, other, glassEnd);
            pair.Detail = second.Detail = third.Detail =
                "门厅侧返、全高翼墙、上部窗带：按真实标高分段构成同一三墙角";
            extra.Add(second); extra.Add(third);
            return true;
        }

        private static List<Pair> Candidates(List<Member> walls)
        {
            var result = new List<Pair>();
            var source = walls.Where(w => w.Rule != null && w.Line).ToList();
            // A label is ambiguous when the ruled walls carrying it exceed Rule.Count; curved
            // walls count here too.
            var duplicated = walls.Where(w => w.Rule != null).GroupBy(w => w.Label)
                .Where(g => g.Count() > g.First().Rule.Count).Select(g => g.Key).ToList();
            // b < a visits each unordered pair once.
            for (int a = 0; a < source.Count; a++)
                for (int b = 0; b < a; b++)
                {
                    Member first = source[a], second = source[b];
                    // Requires the same group and level, and a vertical overlap greater than
                    // Match.
                    if (first.Rule.Group != second.Rule.Group || first.Level != second.Level ||
                        Math.Min(first.Top, second.Top) - Math.Max(first.Bottom, second.Bottom) <= Match) continue;
                    // Inside the core group, at least one wall must be the core wall, so the door
                    // piers never pair with each other.
                    if (first.Rule.Group == "core" && first.Label != Main + "交通核心筒" && second.Label != Main + "交通核心筒") continue;
                    XYZ da = (first.Point(1) - first.Point(0)).Normalize();
                    XYZ db = (second.Point(1) - second.Point(0)).Normalize();
                    // Skips pairs whose chord directions lie within 1 degree of parallel or
                    // anti-parallel.
                    if (Math.Abs(da.DotProduct(db)) > Math.Cos(Math.PI / 180)) continue;
                    // Checks all four end combinations. More than one can match only when both
                    // walls' ends coincide.
                    for (int i = 0; i < 2; i++)
                        for (int j = 0; j < 2; j++)
                        {
                            XYZ p = first.Point(i);
                            if (DistanceXY(p, second.Point(j)) > Match) continue;
                            Pair pair = Observed(first, i, second, j);
                            if (first.Restricted || second.Restricted)
                                pair.Skip = "墙被锁定、位于组或设计选项中，或由其他用户占用";
                            else if (duplicated.Contains(first.Label) || duplicated.Contains(second.Label))
                                pair.Skip = "同名同型墙超过原模型数量，来源有歧义";
                            else
                            {
                                // A wall counts as nearby when it overlaps either wall vertically
                                // and its plan path comes within half its own width plus half the
                                // thicker pair width, plus a fixed margin, of the meeting point.
                                var near = walls.Where(w => w.Id != first.Id && w.Id != second.Id &&
                                    (Math.Min(w.Top, first.Top) - Math.Max(w.Bottom, first.Bottom) > Match ||
                                    Math.Min(w.Top, second.Top) - Math.Max(w.Bottom, second.Bottom) > Match) &&
                                    Within(w, p, (w.Wall.Width + Math.Max(first.Wall.Width, second.Wall.Width)) / 2 + 0.08202099737532809)).ToList();
                                // Any nearby wall skips the pair unless ReferenceCorner accepts
                                // it; the skip text lists each wall's id, label and type.
                                if (near.Count > 0 && !ReferenceCorner(pair, near, result, duplicated))
                                    pair.Skip = "交点还有其他墙，请核对 " + string.Join("、", near.Select(w => w.Id + " " + w.Label + " [" + w.Wall.WallType.Name + "]"));
                            }
                            // Skipped pairs are still kept so that they appear in the report.
                            result.Add(pair);
                        }
                }
            return result;
        }

        private sealed class CurtainPiece
        {
            public int Type;
            public XYZ Min;
            public XYZ Max;
        }

        // 只记录幕墙嵌板/竖梃的类型与范围，用于事后核对；不改变它们本身。
        private static Dictionary<int, CurtainPiece> CurtainShape(Document doc, List<Member> walls)
        {
            // Keyed by element id, so a piece shared between walls is stored once. A missing
            // bounding box is stored as null corners.
            var result = new Dictionary<int, CurtainPiece>();
            foreach (Member item in walls.Where(item => item.Wall.WallType.Kind == WallKind.Curtain))
            {
                CurtainGrid grid = item.Wall.CurtainGrid;
                if (grid == null) continue;
                foreach (ElementId id in grid.GetPanelIds().Concat(grid.GetMullionIds()).Distinct())
                {
                    Element e = doc.GetElement(id);
                    BoundingBoxXYZ box = e.get_BoundingBox(null);
                    result[id.IntegerValue] = new CurtainPiece {
                        Type = e.GetTypeId().IntegerValue,
                        Min = box == null ? null : box.Min, Max = box == null ? null : box.Max
                    };
                }
            }
            return result;
        }

        /// <summary>
        /// Two nulls count as equal; a single null counts as different.
        /// </summary>
        private static bool SamePoint(XYZ a, XYZ b)
        {
            return a == null || b == null ? a == null && b == null : a.DistanceTo(b) <= Match;
        }

        /// <summary>
        /// Any added, removed, retyped or moved panel or mullion throws, and Run's catch then rolls
        /// back the group.
        /// </summary>
        private static void VerifyCurtains(Dictionary<int, CurtainPiece> old, Dictionary<int, CurtainPiece> current)
        {
            if (old.Count != current.Count || old.Any(kv => !current.ContainsKey(kv.Key) ||
                kv.Value.Type != current[kv.Key].Type ||
                !SamePoint(kv.Value.Min, current[kv.Key].Min) || !SamePoint(kv.Value.Max, current[kv.Key].Max)))
                throw new InvalidOperationException("相邻幕墙嵌板、幕墙门或竖梃发生变化，已回滚。");
        }

        /// <summary>
        /// Any failure message, warnings included, forces a rollback; the texts are kept for the
        /// exception message.
        /// </summary>
        private sealed class AbortOnFailure : IFailuresPreprocessor
        {
            public readonly List<string> Messages = new List<string>();

            public FailureProcessingResult PreprocessFailures(FailuresAccessor access)
            {
                foreach (FailureMessageAccessor item in access.GetFailureMessages()) Messages.Add(item.GetDescriptionText());
                return Messages.Count == 0 ? FailureProcessingResult.Continue : FailureProcessingResult.ProceedWithRollBack;
            }
        }

        /// <summary>
        /// Reads the endpoints from the live location curve, not the cached Path, so Verify can see
        /// moved lines.
        /// </summary>
        private static Dictionary<int, State> Snapshot(List<Member> walls)
        {
            var result = new Dictionary<int, State>();
            foreach (Member w in walls)
            {
                Curve c = ((LocationCurve)w.Wall.Location).Curve;
                result.Add(w.Id, new State { A = c.GetEndPoint(0), B = c.GetEndPoint(1),
                    Peers = new[] { w.Neighbours(0), w.Neighbours(1) },
                    Allowed = new[] { w.Allowed(0), w.Allowed(1) } });
            }
            return result;
        }

        /// <summary>
        /// No endpoint may move by more than Match, and no neighbour may disappear. A new neighbour
        /// needs a listed pair linking this wall end to it, and a permission may change only at
        /// ends named in the list.
        /// </summary>
        private static void Verify(List<Member> walls, Dictionary<int, State> before, List<Pair> changes)
        {
            Dictionary<int, State> after = Snapshot(walls);
            foreach (var item in before)
            {
                State old = item.Value, current = after[item.Key];
                if (old.A.DistanceTo(current.A) > Match || old.B.DistanceTo(current.B) > Match)
                    throw new InvalidOperationException("Revit 改动了墙定位线，已回滚。墙 " + item.Key);
                for (int end = 0; end < 2; end++)
                {
                    if (old.Peers[end].Except(current.Peers[end]).Any() ||
                        current.Peers[end].Except(old.Peers[end]).Any(peer => !changes.Any(p => Permitted(p, item.Key, end, peer))))
                        throw new InvalidOperationException("出现了未授权的墙端连接变化，已回滚。墙 " + item.Key);
                    if (old.Allowed[end] != current.Allowed[end] &&
                        !changes.Any(p => (p.A.Id == item.Key && p.I == end) || (p.B.Id == item.Key && p.J == end)))
                        throw new InvalidOperationException("其他墙端的连接状态变化，已回滚。墙 " + item.Key);
                }
            }
        }

        /// <summary>
        /// Checks both orientations of the pair.
        /// </summary>
        private static bool Permitted(Pair p, int id, int end, int peer)
        {
            return (p.A.Id == id && p.I == end && p.B.Id == peer) ||
                   (p.B.Id == id && p.J == end && p.A.Id == peer);
        }

        /// <summary>
        /// When apply is false, nothing is modified and only the report is returned.
        /// </summary>
        public static object Run(UIApplication app, bool apply)
        {
            UIDocument ui = app.ActiveUIDocument;
            if (ui == null || ui.Document.IsFamilyDocument ||
                ui.Document.ProjectInformation.Number != "DZ-ADM-01")
                throw new InvalidOperationException("请在 Revit 中激活项目编号为 DZ-ADM-01 的园区项目。");
            Document doc = ui.Document;
            // IsModifiable being true means a transaction is already open, and the group cannot
            // start then.
            if (apply && (doc.IsReadOnly || doc.IsModifiable))
                throw new InvalidOperationException("当前文档只读或已有事务。请在可编辑的项目窗口中执行修复。");
            List<Member> walls = Members(doc);
            List<Pair> pairs = Candidates(walls);
            // Changes are unskipped pairs with at least one end disallowed; pairs already allowed
            // at both ends are only reported.
            List<Pair> changes = pairs.Where(p => p.Skip == null && (!p.BeforeA || !p.BeforeB)).ToList();
            int repaired = 0;
            if (apply && changes.Count > 0)
            {
                Dictionary<int, State> before = Snapshot(walls);
                Dictionary<int, CurtainPiece> oldCurtains = CurtainShape(doc, walls);
                // Adds unskipped reference-corner pairs that share a corner point with a changed
                // reference-corner pair, so every wall of that corner must end up joined.
                List<Pair> endpoints = pairs.Where(p => changes.Contains(p) || (p.Detail != null && p.Skip == null &&
                    changes.Any(q => q.Detail != null && DistanceXY(p.A.Point(p.I), q.A.Point(q.I)) <= Match))).ToList();
                using (var group = new TransactionGroup(doc, "园区 · 修复原生墙角连接"))
                {
                    group.Start();
                    try
                    {
                        using (var transaction = new Transaction(doc, "允许已匹配的园区基本墙端连接"))
                        {
                            transaction.Start();
                            AbortOnFailure errors = new AbortOnFailure();
                            transaction.SetFailureHandlingOptions(transaction.GetFailureHandlingOptions()
                                .SetFailuresPreprocessor(errors).SetClearAfterRollback(true));
                            // An end shared by several pairs is enabled only once, because Allowed
                            // is queried again each time.
                            foreach (Pair p in changes)
                            {
                                if (!p.A.Allowed(p.I)) WallUtils.AllowWallJoinAtEnd(p.A.Wall, p.I);
                                if (!p.B.Allowed(p.J)) WallUtils.AllowWallJoinAtEnd(p.B.Wall, p.J);
                            }
                            // If the preprocessor forces a rollback, the status is not Committed
                            // and the collected messages are reported.
                            if (transaction.Commit() != TransactionStatus.Committed)
                                throw new InvalidOperationException("Revit 未提交修复。" + string.Join(" / ", errors.Messages));
                        }
                        // Verification runs after the commit but before Assimilate, so a throw
                        // still undoes the whole group.
                        Verify(walls, before, endpoints);
                        VerifyCurtains(oldCurtains, CurtainShape(doc, walls));
                        // Each expected pair must be allowed at both ends and joined in both
                        // directions.
                        if (endpoints.Any(p => !p.A.Allowed(p.I) || !p.B.Allowed(p.J) || !p.Joined()))
                            throw new InvalidOperationException("Revit 未确认匹配墙端形成双向原生连接，已回滚。");
                        if (group.Assimilate() != TransactionStatus.Committed) throw new InvalidOperationException("修复未完成。");
                        repaired = changes.Count;
                    }
                    catch
                    {
                        // Rethrowing keeps the original message for the caller.
                        if (group.GetStatus() == TransactionStatus.Started) group.RollBack();
                        throw;
                    }
                }
            }
            // saved is always false. applied counts pairs, not wall ends, and joined is counted
            // live after any repair.
            return new {
                mode = apply ? "apply" : "audit", project = doc.Title, path = doc.PathName,
                project_number = doc.ProjectInformation.Number,
                read_only = doc.IsReadOnly, modified = doc.IsModified, saved = false,
                matched = pairs.Count, eligible_changes = changes.Count, applied = repaired,
                skipped = pairs.Count(p => p.Skip != null),
                joined = pairs.Count(p => p.Joined()),
                pairs = pairs.Select(p => p.Report()).ToArray()
            };
        }
    }
}
