/*
 * Drives the control's COM registration and unregistration hooks through reflection against a
 * temporary CLSID key. It checks the category subkeys each hook leaves, then deletes the key.
 */
using System;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using Microsoft.Win32;
using Xunit;

namespace vdRay.Tests
{
    public class RegistrationTests
    {
        /// <summary>
        /// Calls the control's method that carries the given attribute, as COM registration does.
        /// </summary>
        private static void CallRegistrationFunction(Type attribute)
        {
            // Single throws unless exactly one static non-public method carries the attribute.
            MethodInfo method = typeof(vdRayComponent).GetMethods(BindingFlags.Static | BindingFlags.NonPublic).Single(m => m.IsDefined(attribute, false));
            method.Invoke(null, new object[] { typeof(vdRayComponent) });
        }

        [Fact]
        public void TheControlIsRegisteredAsAControlButNotSafeForScripting()
        {
            // The "B" format gives the braced GUID used in CLSID key names.
            string clsid = "CLSID\\" + typeof(vdRayComponent).GUID.ToString("B");
            Registry.ClassesRoot.CreateSubKey(clsid).Close();
            try
            {
                CallRegistrationFunction(typeof(ComRegisterFunctionAttribute));
                using (RegistryKey categories = Registry.ClassesRoot.OpenSubKey(clsid + "\\Implemented Categories"))
                    Assert.Equal(new string[] { "{40FC6ED4-2438-11CF-A3DB-080036F12502}" }, categories.GetSubKeyNames().Select(name => name.ToUpperInvariant()));

                // Unregistering must leave Implemented Categories present but empty, because
                // OpenSubKey returns null for a missing key and the next line would then throw.
                CallRegistrationFunction(typeof(ComUnregisterFunctionAttribute));
                using (RegistryKey categories = Registry.ClassesRoot.OpenSubKey(clsid + "\\Implemented Categories"))
                    Assert.Empty(categories.GetSubKeyNames());
            }
            finally
            {
                // With false, a key that is already gone raises no exception.
                Registry.ClassesRoot.DeleteSubKeyTree(clsid, false);
            }
        }
    }
}
