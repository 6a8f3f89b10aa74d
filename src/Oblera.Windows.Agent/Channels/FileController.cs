namespace Windows.Agent.Channels {
    /// <summary>
    /// Target of the "files" channel; it has no operations of its own yet.
    /// </summary>
    public class FileController {
    }
}
