using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using BaseLibS.Ms;
using MsLib.Raw;

namespace MaxQuantPLibS.Data.Files {
    /// <summary>
    /// Finds the reader for a raw file among the raw-file plugins: every non-abstract RawFile
    /// subclass with a parameterless constructor in the loaded assemblies and in the
    /// PluginRaw*.dll assemblies beside the program. The first reader that finds the path
    /// suitable opens it.
    /// </summary>
    public static class RawFileUtil {
        private static List<Type> readerTypes;

        public static RawFile CreateRawFile(string path) {
            foreach (Type t in GetReaderTypes()) {
                RawFile candidate = (RawFile) Activator.CreateInstance(t);
                if (candidate.IsSuitableFile(path)) {
                    candidate.Path = path;
                    return candidate;
                }
            }
            throw new Exception("No reader found for raw file " + path);
        }

        private static List<Type> GetReaderTypes() {
            lock (typeof(RawFileUtil)) {
                if (readerTypes != null) {
                    return readerTypes;
                }
                string folder = AppDomain.CurrentDomain.BaseDirectory;
                if (folder != null && Directory.Exists(folder)) {
                    foreach (string dll in Directory.GetFiles(folder, "PluginRaw*.dll")) {
                        try {
                            Assembly.LoadFrom(dll);
                        } catch (Exception) {
                            // A plugin that cannot be loaded (e.g. missing vendor library) offers
                            // no reader.
                        }
                    }
                }
                List<Type> result = new List<Type>();
                foreach (Assembly a in AppDomain.CurrentDomain.GetAssemblies()) {
                    Type[] types;
                    try {
                        types = a.GetTypes();
                    } catch (ReflectionTypeLoadException e) {
                        types = e.Types;
                    }
                    foreach (Type t in types) {
                        if (t != null && !t.IsAbstract && typeof(RawFile).IsAssignableFrom(t) &&
                            t.GetConstructor(Type.EmptyTypes) != null) {
                            result.Add(t);
                        }
                    }
                }
                readerTypes = result;
                return result;
            }
        }
    }
}
