using System.Windows.Media;

namespace Network.Ixneno.PieChart
{
    /// <summary>
    /// Determines the Slice Brush at its rendering time.
    /// </summary>
    public interface IColorSelector
    {
        /// <summary>
        /// Selects the Slice Brush.
        /// </summary>
        /// <param name="item">The item that a Slice displays.</param>
        /// <param name="index">The index of the Slice.</param>
        /// <returns>The Brush to be used for the Slice.</returns>
        Brush SelectBrush(object item, int index);
    }
}
