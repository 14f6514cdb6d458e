/*
 * Runs the tests on the engine the way a host gets it: ZenraNor.Engine is not copied beside the
 * tests, so its name resolves to ZenraNor.Engine.bin, the same file that Module.VstEntry loads.
 */
using System;
using System.IO;
using System.Reflection;
using Xunit.Abstractions;
using Xunit.Sdk;

[assembly: Xunit.TestFramework("ZenraNor.Tests.HostFramework", "ZenraNor.Tests")]

namespace ZenraNor.Tests {
    public class HostFramework : XunitTestFramework {
        public HostFramework(IMessageSink sink) : base(sink) {
            AppDomain.CurrentDomain.AssemblyResolve += delegate (object sender, ResolveEventArgs args) {
                if (new AssemblyName(args.Name).Name != "ZenraNor.Engine") return null;
                return Assembly.LoadFrom(Path.Combine(Path.GetDirectoryName(typeof(HostFramework).Assembly.Location), "ZenraNor.Engine.bin"));
            };
        }
    }
}
