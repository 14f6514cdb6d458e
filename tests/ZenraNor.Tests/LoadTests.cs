/*
 * Job 1: the host loads ZenraNor.dll, whose entry loads the engine from ZenraNor.Engine.bin.
 */
using System;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using Xunit;

namespace ZenraNor.Tests {
    /// <summary>
    /// Loads ZenraNor.dll from beside the test assembly and finds its public static Module.VstEntry
    /// by reflection. It calls that entry with a TestHost's callback pointer, then checks the
    /// effect structure it returns and which assembly the plug-in object came from.
    /// </summary>
    public class LoadTests {
        /// <summary>
        /// A native host looks up the export; here reflection finds Module.VstEntry in the built dll.
        /// </summary>
        static IntPtr Entry(IntPtr host) {
            string path = Path.Combine(Path.GetDirectoryName(typeof(LoadTests).Assembly.Location), "ZenraNor.dll");
            // Passing true makes GetType throw if Module is absent.
            MethodInfo entry = Assembly.LoadFrom(path).GetType("Module", true)
                .GetMethod("VstEntry", BindingFlags.Public | BindingFlags.Static);
            return (IntPtr)entry.Invoke(null, new object[] { host });
        }

        [Fact]
        public void EntryLoadsTheEngineFromItsBinFile() {
            TestHost host = new TestHost();
            host.Attach(Entry(host.Pointer));
            EffectView view = host.View;
            Assert.Equal(0x56737450, view.Magic);
            Assert.Equal(41, view.Parameters);
            Assert.Equal(3, view.Programs);
            object plugin = GCHandle.FromIntPtr(view.Instance).Target;
            Assert.EndsWith("ZenraNor.Engine.bin", plugin.GetType().Assembly.Location);
            host.Dispatch(1);
        }

        [Fact]
        public void EntryRefusesAZeroHostOrVersionZero() {
            // A zero host pointer, or a host whose version query answers 0, must get a zero effect
            // pointer.
            Assert.Equal(IntPtr.Zero, Entry(IntPtr.Zero));
            TestHost old = new TestHost { Version = 0 };
            Assert.Equal(IntPtr.Zero, Entry(old.Pointer));
        }
    }
}
