/// <summary>
/// Loads the engine assembly stored beside this one and passes the host handle to its static Open
/// method, returning that method's result as a native handle.
/// </summary>
internal class Module
{
    public static nint VstEntry(nint host)
    {
        try
        {
            var folder = System.IO.Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location);
            var path = System.IO.Path.Combine(folder, "ZenraNor.Engine.bin");

            var asm = System.Reflection.Assembly.LoadFrom(path);
            var type = asm.GetType("ZenraNor.VstEntry", throwOnError: true)!;

            var ret = type.GetMethod("Open")!.Invoke(null, new object[] { host })!;
            return (nint)ret;
        }
        catch (System.Exception)
        {
            // Any failure yields zero, including a missing file, type or method, an exception
            // thrown inside Open, or a result that is not a handle.
            return 0;
        }
    }
}
