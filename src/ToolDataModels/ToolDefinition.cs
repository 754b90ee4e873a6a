/*
 * Holds one cutting tool's geometry, CAM defaults and per-machine data, and fills them from JSON
 * text with a small hand-written reader. FromJson starts from a ToolDefinition with its
 * constructor defaults, then SimpleJsonReader walks the text once with a single cursor, handing
 * each known key to a Parse method that writes straight into the nested objects. Unknown keys are
 * skipped, so fields absent from the file keep their defaults. Copy constructors on every type let
 * Clone make a deep copy, and the GetBiesse helpers read the entry stored under the "biesse_rover"
 * machine key, with fixed fallbacks when it is missing.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using cyrolor.DataModels;

namespace cyrolor.ToolDataModels
{
    /// <summary>
    /// Machine-agnostic tool record: physical geometry, CAM defaults (feeds, speeds), and
    /// per-machine compile data in the Machines dict, keyed by machine id.
    /// </summary>
    public class ToolDefinition : ICloneable
    {
        public string ToolId { get; set; } = "";
        public PhysicalProperties Physical { get; set; } = new PhysicalProperties();
        public DefaultParameters Defaults { get; set; } = new DefaultParameters();
        /// <summary>
        /// Keys are machine ids exactly as written in the JSON "machines" object; the GetBiesse
        /// helpers look up "biesse_rover" here.
        /// </summary>
        public Dictionary<string, MachineToolRef> Machines { get; set; } = new Dictionary<string, MachineToolRef>();

        public ToolDefinition() { }

        /// <summary>
        /// Builds new nested objects and a new MachineToolRef per entry, so editing the copy's
        /// Physical, Defaults or machine entries leaves the source untouched; a null other, or a
        /// null nested member on it, throws NullReferenceException.
        /// </summary>
        public ToolDefinition(ToolDefinition other)
        {
            ToolId = other.ToolId;
            Physical = new PhysicalProperties(other.Physical);
            Defaults = new DefaultParameters(other.Defaults);
            Machines = new Dictionary<string, MachineToolRef>();
            foreach (var kvp in other.Machines)
                Machines[kvp.Key] = new MachineToolRef(kvp.Value);
        }

        /// <summary>
        /// Returns object, so callers cast; the result is the deep copy made by the copy
        /// constructor.
        /// </summary>
        public object Clone() => new ToolDefinition(this);

        /// <summary>
        /// Biesse compile helper — returns the tool name from the Biesse machine ref,
        /// or ToolId in upper case as a default.
        /// </summary>
        public string GetBiesseToolName()
        {
            // When the entry exists its ToolName is returned as stored, even if empty; only a
            // missing "biesse_rover" key falls back, e.g. ToolId "em6" gives "EM6".
            return Machines.TryGetValue("biesse_rover", out var biesse)
                ? biesse.ToolName
                : ToolId.ToUpperInvariant();
        }

        /// <summary>
        /// Null means either no "biesse_rover" entry or an entry whose subroutine was null or
        /// absent in the JSON.
        /// </summary>
        public string GetBiesseSubroutine()
        {
            return Machines.TryGetValue("biesse_rover", out var biesse)
                ? biesse.Subroutine
                : null;
        }

        /// <summary>
        /// Falls back to an empty string, the same value MachineToolRef has by default.
        /// </summary>
        public string GetBiesseOperationType()
        {
            return Machines.TryGetValue("biesse_rover", out var biesse)
                ? biesse.OperationType
                : "";
        }

        /// <summary>
        /// Falls back to 1, the same value a MachineToolRef keeps when "magazine_position" is
        /// absent.
        /// </summary>
        public int GetBiesseMagazinePosition()
        {
            return Machines.TryGetValue("biesse_rover", out var biesse)
                ? biesse.MagazinePosition
                : 1;
        }

        /// <summary>
        /// Diameter is printed with one decimal place, e.g. an endmill "em6" of diameter 6 prints
        /// Tool(em6, Endmill, D=6.0mm).
        /// </summary>
        public override string ToString() =>
            $"Tool({ToolId}, {Physical.Type}, D={Physical.Diameter:F1}mm)";

        #region JSON loading

        /// <summary>
        /// No parse error is raised for a missing brace or colon or a non-numeric value: Expect
        /// passes over the gap and ReadNumber falls back to a default, so such fields end up with
        /// default values.
        /// </summary>
        public static ToolDefinition FromJson(string json)
        {
            var tool = new ToolDefinition();
            var reader = new SimpleJsonReader(json);
            reader.Parse(tool);
            return tool;
        }

        /// <summary>
        /// Errors from File.ReadAllText, such as a missing file, propagate to the caller unchanged.
        /// </summary>
        public static ToolDefinition LoadFromFile(string path)
            => FromJson(File.ReadAllText(path));

        /// <summary>
        /// Only the top directory is searched for *.json; one file that fails to load throws out of
        /// the loop and no list is returned. Order follows Directory.GetFiles, which does not
        /// guarantee sorting.
        /// </summary>
        public static List<ToolDefinition> LoadFromDirectory(string dirPath)
        {
            var tools = new List<ToolDefinition>();
            foreach (var file in Directory.GetFiles(dirPath, "*.json"))
                tools.Add(LoadFromFile(file));
            return tools;
        }

        #endregion
    }

    /// <summary>
    /// Physical attributes of a tool.
    /// </summary>
    public class PhysicalProperties
    {
        /// <summary>Drill / Endmill / Saw / Ballnose / Router / ARI.</summary>
        public ToolType Type { get; set; } = ToolType.Endmill;

        /// <summary>Overall tool diameter (mm).</summary>
        public double Diameter { get; set; }

        /// <summary>Cutting length of the tool (mm).</summary>
        public double FluteLength { get; set; }

        /// <summary>Corner radius (mm). 0 for sharp-cornered endmills.</summary>
        public double CornerRadius { get; set; }

        /// <summary>Number of flute/cutting teeth.</summary>
        public int NumberOfFlutes { get; set; }

        /// <summary>Tool's total length (mm).</summary>
        public double TotalLength { get; set; }

        /// <summary>Preferred cutting direction.</summary>
        public CuttingDirection CuttingDirection { get; set; } = CuttingDirection.Down;

        // --- Saw-only geometry ---

        /// <summary>Saw arbor diameter (mm). Only meaningful when Type == Saw.</summary>
        public double ArborDiameter { get; set; } = 200;

        /// <summary>Saw blade thickness / kerf (mm). Only meaningful when Type == Saw.</summary>
        public double BladeThickness { get; set; } = 4.0;

        /// <summary>Saw arbor thickness (mm). Only meaningful when Type == Saw.</summary>
        public double ArborThickness { get; set; } = 3.0;

        public PhysicalProperties() { }

        /// <summary>
        /// Copies every property one by one; a property added to the class must be added here too,
        /// or clones silently get its default instead.
        /// </summary>
        public PhysicalProperties(PhysicalProperties other)
        {
            Type = other.Type;
            Diameter = other.Diameter;
            FluteLength = other.FluteLength;
            CornerRadius = other.CornerRadius;
            NumberOfFlutes = other.NumberOfFlutes;
            TotalLength = other.TotalLength;
            CuttingDirection = other.CuttingDirection;
            ArborDiameter = other.ArborDiameter;
            BladeThickness = other.BladeThickness;
            ArborThickness = other.ArborThickness;
        }
    }

    /// <summary>
    /// Default CAM parameters for a tool.
    /// </summary>
    public class DefaultParameters
    {
        public double SpindleSpeed { get; set; }
        public double FeedRate { get; set; }
        public double PlungeRate { get; set; }
        public double RetractRate { get; set; }
        public double StepOver { get; set; }
        public double StepDown { get; set; }
        public double MarginHeight { get; set; }

        /// <summary>
        /// Plunge/retract overrun distance (mm).
        /// </summary>
        public double Overrun { get; set; }

        /// <summary>
        /// Default XYZ move speed for non-cutting travel (mm/min).
        /// </summary>
        public double MoveSpeed { get; set; }

        public DefaultParameters() { }

        /// <summary>
        /// Same rule as PhysicalProperties: a new property must be copied here or Clone resets it.
        /// </summary>
        public DefaultParameters(DefaultParameters other)
        {
            SpindleSpeed = other.SpindleSpeed;
            FeedRate = other.FeedRate;
            PlungeRate = other.PlungeRate;
            RetractRate = other.RetractRate;
            StepOver = other.StepOver;
            StepDown = other.StepDown;
            MarginHeight = other.MarginHeight;
            Overrun = other.Overrun;
            MoveSpeed = other.MoveSpeed;
        }
    }

    /// <summary>
    /// Per-machine compile data for a tool.
    /// </summary>
    public class MachineToolRef
    {
        /// <summary>Machine subroutine call. null if this machine doesn't run this tool.</summary>
        public string Subroutine { get; set; }

        /// <summary>Human-readable tool name on this machine.</summary>
        public string ToolName { get; set; } = "";

        /// <summary>Tool number assigned by this machine's library.</summary>
        public int ToolNumber { get; set; }

        /// <summary>Position in the tool magazine (1-based).</summary>
        public int MagazinePosition { get; set; } = 1;

        /// <summary>Operation type code.</summary>
        public string OperationType { get; set; } = "";

        /// <summary>Tool frame identifier.</summary>
        public string ToolFrame { get; set; }

        /// <summary>Diameter/length reference ratio limit.</summary>
        public int DiamLenRefRatioLimit { get; set; } = 99;

        /// <summary>Fallback value used when the diameter/length reference ratio limit is exceeded.</summary>
        public int DiamLenRefRatioFallback { get; set; } = 5;

        public MachineToolRef() { }

        /// <summary>
        /// Copies all eight properties; Subroutine and ToolFrame may be null and stay null in the
        /// copy.
        /// </summary>
        public MachineToolRef(MachineToolRef other)
        {
            ToolName = other.ToolName;
            MagazinePosition = other.MagazinePosition;
            OperationType = other.OperationType;
            Subroutine = other.Subroutine;
            DiamLenRefRatioLimit = other.DiamLenRefRatioLimit;
            DiamLenRefRatioFallback = other.DiamLenRefRatioFallback;
            ToolNumber = other.ToolNumber;
            ToolFrame = other.ToolFrame;
        }
    }

    /// <summary>
    /// Minimal JSON reader for tool definitions — handles nested objects, strings, numbers,
    /// and null. Tolerates JSONC comments. No external dependency.
    /// </summary>
    internal class SimpleJsonReader
    {
        private readonly string _json;
        /// <summary>
        /// The single shared cursor: each Read and Skip method starts at it and leaves it just past
        /// what it consumed, so calls must follow the document's order.
        /// </summary>
        private int _pos;

        public SimpleJsonReader(string json)
        {
            _json = json;
            _pos = 0;
        }

        /// <summary>
        /// Reads the top-level object. Commas are merely skipped, so missing, extra or trailing
        /// commas are accepted. A repeated key such as two "physical" objects parses into the same
        /// object again, later values overwriting earlier ones.
        /// </summary>
        public void Parse(ToolDefinition tool)
        {
            SkipWhitespace();
            Expect('{');

            while (true)
            {
                SkipWhitespace();
                if (Peek() == '}') { _pos++; return; }
                if (Peek() == ',') { _pos++; continue; }

                string key = ReadString();
                SkipWhitespace();
                Expect(':');
                SkipWhitespace();

                // Keys match case-sensitively; any other key, e.g. "notes", has its whole value
                // skipped so the cursor lands on the next separator.
                switch (key)
                {
                    case "tool_id":
                        tool.ToolId = ReadString();
                        break;
                    case "physical":
                        ParsePhysical(tool.Physical);
                        break;
                    case "defaults":
                        ParseDefaults(tool.Defaults);
                        break;
                    case "machines":
                        ParseMachines(tool.Machines);
                        break;
                    default:
                        SkipValue();
                        break;
                }
            }
        }

        /// <summary>
        /// Same loop shape as Parse, for the "physical" object; Expect skips whitespace before the
        /// brace itself.
        /// </summary>
        private void ParsePhysical(PhysicalProperties p)
        {
            Expect('{');
            while (true)
            {
                SkipWhitespace();
                if (Peek() == '}') { _pos++; return; }
                if (Peek() == ',') { _pos++; continue; }

                string key = ReadString();
                SkipWhitespace();
                Expect(':');
                SkipWhitespace();

                switch (key)
                {
                    case "type":
                        string t = ReadString();
                        // Type names match lower-case only; an unknown or differently cased name
                        // such as "Drill" leaves Type unchanged, Endmill unless set earlier.
                        switch (t)
                        {
                            case "drill":    p.Type = ToolType.Drill; break;
                            case "endmill":  p.Type = ToolType.Endmill; break;
                            case "saw":      p.Type = ToolType.Saw; break;
                            case "ballnose": p.Type = ToolType.Ballnose; break;
                            case "router":   p.Type = ToolType.Router; break;
                            case "ari":      p.Type = ToolType.Ari; break;
                        }
                        break;
                    case "diameter": p.Diameter = ReadNumber(); break;
                    case "flute_length": p.FluteLength = ReadNumber(); break;
                    case "corner_radius": p.CornerRadius = ReadNumber(); break;
                    // The cast truncates toward zero, so 2.9 becomes 2 flutes.
                    case "number_of_flutes": p.NumberOfFlutes = (int)ReadNumber(); break;
                    case "total_length": p.TotalLength = ReadNumber(); break;
                    case "cutting_direction":
                        // As with type, an unrecognized direction keeps the current value, Down by
                        // default.
                        switch (ReadString())
                        {
                            case "up":   p.CuttingDirection = CuttingDirection.Up; break;
                            case "down": p.CuttingDirection = CuttingDirection.Down; break;
                            case "both": p.CuttingDirection = CuttingDirection.Both; break;
                        }
                        break;
                    // The argument is used only when the value is present but not a number, e.g.
                    // "arbor_diameter": null yields 200; an absent key keeps the property's own
                    // default, which is also 200.
                    case "arbor_diameter": p.ArborDiameter = ReadNumber(200); break;
                    case "blade_thickness": p.BladeThickness = ReadNumber(4.0); break;
                    case "arbor_thickness": p.ArborThickness = ReadNumber(3.0); break;
                    default: SkipValue(); break;
                }
            }
        }

        private void ParseDefaults(DefaultParameters d)
        {
            Expect('{');
            while (true)
            {
                SkipWhitespace();
                if (Peek() == '}') { _pos++; return; }
                if (Peek() == ',') { _pos++; continue; }

                string key = ReadString();
                SkipWhitespace();
                Expect(':');
                SkipWhitespace();

                switch (key)
                {
                    case "spindle_speed": d.SpindleSpeed = ReadNumber(); break;
                    case "feed_rate": d.FeedRate = ReadNumber(); break;
                    case "plunge_rate": d.PlungeRate = ReadNumber(); break;
                    case "retract_rate": d.RetractRate = ReadNumber(); break;
                    case "step_over": d.StepOver = ReadNumber(); break;
                    case "step_down": d.StepDown = ReadNumber(); break;
                    case "margin_height": d.MarginHeight = ReadNumber(); break;
                    // Overrun becomes 150 only for a present but non-numeric value such as null;
                    // when the key is absent the property keeps its own default of 0.
                    case "overrun": d.Overrun = ReadNumber(150); break;
                    case "move_speed": d.MoveSpeed = ReadNumber(); break;
                    default: SkipValue(); break;
                }
            }
        }

        /// <summary>
        /// Each machine key gets a fresh MachineToolRef with constructor defaults before its object
        /// is read; a repeated machine key replaces the earlier entry rather than merging into it.
        /// </summary>
        private void ParseMachines(Dictionary<string, MachineToolRef> machines)
        {
            Expect('{');
            while (true)
            {
                SkipWhitespace();
                if (Peek() == '}') { _pos++; return; }
                if (Peek() == ',') { _pos++; continue; }

                string machineKey = ReadString();
                SkipWhitespace();
                Expect(':');
                SkipWhitespace();

                var machineRef = new MachineToolRef();
                ParseMachineRef(machineRef);
                machines[machineKey] = machineRef;
            }
        }

        private void ParseMachineRef(MachineToolRef m)
        {
            Expect('{');
            while (true)
            {
                SkipWhitespace();
                if (Peek() == '}') { _pos++; return; }
                if (Peek() == ',') { _pos++; continue; }

                string key = ReadString();
                SkipWhitespace();
                Expect(':');
                SkipWhitespace();

                switch (key)
                {
                    case "tool_name": m.ToolName = ReadString(); break;
                    // Integer fields here are cast from double and truncate toward zero, e.g. 3.7
                    // becomes 3.
                    case "magazine_position": m.MagazinePosition = (int)ReadNumber(); break;
                    case "operation_type": m.OperationType = ReadString(); break;
                    case "subroutine":
                        // Only a value starting with 'n' is taken as null; anything else goes
                        // through ReadString, which yields "" for a non-string value.
                        if (Peek() == 'n') { ReadNull(); m.Subroutine = null; }
                        else m.Subroutine = ReadString();
                        break;
                    case "diam_len_ref_ratio_limit": m.DiamLenRefRatioLimit = (int)ReadNumber(); break;
                    case "diam_len_ref_ratio_fallback": m.DiamLenRefRatioFallback = (int)ReadNumber(); break;
                    case "tool_number": m.ToolNumber = (int)ReadNumber(); break;
                    case "tool_frame": m.ToolFrame = ReadString(); break;
                    default: SkipValue(); break;
                }
            }
        }

        private void SkipWhitespace()
        {
            while (_pos < _json.Length)
            {
                if (char.IsWhiteSpace(_json[_pos])) { _pos++; continue; }
                // JSONC: line comments
                if (_pos + 1 < _json.Length && _json[_pos] == '/' && _json[_pos + 1] == '/')
                {
                    _pos += 2;
                    while (_pos < _json.Length && _json[_pos] != '\n') _pos++;
                    continue;
                }
                // JSONC: block comments
                if (_pos + 1 < _json.Length && _json[_pos] == '/' && _json[_pos + 1] == '*')
                {
                    _pos += 2;
                    while (_pos + 1 < _json.Length && !(_json[_pos] == '*' && _json[_pos + 1] == '/')) _pos++;
                    // An unterminated block comment leaves the cursor on the final character
                    // instead of stepping past the end.
                    if (_pos + 1 < _json.Length) _pos += 2;
                    continue;
                }
                break;
            }
        }

        /// <summary>
        /// '\0' stands for end of input, so callers can peek without a bounds check.
        /// </summary>
        private char Peek() => _pos < _json.Length ? _json[_pos] : '\0';

        /// <summary>
        /// If the next non-space character is not c, nothing is consumed and no error is raised.
        /// </summary>
        private void Expect(char c) { SkipWhitespace(); if (_pos < _json.Length && _json[_pos] == c) _pos++; }

        private string ReadString()
        {
            SkipWhitespace();
            // Returns "" without moving when the cursor is not on a quote, e.g. for null or a bare
            // number.
            if (_json[_pos] != '"') return "";
            _pos++;
            int start = _pos;
            // A backslash makes the loop step over the next character so an escaped quote doesn't
            // end the string; escapes are returned as written, not decoded.
            while (_pos < _json.Length && _json[_pos] != '"') { if (_json[_pos] == '\\') _pos++; _pos++; }
            string val = _json.Substring(start, _pos - start);
            // Consumes the closing quote when present; a string with no closing quote runs to the
            // end of the text.
            if (_pos < _json.Length) _pos++;
            return val;
        }

        /// <summary>
        /// Collects an optional minus, then any run of digits and the characters . e E + -, and
        /// parses it with the invariant culture so "1.5" reads the same under any locale. Text that
        /// doesn't parse, including an empty run when the value is null or a string, returns
        /// defaultValue and leaves the cursor where it started.
        /// </summary>
        private double ReadNumber(double defaultValue = 0)
        {
            SkipWhitespace();
            int start = _pos;
            if (_pos < _json.Length && _json[_pos] == '-') _pos++;
            // The exponent is part of the number too, as in 1.5e-3.
            while (_pos < _json.Length && (char.IsDigit(_json[_pos]) || ".eE+-".IndexOf(_json[_pos]) >= 0)) _pos++;
            string num = _json.Substring(start, _pos - start);
            return double.TryParse(num, NumberStyles.Float, CultureInfo.InvariantCulture, out double val) ? val : defaultValue;
        }

        /// <summary>
        /// Moves past exactly four characters, and only when they spell null; otherwise the cursor
        /// stays put.
        /// </summary>
        private void ReadNull()
        {
            // Skip "null" literal
            if (_pos + 4 <= _json.Length && _json.Substring(_pos, 4) == "null") _pos += 4;
        }

        /// <summary>
        /// Chooses a skipper from the first character: string, object, array, null, true or false
        /// as a run of letters, and anything else as a number.
        /// </summary>
        private void SkipValue()
        {
            SkipWhitespace();
            if (Peek() == '"') { ReadString(); return; }
            if (Peek() == '{') { SkipObject(); return; }
            if (Peek() == '[') { SkipArray(); return; }
            if (Peek() == 'n') { ReadNull(); return; }
            if (Peek() == 't' || Peek() == 'f') { while (_pos < _json.Length && char.IsLetter(_json[_pos])) _pos++; return; }
            ReadNumber();
        }

        /// <summary>
        /// Counts brace depth from 1 after the opening brace; strings are read whole through
        /// ReadString so braces inside them don't change the depth. Ends just past the matching
        /// closing brace.
        /// </summary>
        private void SkipObject()
        {
            Expect('{');
            int depth = 1;
            while (_pos < _json.Length && depth > 0)
            {
                if (_json[_pos] == '{') depth++;
                else if (_json[_pos] == '}') depth--;
                else if (_json[_pos] == '"') { ReadString(); continue; }
                _pos++;
            }
        }

        private void SkipArray()
        {
            // Only called after Peek saw '[', so the first character is consumed without a check;
            // the rest mirrors SkipObject with brackets.
            _pos++; // skip '['
            int depth = 1;
            while (_pos < _json.Length && depth > 0)
            {
                if (_json[_pos] == '[') depth++;
                else if (_json[_pos] == ']') depth--;
                else if (_json[_pos] == '"') { ReadString(); continue; }
                _pos++;
            }
        }
    }
}
