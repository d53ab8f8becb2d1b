/*
 * Declares the shell32 SHGetFileInfo entry point, its SHFILEINFO output structure and three flag
 * values. With SHGFI_USEFILEATTRIBUTES the shell answers from the path string and the given
 * attributes, so the file need not exist.
 */
using System;
using System.Runtime.InteropServices;


namespace PrinoVex.Zip
{
	class Win32
	{
		public const uint FILE_ATTRIBUTE_NORMAL = 0x80;
		public const uint SHGFI_TYPENAME = 0x400;
		public const uint SHGFI_USEFILEATTRIBUTES = 0x10;

		[DllImport("shell32.dll", CharSet=CharSet.Auto)]
		public static extern IntPtr SHGetFileInfo(string pszPath,uint dwFileAttributes,ref SHFILEINFO psfi,uint cbSizeFileInfo,uint uFlags);
	
	}



	[StructLayout(LayoutKind.Sequential, CharSet=CharSet.Auto)] 
public struct SHFILEINFO  
{    
	public IntPtr hIcon;
	public int iIcon;   
	public uint dwAttributes;   
	[MarshalAs(UnmanagedType.ByValTStr, SizeConst=260)]                 
	public string szDisplayName;   
	[MarshalAs(UnmanagedType.ByValTStr, SizeConst=80)]  
	public string szTypeName; 
}; 
}
