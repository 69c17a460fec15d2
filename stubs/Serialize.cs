// Stand-in for VectorDraw's file lookup, resources, kernel32 imports and licence manager, as vdRay calls them.
// Kernel32 loads native libraries through libdl; the licence manager never licenses anything.
using System;
using System.Drawing;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;

namespace VectorDraw.Serialize
{
    public static class Activator
    {
        public static readonly Type[] EmptyTypes = new Type[0];

        /// <summary>
        /// The folder of the VectorDraw assembly.
        /// </summary>
        public static string GetAssemplyPath()
        {
            return Path.GetDirectoryName(typeof(Activator).Assembly.Location);
        }

        /// <summary>
        /// Looks for the file beside the running assemblies (a leading folder such as \VDF_x64\ is looked for below them); null when absent.
        /// </summary>
        public static string FindFile(string fileName)
        {
            if (string.IsNullOrEmpty(fileName))
                return null;
            string relative = fileName.Replace('\\', Path.DirectorySeparatorChar).TrimStart(Path.DirectorySeparatorChar);
            foreach (Assembly assembly in AppDomain.CurrentDomain.GetAssemblies())
            {
                string location;
                try
                {
                    location = assembly.Location;
                }
                catch (NotSupportedException)
                {
                    continue;
                }
                if (string.IsNullOrEmpty(location))
                    continue;
                string path = Path.Combine(Path.GetDirectoryName(location), relative);
                if (File.Exists(path))
                    return path;
            }
            return null;
        }
    }

    public static class vdResourceManager
    {
        /// <summary>
        /// Reads the bitmap embedded as path.name in the type's assembly; null when absent.
        /// </summary>
        public static Bitmap GetResourceBitmap(Type type, string name, string path)
        {
            Stream stream = type.Assembly.GetManifestResourceStream(path + "." + name);
            return stream == null ? null : new Bitmap(stream);
        }
    }
}

namespace VectorDraw.WinMessages
{
    /// <summary>
    /// kernel32's library calls, over libdl.
    /// </summary>
    public static class Kernel32
    {
        private const int RTLD_NOW = 2;

        [DllImport("libdl.so.2")]
        private static extern IntPtr dlopen(string file, int mode);

        [DllImport("libdl.so.2")]
        private static extern IntPtr dlsym(IntPtr handle, string name);

        [DllImport("libdl.so.2")]
        private static extern int dlclose(IntPtr handle);

        public static IntPtr LoadLibrary(string lpFileName, string reserved)
        {
            return dlopen(lpFileName, RTLD_NOW);
        }

        public static IntPtr GetProcAddress(IntPtr hModule, string lpProcName)
        {
            return dlsym(hModule, lpProcName);
        }

        public static bool FreeLibrary(IntPtr hModule)
        {
            return dlclose(hModule) == 0;
        }
    }
}

namespace VectorDraw.Professional.Components
{
    /// <summary>
    /// The licence check: nothing is licensed here.
    /// </summary>
    public static class LicManager
    {
        public static object Validate(Type type, object instance, Assembly callingAssembly)
        {
            return null;
        }

        public static bool IsLicensed(Type type)
        {
            return false;
        }
    }
}
