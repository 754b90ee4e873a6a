using System;
using System.Collections.Generic;
using System.IO.Compression;
using Newtonsoft.Json;
using Rhino.Geometry;

namespace cyrolor.Parsers
{
    /// <summary>ISO形式データのコンテナクラス</summary>
    public class ISOData
    {
        /// <summary>材料情報（.matファイルの内容）</summary>
        public MaterialInfo Material { get; set; } = new MaterialInfo();

        /// <summary>使用されているツール名のリスト</summary>
        public List<string> ToolNames { get; set; } = new List<string>();

        /// <summary>各ツールパス情報</summary>
        public List<ISOToolPath> ToolPaths { get; set; } = new List<ISOToolPath>();

        /// <summary>元となったファイル名（またはパス）</summary>
        public string SourceFile { get; set; } = "";
    }

    /// <summary>.mat ファイルに保存される材料情報</summary>
    public class MaterialInfo
    {
        /// <summary>材料 X サイズ [mm]</summary>
        public double LX { get; set; }
        /// <summary>材料 Y サイズ [mm]</summary>
        public double LY { get; set; }
        /// <summary>材料 Z サイズ [mm]</summary>
        public double LZ { get; set; }
        /// <summary>板厚 [mm]</summary>
        public double PLPZ { get; set; }
        /// <summary>UOS(user origin system)情報</summary>
        public int PUOS { get; set; } = 5;
        /// <summary>ジグ（捨て板）の厚さ [mm]</summary>
        public double PCSG { get; set; }
    }

    /// <summary>各ツールに対して生成されたツールパス情報</summary>
    public class ISOToolPath
    {
        /// <summary>ツール名</summary>
        public string ToolName { get; set; } = "";

        /// <summary>座標指定された G コード行リスト</summary>
        public List<ISOMove> Moves { get; set; } = new List<ISOMove>();
    }

    /// <summary>座標単位の G コード命令を表すクラス</summary>
    public class ISOMove
    {
        /// <summary>G コード命令のタイプ</summary>
        public MoveType Type { get; set; }
        /// <summary>
        /// Target point of the move.
        /// </summary>
        public Point3d Position { get; set; }

        /// <summary>半径 (R 命令の場合のみ使用)</summary>
        public double Radius { get; set; }

        /// <summary>オフセット量 (X 方向の移動量, I 命令など)</summary>
        public double DeltaX { get; set; }

        /// <summary>オフセット量 (Y 方向の移動量, J 命令など)</summary>
        public double DeltaY { get; set; }

        /// <summary>送りレート (F 命令など)</summary>
        public double Feed { get; set; }

        /// <summary>C 軸角度</summary>
        public double CAngle { get; set; }

        /// <summary>B 軸角度</summary>
        public double BAngle { get; set; }

        /// <summary>
        /// Marks a rapid move rather than a feed move.
        /// </summary>
        public bool IsRapid { get; set; } = false;
    }
}
