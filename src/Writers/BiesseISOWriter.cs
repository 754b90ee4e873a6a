/*
 * Turns a list of fabrication operations into the text of a sectioned ISO program. The output has
 * a [COMMENTO] header, five [CENTROnn] index sections whose entries point at named data blocks,
 * the blocks themselves and a closing [] line. Generate first fills a dictionary with the block
 * texts for each centre. It then writes the index with fixed-width placeholders, writes the blocks
 * while noting where each block starts, and swaps each placeholder for its 12-digit position. Only
 * centre 05's CONTORNATURA block carries machining: GenerateContornatura05 walks the operations in
 * order and writes a tool change, the type-specific motion and a cleanup for each one. All these
 * writers share the _lineNum counter, which they read for each N number and usually advance by 10,
 * and _previousToolName, which lets a saw cut skip the safe-lift moves when its tool ran the
 * previous operation.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using cyrolor.DataModels;
using cyrolor.ToolDataModels;

namespace cyrolor.Writers
{
    /// <summary>
    /// Generates a Biesse BPP-style ISO file.
    /// </summary>
    public class BiesseISOWriter
    {
        /// <summary>
        /// Inputs held for the whole run. _nest and _profile are never null after the constructor,
        /// while _mat is whatever ops.Material held.
        /// </summary>
        private readonly FabOperationList _ops;
        private readonly NestConfig _nest;
        private readonly MachineProfile _profile;
        private readonly MaterialDef _mat;
        private readonly string _attrezzaggioTemplate;
        /// <summary>
        /// Running N block number shared by every motion writer; each writes N{_lineNum} and then
        /// usually adds 10. GenerateContornatura05 sets it to 30 and later to 80, and WriteDrillOp
        /// moves it forward and then back, so the numbers do not simply rise through the whole
        /// block.
        /// </summary>
        private int _lineNum;
        /// <summary>
        /// Set only after a non-stop operation has been written, so a StopOp between two cuts
        /// leaves it naming the tool used before the stop. It starts null for a new writer and is
        /// not cleared between Generate calls on the same instance.
        /// </summary>
        private string _previousToolName; // Track tool changes between consecutive operations

        /// <summary>
        /// ops must be non-null because its Material is read at once. A null nestConfig gives a
        /// default NestConfig, and a missing profile gives a default MachineProfile, so later code
        /// reads both without null checks. A null or empty template leaves every ATTREZZAGGIO block
        /// empty.
        /// </summary>
        public BiesseISOWriter(FabOperationList ops, NestConfig nestConfig, string attrezzaggioTemplate = null)
        {
            _ops = ops;
            _nest = nestConfig ?? new NestConfig();
            _profile = _nest.Profile ?? new MachineProfile();
            _mat = ops.Material;
            _attrezzaggioTemplate = attrezzaggioTemplate;
        }

        /// <summary>
        /// Builds the program in three passes: collect the block bodies, write the index and blocks
        /// while recording where each block header starts, then back-fill the index. Positions are
        /// taken from sb.Length, a count of characters, with line breaks as AppendLine writes them.
        /// </summary>
        public string Generate()
        {
            var blockData = new Dictionary<string, string>();

            // ── Generate data for all 5 centres ──

            string toolLists = string.Join("\n", _ops.GetToolNames());

            // Centres are numbered 01 to 05, and each gets the same eleven block keys, so the
            // header and block loops below find an entry for every name.
            for (int centre = 1; centre <= 5; centre++)
            {
                // D2 pads to two digits, so centre 3 gives suffix 03 and keys such as PARAMETRI03.
                string suffix = centre.ToString("D2");

                // PARAMETRI and UTENSILI come out identical in all five centres, because the same
                // inputs feed them each time. The tool list is the operations' tool names joined
                // with a bare newline.
                blockData["PARAMETRI" + suffix] = GenerateParametri();
                blockData["UTENSILI" + suffix] = toolLists;

                // Centres 3 and 4 share one fixed body. Only centre 5 gets the operations, and
                // centre 1 just records the active origin.
                switch (centre)
                {
                    case 1:
                        blockData["CONTORNATURA" + suffix] = GenerateContornatura01();
                        break;
                    case 2:
                        blockData["CONTORNATURA" + suffix] = GenerateContornatura02();
                        break;
                    case 3:
                    case 4:
                        blockData["CONTORNATURA" + suffix] = GenerateContornatura0304();
                        break;
                    case 5:
                        blockData["CONTORNATURA" + suffix] = GenerateContornatura05();
                        break;
                }

                // Empty strings still produce a block: the writing loop emits the [KEY] header and
                // the % terminator with nothing between them.
                blockData["FORATURA" + suffix] = "";
                blockData["TABELLEFORI" + suffix] = "";
                // The label table is written only for centre 05, whose CONTORNATURA body defines
                // the :100 and :101 labels.
                blockData["LABELC" + suffix] = (centre == 5) ? GenerateLabelC05() : "";
                blockData["LABELF" + suffix] = "";
                blockData["CONFASSIST" + suffix] = "";
                // The tool-setup template is copied verbatim, into centre 01 only.
                blockData["ATTREZZAGGIO" + suffix] = (centre == 1 && !string.IsNullOrEmpty(_attrezzaggioTemplate)) ? _attrezzaggioTemplate : "";
                blockData["CUSTOMSEZ" + suffix] = "";
                blockData["SEIFERT" + suffix] = "";
            }

            // ── Build output with placeholders, then substitute actual offsets ──

            var sb = new StringBuilder();
            // The header line carries the profile's PpVersion after a semicolon.
            sb.AppendLine("[COMMENTO]");
            sb.AppendLine("; " + _profile.PpVersion);
            sb.AppendLine();

            // Placeholder has the same length as the 12-digit offsets so that back-filling keeps offsets valid
            string placeholder = "PLACEHOLDER_";
            var centreOffsets = new Dictionary<string, int>();
            // Index sections: each lists the eleven block names with a placeholder instead of a
            // position, followed by two blank lines. The order of names here differs from the
            // block order below. The back-fill matches by name, so the two orders may differ
            // freely.
            for (int c = 1; c <= 5; c++)
            {
                string suffix = c.ToString("D2");
                centreOffsets["CENTRO" + suffix] = sb.Length;
                sb.AppendLine("[CENTRO" + suffix + "]");
                sb.AppendLine("PARAMETRI=" + placeholder);
                sb.AppendLine("UTENSILI=" + placeholder);
                sb.AppendLine("LABELF=" + placeholder);
                sb.AppendLine("LABELC=" + placeholder);
                sb.AppendLine("FORATURA=" + placeholder);
                sb.AppendLine("CONTORNATURA=" + placeholder);
                sb.AppendLine("TABELLEFORI=" + placeholder);
                sb.AppendLine("CONFASSIST=" + placeholder);
                sb.AppendLine("ATTREZZAGGIO=" + placeholder);
                sb.AppendLine("CUSTOMSEZ=" + placeholder);
                sb.AppendLine("SEIFERT=" + placeholder);
                sb.AppendLine();
                sb.AppendLine();
            }

            // Start position of each [KEY] header in the final text, keyed like blockData.
            var blockOffsets = new Dictionary<string, int>();
            // Order in which blocks are written for each centre. All blocks follow the last index
            // section, centre 01's first.
            string[] blockNames = new[] {
                "PARAMETRI", "UTENSILI", "CONTORNATURA", "FORATURA", "TABELLEFORI",
                "LABELC", "LABELF", "CONFASSIST", "ATTREZZAGGIO", "CUSTOMSEZ", "SEIFERT"
            };
            for (int c = 1; c <= 5; c++)
            {
                string suffix = c.ToString("D2");
                foreach (string blockName in blockNames)
                {
                    string key = blockName + suffix;
                    // Recorded before the header is appended, so the offset points at the '[' of
                    // [KEY]. Placeholders and offsets are both 12 characters long, so the later
                    // replacements do not shift this position.
                    blockOffsets[key] = sb.Length;
                    sb.AppendLine("[" + key + "]");
                    // A body is written only when it is non-empty, so an empty block takes two
                    // lines.
                    if (blockData.ContainsKey(key) && !string.IsNullOrEmpty(blockData[key]))
                    {
                        sb.AppendLine(blockData[key]);
                    }
                    // Every block ends with a % line, even when its body already ends with %, as
                    // the CONTORNATURA bodies of centres 03, 04 and 05 do.
                    sb.AppendLine("%");
                }
            }

            // [] closes the list of sections.
            sb.AppendLine("[]");
            string result = sb.ToString();

            // Back-fill: replace the placeholder with actual byte offsets
            for (int c = 1; c <= 5; c++)
            {
                // For each centre and block, this finds that centre's index header and replaces
                // the first matching placeholder after it.
                string suffix = c.ToString("D2");
                foreach (string blockName in blockNames)
                {
                    string key = blockName + suffix;
                    if (blockOffsets.ContainsKey(key))
                    {
                        // D12 zero-pads to twelve digits, so offset 4821 becomes 000000004821, the
                        // same length as PLACEHOLDER_. Every position computed earlier therefore
                        // stays valid after each swap.
                        string offsetStr = blockOffsets[key].ToString("D12");
                        string centreKey = "[CENTRO" + suffix + "]";
                        // The first occurrence of [CENTROnn] is the index header, because all
                        // index sections are written before any block header.
                        int centreStart = result.IndexOf(centreKey);
                        if (centreStart >= 0)
                        {
                            int searchFrom = centreStart;
                            string ph = blockName + "=" + placeholder;
                            string rep = blockName + "=" + offsetStr;
                            // Searching from this centre's header picks this centre's entry. The
                            // entries of earlier centres lie before the starting point and have
                            // already been replaced.
                            int phIdx = result.IndexOf(ph, searchFrom);
                            if (phIdx >= 0)
                            {
                                // Rebuilds the string around the match; the replacement has the
                                // same length as the placeholder.
                                result = result.Substring(0, phIdx) + rep + result.Substring(phIdx + ph.Length);
                            }
                        }
                    }
                }
            }

            return result;
        }

        // ──────────────────────────────────────────
        //  PARAMETRI
        // ──────────────────────────────────────────

        private string GenerateParametri()
        {
            // Builds the single PARAMETRI line from material and nest data. LY is the material
            // length, LX its width, PLPZ its thickness, PCSG the jig thickness and LZ the sum of
            // the last two, all with three decimals. Example: thickness 18 and jig 20 give
            // PLPZ=18.000 PCSG=20.000 LZ=38.000. The other fields are fixed zeros or profile
            // values.
            double jig = _nest.JigThickness;
            return $"N10  G71 HC={_profile.HeadConfig} LY={F3(_mat.Length)} PLPZ={F3(_mat.Thickness)} " +
                   $"PCSG={F3(jig)} PDM=0 PUOS={_mat.OriginNumber} NFIL={_profile.NumFiles} " +
                   $"BLO=0 RUO=0 PMZS=0 PMZD=0 PRUA=0 NBL=0 " +
                   $"PMBA={_profile.VacuumMode} SPIA=0 PMFI=0 ETC=0 PAMV=0 " +
                   $"LZ={F3(_mat.Thickness + jig)} LX={F3(_mat.Width)}";
        }

        // ──────────────────────────────────────────
        //  CENTRES 01 - 04
        // ──────────────────────────────────────────

        private string GenerateContornatura01()
        {
            // Minimal CENTRO01 block with active origin reference
            return $"; ACTIVE ORIGIN = {_mat.OriginNumber}";
        }

        /// <summary>
        /// Fixed preamble for centre 02: a file tag, the generation time, unit and WL settings, and
        /// flags set to 0. The last line uses Append rather than AppendLine, so the body ends
        /// without a line break and the block writer supplies it.
        /// </summary>
        private string GenerateContornatura02()
        {
            var sb = new StringBuilder();
            sb.AppendLine("; FILE: FABGH_GENERATED");
            // DateTime.Now with a custom pattern: '/' and ':' become the current culture's
            // separators. The text changes every second, so two runs on the same input differ
            // here.
            sb.AppendLine($"; DATE: {DateTime.Now:MM/dd/yyyy HH:mm:ss}");
            // PUNI: Machine-specific unit settings
            sb.AppendLine("N70 PUNI=0");
            // WL timing commands
            sb.AppendLine("N10 M1 WL(PRWL)=1 WL(PRWL+1)=1 WL(PRWL+2)=5");
            sb.AppendLine("N20 M1 WL(PRWL)=2 WL(PRWL+1)=1 WL(PRWL+2)=5");
            // PDS flags: disable start buttons for origins 1-4 + general start
            sb.AppendLine("; PDS: disattivazione dei pulsanti di start origine");
            sb.AppendLine("N100 PDS(1)=0");
            sb.AppendLine("N110 PDS(2)=0");
            sb.AppendLine("N120 PDS(3)=0");
            sb.AppendLine("N130 PDS(4)=0");
            sb.AppendLine("N140 PSBM=0");
            sb.AppendLine("; COMANDO SU DOPPIO GRADO DI VUOTO");
            sb.AppendLine("; IMPIANTO BATTUTE FRONTALI");
            sb.Append("; IMPIANTO BATTUTE LATERALI");
            return sb.ToString();
        }

        /// <summary>
        /// Same fixed body for centres 03 and 04: a comment and an empty :IF (__0=1) block. It ends
        /// with % and no line break; the block writer then adds a newline and its own % line.
        /// </summary>
        private string GenerateContornatura0304()
        {
            var sb = new StringBuilder();
            sb.AppendLine("; TAVOLA SINISTRA");
            sb.AppendLine(":IF (__0=1)");
            sb.AppendLine(":ENDIF");
            sb.Append("%");
            return sb.ToString();
        }

        // ──────────────────────────────────────────
        //  CENTRE 05 : MAIN CONTOUR
        // ──────────────────────────────────────────

        private string GenerateContornatura05()
        {
            // Writes centre 05's machining body. A prologue with mostly fixed N numbers sets up
            // labels :100 and :101. Each operation is then written from N80 on, and the body
            // closes with a blank line and two % lines, the last without a break.
            var sb = new StringBuilder();
            // Reset so that every Generate call gives the same prologue numbers, N30 and N40 here.
            _lineNum = 30;
            int originBase = _mat.OriginNumber;

            sb.AppendLine("; TAVOLA SINISTRA");
            // Zero-point block: activate origin jumps
            sb.AppendLine($"N{_lineNum} (PORD=1) L:100");
            sb.AppendLine(":IF (__0=1)");
            _lineNum += 10;
            sb.AppendLine($"N{_lineNum} L:101");
            sb.AppendLine(":ENDIF");
            sb.AppendLine("%");
            sb.AppendLine(":100");
            sb.AppendLine("; BLOCCO LAVORAZIONI DI ORDINE 1");
            sb.AppendLine("N20 L=GINFO PEX1=0");
            // Four origin tests under :100, numbered N30 to N60 from procLine rather than
            // _lineNum. The first test that finds PEX1 still at 0 sets PEX1=1 and jumps to :101.
            // With OriginNumber 1 they name PORI=1 to 4, each with POL1=1.
            for (int oi = 0; oi < 4; oi++)
            {
                int procLine = 30 + oi * 10;
                sb.AppendLine(":IF (PEX1=0)");
                sb.AppendLine($"N{procLine} (PORI={originBase + oi}) PEX1=1 POL1={originBase} L:101");
                sb.AppendLine(":ENDIF");
            }
            sb.AppendLine("%");
            sb.AppendLine(":101");

            // Operation lines start at N80, whatever numbers the prologue used.
            _lineNum = 80;

            // Operations are written strictly in list order. A StopOp writes only the stop/resume
            // block; any other operation gets a tool change, its motion and a cleanup.
            for (int opIdx = 0; opIdx < _ops.Operations.Count; opIdx++)
            {
                bool isLast = (opIdx == _ops.Operations.Count - 1);
                var op = _ops.Operations[opIdx];

                // A StopOp gets no tool change or cleanup and does not touch _previousToolName.
                if (op is StopOp)
                {
                    WriteStopResumeBlock(sb);
                }
                else
                {
                    // The tool change is written before every non-stop operation, even when the
                    // tool is unchanged. The PSC2 flag it sets decides which branch of the later
                    // positioning code the control runs.
                    WriteToolChangeSequence(sb, op.Tool);

                    // Types other than the five listed get only the tool change and the cleanup.
                    switch (op)
                    {
                        case DrillOp drill: WriteDrillOp(sb, drill); break;
                        case SawOp saw: WriteSawOp(sb, saw); break;
                        case RouteOp route: WriteRouteOp(sb, route); break;
                        case SurfaceOp surface: WriteSurfaceOp(sb, surface); break;
                        case FiveAxisOp fa: WriteFiveAxisOp(sb, fa); break;
                    }

                    // True when the next operation is a stop. Cleanup then omits parking and ends
                    // with M211 and AX=X,Y,Z, and the stop block follows directly.
                    bool stopAfter = (opIdx + 1 < _ops.Operations.Count) && (_ops.Operations[opIdx + 1] is StopOp);
                    WriteCleanupSequence(sb, op, isLast, stopAfter: stopAfter);

                    // Stored after the cleanup so the next WriteSawOp can compare tool names.
                    _previousToolName = op.Tool.GetBiesseToolName();
                }
            }

            sb.AppendLine();
            sb.AppendLine("%");
            sb.Append("%");
            return sb.ToString();
        }

        /// <summary>
        /// Fixed label table for centre 05. Its keys match the :101 and :100 labels; its values are
        /// constants, not computed from the generated text.
        /// </summary>
        private string GenerateLabelC05()
        {
            return "101=344\n100=73";
        }
        // ──────────────────────────────────────────
        //  TOOL CHANGE SEQUENCE
        // ──────────────────────────────────────────

        private void WriteToolChangeSequence(StringBuilder sb, ToolDefinition tool)
        {
            // Writes six numbered lines and advances _lineNum by 60. The first line puts the
            // wanted tool in ST1 and sets PSC2=0. ST11 and ST12 are read from the control's
            // ATTREZZAGGIO and TAB_DEF tables, and an empty ST12 becomes NULL. PSC2 becomes 1 when
            // the :IF condition on these strings holds. The last line repeats the selection and
            // calls PCUA.
            string toolName = tool.GetBiesseToolName();

            sb.AppendLine("; --------------------------------------------");
            sb.AppendLine(";   CAMBIO UTENSILE");
            sb.AppendLine("; --------------------------------------------");
            sb.AppendLine($"N{_lineNum} PAN=1 ST1=\"{toolName}\" ST2=\"NULL\" ST4=\"NULL\"  PSC2=0");
            _lineNum += 10;
            sb.AppendLine($"N{_lineNum} ST11=RDM(\"ATTREZZAGGIO\",\"TP\"+$S(PAN),\"UTE\")");
            _lineNum += 10;
            sb.AppendLine($"N{_lineNum} ST12=RDM(\"TAB_DEF\",$S(PAN),\"DeflPres\")");
            _lineNum += 10;
            sb.AppendLine($"N{_lineNum} (ST12=\"\") ST12=\"NULL\"");
            sb.AppendLine(":IF (ST1=ST11~ST4=ST12)");
            _lineNum += 10;
            sb.AppendLine($"N{_lineNum} PSC2=1");
            sb.AppendLine(":ENDIF");
            _lineNum += 10;
            sb.AppendLine($"N{_lineNum} PAN=1 ST1=\"{toolName}\" ST2=\"NULL\" ST4=\"NULL\" L=PCUA");
            _lineNum += 10;
        }

        // ──────────────────────────────────────────
        //  POSITIONING BLOCK (5-axis head)
        // ──────────────────────────────────────────

        private void WritePositioningBlock(StringBuilder sb, ToolDefinition tool, double x, double y,
                                            double c, double b, string operationComment,
                                            bool usePANC = false)
        {
            // Writes the approach to (x, y) with head angles c and b. The order is: a comment
            // header, an optional saw ratio check, a head selection block chosen by the tool's
            // subroutine name, an :IF (PSC2=1) branch, and a final move both branches share. Both
            // branches consume N numbers, so the ELSE branch starts where the IF branch ended.
            sb.AppendLine("; ----------------------------");
            sb.AppendLine("; " + operationComment);
            sb.AppendLine("; ----------------------------");

            string toolName = tool.GetBiesseToolName();
            string subroutine = tool.GetBiesseSubroutine();
            // The spindle speed is truncated to an int, so 18000.9 becomes S=18000.
            int spindleRpm = (int)tool.Defaults.SpindleSpeed;

            // Circular saw blade ratio fix (Biesse headers)
            if (tool.Physical.Type == ToolType.Saw && tool.Machines.ContainsKey("biesse_rover"))
            {
                // The ratio limit and fallback come from the tool's biesse_rover entry. The
                // emitted code rewrites the ratio only when the read raised no error and the value
                // read exceeds the limit.
                MachineToolRef biesseData = tool.Machines["biesse_rover"];
                sb.AppendLine("; FRESA COME LAMA FORZO IL RAPPORTO DIMENSIONALE");
                sb.AppendLine($"N{_lineNum} P123=RDM(\"PUNTA\",\"{toolName}\",\"DiamLenRefRatio\",-1,1)");
                _lineNum += 10;
                sb.AppendLine(":IF (RDM(\"ERR\"))");
                sb.AppendLine("; DATO NON PRESENTE");
                sb.AppendLine(":ELSE");
                sb.AppendLine($":IF (P123>{biesseData.DiamLenRefRatioLimit})");
                sb.AppendLine($"N{_lineNum} RDM(\"PUNTA\",\"{toolName}\",\"DiamLenRefRatio\")={biesseData.DiamLenRefRatioFallback}");
                _lineNum += 10;
                sb.AppendLine(":ENDIF");
                sb.AppendLine(":ENDIF");
            }

            // GPREPTP tools also pass c as ANC with five decimals. GPRELAMA5AX tools get no
            // selection block here, and any other subroutine name gets the face 0 block with G85.
            if (subroutine == "GPREPTP")
            {
                sb.AppendLine("; ----------------------------------------------------");
                sb.AppendLine("; ELECTROSPINDLE BORING");
                sb.AppendLine("; ----------------------------------------------------");
                sb.AppendLine($"N{_lineNum} ANC={F5(c)} PAN=1 UT=0 ST1=\"\" L=GPREPTP");
                _lineNum += 10;
                sb.AppendLine($"N{_lineNum} L=GSELTP ST1=\"1\"");
                _lineNum += 10;
                sb.AppendLine($"N{_lineNum} L=GALIAS");
                _lineNum += 10;
            }
            else if (subroutine != "GPRELAMA5AX")
            {
                sb.AppendLine(";------------------------------");
                sb.AppendLine("; WORK ON FACE  0");
                sb.AppendLine(";------------------------------");
                sb.AppendLine($"N{_lineNum} G85 PAN=1 UT=0 ST1=\"\"");
                _lineNum += 10;
                sb.AppendLine($"N{_lineNum} L=GSELTP ST1=\"1\"");
                _lineNum += 10;
                sb.AppendLine($"N{_lineNum} L=GALIAS");
                _lineNum += 10;
            }

            // Safe-lift for saw blades and other cases
            sb.AppendLine(":IF (PSC2=1)");
            // PSC2=1 branch: rotates while moving at the G380 level and starts the spindle in the
            // same line.
            sb.AppendLine($"N{_lineNum} AX=X,Y,Z,C,B TRZ=0 TP=1");
            _lineNum += 10;
            sb.AppendLine($"N{_lineNum} G1 G179");
            _lineNum += 10;
            sb.AppendLine("; DEVO RUOTARE IN ALTO MENTRE MI SPOSTO");
            sb.AppendLine($"N{_lineNum} G1 G300 G380 X={F3(x)} Y={F3(y)} " +
                         $"{FormatCB(c, b)} M3 S={spindleRpm}");
            _lineNum += 10;
            // PSC2=0 branch: moves X with the spindle on, goes to a fixed Z, then moves to x, y
            // with the angles.
            sb.AppendLine(":ELSE");
            sb.AppendLine("; MOVIMENTO AL PUNTO DI LAVORO PORTANDO IN SICUREZZA");
            sb.AppendLine($"N{_lineNum} AX=X,Y,Z,C,B TRZ=0 TP=1 G1 G300 X={F3(x)} M3 S={spindleRpm} G179 FX=100 FY=100 FZ=100");
            _lineNum += 10;
            sb.AppendLine("; CALCOLO CAM IN SPINDLE POINT");
            sb.AppendLine("; ORIENTAMENTO IN MOVIMENTO");
            sb.AppendLine($"N{_lineNum} G1 G300 Z=-240.380");
            _lineNum += 10;
            sb.AppendLine($"N{_lineNum} G1 G300 G280 X={F3(x)} Y={F3(y)} " +
                         $"{FormatCB(c, b)}");
            _lineNum += 10;
            sb.AppendLine(":ENDIF");
            // Both branches meet here. PSC2 is cleared so that later :IF tests start from 0.
            sb.AppendLine($"N{_lineNum} PSC2=0");
            _lineNum += 10;
            sb.AppendLine($"N{_lineNum} G1 G179");
            _lineNum += 10;
            // With usePANC, FX100 FY100 are added, C takes the control variable PANC, and B is
            // written with five decimals. Otherwise FormatCB decides which angles to write.
            sb.AppendLine($"N{_lineNum} X={F3(x)} Y={F3(y)} G1 G300 G280 {(usePANC ? "FX100 FY100 " : "")}{(usePANC ? "C=PANC B=" + F5(b) : FormatCB(c, b))}");
            _lineNum += 10;
        }

        /// <summary>
        /// Writes the PTRZ call, zero translation with TRSZ=-LPZ, zero rotation and G81, using four
        /// numbered lines. Every caller passes true; the '0.0' form appears only in WriteSawOp's
        /// own inline copy.
        /// </summary>
        private void WriteRotationTranslation(StringBuilder sb, bool useDecimalPoint = true)
        {
            sb.AppendLine(" ;CUFFIA NON PROGRAMMATA TESTA 5 ASSI");
            sb.AppendLine($"N{_lineNum} L=PTRZ");
            _lineNum += 10;
            
            // TRSX/TRSY/ROTX/ROTY/ROTZ use "0.000" (decimal), TRSZ uses "LPZ"
            string dec = useDecimalPoint ? "0.000" : "0.0";
            sb.AppendLine($"N{_lineNum} TRSX={dec} TRSY={dec} TRSZ=-LPZ ; DATI DELLA TRASLAZIONE");
            _lineNum += 10;
            sb.AppendLine($"N{_lineNum} ROTX={dec} ROTY={dec} ROTZ={dec} ; DATI DELLA ROTAZIONE ASSI");
            _lineNum += 10;
            sb.AppendLine($"N{_lineNum} G81 ; ATTIVO ROTOTRASLAZIONE");
            _lineNum += 10;
        }

        // ──────────────────────────────────────────
        //  DRILL OP — Electrospindle (GPREPTP)
        //  Vertical spindle, ZI drill cycle
        // ──────────────────────────────────────────

        private void WriteDrillOp(StringBuilder sb, DrillOp op)
        {
            // Writes one hole: positioning, rototranslation, a move to startZ above the hole,
            // relative ZI pecks, and a retract. Defaults are a 6.5 peck step when there is no peck
            // cycle, and plunge 5.0 and retract 15.0 when the tool's rates are not positive.
            double x = op.Position.X;
            double y = op.Position.Y;
            double startZ = op.StartZ;
            double peckStep = op.PeckCycle?.StepDown ?? 6.5;
            double feedRate = op.Tool.Defaults.PlungeRate > 0 ? op.Tool.Defaults.PlungeRate : 5.0;
            double retractRate = op.Tool.Defaults.RetractRate > 0 ? op.Tool.Defaults.RetractRate : 15.0;

            // 1. Position at Origin (reference)
            WritePositioningBlock(sb, op.Tool, x, y, op.CAngle, op.BAngle, "ELECTROSPINDLE BORING", usePANC: false);
            
            // 2. Setup Rotation Translation
            WriteRotationTranslation(sb, useDecimalPoint: true);

            // 3. Move to start position
            sb.AppendLine($"N{_lineNum} X={F3(x)} Y={F3(y)} Z={F3(startZ)} G1 G300 ; POSIZIONE SU TERNA ROTOTRASLATA");
            _lineNum += 10;
            sb.AppendLine($"N{_lineNum} M41 ;ATTESA COMANDI ESEGUITI");
            _lineNum += 10;

            // 4. Inizio geometria
            sb.AppendLine("; INIZIO GEOMETRIA DEL FORO");

            // Plunge down to Z0 depth through peck steps
            _lineNum = (_lineNum / 10) * 10 + 80;
            // The statement above rounds _lineNum down to a multiple of 10 and adds 80, so 430
            // becomes 510. geomBaseLine keeps that start for the rewind at the end.
            int geomBaseLine = _lineNum;
            // Tilts under 0.01 degrees count as vertical and use G300 with FZ. A tilted hole moves
            // X and Z together, with XI = depth x tan(B).
            bool isAngledHole = Math.Abs(op.BAngle) > 0.01;
            double angleTan = isAngledHole ? Math.Tan(op.BAngle * Math.PI / 180.0) : 0;

            if (isAngledHole)
            {
                // Initial plunge of -startZ along the tilt. Example: startZ 10 and B 30 give tan
                // 0.577, so XI=-5.774 and ZI=-10.000.
                double xi0 = -startZ * Math.Tan(op.BAngle * Math.PI / 180.0);
                double zi0 = -startZ;
                sb.AppendLine($"N{_lineNum} G1 XI={F3(xi0)} ZI={F3(zi0)} F={F3(feedRate)}");
            }
            else
            {
                sb.AppendLine($"N{_lineNum} G1 G300 ZI={F3(-startZ)} FZ={F3(feedRate)}");
            }
            _lineNum += 10;

            // Each peck rises by the current depth at the retract rate and comes back down at the
            // plunge rate. With step 6.5 and depth 15, pecks happen at 6.5 and 13.0, and the block
            // after the loop does the full 15.0. A depth not greater than the step runs no loop
            // pass.
            double currentDepth = peckStep;
            while (currentDepth < op.Depth)
            {
                if (isAngledHole)
                {
                    double xiUp = currentDepth * angleTan;
                    sb.AppendLine($"N{_lineNum} G1 XI={F3(xiUp)} ZI={F3(currentDepth)} F={F3(retractRate)}");
                    _lineNum += 10;
                    sb.AppendLine($"N{_lineNum} G1 XI={F3(-xiUp)} ZI={F3(-currentDepth)} F={F3(feedRate)}");
                }
                else
                {
                    sb.AppendLine($"N{_lineNum} G1 G300 ZI={F3(currentDepth)} FZ={F3(retractRate)}");
                    _lineNum += 10;
                    sb.AppendLine($"N{_lineNum} G1 G300 ZI={F3(-currentDepth)} FZ={F3(feedRate)}");
                }
                _lineNum += 10;
                currentDepth += peckStep;
            }

            // Final full-depth stroke, written whether or not the last peck reached that depth.
            if (isAngledHole)
            {
                double xiUp = op.Depth * angleTan;
                sb.AppendLine($"N{_lineNum} G1 XI={F3(xiUp)} ZI={F3(op.Depth)} F={F3(retractRate)}");
                _lineNum += 10;
                sb.AppendLine($"N{_lineNum} G1 XI={F3(-xiUp)} ZI={F3(-op.Depth)} F={F3(feedRate)}");
            }
            else
            {
                sb.AppendLine($"N{_lineNum} G1 G300 ZI={F3(op.Depth)} FZ={F3(retractRate)}");
                _lineNum += 10;
                sb.AppendLine($"N{_lineNum} G1 G300 ZI={F3(-op.Depth)} FZ={F3(feedRate)}");
            }
            _lineNum += 10;

            // Retract
            if (isAngledHole)
            {
                // Rises by startZ. For a tilted hole XI is startZ x tan(B), which takes back the X
                // shift of the initial plunge. This line does not advance _lineNum before the
                // rewind below.
                double xiRetract = -startZ * Math.Tan(op.BAngle * Math.PI / 180.0);
                sb.AppendLine($"N{_lineNum} G1 XI={F3(-xiRetract)} ZI={F3(startZ)}");
            }
            else
            {
                sb.AppendLine($"N{_lineNum} G1 G300 M5 ZI={F3(startZ)}");
            }

            sb.AppendLine(" ; SPEGNIMENTO DELL'ELETTROMANDRINO");
            sb.AppendLine(" ;USCITA DAL PIANO ROTOTRASLATO");


            // Rewinds the counter to 70 below the geometry's first number; with geomBaseLine 510
            // the cleanup continues at N440.
            _lineNum = geomBaseLine - 70;
        }

        // ──────────────────────────────────────────
        //  SAW OP — 5-Axis Blade Cut (Circular Saw)
        // ──────────────────────────────────────────

        private void WriteSawOp(StringBuilder sb, SawOp op)
        {
            // Writes a saw cut: a ratio check with fixed limit 99 and fallback 5, PAA=1 PAY=1,
            // GPRELAMA5AX selection with the QX to DDX values, a move that depends on whether the
            // tool changed, an inline rototranslation, and the relative cut moves. The cut moves
            // sum to zero, so the blade ends where it entered. Feed defaults to 8.0 and plunge to
            // 5.0 when the tool's rates are not positive.
            string toolName = op.Tool.GetBiesseToolName();
            int spindleRpm = (int)op.Tool.Defaults.SpindleSpeed;
            double feedRate = op.Tool.Defaults.FeedRate > 0 ? op.Tool.Defaults.FeedRate : 8.0;
            double plungeRate = op.Tool.Defaults.PlungeRate > 0 ? op.Tool.Defaults.PlungeRate : 5.0;

            // 1. Tool Group Comment
            sb.AppendLine("; ----------------------------");
            sb.AppendLine("; TAGLIO DI LAMA CON FRESA 5 ASSI O AGGREGATO A FRESARE");
            sb.AppendLine("; ----------------------------");

            // 2. Circular Saw Ratio Fix
            sb.AppendLine("; FRESA COME LAMA FORZO IL RAPPORTO DIMENSIONALE");
            sb.AppendLine($"N{_lineNum} P123=RDM(\"PUNTA\",\"{toolName}\",\"DiamLenRefRatio\",-1,1)");
            _lineNum += 10;
            sb.AppendLine(":IF (RDM(\"ERR\"))");
            sb.AppendLine("; DATO NON PRESENTE");
            sb.AppendLine(":ELSE");
            sb.AppendLine(":IF (P123>99)");
            sb.AppendLine($"N{_lineNum} RDM(\"PUNTA\",\"{toolName}\",\"DiamLenRefRatio\")=5");
            _lineNum += 10;
            sb.AppendLine(":ENDIF");
            sb.AppendLine(":ENDIF");

            // 3. Synchronization
            sb.AppendLine($"N{_lineNum} PAA=1 PAY=1");
            // PAA is set to 1 here; the cut lines below write XI as a DDX*PAA expression for the
            // control to evaluate.
            _lineNum += 10;

            // 4. Electrospindle Warmup
            sb.AppendLine($"N{_lineNum} PAN=1 UT=0 ST1=\"\" QX={F3(op.QX)} QY={F1(op.QY)} QZ={F1(op.QZ)} " +
                         $"QAX={F3(op.QAX)} QAY={F1(op.QAY)} DDX={F1(op.DDX)} DDY=0.0 PFAC=0 " +
                         $"DDXR={F1(op.DDX)} DDYR=0.0 DDZR=0.0 ANC={F5(270)} L=GPRELAMA5AX");
            // The selection line above fixes ANC at 270, written 270.00000. It writes DDX twice,
            // as DDX and as DDXR, with QX and QAX in three decimals and the other values in one.
            _lineNum += 10;
            sb.AppendLine($"N{_lineNum} L=GSELTP ST1=\"1\"");
            _lineNum += 10;
            sb.AppendLine($"N{_lineNum} L=GALIAS PINX=PDIG PCOX=1 PQX=QAX");
            _lineNum += 10;

            // 5. Transition Logic (ANC preservation vs Standard)
            if (_previousToolName == toolName)
            {
                // Reached when the previous non-stop operation used the same tool name. The
                // safe-lift branches are skipped, and the head goes straight to QAX, QAY with C
                // taken from PANC.
                sb.AppendLine($"N{_lineNum} PANC={F1(op.CAngle)}");
                _lineNum += 10;
                sb.AppendLine($"N{_lineNum} X=QAX Y=QAY G1 G300 G280 FX=100 FY=100 C=PANC B={F1(op.BAngle)}");
                _lineNum += 10;
            }
            else
            {
                sb.AppendLine(":IF (PSC2=1)");
                sb.AppendLine($"N{_lineNum} AX=X,Y,Z,C,B TRZ=0 TP=1");
                _lineNum += 10;
                sb.AppendLine($"N{_lineNum} G1 G179");
                _lineNum += 10;
                sb.AppendLine("; DEVO RUOTARE IN ALTO MENTRE MI SPOSTO");
                sb.AppendLine($"N{_lineNum} G1 G300 G380 X=QAX Y=QAY C={F1(op.CAngle)} B={F1(op.BAngle)} M3 S={spindleRpm}");
                _lineNum += 10;
                sb.AppendLine(":ELSE");
                sb.AppendLine("; MOVIMENTO AL PUNTO DI LAVORO PORTANDO IN SICUREZZA");
                sb.AppendLine($"N{_lineNum} AX=X,Y,Z,C,B TRZ=0 TP=1 G1 G300 X=QAX M3 S={spindleRpm} G179 FX=100 FY=100 FZ=100");
                _lineNum += 10;
                sb.AppendLine("; CALCOLO CAM IN SPINDLE POINT Z COSTANT");
                sb.AppendLine("; ORIENTAMENTO IN MOVIMENTO");
                
                // QZDIG = QZ - diameter/2
                double qzdig = op.QZ - (op.Tool.Physical.Diameter / 2.0);
                // Z level for the PSC2=0 branch is QZ minus half the tool diameter, so QZ 50 with
                // diameter 200 gives Z=-50.000.
                sb.AppendLine($"N{_lineNum} G1 G300 Z={F3(qzdig)}");
                _lineNum += 10;
                sb.AppendLine($"N{_lineNum} G1 G300 G280 X=QAX Y=QAY C={F1(op.CAngle)} B={F1(op.BAngle)}");
                _lineNum += 10;
                sb.AppendLine(":ENDIF");
                sb.AppendLine($"N{_lineNum} PSC2=0");
                _lineNum += 10;
                // PANC is set on both paths before the final move, so C=PANC reads this
                // operation's C angle.
                sb.AppendLine($"N{_lineNum} PANC={F1(op.CAngle)}");
                _lineNum += 10;
                sb.AppendLine($"N{_lineNum} X=QAX Y=QAY G1 G300 G280 FX=100 FY=100 C=PANC B={F1(op.BAngle)}");
                _lineNum += 10;
            }

            // 6. Rototranslation Block for Saw
            sb.AppendLine(" ;CUFFIA NON PROGRAMMATA TESTA 5 ASSI");
            // Same content as WriteRotationTranslation with useDecimalPoint false.
            sb.AppendLine($"N{_lineNum} L=PTRZ");
            _lineNum += 10;
            sb.AppendLine($"N{_lineNum} TRSX=0.0 TRSY=0.0 TRSZ=-LPZ ; DATI DELLA TRASLAZIONE");
            _lineNum += 10;
            sb.AppendLine($"N{_lineNum} ROTX=0.0 ROTY=0.0 ROTZ=0.0 ; DATI DELLA ROTAZIONE ASSI");
            _lineNum += 10;
            sb.AppendLine($"N{_lineNum} G81 ; ATTIVO ROTOTRASLAZIONE");
            _lineNum += 10;

            // Absolute move to QX, QY, QZ in the rotated frame; the relative cut moves below start
            // from here.
            sb.AppendLine($"N{_lineNum} G1 G300 X=QX Y=QY Z=QZ");
            _lineNum += 10;
            sb.AppendLine($"N{_lineNum} M41 ; SINCRONIZZO COMANDI SU TP");
            _lineNum += 10;

            // 7. Saw cut movements
            sb.AppendLine("; GEOMETRIA DEL TAGLIO");
            // B within 0.01 of 90 takes the vertical path; any other B enters diagonally along the
            // blade tilt.
            bool isAngled = Math.Abs(op.BAngle - 90.0) > 0.01;
            double depthPerPass = op.DepthPerPass;

            if (isAngled)
            {
                double bTan = Math.Tan(op.BAngle * Math.PI / 180.0);
                // A blade lying flat (B near 0 or 180) cannot enter along its tilt: every Z step
                // would take an endless Y travel.
                if (Math.Abs(bTan) < 1e-4)
                    throw new InvalidOperationException($"Saw {op.OperationId}: B={F1(op.BAngle)} lays the blade flat, it cannot enter along its tilt");
                // Cotangent of B gives Y travel per unit of Z. At B=60°, cTan is 0.577, so the 34
                // mm approach gives YI=19.630.
                double cTan = 1.0 / bTan;
                double zOffset = 34.0;
                double yOffset = zOffset * cTan;

                // 1. Initial offset move
                sb.AppendLine($"N{_lineNum} G1 YI={F3(yOffset)} ZI={F3(zOffset)} F={F1(plungeRate)}");
                _lineNum += 10;

                // 2. First bite diagonal entry
                double firstDepth = depthPerPass;
                // Each bite moves DepthPerPass in Z and DepthPerPass x cot(B) in Y, so depth 10 at
                // B=60 gives YI=5.774 ZI=10.000.
                double firstYOffset = firstDepth * cTan;
                sb.AppendLine($"N{_lineNum} G1 YI={F3(firstYOffset)} ZI={F3(firstDepth)}");
                _lineNum += 10;

                // 3. Horizontal cut through material
                sb.AppendLine($"N{_lineNum} G1 XI={F1(op.DDX)}*PAA F={F1(feedRate)}");
                // XI is written as DDX*PAA, and the return line writes -DDX*PAA.
                _lineNum += 10;

                // 4. Second diagonal step
                sb.AppendLine($"N{_lineNum} G1 YI={F3(firstYOffset)} ZI={F3(firstDepth)} F={F1(plungeRate)}");
                _lineNum += 10;

                // 5. X return travel
                sb.AppendLine($"N{_lineNum} G1 XI=-{F1(op.DDX)}*PAA F={F1(feedRate)}");
                _lineNum += 10;

                // 6. Return to Z = -depthPerPass*2
                sb.AppendLine($"N{_lineNum} G1 YI={F3(-firstYOffset * 2.0)} ZI={F3(-firstDepth * 2.0)} F={F1(plungeRate)}");
                // Takes back both bites. Over the seven moves, Y and Z total offset + 2 bites - 2
                // bites - offset = 0, and X goes +DDX then -DDX, so the blade ends at QX, QY, QZ.
                _lineNum += 10;

                // 7. Final lift back to initial zero
                sb.AppendLine($"N{_lineNum} G1 YI={F3(-yOffset)} ZI={F3(-zOffset)}");
            }
            else
            {
                // Vertical cut simple stepping
                sb.AppendLine($"N{_lineNum} G1 ZI=34.0 F={F1(plungeRate)}");
                // The vertical path mirrors the angled one in Z only: ZI +34, a bite, a pass, a
                // second bite, a return, minus twice the bite, then -34 with M5. Its values use
                // one decimal.
                _lineNum += 10;
                sb.AppendLine($"N{_lineNum} G1 ZI={F1(op.DepthPerPass)}");
                _lineNum += 10;

                // First pass
                sb.AppendLine($"N{_lineNum} G1 XI={F1(op.DDX)}*PAA F={F1(feedRate)}");
                _lineNum += 10;

                // Second depth step
                sb.AppendLine($"N{_lineNum} G1 ZI={F1(op.DepthPerPass)} F={F1(plungeRate)}");
                _lineNum += 10;

                // X return travel
                sb.AppendLine($"N{_lineNum} G1 XI=-{F1(op.DDX)}*PAA F={F1(feedRate)}");
                _lineNum += 10;

                // Return to Z = -depthPerPass*2
                sb.AppendLine($"N{_lineNum} G1 G300 ZI=-{F1(op.DepthPerPass * 2.0)} FZ={F1(plungeRate)}");
                _lineNum += 10;

                // Final lift back to initial zero
                sb.AppendLine($"N{_lineNum} G1 G300 M5 ZI=-34.0");
            }

            sb.AppendLine(" ; SPEGNIMENTO DELL'ELETTROMANDRINO");
            sb.AppendLine(" ;USCITA DAL PIANO ROTOTRASLATO");
            // Advances past the last motion line, which was written without a step.
            _lineNum += 10;
        }

        // ──────────────────────────────────────────
        //  ROUTE OP — 5-Axis Multi-Depth Route
        //  Compensazione G40/G41
        // ──────────────────────────────────────────

        private void WriteRouteOp(StringBuilder sb, RouteOp op)
        {
            // Writes a route: positioning at the curve start plus the approach offset,
            // rototranslation, a move to StartZ, then one full contour per depth pass. Feed
            // defaults to 6.0 and plunge to 5.0 when the tool's rates are not positive. With no
            // depth passes, only the setup and the final AX line are written.
            double feedRate = op.Tool.Defaults.FeedRate > 0 ? op.Tool.Defaults.FeedRate : 6.0;
            double plungeRate = op.Tool.Defaults.PlungeRate > 0 ? op.Tool.Defaults.PlungeRate : 5.0;

            // PointAtStart gives the curve's start point; the segments below are relative moves
            // from there.
            Rhino.Geometry.Point3d start = op.SourceCurve.PointAtStart;
            // A missing Approach means no offset, so the head positions right on the curve start.
            double approachDX = op.Approach != null ? op.Approach.DeltaX : 0.0;
            double approachDY = op.Approach != null ? op.Approach.DeltaY : 0.0;
            
            // Example: start (100, 50) with approach deltas (-10, 0) positions at (90, 50), and
            // the entry move XI=10.000 YI=0.000 then reaches the curve start.
            double startX = start.X + approachDX;
            double startY = start.Y + approachDY;

            // 1. Positioning block (from reference)
            WritePositioningBlock(sb, op.Tool, startX, startY, 0, 0, "LAVORAZIONE DI FRESATURA ESEGUITA DA FRESA", usePANC: false);

            // 2. Rototranslation setup (from reference)
            WriteRotationTranslation(sb, useDecimalPoint: true);

            // 3. Move to start position (from reference)
            sb.AppendLine($"N{_lineNum} G1 G300 X={F3(startX)} Y={F3(startY)} Z={F3(op.StartZ)}");
            _lineNum += 10;
            sb.AppendLine($"N{_lineNum} M41");
            _lineNum += 10;

            for (int i = 0; i < op.DepthPasses.Count; i++)
            {
                bool isLastPass = (i == op.DepthPasses.Count - 1);
                double depthZ = op.DepthPasses[i];

                // Depth becomes an expression on PLPZ for the control: depth 5 gives (PLPZ-5.000),
                // and depth -2 gives (PLPZ+2.000).
                string depthOperator = depthZ >= 0 ? $"(PLPZ-{F3(depthZ)})" : $"(PLPZ+{F3(-depthZ)})";

                // G41 is written for left compensation and G42 for right. G40 on the lead-out is
                // written for any compensation other than None.
                string activeCorr = op.ToolCompensation == ToolCompensation.Left ? " G41"
                    : op.ToolCompensation == ToolCompensation.Right ? " G42" : "";

                // Entry
                sb.AppendLine($"N{_lineNum} G1 XI={F3(-approachDX)} YI={F3(-approachDY)} F={F3(plungeRate)}{activeCorr}");
                _lineNum += 10;
                
                // Goes down by StartZ, then by the depth expression. The exit writes these in
                // reverse with the signs flipped, so Z returns to the pass start.
                sb.AppendLine($"N{_lineNum} G1 ZI={F3(-op.StartZ)}");
                _lineNum += 10;
                sb.AppendLine($"N{_lineNum} G1 ZI={depthOperator}");
                _lineNum += 10;

                // Pass geometry trajectory
                foreach (var seg in op.ArcSegments)
                {
                    // Each segment is written as a relative XY move at the feed rate: lines use
                    // G1, and arcs use G4 for CW or G5 for CCW, with R as the radius. Segment
                    // types other than these three write nothing.
                    switch (seg.Type)
                    {
                        case ArcSegmentType.Line:
                            sb.AppendLine($"N{_lineNum} G1 XI={F3(seg.DeltaX)} YI={F3(seg.DeltaY)} F={F3(feedRate)}");
                            _lineNum += 10;
                            break;
                        case ArcSegmentType.CW:
                            sb.AppendLine($"N{_lineNum} G4 R{F3(seg.Radius)} XI={F3(seg.DeltaX)} YI={F3(seg.DeltaY)} F={F3(feedRate)}");
                            _lineNum += 10;
                            break;
                        case ArcSegmentType.CCW:
                            sb.AppendLine($"N{_lineNum} G5 R{F3(seg.Radius)} XI={F3(seg.DeltaX)} YI={F3(seg.DeltaY)} F={F3(feedRate)}");
                            _lineNum += 10;
                            break;
                    }
                }

                // Exit
                sb.AppendLine($"N{_lineNum} G1 ZI=-{depthOperator} F={F3(plungeRate)}");
                _lineNum += 10;
                sb.AppendLine($"N{_lineNum} G1 ZI={F3(op.StartZ)}");
                _lineNum += 10;

                // With no Retract, the lead-out moves by the approach deltas again.
                double retractDeltaX = op.Retract != null ? op.Retract.DeltaX : approachDX;
                double retractDeltaY = op.Retract != null ? op.Retract.DeltaY : approachDY;
                string leadOutCorr = (op.ToolCompensation != ToolCompensation.None) ? " G40" : "";
                sb.AppendLine($"N{_lineNum} G1 XI={F3(retractDeltaX)} YI={F3(retractDeltaY)}{leadOutCorr}");
                _lineNum += 10;

                // Between passes the axes are reset, the rototranslation is cancelled with G82 and
                // set up again, and the head returns to the pass start. The last pass skips this
                // and goes to the final AX line.
                if (!isLastPass)
                {
                    sb.AppendLine($"N{_lineNum} AX=X,Y,Z,C,B");
                    _lineNum += 10;
                    sb.AppendLine($"N{_lineNum} G82");
                    _lineNum += 10;
                    
                    WriteRotationTranslation(sb, useDecimalPoint: true);

                    sb.AppendLine($"N{_lineNum} G1 G300 X={F3(startX)} Y={F3(startY)} Z={F3(op.StartZ)}");
                    _lineNum += 10;
                    sb.AppendLine($"N{_lineNum} M41");
                    _lineNum += 10;
                }
            }

            // Active axes reset
            sb.AppendLine($"N{_lineNum} AX=X,Y,Z,C,B");
            _lineNum += 10;
        }

        // ──────────────────────────────────────────
        //  SURFACE OP — Sgrossatura Icp 1, 2
        //  Griglia a scacchiera V-grooving (spirals)
        // ──────────────────────────────────────────

        private void WriteSurfaceOp(StringBuilder sb, SurfaceOp op)
        {
            // Writes a surface roughing: a list of Z levels, positioning, rototranslation, then
            // for each level an entry, every spiral with a fixed exit arc, a traverse and entry
            // arc between spirals, and a lift. Spiral moves use the fixed feed G_CONST, 4.8;
            // plunge defaults to 5.0.
            double plungeRate = op.Tool.Defaults.PlungeRate > 0 ? op.Tool.Defaults.PlungeRate : 5.0;
            double G_CONST = 4.8;

            double xcenter = op.StartPosition.X;
            double yCenter = op.StartPosition.Y;
            bool isAngled = Math.Abs(op.BAngle) > 0.01;
            // A non-positive Depth means thickness plus 2; step-down defaults to 6.5 when the
            // tool's value is not positive.
            double totalDepth = op.Depth > 0 ? op.Depth : (_mat.Thickness + 2.0);
            double maxDepthPerPass = op.Tool.Defaults.StepDown > 0 ? op.Tool.Defaults.StepDown : 6.5;

            double extraMaterial = 10.0; // ZOFFS1 equivalent
            var zPasses = new List<double>();
            // Depths up to two step-downs get a single pass at the requested depth. Otherwise the
            // passes come down in step-down increments. With thickness 18, depth 20 and step 6.5
            // the Z values are 11.5, 5, -1.5, then -2; with depth 10, one pass at 8.
            if (totalDepth <= maxDepthPerPass * 2.0)
            {
                zPasses.Add(_mat.Thickness - totalDepth);
            }
            else
            {
                double remainingDepth = totalDepth - maxDepthPerPass;
                while (remainingDepth > 0)
                {
                    zPasses.Add(_mat.Thickness - (totalDepth - remainingDepth));
                    remainingDepth -= maxDepthPerPass;
                }
                zPasses.Add(_mat.Thickness - totalDepth);
            }

            // 1. Group comment & positioning
            WritePositioningBlock(sb, op.Tool, xcenter, yCenter, op.CAngle, op.BAngle, "LAVORAZIONE DI FRESATURA ESEGUITA DA FRESA", usePANC: isAngled);

            // 2. Rototranslation setup
            WriteRotationTranslation(sb, useDecimalPoint: true);
            
            // 3. Move to start on surface (Z = 14.0)
            sb.AppendLine("; POSIZIONO SU PIANO ROTOTRASLATO");
            // Y is written from the LPY end, so length 600 and start Y 150 give Y=LPY-450.000. Z
            // is fixed at 14.000.
            sb.AppendLine($"N{_lineNum} G1 G300 X={F3(xcenter)} Y=LPY-{F3(_mat.Length - yCenter)} Z=14.000");
            _lineNum += 10;
            sb.AppendLine($"N{_lineNum} M41 ; SINCRONIZZO COMANDI SU TP");
            _lineNum += 10;

            for (int pIdx = 0; pIdx < zPasses.Count; pIdx++)
            {
                double zDepth = zPasses[pIdx];
                // Relative Z span used for the entry and the lifts: thickness 18, level 11.5 and
                // extra 10 give zi=16.500.
                double zi = _mat.Thickness - zDepth + extraMaterial;
                bool isLastPass = (pIdx == zPasses.Count - 1);
                
                // ── STANDARD BIESSE MOVEMENTS ──
                
                // 1. Comment and Entry to surface
                sb.AppendLine($"; DEPTH PASS {pIdx+1}/{zPasses.Count} Z={F3(zDepth)}");
                // The N number here carries only a comment naming the point.
                sb.AppendLine($"N{_lineNum} ;Point X={F3(xcenter)} Y={F3(yCenter)} Z=-{F3(extraMaterial)}");
                _lineNum += 10;
                sb.AppendLine($"N{_lineNum} G1 ZI=-{F3(zi)} F={F3(plungeRate)}");
                _lineNum += 10;
                sb.AppendLine($"N{_lineNum} G1 ZI={F3(extraMaterial)}");
                _lineNum += 10;
                // Negative levels are clamped to 0 in this move only; zi still uses the unclamped
                // level.
                sb.AppendLine($"N{_lineNum} G1 ZI={F3(zDepth > 0 ? zDepth : 0)}");
                _lineNum += 10;

                // 2. Spiral execution (matching hardcoded offsets and tail arcs)
                for (int sIdx = 0; sIdx < op.Spirals.Count; sIdx++)
                {
                    var spiral = op.Spirals[sIdx];
                    bool isLastSpiral = (sIdx == op.Spirals.Count - 1);

                    // Spirals that have arc data and are not flagged rectangular use ArcSegments.
                    // The others use plain Segments, and only tilted surfaces write those
                    // segments' ZI.
                    if (!spiral.IsRectangular && spiral.ArcSegments != null && spiral.ArcSegments.Count > 0)
                    {
                        foreach (var seg in spiral.ArcSegments)
                        {
                            switch (seg.Type)
                            {
                                case ArcSegmentType.CW:
                                    sb.AppendLine($"N{_lineNum} G4 R{F3(seg.Radius)} XI={F3(seg.DeltaX)} YI={F3(seg.DeltaY)} F={F3(G_CONST)}");
                                    _lineNum += 10;
                                    break;
                                case ArcSegmentType.CCW:
                                    sb.AppendLine($"N{_lineNum} G5 R{F3(seg.Radius)} XI={F3(seg.DeltaX)} YI={F3(seg.DeltaY)} F={F3(G_CONST)}");
                                    _lineNum += 10;
                                    break;
                                default:
                                    // Lines inside arc data omit XI when it is under 0.0001 in
                                    // size, but this line always writes YI.
                                    sb.AppendLine($"N{_lineNum} G1 " + (Math.Abs(seg.DeltaX) > 0.0001 ? "XI=" + F3(seg.DeltaX) + " " : "") + "YI=" + F3(seg.DeltaY) + " F=" + F3(G_CONST));
                                    _lineNum += 10;
                                    break;
                            }
                        }
                    }
                    else
                    {
                        // A segment's ZI appears only when B tilts and DeltaZ exceeds 0.0001 in
                        // size.
                        foreach (var seg in spiral.Segments)
                        {
                            string zIComp = "";
                            if (isAngled && Math.Abs(seg.DeltaZ) > 0.0001) zIComp = " ZI=" + F3(seg.DeltaZ);
                            sb.AppendLine($"N{_lineNum} G1 " + (Math.Abs(seg.DeltaX) > 0.0001 ? "XI=" + F3(seg.DeltaX) + " " : "") + "YI=" + F3(seg.DeltaY) + zIComp + " F=" + F3(G_CONST));
                            _lineNum += 10;
                        }
                    }

                    // TAIL ARC: Exit move with exact hardcoded offsets
                    WriteExitArc(sb, plungeRate);

                    // TRAN MOVE: Traverse to next spiral start
                    if (!isLastSpiral)
                    {
                        // Traverse between spirals: two lifts of extraMaterial, a rise of zi, the
                        // stepover move, the reverse descent with Z clamped at 0, and then the
                        // entry arc.
                        sb.AppendLine($"N{_lineNum} G1 ZI=-{F3(extraMaterial)}");
                        _lineNum += 10;
                        sb.AppendLine($"N{_lineNum} G1 ZI=-{F3(extraMaterial)}");
                        _lineNum += 10;
                        sb.AppendLine($"N{_lineNum} G1 ZI={F3(zi)}");
                        _lineNum += 10;

                        // Row stepover move (using hardcoded Biesse offsets: du=6.346, dv=6.351, dw=6.304, dr=6.3)
                        double du = 6.346;
                        double dv = 6.351;
                        double dw = 6.304;
                        double dr = 6.3;
                        // du and dw equal the X and Y totals of WriteExitArc (6.346, 6.304); dv
                        // and dr equal the X size and Y total of WriteEntryArc (6.351, 6.3). In Y,
                        // the exit arc, this move and the entry arc sum to -StepOver. Example:
                        // StepOver 20 gives XI=-20.005 and YI=-32.604.
                        double moveXI = -(op.StepOver - du + dv);
                        double moveYI = -(op.StepOver + dw + dr);
                        
                        sb.AppendLine($"N{_lineNum} G1 G300 XI={F3(moveXI)} FX=116.324 YI={F3(moveYI)} FY=116.324    ; MOVETO");
                        _lineNum += 10;

                        sb.AppendLine($"N{_lineNum} G1 ZI=-{F3(zi)}");
                        _lineNum += 10;
                        sb.AppendLine($"N{_lineNum} G1 ZI={F3(extraMaterial)}");
                        _lineNum += 10;
                        sb.AppendLine($"N{_lineNum} G1 ZI={F3(zDepth > 0 ? zDepth : 0)}");
                        _lineNum += 10;

                        WriteEntryArc(sb, plungeRate);
                    }
                }

                // Final lift-off matching reference exit sequence
                sb.AppendLine($"N{_lineNum} G1 ZI=-{F3(extraMaterial)} F={F3(plungeRate)}");
                _lineNum += 10;
                sb.AppendLine($"N{_lineNum} G1 ZI=-{F3(extraMaterial)}"); // Double tab lift matching reference
                _lineNum += 10;
                sb.AppendLine($"N{_lineNum} G1 ZI={F3(zi)}");
                _lineNum += 10;

                // Return to center before the next depth pass
                if (!isLastPass)
                {
                    // Between depth levels the head returns to the start point, in absolute X and
                    // LPY-relative Y, at the fixed traverse feed.
                    sb.AppendLine($"N{_lineNum} G1 G300 X={F3(xcenter)} FX=116.324 Y=LPY-{F3(_mat.Length - yCenter)} FY=116.324    ; RETURN TO CENTER");
                    _lineNum += 10;
                }
            }

            // Active axes reset
            sb.AppendLine($"N{_lineNum} AX=X,Y,Z,C,B");
            _lineNum += 10;
        }
        /// <summary>
        /// Seven fixed relative steps; the first also cancels compensation with G40 and sets the
        /// feed. They sum to XI 6.346 and YI 6.304, the du and dw used in WriteSurfaceOp.
        /// </summary>
        private void WriteExitArc(StringBuilder sb, double feed)
        {
            sb.AppendLine($"N{_lineNum} G1 XI=0.248 YI=1.572 F={F3(feed)} G40");
            _lineNum += 10;
            sb.AppendLine($"N{_lineNum} G1 XI=0.584 YI=1.473");
            _lineNum += 10;
            sb.AppendLine($"N{_lineNum} G1 XI=0.933 YI=1.280");
            _lineNum += 10;
            sb.AppendLine($"N{_lineNum} G1 XI=1.223 YI=1.007");
            _lineNum += 10;
            sb.AppendLine($"N{_lineNum} G1 XI=1.436 YI=0.670");
            _lineNum += 10;
            sb.AppendLine($"N{_lineNum} G1 XI=1.557 YI=0.291");
            _lineNum += 10;
            sb.AppendLine($"N{_lineNum} G1 XI=0.365 YI=0.011");
            _lineNum += 10;
        }

        /// <summary>
        /// Seven fixed relative steps summing to XI -6.351 and YI 6.300, the dv and dr used in
        /// WriteSurfaceOp.
        /// </summary>
        private void WriteEntryArc(StringBuilder sb, double feed)
        {
            sb.AppendLine($"N{_lineNum} G1 XI=-0.365 YI=0.011");
            _lineNum += 10;
            sb.AppendLine($"N{_lineNum} G1 XI=-1.558 YI=0.290");
            _lineNum += 10;
            sb.AppendLine($"N{_lineNum} G1 XI=-1.436 YI=0.669");
            _lineNum += 10;
            sb.AppendLine($"N{_lineNum} G1 XI=-1.224 YI=1.006");
            _lineNum += 10;
            sb.AppendLine($"N{_lineNum} G1 XI=-0.934 YI=1.280");
            _lineNum += 10;
            sb.AppendLine($"N{_lineNum} G1 XI=-0.585 YI=1.472");
            _lineNum += 10;
            sb.AppendLine($"N{_lineNum} G1 XI=-0.249 YI=1.572");
            _lineNum += 10;
        }

        // ──────────────────────────────────────────
        //  FIVE AXIS OP
        // ──────────────────────────────────────────

        private void WriteFiveAxisOp(StringBuilder sb, FiveAxisOp op)
        {
            // Writes a five-axis toolpath: its own face 0 selection, the PSC2 branches using
            // InitialC and InitialB, and the PTRZ call without explicit translation lines. Each
            // pass is then written as absolute G1 points. Plunge defaults to 5.0.
            double plungeRate = op.Tool.Defaults.PlungeRate > 0 ? op.Tool.Defaults.PlungeRate : 5.0;
            int spindleRpm = (int)op.Tool.Defaults.SpindleSpeed;

            // 1. Tool Group Comment
            sb.AppendLine("; ----------------------------");
            sb.AppendLine("; LAVORAZIONE DI FRESATURA ESEGUITA DA FRESA");
            sb.AppendLine("; ----------------------------");

            // 2. Electrospindle Warmup Block (from reference)
            sb.AppendLine(";------------------------------");
            sb.AppendLine("; WORK ON FACE  0");
            sb.AppendLine(";------------------------------");
            // Unlike WritePositioningBlock, this does not look at the tool's subroutine; the G85
            // block is written for every five-axis operation.
            sb.AppendLine($"N{_lineNum} G85 PAN=1 UT=0 ST1=\"\"");
            _lineNum += 10;
            sb.AppendLine($"N{_lineNum} L=GSELTP ST1=\"1\"");
            _lineNum += 10;
            sb.AppendLine($"N{_lineNum} L=GALIAS");
            _lineNum += 10;

            double startX = op.StartPosition.X;
            double startY = op.StartPosition.Y;

            // Safe-lift for electrospindle head
            sb.AppendLine(":IF (PSC2=1)");
            sb.AppendLine($"N{_lineNum} AX=X,Y,Z,C,B TRZ=0 TP=1");
            _lineNum += 10;
            sb.AppendLine($"N{_lineNum} G1 G179");
            _lineNum += 10;
            sb.AppendLine("; DEVO RUOTARE IN ALTO MENTRE MI SPOSTO");
            sb.AppendLine($"N{_lineNum} G1 G300 G380 X={F3(startX)} Y={F3(startY)} C={F5(op.InitialC)} B={F5(op.InitialB)} M3 S={spindleRpm}");
            _lineNum += 10;
            sb.AppendLine(":ELSE");
            sb.AppendLine("; MOVIMENTO AL PUNTO DI LAVORO PORTANDO IN SICUREZZA");
            sb.AppendLine($"N{_lineNum} AX=X,Y,Z,C,B TRZ=0 TP=1 G1 G300 X={F3(startX)} M3 S={spindleRpm} G179 FX=100 FY=100 FZ=100");
            _lineNum += 10;
            sb.AppendLine("; CALCOLO CAM IN SPINDLE POINT");
            sb.AppendLine("; ORIENTAMENTO IN MOVIMENTO");
            sb.AppendLine($"N{_lineNum} G1 G300 Z=-240.530"); // from reference
            _lineNum += 10;
            sb.AppendLine($"N{_lineNum} G1 G300 G280 X={F3(startX)} Y={F3(startY)} C={F5(op.InitialC)} B={F5(op.InitialB)}");
            _lineNum += 10;
            sb.AppendLine(":ENDIF");
            sb.AppendLine($"N{_lineNum} PSC2=0");
            _lineNum += 10;
            sb.AppendLine($"N{_lineNum} L=PTRZ");
            _lineNum += 10;

            // 3. 5-Axis Pass trajectories
            for (int passIdx = 0; passIdx < op.Passes.Count; passIdx++)
            {
                var pass = op.Passes[passIdx];
                // Empty passes are skipped entirely, including their approach moves.
                if (pass.Points.Count == 0) continue;

                // Absolute positioning to material origin
                var pt = pass.Points[0];
                // Coordinates built relative to LPY
                double deltaYFromLPY = pt.Position.Y - _mat.Length;
                // The first point is reached in absolute X, in Y relative to LPY, and at
                // Z=-(LPZ-14.000). Point Y 450 on length 600 gives Y=LPY-150.000; Y 650 gives
                // Y=LPY+50.000.
                double zOffCorner = 14.0;

                sb.AppendLine($"N{_lineNum} G1 G300 X={F3(pt.Position.X)} " +
                                "Y=LPY" + (deltaYFromLPY >= 0 ? "+" : "") + F3(deltaYFromLPY) + 
                                $" Z=-(LPZ-{F3(zOffCorner)})");
                _lineNum += 10;
                sb.AppendLine($"N{_lineNum} M41");
                _lineNum += 10;

                // Approach start Z
                if (pass.ApproachStart != null)
                {
                    // Approach points are optional. Only the start's Z is written, and the mid
                    // point's XYZ with G28.
                    sb.AppendLine($"N{_lineNum} G1 Z={F3(pass.ApproachStart.Position.Z)} F={F3(plungeRate)}");
                    _lineNum += 10;
                }

                // Approach mid corner move
                if (pass.ApproachMid != null)
                {
                    sb.AppendLine($"N{_lineNum} G1 X={F3(pass.ApproachMid.Position.X)} " +
                                    "Y=" + F3(pass.ApproachMid.Position.Y) + " Z=" + F3(pass.ApproachMid.Position.Z) + 
                                    " G28");
                    _lineNum += 10;
                }

                for (int ptIdx = 0; ptIdx < pass.Points.Count; ptIdx++)
                {
                    var cutPt = pass.Points[ptIdx];
                    // Every point writes absolute X, Y and Z. C and B appear on the first point,
                    // and after that only when either changed by more than 0.0001 from the
                    // previous point. F appears only when the point has its own feed.
                    var sb_line = new StringBuilder($"N{_lineNum} G1 X={F3(cutPt.Position.X)} Y={F3(cutPt.Position.Y)} Z={F3(cutPt.Position.Z)}");

                    // Omit C and B if unchanged from last point
                    if (ptIdx > 0)
                    {
                        var prevPt = pass.Points[ptIdx - 1];
                        if (Math.Abs(cutPt.CAngle - prevPt.CAngle) > 0.0001 || Math.Abs(cutPt.BAngle - prevPt.BAngle) > 0.0001)
                        {
                            sb_line.Append($" C={F3(cutPt.CAngle)} B={F3(cutPt.BAngle)}");
                        }
                    }
                    else
                    {
                        sb_line.Append($" C={F3(cutPt.CAngle)} B={F3(cutPt.BAngle)}");
                    }

                    if (cutPt.FeedRate.HasValue)
                    {
                        sb_line.Append(" F=" + F3(cutPt.FeedRate.Value));
                    }

                    sb.AppendLine(sb_line.ToString());
                    _lineNum += 10;
                }

                // Pass completion & optimized return move
                if (passIdx < op.Passes.Count - 1)
                {
                    // Before the next pass the head goes to Z=-10.000. If that pass has points, it
                    // also moves to the first point's X, Y and angles at FX=FY=80; Z is set by the
                    // next pass's first line.
                    sb.AppendLine($"N{_lineNum} G1 Z=-10.000");
                    _lineNum += 10;
                    
                    var next_pass = op.Passes[passIdx + 1];
                    if (next_pass.Points.Count > 0)
                    {
                        var nextPt = next_pass.Points[0];
                        sb.AppendLine($"N{_lineNum} G1 G300 X={F3(nextPt.Position.X)} FX=80 " +
                                        "Y=" + F3(nextPt.Position.Y) + " FY=80 " +
                                        "C=" + F3(nextPt.CAngle) + " B=" + F3(nextPt.BAngle));
                        _lineNum += 10;
                    }
                }
            }

            sb.AppendLine($"N{_lineNum} AX=X,Y,Z,C,B");
            _lineNum += 10;
        }

        // ──────────────────────────────────────────
        //  CLEANUP — Retract + Return
        // ──────────────────────────────────────────

        private void WriteCleanupSequence(StringBuilder sb, FabOperation op, bool isLast, bool stopAfter = false)
        {
            // Reset Rototranslation
            sb.AppendLine($"N{_lineNum} G82 ; X=X ;RESET PIANO ROTOTRASLATO");
            // Ends an operation: G82 cancels the rototranslation, then isMachining chooses between
            // parking and staying ready. A middle operation not followed by a stop writes G80,
            // Z=PRK, park, B=PRK, release and TP0. One followed by a stop writes the same without
            // the park line and ends with M211 and AX=X,Y,Z. A final Route, Surface or FiveAxis
            // writes the M24 line before G80 and M5 with Z=PRK, and also ends with M211 and
            // AX=X,Y,Z.
            _lineNum += 10;

            // stopAfter requires a following operation, so in the one call from
            // GenerateContornatura05 isLast and stopAfter are never both true. The type test uses
            // OperationType, not the C# class.
            bool isMachining = stopAfter || (isLast && (op.OperationType == OperationType.Route || op.OperationType == OperationType.Surface || op.OperationType == OperationType.FiveAxis));

            // Non-final operations take this branch, including those followed by a stop, as do
            // final drill operations.
            if (!isLast || op.OperationType == OperationType.Drill)
            {
                // Deactivate TCPM
                sb.AppendLine($"N{_lineNum} G80 ; DISATTIVO TCPM DINAMICO");
                _lineNum += 10;
                sb.AppendLine($"N{_lineNum} G1 G300 Z=PRK FX=100 FY=100 FZ=100 ");
                _lineNum += 10;
            }
            else if (isMachining)
            {
                sb.AppendLine($"N{_lineNum} WL(PRWL)=3 WF(PRWL+1)=1 M24");
                _lineNum += 10;
                sb.AppendLine($"N{_lineNum} G80 ; DISATTIVO TCPM DINAMICO");
                _lineNum += 10;
                sb.AppendLine($"N{_lineNum} G1 G300 Z=PRK FX=100 FY=100 FZ=100 M5");
                _lineNum += 10;
            }
            else
            {
                // Reached by a final operation whose type is neither Drill nor one of the three
                // machining types, such as a saw cut.
                sb.AppendLine($"N{_lineNum} G80 ; DISATTIVO TCPM DINAMICO");
                _lineNum += 10;
                sb.AppendLine($"N{_lineNum} G1 G300 Z=PRK FX=100 FY=100 FZ=100");
                _lineNum += 10;
            }

            // Park sequence unless machining continues after a stop
            if (!isMachining)
            {
                // Park coordinates
                sb.AppendLine(" ;PORTO A RIPOSO CUFFIA, ASSE Z, EVENTUALE SLITTA PNEUMATICA, SPENGO ELETTROMANDRINO");
                // Park line, skipped before a stop and after a final machining operation.
                sb.AppendLine($"N{_lineNum} WL(PRWL)=3 WF(PRWL+1)=1 M24");
                _lineNum += 10;
            }
            sb.AppendLine(" ;RESET B IN POSIZIONE DI RIPOSO");
            if (!isMachining)
            {
                sb.AppendLine(";RESET C e B IN POSIZIONE DI RIPOSO");
            }
            // B returns to PRK at feed 13 in every case.
            sb.AppendLine($"N{_lineNum} G1 F=13 B=PRK");
            _lineNum += 10;

            // WL Tool Release
            sb.AppendLine($"N{_lineNum} WL(PRWL)=1 WF(PRWL+1)=0 M24");
            _lineNum += 10;

            // Drop TP0
            sb.AppendLine($"N{_lineNum} TP0 TRZ=0");
            _lineNum += 10;

            // When a stop follows, the stop block's M212 comes right after these lines.
            if (isMachining)
            {
                // Activate dynamic control & recover axes
                sb.AppendLine($"N{_lineNum} M211");
                _lineNum += 10;
                sb.AppendLine($"N{_lineNum} AX=X,Y,Z");
                _lineNum += 10;
            }
        }

        // ──────────────────────────────────────────
        //  STOP / RESUME Block (operator intervention)
        // ──────────────────────────────────────────

        private void WriteStopResumeBlock(StringBuilder sb)
        {
            // 1. Disattiva controllo dinamico
            sb.AppendLine($"N{_lineNum} M212");
            // Writes the operator stop: M212, a read of the ESEC_COM Wait entry into ST99, and the
            // read error flag into PWER. Only when PWER is 0 does it write a fixed WAIT string
            // back to that entry. It uses four N numbers; the :IF lines and warning comments take
            // none.
            _lineNum += 10;

            // 2. Wait Logic block
            sb.AppendLine(";WARNING BPP ISO CODE");
            sb.AppendLine($"N{_lineNum} ST99=RDM(\"ESEC_COM\",\"1\",\"Wait\",-1,1)");
            _lineNum += 10;

            // 3. Toggle condition check
            sb.AppendLine(";WARNING BPP ISO CODE");
            sb.AppendLine($"N{_lineNum} PWER=RDM(\"ERR\")");
            _lineNum += 10;

            // 4. Resume if no warnings
            sb.AppendLine(";WARNING BPP ISO CODE");
            sb.AppendLine(":IF (PWER=0)");
            sb.AppendLine(";WARNING BPP ISO CODE");
            sb.AppendLine($"N{_lineNum} RDM(\"ESEC_COM\",\"1\",\"Wait\")=\"WAIT=0 UK=0 OG=0 RT=0 MR=0 SWS=0 GID=1001;\"");
            _lineNum += 10;
            sb.AppendLine(";WARNING BPP ISO CODE");
            sb.AppendLine(":ENDIF");
        }

        // ──────────────────────────────────────────
        //  FORMATTING HELPERS
        // ──────────────────────────────────────────

        /// <summary>Format with 1 decimal (feed rates, centers).</summary>
        private static string F1(double v) => v.ToString("F1", INV);
        /// <summary>Format with 3 decimals (coordinates).</summary>
        private static string F3(double v) => v.ToString("F3", INV);
        /// <summary>Format with 5 decimals (angles).</summary>
        private static string F5(double v) => v.ToString("F5", INV);

        /// <summary>
        /// Chooses the angle text. B within 0.01 of 0 writes only B with five decimals, leaving C
        /// out; B within 0.01 of 90 writes C and B with one decimal; any other B writes both with
        /// five. Example: (45, 0) gives B=0.00000, (45, 90) gives C=45.0 B=90.0, and (30, 45) gives
        /// C=30.00000 B=45.00000.
        /// </summary>
        private static string FormatCB(double c, double b)
        {
            if (Math.Abs(b) < 0.01)
                return "B=" + F5(b);
            if (Math.Abs(b - 90.0) < 0.01)
                return "C=" + F1(c) + " B=" + F1(b);
            return "C=" + F5(c) + " B=" + F5(b);
        }

        /// <summary>
        /// Invariant culture keeps '.' as the decimal separator, whatever the machine's locale.
        /// Every F1, F3 and F5 number goes through it.
        /// </summary>
        private static readonly CultureInfo INV = CultureInfo.InvariantCulture;
    }
}
