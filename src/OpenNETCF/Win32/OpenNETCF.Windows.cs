using System;
using System.Runtime.InteropServices;
using dalreNor.Core;

namespace OpenNETCF.Win32
{
	/// <summary>
	/// Provides static versions of the Win32 API Window management functions
	/// </summary>
	public class Windows
	{
		#region P/Invokes

		#region Wrappers

		/// <summary>
		/// Desktop Windows exports FindWindowW from user32.dll; Windows CE exports it from
		/// coredll.dll.
		/// </summary>
		[DllImport("user32.dll", EntryPoint="FindWindowW", SetLastError=true, CharSet=CharSet.Unicode)]                
		static extern IntPtr PC_FindWindowCE(string lpClassName, string lpWindowName);

		[DllImport("coredll.dll", EntryPoint="FindWindowW", SetLastError=true, CharSet=CharSet.Unicode)]                
		static extern IntPtr PPC_FindWindowCE(string lpClassName, string lpWindowName);

		#endregion

		#endregion

		#region Constructor/Destructor

		/// <summary>
		/// Only static members; the private constructor stops instances.
		/// </summary>
		private Windows() {}

		#endregion

		#region Helper Functions

		/// <summary>
		/// Finds a top-level window by its class name and windows text
		/// </summary>
		/// <param name="lpClassName">The Windows Class</param>
		/// <param name="lpWindowName">The Windows Text</param>
		/// <returns>Returns the window handle or IntPtr.Zero if there is no match</returns>
		/// <remarks>OS version dependent. Wraps user32!FindWindow or coredll!FindWindow, as needed</remarks>
		public static IntPtr FindWindow(string lpClassName, string lpWindowName)
		{
			IntPtr rc = IntPtr.Zero;
			rc = FindWindowCE(lpClassName, lpWindowName);
			return rc;
		}

		private static IntPtr FindWindowCE(string lpClassName, string lpWindowName)
        {
			// call the library for the running platform
			if(Global.RunningDevice == "PC" )
                return PC_FindWindowCE(lpClassName, lpWindowName);
			else
				return PPC_FindWindowCE( lpClassName, lpWindowName);
		}

		#endregion
    }
}
