using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Rhino.Geometry;

namespace cyrolor.Parsers
{
    /// <summary>
    /// Reads back a Biesse ISO program as BiesseISOWriter writes it: the material from the first
    /// PARAMETRI block, the tools from UTENSILI, and the moves of the CONTORNATURA blocks, one tool
    /// path per tool change. Moves are kept in the rototranslated frame (between L=PTRZ and G82),
    /// where Z=0 is the board top and the program's +Z goes into the board, so Position.Z is the
    /// program Z negated; positioning in the machine frame is skipped.
    /// </summary>
    public class ISOParser
    {
        private static readonly HashSet<string> MotionKeys = new HashSet<string> { "X", "Y", "Z", "XI", "YI", "ZI", "C", "B", "F", "FZ" };
        private readonly Dictionary<string, double> _vars = new Dictionary<string, double>();

        public ISOData Parse(string filePath)
        {
            var data = new ISOData { SourceFile = filePath };
            var lines = Regex.Split(File.ReadAllText(filePath), "\r?\n");
            string section = "", centre = "";
            var ifStack = new Stack<bool>();   // per open :IF, whether its active branch is skipped
            bool skipping = false;
            bool inFrame = false, inDrill = false;
            var pos = Point3d.Origin;
            ISOToolPath path = null;

            foreach (var raw in lines)
            {
                var line = raw.Trim();
                var header = Regex.Match(line, @"^\[([A-Z]*)(\d*)\]$");
                if (header.Success) { section = header.Groups[1].Value; centre = header.Groups[2].Value; continue; }

                // Every centre repeats the material and the tool list; the first centre's are read.
                if (section == "PARAMETRI" && centre == "01" && line.Contains("G71"))
                    ReadMaterial(data.Material, line);
                else if (section == "UTENSILI" && centre == "01" && line.Length > 0 && line != "%")
                    data.ToolNames.Add(line);
                if (section != "CONTORNATURA") continue;

                // Both branches of an :IF position the head the same way; the :ELSE one is read.
                if (line.StartsWith(":IF")) { ifStack.Push(skipping); skipping = true; continue; }
                if (line.StartsWith(":ELSE")) { skipping = ifStack.Count > 0 && ifStack.Peek(); continue; }
                if (line.StartsWith(":ENDIF")) { skipping = ifStack.Count > 0 ? ifStack.Pop() : false; continue; }
                if (skipping || line.StartsWith(":") || line.StartsWith("%")) continue;

                if (line.Contains("INIZIO GEOMETRIA DEL FORO") && path != null)
                {
                    // The hole starts at the board top under the position just reached.
                    path.Moves.Add(new ISOMove { Type = MoveType.Drill, Position = new Point3d(pos.X, pos.Y, 0) });
                    inDrill = true;
                    continue;
                }

                int comment = line.IndexOf(';');
                if (comment >= 0) line = line.Substring(0, comment);
                var tokens = line.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries).ToList();
                if (tokens.Count > 0 && Regex.IsMatch(tokens[0], @"^N\d+$")) tokens.RemoveAt(0);

                var toolChange = Regex.Match(line, "ST1=\"([^\"]+)\".*L=PCUA");
                if (toolChange.Success)
                {
                    path = new ISOToolPath { ToolName = toolChange.Groups[1].Value };
                    data.ToolPaths.Add(path);
                    continue;
                }
                if (tokens.Contains("L=PTRZ")) inFrame = true;
                if (tokens.Contains("G82")) { inFrame = false; inDrill = false; }

                var values = new Dictionary<string, double>();
                double radius = 0;
                foreach (var token in tokens)
                {
                    var r = Regex.Match(token, @"^R(-?[\d.]+)$");
                    if (r.Success) { radius = Math.Abs(Number(r.Groups[1].Value)); continue; }
                    int eq = token.IndexOf('=');
                    if (eq <= 0) continue;
                    string key = token.Substring(0, eq);
                    if (!TryEvaluate(token.Substring(eq + 1), out double value)) continue;
                    if (MotionKeys.Contains(key)) values[key] = value;
                    else _vars[key] = value;
                }
                if (!new[] { "X", "Y", "Z", "XI", "YI", "ZI" }.Any(values.ContainsKey)) continue;

                var target = new Point3d(
                    values.TryGetValue("X", out double x) ? x : pos.X + (values.TryGetValue("XI", out double xi) ? xi : 0),
                    values.TryGetValue("Y", out double y) ? y : pos.Y + (values.TryGetValue("YI", out double yi) ? yi : 0),
                    values.TryGetValue("Z", out double z) ? -z : pos.Z - (values.TryGetValue("ZI", out double zi) ? zi : 0));
                if (!inFrame || inDrill || path == null) { if (inFrame) pos = target; continue; }

                bool rapid = tokens.Contains("G300") || tokens.Contains("G380") || tokens.Contains("G280");
                var move = new ISOMove
                {
                    Type = rapid ? MoveType.Rapid : tokens.Contains("G4") ? MoveType.ArcCW : tokens.Contains("G5") ? MoveType.ArcCCW : MoveType.Linear,
                    IsRapid = rapid,
                    Position = target,
                    Radius = radius,
                    DeltaX = target.X - pos.X,
                    DeltaY = target.Y - pos.Y,
                    Feed = values.TryGetValue("F", out double f) ? f : values.TryGetValue("FZ", out double fz) ? fz : 0,
                    CAngle = values.TryGetValue("C", out double c) ? c : 0,
                    BAngle = values.TryGetValue("B", out double b) ? b : 0,
                };
                path.Moves.Add(move);
                pos = target;
            }
            return data;
        }

