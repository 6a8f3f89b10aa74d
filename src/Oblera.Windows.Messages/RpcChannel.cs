/*
 * Exposes an object's public methods and events through reflection. HandleRequest reads a
 * ReflectionInvoke payload, finds the named method, converts each argument to its parameter type
 * with DynamicCast and invokes it synchronously, returning a completed task. Events of the target
 * are subscribed once in the constructor and re-raised through GeneralEvent with their names.
 */
using System.Reflection;
using Newtonsoft.Json.Linq;

namespace Oblera.Windows.Messages;


public class RpcChannel<T> : IChannel {
    public event Action<string, object?>? GeneralEvent = null;
    private readonly T target;
    private EventInfo[] TargetEvents => target!.GetType().GetEvents();

    public RpcChannel(T target) {
        if (target == null) {
            throw new ArgumentException("Invalid null target received for RPC Channel");
        }
        this.target = target;
        RegisterTargetEventsToGeneralEvent();
    }

    private void RegisterTargetEventsToGeneralEvent() {
        foreach (var @event in TargetEvents) {
            // Relays every raise as (event name, argument); the foreach variable is captured per
            // iteration, so each handler reports its own event name.
            @event.AddEventHandler(target!, (object? data) => {
                Console.WriteLine($"Invoking event: {@event.Name} with data: {data}");
                GeneralEvent?.Invoke(@event.Name, data);
            });
        }
    }


    public Task<object?> HandleRequest(object payload) {
        var invoke = DynamicCast<ReflectionInvoke>(payload);
        // Lookup is by name alone over public methods; an overloaded name makes GetMethod throw
        // AmbiguousMatchException.
        var methodContainer = this.target!.GetType().GetMethod(invoke.MethodName);
        if (methodContainer == null) {
            throw new ArgumentException("Reflected instance doesn't have method: " + invoke.MethodName);
        }

        var paramTypes = GetParameterTypes(methodContainer);
        // Zip pairs arguments with parameters in order and stops at the shorter list, so surplus
        // arguments are dropped.
        var args = invoke.Arguments.Zip(paramTypes).Select(entry => {
            var arg = entry.First;
            var destType = entry.Second;

            return DynamicCast(arg!, destType);
        }).ToArray();

        Console.WriteLine("Invoking method '" + invoke.MethodName + "' of " + this.target!.GetType().Name);

        // Runs on the caller's thread; an exception from the method surfaces wrapped in
        // TargetInvocationException, not in the task.
        return Task.FromResult(methodContainer!.Invoke(this.target, args));
    }

    private static object DynamicCast(object? source, Type destType) {
        if (source == null) {
            return source!;
        }

        var srcType = source.GetType();
        if (srcType == destType) {
            return source;
        }
        // Json.NET converts any parsed JSON value, object or array directly to the destination
        // type.
        if (source is JToken token) {
            return token.ToObject(destType)!;
        }

        if (source is JArray && destType.IsGenericType && destType.GetGenericTypeDefinition() == typeof(List<>)) {
            var elementType = destType.GetGenericArguments().First();
            var list = (System.Collections.IList)(Activator.CreateInstance(typeof(List<>).MakeGenericType(elementType))!);
            foreach (var jtoken in (JArray)source) {
                var converted = DynamicCast(jtoken!, elementType);
                list.Add(converted);
            }
            return list;
        }
        var operators = new Type[] { srcType };

        // User-defined conversions are looked up on the destination type, implicit before
        // explicit, taking exactly the source type.
        var cast = destType.GetMethod("op_Implicit", operators);

        if (cast == null) {
            cast = destType.GetMethod("op_Explicit", operators);
        }

        if (cast != null) {
            return cast.Invoke(null, new object?[] { source })!;
        }

        if (destType.IsEnum) {
            return Enum.ToObject(destType, source);
        }

        // A boxed long bound for an int parameter is narrowed; Convert.ToInt32 throws
        // OverflowException outside the int range.
        if (source?.GetType()?.Name == nameof(Int64) && destType.Name == nameof(Int32)) {
            return Convert.ToInt32(source);
        }
        throw new InvalidCastException($"Cannot cast from [{source}] of type [{source?.GetType()?.Name}] to type [{destType.Name}]");

    }

    private static TType DynamicCast<TType>(object value) {
        return (TType)DynamicCast(value, typeof(TType));
    }

    static public IEnumerable<Type> GetParameterTypes(MethodInfo method) {
        return method.GetParameters().Select(parameter => parameter.ParameterType);
    }
}
