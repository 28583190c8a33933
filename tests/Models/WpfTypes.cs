// Stand-in, for the tests only, for the WPF assemblies (PresentationFramework, PresentationCore...)
// that Mono lacks. EF6 builds its model by listing every type of the entities' assembly, CTM.exe,
// and App, the windows and the converters can't load without WPF, so the listing throws (Mono
// lists lazily, past EF6's catch). Each such assembly is made here from the shapes of the public
// types of its .NET Framework reference assembly: empty types of the same names and kinds, enough
// for CTM.exe's types to load. None of them runs.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;

namespace CTM.Tests.Models
{
    internal static class WpfTypes
    {
        private static readonly Dictionary<string, Assembly> _assemblies = new Dictionary<string, Assembly>();
        private static string _folder;

        public static void Register()
        {
            _folder = typeof(WpfTypes).Assembly.GetCustomAttributes<AssemblyMetadataAttribute>()
                .Single(a => a.Key == "ReferenceAssemblies").Value;
            AppDomain.CurrentDomain.ReflectionOnlyAssemblyResolve += (s, e) =>
                Find(e.Name) is string file ? Assembly.ReflectionOnlyLoadFrom(file) : Assembly.ReflectionOnlyLoad(e.Name);
            AppDomain.CurrentDomain.AssemblyResolve += (s, e) => Find(e.Name) is string file ? Create(file) : null;
        }

        private static string Find(string assemblyName)
        {
            string name = new AssemblyName(assemblyName).Name;
            string file = Path.Combine(_folder, name + ".dll");
            return name != "mscorlib" && File.Exists(file) ? file : null;
        }

        private static Assembly Create(string file)
        {
            lock (_assemblies)
            {
                if (_assemblies.TryGetValue(file, out Assembly created))
                {
                    return created;
                }
                var name = new AssemblyName(Path.GetFileNameWithoutExtension(file));
                AssemblyBuilder assembly = AppDomain.CurrentDomain.DefineDynamicAssembly(name, AssemblyBuilderAccess.Run);
                ModuleBuilder module = assembly.DefineDynamicModule(name.Name);
                foreach (Type type in Assembly.ReflectionOnlyLoadFrom(file).GetExportedTypes().Where(t => !t.IsNested))
                {
                    if (type.IsEnum)
                    {
                        module.DefineEnum(type.FullName, TypeAttributes.Public, type.GetEnumUnderlyingType()).CreateType();
                        continue;
                    }
                    TypeBuilder builder = type.IsInterface
                        ? module.DefineType(type.FullName, TypeAttributes.Public | TypeAttributes.Interface | TypeAttributes.Abstract)
                        : module.DefineType(type.FullName, TypeAttributes.Public | (type.IsValueType ? TypeAttributes.Sealed : 0),
                            type.IsValueType ? typeof(ValueType) : typeof(object));
                    if (type.IsGenericTypeDefinition)
                    {
                        builder.DefineGenericParameters(type.GetGenericArguments().Select(a => a.Name).ToArray());
                    }
                    builder.CreateType();
                }
                _assemblies.Add(file, assembly);
                return assembly;
            }
        }
    }
}