        /// <summary>The KEY=VALUE tokens of the G71 line; LP* name the same sizes as L*.</summary>
        private void ReadMaterial(MaterialInfo m, string line)
        {
            foreach (Match kv in Regex.Matches(line, @"\b([A-Z]+)=(-?[\d.]+)"))
            {
                double v = Number(kv.Groups[2].Value);
                switch (kv.Groups[1].Value)
                {
                    case "LX": m.LX = v; break;
                    case "LY": m.LY = v; break;
                    case "LZ": m.LZ = v; break;
                    case "PLPZ": m.PLPZ = v; break;
                    case "PCSG": m.PCSG = v; break;
                    case "PUOS": m.PUOS = (int)v; break;
                }
            }
            _vars["PLPZ"] = m.PLPZ;
            _vars["LPX"] = m.LX;
            _vars["LPY"] = m.LY;
            _vars["LPZ"] = m.LZ;
        }

        private static double Number(string s) => double.Parse(s, NumberStyles.Float, CultureInfo.InvariantCulture);

        /// <summary>
        /// Evaluates a value such as 700.0*PAA, -(PLPZ-5.000) or LPY-450.000 with the variables set so
        /// far; false for anything else (text, lists, unknown names such as PRK).
        /// </summary>
        private bool TryEvaluate(string expression, out double value)
        {
            int i = 0;
            try
            {
                value = Sum(expression, ref i);
                return i == expression.Length;
            }
            catch (FormatException) { value = 0; return false; }
            catch (KeyNotFoundException) { value = 0; return false; }
        }

        private double Sum(string s, ref int i)
        {
            double v = Product(s, ref i);
            while (i < s.Length && (s[i] == '+' || s[i] == '-'))
            {
                char op = s[i++];
                double w = Product(s, ref i);
                v = op == '+' ? v + w : v - w;
            }
            return v;
        }

        private double Product(string s, ref int i)
        {
            double v = Factor(s, ref i);
            while (i < s.Length && (s[i] == '*' || s[i] == '/'))
            {
                char op = s[i++];
                double w = Factor(s, ref i);
                v = op == '*' ? v * w : v / w;
            }
            return v;
        }

        private double Factor(string s, ref int i)
        {
            if (i >= s.Length) throw new FormatException();
            if (s[i] == '-') { i++; return -Factor(s, ref i); }
            if (s[i] == '(')
            {
                i++;
                double v = Sum(s, ref i);
                if (i >= s.Length || s[i] != ')') throw new FormatException();
                i++;
                return v;
            }
            var m = Regex.Match(s.Substring(i), @"^(\d+(\.\d*)?|\.\d+|[A-Z_][A-Z0-9_]*)");
            if (!m.Success) throw new FormatException();
            i += m.Length;
            return char.IsDigit(m.Value[0]) || m.Value[0] == '.' ? Number(m.Value) : _vars[m.Value];
        }
    }
}
