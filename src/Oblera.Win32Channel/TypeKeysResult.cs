/*
 * Result for typed keys: empty lists, status code set to 200.
 */
using Oblera.Win32Channel;

public class TypeKeysResult : IWindowsResult<bool>
{
    public TypeKeysResult()
    {
        Results = new List<bool>();
        Errors = new List<WindowError>();
        StatusCode = 200;
    }
}
