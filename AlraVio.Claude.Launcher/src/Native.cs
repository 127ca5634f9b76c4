/*
 * Win32 MessageBoxW import taking Unicode text and caption strings.
 */
using System.Runtime.InteropServices;

internal static class Native
{
    [DllImport("user32.dll",EntryPoint="MessageBoxW",CharSet=CharSet.Unicode)]
    internal static extern int MessageBox(nint owner,string text,string caption,uint type);
}
