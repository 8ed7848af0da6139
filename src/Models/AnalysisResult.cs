/*
 * Immutable result of one analysis run: players, chat-ready text and status must be set when
 * created, while the three diagnostic strings default to empty.
 */
using System.Collections.Generic;

namespace WWMTool.Models
{
    public sealed class AnalysisResult
    {
        public required IReadOnlyList<PlayerResult> Players { get; init; }
        public required string ChatReadyText { get; init; }
        public required string StatusMessage { get; init; }
        public string RowDiagnostics { get; init; } = "";
        public string OcrDiagnostics { get; init; } = "";
        public string FrameInfo { get; init; } = "";
    }
}
