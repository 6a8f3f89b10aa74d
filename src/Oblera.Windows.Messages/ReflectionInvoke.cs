/*
 * Names a method to call and the arguments to pass it.
 */
namespace Oblera.Windows.Messages;

public record ReflectionInvoke(string MethodName, object?[] Arguments) {
}
