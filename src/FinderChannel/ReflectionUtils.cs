/*
 * Reflection helpers that list a type's public static fields or properties as name and value
 * pairs, and invoke public methods by name. NameMappings uses StaticFields to build its lookup
 * tables.
 */
using System.Diagnostics.CodeAnalysis;
using System.Reflection;

namespace FinderChannel
{
    public static class ReflectionUtils
    {
        /// <summary>
        /// Returns the names of all public static members, including methods and properties, not
        /// only fields.
        /// </summary>
        public static IEnumerable<string> StaticNamesOfClass<T>() => typeof(T).GetMembers(BindingFlags.Static | BindingFlags.Public).Select(m => m.Name);

        /// <summary>
        /// Each field value is cast to U, so a public static field of another type throws
        /// InvalidCastException.
        /// </summary>
        public static IEnumerable<(string, U)> StaticFields<U>(this Type type) => type.GetFields(BindingFlags.Static | BindingFlags.Public).Select(f => (f.Name, (U)f.GetValue(null)));
        public static IEnumerable<(string, U)> StaticFields<T, U>() => StaticFields<U>(typeof(T));

        /// <summary>
        /// Same as StaticFields, but for public static properties read through their getters.
        /// </summary>
        public static IEnumerable<(string, U)> StaticProperties<T, U>() => typeof(T).GetProperties(BindingFlags.Static | BindingFlags.Public).Select(f => (f.Name, (U)f.GetValue(null)));


        [RequiresDynamicCode("Calls System.Type.GetMethod(String)")]
        public static object InvokeStatic(Type T, string methodName, params object[] arguments)
        {
            // A null instance makes the call static.
            return InternalInvoke(T, null, methodName, arguments);
        }
        private static object InternalInvoke(Type T, object? instance, string methodName, params object[] arguments)
        {
            // GetMethod(string) finds only public methods, and it throws AmbiguousMatchException
            // when the name is overloaded.
            var method = T.GetMethod(methodName);
            if (method == null)
            {
                throw new ArgumentException($"Type [{T} has mo method [{methodName}]]");
            }
            return method.Invoke(instance, arguments);
        }

        [RequiresDynamicCode("Calls System.Type.GetMethod(String)")]
        public static object InvokeStatic<T>(string methodName, params object[] arguments) => InvokeStatic(typeof(T), methodName, arguments);

        [RequiresDynamicCode("Calls System.Type.GetMethod(String)")]
        public static object InvokeOnInstance(object instance, string methodName, object[] arguments)
        {
            // Uses the runtime type, so public methods of a derived type are found too.
            var type = instance.GetType();
            return InternalInvoke(type, instance, methodName, arguments);
        }

        public static IEnumerable<Type> ArgumentTypes(Type type, string methodName)
        {
            // Lists the parameter types of the single public method with this name, in declaration
            // order.
            return type.GetMethod(methodName).GetParameters().Select(p => p.ParameterType);
        }

    }
}
