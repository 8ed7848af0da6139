/*
 * One detected player with side, role, priority, confidence and row position, plus the set of
 * possible roles.
 */
namespace WWMTool.Models
{
    public sealed class PlayerResult
    {
        public required string Name { get; init; }
        public required string Side { get; init; }
        public required PlayerRole Role { get; init; }
        public required int Priority { get; init; }
        public required double Confidence { get; init; }
        public required int RowY { get; init; }
        /// <summary>
        /// Two decimals for display, so 0.876 shows as "0.88".
        /// </summary>
        public string ConfidenceText => $"{Confidence:0.00}";
    }

    public enum PlayerRole { Unknown, Healer, Tank, Dps, Nameless, FanUser }
}
