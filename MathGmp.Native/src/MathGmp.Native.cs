/*
 * Frees a loaded native library when its handle is released, and keeps a static resolver field for
 * native imports.
 */
using System;
using System.Runtime.InteropServices;

using static System.Math;

using static MathGmp.Native.gmp_lib;

namespace MathGmp.Native;


public static unsafe partial class gmp_lib {

    partial class SafeHandle : Microsoft.Win32.SafeHandles.SafeHandleZeroOrMinusOneIsInvalid {

        protected override bool ReleaseHandle() {
            // Zero or minus one counts as invalid, so only a live library handle gets unloaded
            // here.
            NativeLibrary.Free( handle );
            return true;
        }
    }

    static class LibraryResolver {

		public static DllImportResolver Resolver;
	}

}
