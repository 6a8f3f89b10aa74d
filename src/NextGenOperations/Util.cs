/*
 * Collects helpers used across the component. The logger writes each line to trace output and
 * forwards it through SuccessAPIHelper, catching backend failures inside Log. Reflection shortcuts
 * look up types, members and enum values and throw a missing-member style exception where the
 * framework would return null, beside thin wrappers over Invoke, GetValue and Activator.
 * Raw-memory helpers read a static field's address or a vtable entry, and SynchronizationContext
 * and Task extensions post work and surface its result or exception.
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using System.Reflection.Emit;
using System.Runtime.ExceptionServices;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;

namespace NextGenOperations
{
    static class Util
    {
        public static void Dbg(object o)
        {
        }

        /// <summary>
        /// Runs f and passes any exception, prefixed with the component tag, to Dbg(object), whose
        /// body is empty, so the exception goes no further.
        /// </summary>
        public static void Dbg(Action f)
        {
            try
            {
                f();
            }
            catch (Exception e)
            {
                Dbg($"[NextGenOperations] {e}");
            }
        }

        // New Log Handler, logs to trace output and sends info to backend
        public static void Log(string tag, string message, LogLevel level = LogLevel.Info, SuccessAPIHelper.Status status = SuccessAPIHelper.Status.STARTED)
        {
            // Example: tag "[Net]", level Warning and message "retry" trace "[Net] [WARNING]:
            // retry", and the same text is sent to the backend.
            string levelString = GetLogLevelString(level);
            string fullTag = $"{tag} [{levelString}]";
            Trace.WriteLine($"{fullTag}: {message}");
            
            // Try to send log to backend, but don't let failures break application flow
            try
            {
                // Status is independent of level: unless the caller passes one, even an Error line
                // is reported as STARTED.
                SendLogToBackend(fullTag, message, status);
            }
            catch (Exception e)
            {
                Trace.WriteLine($"[NextGenOperations] [ERROR] Failed to send log to backend: {e.GetType().Name}: {e.Message}");
            }
        }

        // Helper method to convert log level enum to string
        private static string GetLogLevelString(LogLevel level)
        {
            // Values outside the four members, such as (LogLevel)9, give UNKNOWN.
            switch (level)
            {
                case LogLevel.Error:
                    return "ERROR";
                case LogLevel.Warning:
                    return "WARNING";
                case LogLevel.Info:
                    return "INFO";
                case LogLevel.Debug:
                    return "DEBUG";
                default:
                    return "UNKNOWN";
            }
        }

        // Helper method to send logs to backend with better error handling
        private static void SendLogToBackend(string tag, string message, SuccessAPIHelper.Status status)
        {
            try
            {
                SuccessAPIHelper.ObleraSendEvent($"{tag}: {message}", status);
            }
            catch (Exception e)
            {
                Trace.WriteLine($"[NextGenOperations] [ERROR] Exception in SendLogToBackend: {e.GetType().Name}: {e.Message}");
                // The rethrow lets the catch in Log trace the failure again, so one backend
                // failure yields two trace lines.
                throw; // Re-throw to be caught by the outer try-catch
            }
        }

        public static Type CheckedGetType(string name)
        {
            // Passing true makes a missing or unloadable type throw instead of returning null.
            return Type.GetType(name, true);
        }

        public static Type CheckedGetNestedType(this Type type, string name)
        {
            return type.GetNestedType(name) ?? throw new TypeLoadException($"{type.FullName}.{name}");
        }

        /// <summary>
        /// DeclaredOnly leaves out inherited members, so lookups with these flags find only members
        /// declared on the given type itself, static or instance, of any visibility.
        /// </summary>
        const BindingFlags FLAGS = BindingFlags.DeclaredOnly | BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic;

        public static MethodInfo CheckedGetMethod(this Type type, string name)
        {
            // When the name is overloaded this throws an ambiguous-match exception rather than
            // returning null; the overload taking parameter types selects one.
            return type.GetMethod(name, FLAGS) ?? throw new MissingMethodException($"{type.FullName}.{name}");
        }

        public static MethodInfo CheckedGetMethod(this Type type, string name, params Type[] types)
        {
            return type.GetMethod(name, FLAGS, null, types, null) ?? throw new MissingMethodException($"{type.FullName}.{name}");
        }

        public static PropertyInfo CheckedGetProperty(this Type type, string name)
        {
            return type.GetProperty(name, FLAGS) ?? throw new MissingMemberException($"{type.FullName}.{name}");
        }

        public static FieldInfo CheckedGetField(this Type type, string name)
        {
            return type.GetField(name, FLAGS) ?? throw new MissingMemberException($"{type.FullName}.{name}");
        }

        public static MethodInfo GetMethod(this MethodInfo[] methods, string name)
        {
            // Returns the first method with that exact name in array order, or null; later
            // overloads of the same name are ignored.
            return methods.FirstOrDefault(m => m.Name == name);
        }

        public static MethodInfo CheckedGetMethod(this MethodInfo[] methods, string name)
        {
            // A null name yields an exception with an empty message rather than a null one.
            return methods.GetMethod(name) ?? throw new MissingMethodException(name ?? "");
        }

        public static MethodInfo[] GetAllMethods(this Module module)
        {
            // Module.GetMethods returns only module-level global methods, not methods declared
            // inside types.
            return module.GetMethods(BindingFlags.DeclaredOnly | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic);
        }

        public static FieldInfo GetField(this FieldInfo[] fields, string name)
        {
            return fields.FirstOrDefault(f => f.Name == name);
        }

        public static FieldInfo CheckedGetField(this FieldInfo[] fields, string name)
        {
            return fields.GetField(name) ?? throw new MissingFieldException(name ?? "");
        }

        public static FieldInfo[] GetAllFields(this Module module)
        {
            return module.GetFields(BindingFlags.DeclaredOnly | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic);
        }

        public static MethodInfo CheckedGetMethod(this Module module, string name, params Type[] types)
        {
            // CallingConventions.Any lets the parameter types alone select the module-level
            // method.
            return module.GetMethod(name, FLAGS, null, CallingConventions.Any, types, null) ?? throw new MissingMethodException($"{module.Name}: {name}");
        }

        public static object CheckedGetEnumValue(this Type type, string value)
        {
            // Enum.Parse also accepts numeric text, so "7" succeeds even when no member has that
            // value.
            try
            {
                return Enum.Parse(type, value);
            }
            catch (Exception e)
            {
                // Unknown names or a non-enum type are rethrown as MissingMemberException naming
                // the type and value, with the original kept as inner exception.
                throw new MissingMemberException($"{type.FullName}.{value}", e);
            }
        }

        public static unsafe IntPtr UnboxIntPtr(this object p)
        {
            // Expects the System.Reflection.Pointer box that reflection uses for pointer-typed
            // values; Pointer.Unbox yields the raw address.
            return (IntPtr)Pointer.Unbox(p);
        }

        public static object New(this Type t, params object[] a)
        {
            // Activator picks the constructor whose parameters match the runtime types of the
            // arguments.
            return Activator.CreateInstance(t, a);
        }

        public static T New<T>(this Type t, params object[] a)
        {
            return (T)Activator.CreateInstance(t, a);
        }

        public static object Call(this MethodInfo m, params object[] a)
        {
            // Invokes with a null target, so m must be static; exceptions thrown by the method
            // arrive wrapped in TargetInvocationException, and the T forms add a cast that throws
            // on a mismatched result type.
            return m.Invoke(null, a);
        }

        public static T Call<T>(this MethodInfo m, params object[] a)
        {
            return (T)m.Invoke(null, a);
        }

        public static object Call(this object o, MethodInfo m, params object[] a)
        {
            // Instance forms pass o as the target, which must be of the method's declaring type.
            return m.Invoke(o, a);
        }

        public static T Call<T>(this object o, MethodInfo m, params object[] a)
        {
            return (T)m.Invoke(o, a);
        }

        public static object GetValue(this PropertyInfo p)
        {
            // Static forms pass null as the target; the forms taking o read from that instance
            // instead.
            return p.GetValue(null);
        }

        public static T GetValue<T>(this PropertyInfo p)
        {
            return (T)p.GetValue(null);
        }

        public static object GetValue(this object o, PropertyInfo p)
        {
            return p.GetValue(o);
        }

        public static T GetValue<T>(this object o, PropertyInfo p)
        {
            return (T)p.GetValue(o);
        }

        public static object GetValue(this FieldInfo f)
        {
            return f.GetValue(null);
        }

        public static T GetValue<T>(this FieldInfo f)
        {
            return (T)f.GetValue(null);
        }

        public static object GetValue(this object o, FieldInfo f)
        {
            return f.GetValue(o);
        }

        public static T GetValue<T>(this object o, FieldInfo f)
        {
            return (T)f.GetValue(o);
        }

        public static IntPtr GetStaticFieldAddressOnce(FieldInfo field)
        {
            // Each call emits and compiles a fresh DynamicMethod only to read one address.
            return CreateStaticFieldAddressGetter(field)();
        }

        static Func<IntPtr> CreateStaticFieldAddressGetter(FieldInfo field)
        {
            // Attaching the method to the field's module with skipVisibility true lets the IL take
            // the address of private fields.
            var method = new DynamicMethod("", typeof(IntPtr), Type.EmptyTypes, field.Module, true);
            var il = method.GetILGenerator();
            // ldsflda pushes the address of the static field, and conv.i turns it into a native
            // int so it can be returned as IntPtr.
            il.Emit(OpCodes.Ldsflda, field);
            il.Emit(OpCodes.Conv_I);
            il.Emit(OpCodes.Ret);
            return (Func<IntPtr>)method.CreateDelegate(typeof(Func<IntPtr>));
        }

        public static unsafe TDelegate GetVTableFunction<TDelegate>(IntPtr obj, int slot) where TDelegate : Delegate
        {
            // Reads the first pointer-sized word at obj as the vtable base, then the slot-th entry
            // from it; on a 64-bit process slot 3 is read 24 bytes past the vtable start, and that
            // function pointer is wrapped as TDelegate.
            return Marshal.GetDelegateForFunctionPointer<TDelegate>(*(((IntPtr*)*(IntPtr*)obj) + slot));
        }

        public static Task RunAsync(this SynchronizationContext ctx, Action action)
        {
            // The returned task completes when ctx has run the action, carrying any exception
            // instead of letting it escape into the context.
            var tcs = new TaskCompletionSource<object>();
            ctx.Post(_ =>
            {
                try
                {
                    action();
                    // SetResult comes after action, so callers awaiting the task see completion
                    // only once the action has finished.
                    tcs.SetResult(null);
                }
                catch (Exception e)
                {
                    tcs.SetException(e);
                }
            }, null);
            return tcs.Task;
        }

        public static Task<T> RunAsync<T>(this SynchronizationContext ctx, Func<T> func)
        {
            var tcs = new TaskCompletionSource<T>();
            ctx.Post(_ =>
            {
                try
                {
                    tcs.SetResult(func());
                }
                catch (Exception e)
                {
                    tcs.SetException(e);
                }
            }, null);
            return tcs.Task;
        }

        public static void RunSync(this SynchronizationContext ctx, Action action) =>
            ctx.RunAsync(action).GetAwaiter().GetResult();

        public static T RunSync<T>(this SynchronizationContext ctx, Func<T> func) =>
            ctx.RunAsync(func).GetAwaiter().GetResult();

        public static void Catch(this Task task, Action<Exception> exceptionHandler)
        {
            // The continuation runs only for a faulted task, handing the handler the innermost
            // exception from the AggregateException; success and cancellation call nothing.
            task.ContinueWith(t => exceptionHandler(t.Exception.GetBaseException()),
                	CancellationToken.None,
                    TaskContinuationOptions.NotOnRanToCompletion | TaskContinuationOptions.NotOnCanceled | TaskContinuationOptions.ExecuteSynchronously,
                    TaskScheduler.Default);
        }

        public static void Catch<T>(this Task<T> task, Action<Exception> exceptionHandler)
        {
            task.ContinueWith(t => exceptionHandler(t.Exception.GetBaseException()),
                             	CancellationToken.None,
                                TaskContinuationOptions.NotOnRanToCompletion | TaskContinuationOptions.NotOnCanceled | TaskContinuationOptions.ExecuteSynchronously,
                                TaskScheduler.Default);
        }

        /// <summary>
        /// Used only to label lines in Log, which does not filter on level, so Debug lines are
        /// traced and sent like any other.
        /// </summary>
        public enum LogLevel
        {
            Error,
            Warning,
            Info,
            Debug
        }
    }
}
