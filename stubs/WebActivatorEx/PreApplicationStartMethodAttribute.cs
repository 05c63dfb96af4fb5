// Stand-in for WebActivatorEx: lets an assembly name a static method that runs before the web
// application starts. ASP.NET runs ActivationManager.Run in its pre-start phase (through
// System.Web.PreApplicationStartMethod on this assembly); Run calls each method named by a
// WebActivatorEx.PreApplicationStartMethod attribute on the application's assemblies.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Web;

[assembly: System.Web.PreApplicationStartMethod(typeof(WebActivatorEx.ActivationManager), "Run")]

namespace WebActivatorEx
{
    [AttributeUsage(AttributeTargets.Assembly, AllowMultiple = true)]
    public sealed class PreApplicationStartMethodAttribute : Attribute
    {
        public PreApplicationStartMethodAttribute(Type type, string methodName)
        {
            Type = type;
            MethodName = methodName;
        }

        public Type Type { get; private set; }

        public string MethodName { get; private set; }

        internal void Invoke()
        {
            var method = Type.GetMethod(MethodName, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static);
            if (method == null)
                throw new InvalidOperationException(string.Format("{0}.{1} is not a static method.", Type.FullName, MethodName));
            method.Invoke(null, null);
        }
    }

    public static class ActivationManager
    {
        private static bool _hasRun;

        public static void Run()
        {
            if (_hasRun) return;
            _hasRun = true;

            foreach (var assembly in ApplicationAssemblies())
            {
                foreach (var attribute in assembly.GetCustomAttributes(typeof(PreApplicationStartMethodAttribute), false)
                    .Cast<PreApplicationStartMethodAttribute>())
                {
                    attribute.Invoke();
                }
            }
        }

        /// <summary>The assemblies of the site's bin folder (or of the current folder outside ASP.NET).</summary>
        private static IEnumerable<Assembly> ApplicationAssemblies()
        {
            var bin = HttpRuntime.BinDirectory ?? AppDomain.CurrentDomain.BaseDirectory;
            var result = new List<Assembly>();
            foreach (var path in Directory.GetFiles(bin, "*.dll"))
            {
                try
                {
                    result.Add(Assembly.Load(AssemblyName.GetAssemblyName(path)));
                }
                catch (BadImageFormatException)
                {
                    // not a managed assembly
                }
                catch (FileLoadException)
                {
                }
                catch (FileNotFoundException)
                {
                }
            }
            return result;
        }
    }
}
