namespace Oblera.Windows.Agent {
    /// <summary>
    /// Target of the "queries" channel; it has no operations of its own yet.
    /// </summary>
    public class WindowInquirer {
    }
}
