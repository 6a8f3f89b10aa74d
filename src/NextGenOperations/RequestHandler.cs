using System;
using System.Linq;
using System.Reflection;
using Newtonsoft.Json.Linq;

namespace NextGenOperations
{
    /// <summary>
    /// Runs the operation a request's opType names: a public static method of NextGenApi, or
    /// Class.Method of a NextGenTemplate_* class. The request's other fields are its arguments by
    /// parameter name; a parameter named doc is the document of the active template view.
    /// </summary>
    internal static class RequestHandler
    {
        private const string TEMPLATE_CLASS_PREFIX = "NextGenTemplate_";

        public static JToken HandleRequest(JObject request)
        {
            string opType = request["opType"]?.ToString();
            MethodInfo method = FindOperation(opType) ?? throw new ArgumentException($"Unknown opType: {opType}");

            ParameterInfo[] parameters = method.GetParameters();
            object[] arguments = new object[parameters.Length];
            for (int i = 0; i < parameters.Length; i++)
            {
                ParameterInfo parameter = parameters[i];
                if (parameter.IsOut || parameter.Name == "doc")
                {
                    continue;
                }
                JToken value = request[parameter.Name] ?? throw new ArgumentException($"Missing parameter {parameter.Name} for opType {opType}");
                arguments[i] = value.ToObject(parameter.ParameterType);
            }

            object result = AppSynchronizationContextRetriever.Context.RunSync(() =>
            {
                int docIndex = Array.FindIndex(parameters, parameter => parameter.Name == "doc");
                if (docIndex >= 0)
                {
                    IntPtr doc = Mfc.CView_m_pDocument(Mfc.CFrameWnd_GetActiveView(NextGenApi.GetActiveTemplateFrame()));
                    method.DeclaringType.GetMethod("ExpectFields", BindingFlags.Public | BindingFlags.Static)?.Invoke(null, new object[] { doc });
                    arguments[docIndex] = doc;
                }
                return method.Invoke(null, arguments);
            });

            var outParameters = parameters.Where(parameter => parameter.IsOut).ToList();
            if (outParameters.Count == 0)
            {
                return result == null ? JValue.CreateNull() : JToken.FromObject(result);
            }
            var fields = result == null ? new JObject() : JToken.FromObject(result) as JObject ?? new JObject { ["result"] = JToken.FromObject(result) };
            foreach (var parameter in outParameters)
            {
                fields[parameter.Name] = arguments[parameter.Position] == null ? JValue.CreateNull() : JToken.FromObject(arguments[parameter.Position]);
            }
            return fields;
        }

        private static MethodInfo FindOperation(string opType)
        {
            string[] parts = opType.Split('.');
            if (parts.Length == 1)
            {
                return typeof(NextGenApi).GetMethod(parts[0], BindingFlags.Public | BindingFlags.Static);
            }
            if (parts.Length == 2 && parts[0].StartsWith(TEMPLATE_CLASS_PREFIX))
            {
                return typeof(NextGenApi).Assembly.GetType($"{typeof(NextGenApi).Namespace}.{parts[0]}")?.GetMethod(parts[1], BindingFlags.Public | BindingFlags.Static);
            }
            return null;
        }
    }
}
