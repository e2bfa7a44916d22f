using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;

namespace Brinevan {
  // Started by the launcher's RendererProbe with the path of the client's dxvk_d3d9.dll. Prints
  // "SUPPORTED\t<adapter>" and exits 0 when Direct3D 9 through that library reports an adapter;
  // anything else means no support. The game and its DXVK library are 32-bit, and so is this.
  internal static class RendererProbeProgram {
    const uint D3D_SDK_VERSION = 32, LOAD_WITH_ALTERED_SEARCH_PATH = 0x8;
    // D3DADAPTER_IDENTIFIER9 is 1104 bytes; its Description (512 ANSI chars) follows Driver.
    const int IdentifierSize = 1104, DescriptionOffset = 512;

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)] static extern IntPtr LoadLibraryEx(string path, IntPtr file, uint flags);
    [DllImport("kernel32.dll", CharSet = CharSet.Ansi, SetLastError = true)] static extern IntPtr GetProcAddress(IntPtr module, string name);

    [UnmanagedFunctionPointer(CallingConvention.StdCall)] delegate IntPtr Direct3DCreate9(uint version);
    [UnmanagedFunctionPointer(CallingConvention.StdCall)] delegate uint Release(IntPtr self);
    [UnmanagedFunctionPointer(CallingConvention.StdCall)] delegate uint GetAdapterCount(IntPtr self);
    [UnmanagedFunctionPointer(CallingConvention.StdCall)] delegate int GetAdapterIdentifier(IntPtr self, uint adapter, uint flags, IntPtr identifier);

    static int Main(string[] args) {
      try {
        if (args.Length != 1) return 2;
        IntPtr module = LoadLibraryEx(Path.GetFullPath(args[0]), IntPtr.Zero, LOAD_WITH_ALTERED_SEARCH_PATH);
        if (module == IntPtr.Zero) return 3;
        IntPtr create = GetProcAddress(module, "Direct3DCreate9");
        if (create == IntPtr.Zero) return 4;
        IntPtr d3d = Marshal.GetDelegateForFunctionPointer<Direct3DCreate9>(create)(D3D_SDK_VERSION);
        if (d3d == IntPtr.Zero) return 5;
        IntPtr identifier = Marshal.AllocHGlobal(IdentifierSize);
        try {
          // IDirect3D9 vtable: 0-2 IUnknown, 3 RegisterSoftwareDevice, 4 GetAdapterCount,
          // 5 GetAdapterIdentifier.
          IntPtr table = Marshal.ReadIntPtr(d3d);
          if (Method<GetAdapterCount>(table, 4)(d3d) == 0) return 6;
          if (Method<GetAdapterIdentifier>(table, 5)(d3d, 0, 0, identifier) < 0) return 7;
          string adapter = Marshal.PtrToStringAnsi(identifier + DescriptionOffset) ?? "";
          using (StreamWriter output = new StreamWriter(Console.OpenStandardOutput(), new UTF8Encoding(false)))
            output.WriteLine("SUPPORTED\t" + adapter.Trim());
          return 0;
        } finally {
          Marshal.FreeHGlobal(identifier);
          Method<Release>(Marshal.ReadIntPtr(d3d), 2)(d3d);
        }
      } catch (Exception error) {
        Console.Error.WriteLine(error.GetType().FullName + " HResult=0x" + error.HResult.ToString("X8"));
        return 1;
      }
    }

    static T Method<T>(IntPtr table, int slot) {
      return Marshal.GetDelegateForFunctionPointer<T>(Marshal.ReadIntPtr(table, slot * IntPtr.Size));
    }
  }
}
