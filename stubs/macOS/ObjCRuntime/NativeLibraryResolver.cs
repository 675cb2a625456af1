// Stand-in for the macOS system libraries: DllImports of /System/Library/Frameworks/... reach the stand-in's libmacstub.so.
using System;
using System.IO;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace ObjCRuntime
{
    /// <summary>
    /// When this assembly loads, every loaded (and later loaded) assembly gets a DllImport resolver that maps the
    /// macOS framework libraries (anything under /System/Library/Frameworks/, e.g. Constants.FoundationLibrary or
    /// IOKit) to libmacstub.so, which the build puts beside this assembly.
    /// </summary>
    internal static class NativeLibraryResolver
    {
        static IntPtr library;
        static readonly object gate = new object();

#pragma warning disable CA2255 // a module initializer is what installs the resolver before any DllImport runs
        [ModuleInitializer]
#pragma warning restore CA2255
        internal static void Install()
        {
            AppDomain.CurrentDomain.AssemblyLoad += (_, e) => Hook(e.LoadedAssembly);
            foreach (var a in AppDomain.CurrentDomain.GetAssemblies()) Hook(a);
        }

        static void Hook(Assembly assembly)
        {
            if (assembly.IsDynamic) return;
            try { NativeLibrary.SetDllImportResolver(assembly, Resolve); }
            catch (InvalidOperationException) { /* the assembly already has a resolver */ }
            catch (ArgumentException) { }
        }

        static bool IsMacFramework(string name) =>
            name != null && (name.StartsWith("/System/Library/Frameworks/", StringComparison.Ordinal)
                             || name == Constants.FoundationLibrary);

        static IntPtr Resolve(string libraryName, Assembly assembly, DllImportSearchPath? searchPath)
        {
            if (!IsMacFramework(libraryName)) return IntPtr.Zero;
            lock (gate)
            {
                if (library != IntPtr.Zero) return library;
                foreach (var folder in new[] { Path.GetDirectoryName(typeof(NativeLibraryResolver).Assembly.Location), AppContext.BaseDirectory })
                {
                    if (string.IsNullOrEmpty(folder)) continue;
                    var candidate = Path.Combine(folder, "libmacstub.so");
                    if (File.Exists(candidate) && NativeLibrary.TryLoad(candidate, out library)) return library;
                }
                Console.WriteLine($"[host] libmacstub.so not found beside {typeof(NativeLibraryResolver).Assembly.Location}; {libraryName} is not available");
                return IntPtr.Zero;
            }
        }
    }
}
