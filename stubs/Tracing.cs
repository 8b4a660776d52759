// Stand-in for Obrotro.Diagnostics.Tracing, the maker's tracing library, which is not to be had.
// It writes each trace through System.Diagnostics.Trace (under Mono, MONO_TRACE_LISTENER=Console.Out shows them).
using System;
using System.Diagnostics;
using System.Reflection;
using System.Runtime.CompilerServices;

namespace Obrotro.Diagnostics.Tracing
{
    // Base of the class that names a module's traces through its TraceModuleAttribute.
    public abstract class TraceModuleInstaller
    {
    }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class TraceModuleAttribute : Attribute
    {
        // The two GUIDs name the module to the maker's trace provider, which this stand-in has not.
        public TraceModuleAttribute(string name, string providerGuid, string moduleGuid)
        {
            Name = name;
        }

        public string Name { get; }
    }

    // Traces of the module that T names.
    public class TraceModule<T> where T : TraceModuleInstaller
    {
        private static readonly string Module = typeof(T).GetCustomAttribute<TraceModuleAttribute>()?.Name ?? typeof(T).Name;

        public static IDisposable TraceEntryExit([CallerMemberName] string method = "") => new TraceModule.EntryExit(Module, method);
        public static void TraceInformation(string format, params object[] args) => TraceModule.Write(Module, "Information", format, args);
        public static void TraceWarning(string format, params object[] args) => TraceModule.Write(Module, "Warning", format, args);
        public static void TraceError(string format, params object[] args) => TraceModule.Write(Module, "Error", format, args);
    }

    // Traces that name no module.
    public class TraceModule
    {
        public static IDisposable TraceEntryExit([CallerMemberName] string method = "") => new EntryExit(nameof(TraceModule), method);
        public static void TraceInformation(string format, params object[] args) => Write(nameof(TraceModule), "Information", format, args);
        public static void TraceWarning(string format, params object[] args) => Write(nameof(TraceModule), "Warning", format, args);
        public static void TraceError(string format, params object[] args) => Write(nameof(TraceModule), "Error", format, args);

        internal static void Write(string module, string level, string format, object[] args)
        {
            // A message without arguments is written as it stands: it may hold braces of its own.
            string message = args.Length == 0 ? format : string.Format(format, args);
            Trace.WriteLine($"{DateTime.Now:HH:mm:ss.fff} [{module}] {level}: {message}");
        }

        internal sealed class EntryExit : IDisposable
        {
            private readonly string module;
            private readonly string method;

            internal EntryExit(string module, string method)
            {
                this.module = module;
                this.method = method;
                Write(module, "Entry", method, Array.Empty<object>());
            }

            public void Dispose() => Write(module, "Exit", method, Array.Empty<object>());
        }
    }
}
