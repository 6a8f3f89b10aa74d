namespace Oblera.Windows.Agent {
    /// <summary>
    /// Target of the "attacher" channel; it has no operations of its own yet.
    /// </summary>
    public class WindowAttacher {
    }
}
