/*
 * Maps each pump position state to a background brush and a text brush. Unlisted states get a
 * transparent background. Every state except LoggedOff gets white text, while LoggedOff's pale
 * yellow background gets dark text.
 */
using Avalonia.Media;

namespace FD2GUI.Models
{
    /// <summary>
    /// The state of one pump position as the status string reports it; new tiles start Hidden.
    /// </summary>
    public enum PositionState { Hidden, LoggedOff, Idle, Dispensing, EndOfTxn, Calling, Stopped, Authorized }

    public static class PositionStateBrushes
    {
        /// <summary>
        /// Each call for a listed state creates a new SolidColorBrush, so callers never share one
        /// instance.
        /// </summary>
        public static IBrush For(PositionState s) => s switch
        {
            PositionState.LoggedOff => new SolidColorBrush(Color.FromRgb(255, 255, 192)),
            PositionState.Idle => new SolidColorBrush(Color.FromRgb(163, 161, 161)),
            PositionState.Dispensing => new SolidColorBrush(Color.FromRgb(234, 170, 0)),
            PositionState.EndOfTxn => new SolidColorBrush(Color.FromRgb(240, 82, 29)),
            PositionState.Calling => new SolidColorBrush(Color.FromRgb(255, 248, 100)),
            PositionState.Stopped => new SolidColorBrush(Color.FromRgb(132, 57, 197)),
            PositionState.Authorized => new SolidColorBrush(Color.FromRgb(117, 145, 176)),
            _ => Brushes.Transparent
        };
    }

    public static class PositionStateForegrounds
    {
        public static IBrush For(PositionState s) => s switch
        {
            PositionState.LoggedOff => new SolidColorBrush(Color.FromRgb(17, 24, 39)),
            _ => Brushes.White
        };
    }
}
