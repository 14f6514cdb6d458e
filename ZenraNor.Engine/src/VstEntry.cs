/*
 * Creates a VstPlugin for a nonzero host pointer and returns its Effect pointer, returning zero
 * for a zero host.
 */
using System;

namespace ZenraNor
{
    public static class VstEntry
    {
        public static IntPtr Open(IntPtr host)
        {
            return host == IntPtr.Zero ? IntPtr.Zero : new VstPlugin(host).Effect;
        }
    }
}
