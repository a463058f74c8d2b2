/*
 * Declares, for COM interop, the Windows Script Host shortcut interface with just FullName,
 * Description, TargetPath and Save, which MakeDesktopShortcutCommand uses to write a desktop .lnk
 * file.
 */
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace IWshRuntimeLibrary
{
    /// <summary>
    /// TypeIdentifier together with the Guid makes this local declaration equivalent to the
    /// type-library interface, so the object returned by WshShell.CreateShortcut can be cast to it.
    /// </summary>
    [TypeIdentifier]
    [Guid("F935DC23-1CF0-11D0-ADB9-00C04FD58A0B")]
    [DefaultMember("FullName")]
    [ComImport]
    public interface IWshShortcut
    {
        [DispId(0)]
        string FullName { [return: MarshalAs(UnmanagedType.BStr)] [MethodImpl(MethodImplOptions.InternalCall)] [DispId(0)] get; }

        // Each _VtblGap<n>_<count> holds <count> slots of members not declared here (Arguments;
        // Hotkey, IconLocation, RelativePath; WindowStyle, WorkingDirectory, Load), so that the
        // declared ones keep their places.
        void _VtblGap1_2();

        [DispId(1001)]
        string Description { [return: MarshalAs(UnmanagedType.BStr)]
            [MethodImpl(MethodImplOptions.InternalCall)]
            [DispId(1001)]
            get;
            [MethodImpl(MethodImplOptions.InternalCall)]
            [DispId(1001)]
            [param: In, MarshalAs(UnmanagedType.BStr)] set; }

        void _VtblGap2_5();

        [DispId(1005)]
        string TargetPath { [return: MarshalAs(UnmanagedType.BStr)] [MethodImpl(MethodImplOptions.InternalCall)] [DispId(1005)] get; [param: In, MarshalAs(UnmanagedType.BStr)] [MethodImpl(MethodImplOptions.InternalCall)] [DispId(1005)] set; }

        void _VtblGap3_5();

        /// <summary>
        /// The property setters only change the object in memory; nothing is written to disk until
        /// Save is called.
        /// </summary>
        [MethodImpl(MethodImplOptions.InternalCall)]
        [DispId(2001)]
        void Save();
    }
}
