using System;
using System.Runtime.InteropServices;
namespace App.Downloads{
/// <summary>
/// The DirectComposition interfaces WebViewHost calls, in vtable order up to the last method it uses.
/// </summary>
[ComImport,Guid("C37EA93A-E7AA-450D-B16F-9746CB0407F3"),InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
interface ICompositionDevice{
 void Commit();
 void WaitForCommitCompletion();
 void GetFrameStatistics(IntPtr statistics);
 void CreateTargetForHwnd(IntPtr hwnd,[MarshalAs(UnmanagedType.Bool)]bool topmost,out ICompositionTarget target);
 void CreateVisual(out ICompositionVisual visual);
}
[ComImport,Guid("EACDD04C-117E-4E17-88F4-D1B12B0E3D89"),InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
interface ICompositionTarget{
 void SetRoot(ICompositionVisual visual);
}
[ComImport,Guid("4D93059D-097B-4651-9A60-F0F25116E2F3"),InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
interface ICompositionVisual{}
}
