/*
 * Finds concrete classes that implement IOEliteService, either directly or as a constructed
 * generic of it. It searches every loaded non-dynamic assembly plus each DLL in the application
 * base directory that is not yet loaded, matching assemblies by full name. Files that cannot be
 * read are reported to the console and skipped. Assemblies with partly unloadable types still
 * contribute the types that did load. Classes that also implement IDisableAssemblyLoad are left
 * out.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using TorroZo.Common;

namespace TorroZo.Services
{
    public static class TorroZoService
    {
        public static IEnumerable<Type> LoadTorroZoServiceTypes()
        {
            Type interfaceType = typeof(IOEliteService);

            // Get already loaded assemblies
            var loadedAssemblies = AppDomain.CurrentDomain.GetAssemblies()
                .Where(a => !a.IsDynamic && a.GetName().Name != null);

            // Find all DLL files in the base directory (not just currently loaded assemblies)
            var assemblyFilesInFolder = System.IO.Directory.GetFiles(AppDomain.CurrentDomain.BaseDirectory, "*.dll",
                SearchOption.TopDirectoryOnly);

            foreach (var file in assemblyFilesInFolder)
            {
                try
                {
                    // Reading the name alone does not load the assembly. Files that are not
                    // managed assemblies throw here and land in the catch.
                    var assemblyName = AssemblyName.GetAssemblyName(file);

                    // Check if assembly is already loaded
                    if (!loadedAssemblies.Any(a => a.FullName == assemblyName.FullName))
                    {
                        var assembly = Assembly.LoadFrom(file); // Load explicitly if not loaded
                        // Append keeps the sequence lazy, and later files are also checked against
                        // this newly loaded assembly.
                        loadedAssemblies = loadedAssemblies.Append(assembly);
                    }
                }
                catch (Exception ex)
                {
                    Console.WriteLine($"Failed to load assembly from {file}: {ex.Message}");
                }
            }

            // Now, find all matching types
            return loadedAssemblies
                .SelectMany(a =>
                {
                    try
                    {
                        return a.GetTypes();
                    }
                    catch (ReflectionTypeLoadException ex)
                    {
                        // Types that failed to load appear as null entries in ex.Types, so only
                        // the loaded ones are kept.
                        return ex.Types.Where(t => t != null);
                    }
                })
                .Where(t => t is
                    { IsClass: true, IsAbstract: false } // Must be a concrete class
                            && t.GetInterfaces().Any(i => !t.GetInterfaces()
                                                              .Contains(typeof(IDisableAssemblyLoad)) && (i == interfaceType || (i
                                     .IsGenericType &&
                                 i.GetGenericTypeDefinition() ==
                                 interfaceType))));
        }
    }
}
