using System;
using System.Runtime.InteropServices;

// Summary:
//		Contains the Winamp specific declarations
// 
namespace WinAmpSDK
{
	/// <summary>
	/// Sequential by default, so field order here fixes the native layout.
	/// </summary>
	public struct YV12_PLANE
	{
		/* data, width, height are in (possibly chroma sub-sampled) plane dimensions.
		 * pitch is in bytes and represents the byte distance between vertically
		 * adjacent pixels.  pitch can (and often will) be negative.
		 */		
		Byte baseAddr;
		Int64 rowBytes;
	}

	public struct _prefsDlgRec
	{
		IntPtr hInst;			// the dll instance where the dialog resource is.
		Int32 dlgID;				// resource id of the dialog box.
		/// <summary>
		/// A delegate field is marshaled as a stdcall function pointer, and native code may call it
		/// only while the delegate is still referenced.
		/// </summary>
		proc dlgProc;				// the dialog's window procedure.
		[MarshalAs(UnmanagedType.LPStr)]	// name to be displayed as the item name.
	    String name;			// name of the item.
		Int32 where;				// where to put it.
		Int32 _id;					// id of the preferences item (dynamically allocated id - do not change)
		/// <summary>
		/// A raw pointer, so the records form a native linked list that the marshaler does not
		/// follow.
		/// </summary>
		IntPtr next;				// pointer to the next prefs structure, if any.

		[UnmanagedFunctionPointer( CallingConvention.StdCall)]
		delegate void proc();
	}

	public struct basicFileInfoStruct
	{
		[MarshalAs(UnmanagedType.LPStr )]	// pass in the filename here!
	    string filename;

	    // these will be filled
		Int32 quickCheck; // if you set this to 1, the call is made quick (possibly not accurate)
		/// <summary>
		/// -1 when the length is unknown.
		/// </summary>
		Int32 length;  // in secs (-1 if unknown)

		[MarshalAs(UnmanagedType.LPStr ) ]

	    string title; // title is filled out. 
		/// <summary>
		/// The size of the title buffer.
		/// </summary>
		Int32 titlelen;
}

	public struct convertConfigStruct
	{
		IntPtr hwndParent;
		Int32 format;				// supported formats from IN_VER
		IntPtr hwndConfig;			// store your dialog handle here.
		/// <summary>
		/// Eight Int32s embedded inline, which adds 32 bytes to the struct.
		/// </summary>
		[MarshalAs(UnmanagedType.ByValArray, SizeConst = 8 )]
	    Int32[] extra_data;
	}


	public struct convertFileStruct
	{

		[MarshalAs(UnmanagedType.LPStr )]
	    String sourcefile;
		[MarshalAs(UnmanagedType.LPStr ) ]
	    String destfile;
		[MarshalAs(UnmanagedType.ByValArray, SizeConst = 8 ) ]
	    Int32[] destformat;
		IntPtr callbackhwnd;
		[MarshalAs(UnmanagedType.LPStr ) ]
	    String error;
		Int32 bytes_done;
		Int32 bytes_total;
		Int32 bytes_out;
		Int32 killswitch;
		/// <summary>
		/// 64 Int32s inline, which adds 256 bytes.
		/// </summary>
		[ MarshalAs (UnmanagedType.ByValArray, SizeConst=64 ) ]
		Int32[] extra_data;
	}

	public struct convertSetPriority
	{
	    IntPtr cfs;				// pointer to the convertFileStruct.
		Int32 priority;
	}

	public struct embedWindowState
	{
		IntPtr me;
		Int32 flags;
		/// <summary>
		/// Embedded by value as four Int32s.
		/// </summary>
		Win32.RECT r;
		[ MarshalAs( UnmanagedType.ByValArray, SizeConst = 64 ) ]
		Int32[] extra_data;
	}

	public struct extendedFileInfoStruct
	{
		[MarshalAs( UnmanagedType.LPStr  )]
	    string filename; // pass in the filename here!

		[MarshalAs( UnmanagedType.LPStr  ) ]	    // pass in a metadata type here 
	    string metadata;

		[MarshalAs( UnmanagedType.LPStr  ) ]		// will be filled with up to retlen characters of the result, NULL terminated.
	    string ret;
		Int32 retlen;											// should be 0 if unsupported by the input plugin!
	}

	public struct infoBoxParam
	{
		IntPtr parent;

		[MarshalAs(UnmanagedType.LPStr ) ]
		// pass in the filename here!!

		string filename;
	};

	public struct waHookTitleStruct
	{
		[MarshalAs(UnmanagedType.LPStr ) ]
		// pass in the filename here, may be null if you just want the currently playing title
	    string filename;

		[MarshalAs(UnmanagedType.LPStr ) ]
		// pass in the current title here
	    string title;
		Int32 length;        // not used
		Int32 force_useformatting;
	}

	public struct waSetPlColorsStruct
	{
		Int32 numElems;
		/// <summary>
		/// Marshaled as a pointer to the array. numElems is kept separately, and nothing here sets
		/// it from the array's length.
		/// </summary>
		[MarshalAs(UnmanagedType.LPArray) ]
	    Int32[] elems; // array of int values
		IntPtr bitmap;
	}
}
