/*
 * Adds a MethodInfo extension that lazily yields each parameter's declared type, in declaration
 * order.
 */
using System.Reflection;

namespace Oblera.Windows.Agent.Infra.Reflection;

static class TypeExtensions {
    public static IEnumerable<Type> GetParameterTypes(this MethodInfo method) =>
        method.GetParameters().Select(parameter => parameter.ParameterType);
}
