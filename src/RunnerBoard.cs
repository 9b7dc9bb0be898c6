using System.Text.Json.Serialization;

namespace FistRunner;

/// <summary>スクリプト集 (.fistrun) 1 ファイル分のボード。カラムの並びと表示設定を持つ。</summary>
public sealed class RunnerBoard
{
    /// <summary>カラムの一覧。ColumnCount を超えた分も保持だけはする (描画・検索はしない)。</summary>
    public List<RunnerColumn> Columns { get; set; } = new();

    /// <summary>表示するカラム数 (1〜20)。</summary>
    public int ColumnCount { get; set; } = 4;

    /// <summary>カラム幅 px (80〜600)。</summary>
    public int ColumnWidth { get; set; } = 220;

    /// <summary>背景色 (ColorTranslator.FromHtml で読める形式)。</summary>
    public string BackgroundColor { get; set; } = "#FFFFFF";

    /// <summary>個別指定のないスクリプト名・見出しの文字色。</summary>
    public string DefaultTextColor { get; set; } = "#000000";

    /// <summary>カラム間の区切り線を表示するか。</summary>
    public bool ShowGridLines { get; set; }
}

/// <summary>ボードの 1 カラム。見出しとスクリプト項目の並び。</summary>
public sealed class RunnerColumn
{
    /// <summary>見出し。null は見出しなし。</summary>
    public string? Header { get; set; }

    /// <summary>見出し色。null はボードの既定文字色。</summary>
    public string? HeaderColor { get; set; }

    public List<RunnerItem> Items { get; set; } = new();
}

/// <summary>ボード上の 1 スクリプト。ラベルと本文、表示属性を持つ。</summary>
public sealed class RunnerItem
{
    public string Label { get; set; } = "";

    /// <summary>スクリプト本文。null は本文なし。</summary>
    public string? Script { get; set; }

    /// <summary>文字色。null はボードの既定文字色。</summary>
    public string? TextColor { get; set; }

    public bool Bold { get; set; }

    public bool Underline { get; set; }

    /// <summary>前景と背景を入れ替えて表示する。</summary>
    public bool ReverseColors { get; set; }

    /// <summary>本文の行数 (本文なしは 0)。保存はしない。</summary>
    [JsonIgnore]
    public int LineCount => string.IsNullOrEmpty(Script) ? 0 : Script!.Replace("\r\n", "\n").Replace("\r", "\n").Split('\n').Length;
}
