/*
 * Declares constants, enums and structs shared by several namespaces, and holds no logic. The
 * structs marked Pack = 1 fix exact byte layouts with no padding, so each field sits at a known
 * offset when the struct is marshaled to or from raw bytes. RMChunk lays out BTChunk's two fields,
 * then two chunk fields, then the same fields as TCPCrypto in the same order. The other structs
 * and enums mirror shapes and values used with Windows APIs.
 */
using System;
using System.Runtime.InteropServices;

namespace AppSupport
{
/// <summary>
/// Each member is named after its own value, so a name and its number must change together. Casting
/// an int to this enum yields any value, not only the listed ones.
/// </summary>
internal enum RelativeCode
	{
		Minus21 = -21,
		Minus20 = -20,
		Minus16 = -16,
		Minus12 = -12,
		Minus8 = -8,
		Minus6 = -6,
		Minus4 = -4,
		Zero = 0,
		Four = 4,
		Eight = 8,
	}
	/// <summary>
	/// Holds the same 47 names and values as VirtualKeys, only in a different order, so an edit to
	/// one must be made in both. The values follow Windows virtual-key numbering; for example, F1
	/// to F16 run contiguously from 112 to 127, so Fn is 111 + n.
	/// </summary>
	internal static class VirtualKeysAlt
	{
		public const byte ShiftKey = 16;
		public const byte ControlKey = 17;
		public const byte AltKey = 18;
		/// <summary>
		/// 160 is the left-side Shift code, distinct from the generic ShiftKey 16, which stands for
		/// either Shift key.
		/// </summary>
		public const byte LeftShiftKey = 160;
		public const byte BackKey = 8;
		public const byte TabKey = 9;
		public const byte ReturnKey = 13;
		public const byte PauseKey = 19;
		public const byte EscapeKey = 27;
		public const byte SpaceKey = 32;
		public const byte PageUpKey = 33;
		public const byte PageDownKey = 34;
		public const byte EndKey = 35;
		public const byte HomeKey = 36;
		public const byte LeftKey = 37;
		public const byte UpKey = 38;
		public const byte RightKey = 39;
		public const byte DownKey = 40;
		public const byte SelectKey = 41;
		public const byte PrintKey = 42;
		public const byte InsertKey = 45;
		public const byte DeleteKey = 46;
		public const byte LeftWinKey = 91;
		public const byte RightWinKey = 92;
		public const byte F1Key = 112;
		public const byte F2Key = 113;
		public const byte F3Key = 114;
		public const byte F4Key = 115;
		public const byte F5Key = 116;
		public const byte F6Key = 117;
		public const byte F7Key = 118;
		public const byte F8Key = 119;
		public const byte F9Key = 120;
		public const byte F10Key = 121;
		public const byte F11Key = 122;
		public const byte F12Key = 123;
		public const byte F13Key = 124;
		public const byte F14Key = 125;
		public const byte F15Key = 126;
		public const byte F16Key = 127;
		public const byte VolumeMuteKey = 173;
		public const byte VolumeDownKey = 174;
		public const byte VolumeUpKey = 175;
		public const byte NextTrackKey = 176;
		public const byte PreviousTrackKey = 177;
		public const byte StopKey = 178;
		public const byte PlayPauseKey = 179;
	}
	internal static class VirtualKeys
	{
		public const byte ShiftKey = 16;
		public const byte ControlKey = 17;
		public const byte AltKey = 18;
		public const byte ReturnKey = 13;
		public const byte BackKey = 8;
		public const byte TabKey = 9;
		public const byte PauseKey = 19;
		public const byte EscapeKey = 27;
		public const byte SpaceKey = 32;
		public const byte PageUpKey = 33;
		public const byte PageDownKey = 34;
		public const byte EndKey = 35;
		public const byte HomeKey = 36;
		public const byte LeftKey = 37;
		public const byte UpKey = 38;
		public const byte RightKey = 39;
		public const byte DownKey = 40;
		public const byte SelectKey = 41;
		public const byte PrintKey = 42;
		public const byte InsertKey = 45;
		public const byte DeleteKey = 46;
		public const byte LeftWinKey = 91;
		public const byte RightWinKey = 92;
		public const byte F1Key = 112;
		public const byte F2Key = 113;
		public const byte F3Key = 114;
		public const byte F4Key = 115;
		public const byte F5Key = 116;
		public const byte F6Key = 117;
		public const byte F7Key = 118;
		public const byte F8Key = 119;
		public const byte F9Key = 120;
		public const byte F10Key = 121;
		public const byte F11Key = 122;
		public const byte F12Key = 123;
		public const byte F13Key = 124;
		public const byte F14Key = 125;
		public const byte F15Key = 126;
		public const byte F16Key = 127;
		public const byte LeftShiftKey = 160;
		public const byte VolumeUpKey = 175;
		public const byte VolumeDownKey = 174;
		public const byte VolumeMuteKey = 173;
		public const byte NextTrackKey = 176;
		public const byte PreviousTrackKey = 177;
		public const byte StopKey = 178;
		public const byte PlayPauseKey = 179;
	}
}
namespace DalraRel.Network
{
	/// <summary>
	/// Pack = 1 makes this 5 bytes with ver at offset 1; default packing would put ver at offset 4
	/// and make it 8 bytes.
	/// </summary>
	[StructLayout(LayoutKind.Sequential, Pack = 1)]
	public struct BTChunk
		{
				public byte head;
				public float ver;
		}
	/// <summary>
	/// 25 bytes: timestamp at 0 to 7, the two reserved ints at 8 to 15, key at 16 and main_key at
	/// 17 to 24. The private reserved fields exist only to hold key's offset.
	/// </summary>
	[StructLayout(LayoutKind.Sequential, Pack = 1)]
	public struct TCPCrypto
		{
				public double timestamp;
				private int reserved0;
				private int reserved1;
				public byte key;
				/// <summary>
				/// ByValArray with SizeConst 8 stores eight bytes inline in the struct rather than
				/// a pointer to an array.
				/// </summary>
				[MarshalAs(UnmanagedType.ByValArray, SizeConst = 8)]
				public byte[] main_key;
		}
	/// <summary>
	/// 38 bytes: head at 0, ver at 1, chunk_id at 5, chunk_interval at 9, then a 25-byte block
	/// matching TCPCrypto from offset 13, so timestamp is at 13 and main_key at 30.
	/// </summary>
	[StructLayout(LayoutKind.Sequential, Pack = 1)]
	public struct RMChunk
		{
				public byte head;
				public float ver;
				public int chunk_id;
				public float chunk_interval;
				public double timestamp;
				private int reserved0;
				private int reserved1;
				public byte key;
				[MarshalAs(UnmanagedType.ByValArray, SizeConst = 8)]
				public byte[] main_key;
		}
	/// <summary>
	/// Has no StructLayout attribute, so it is not tied to a byte layout. A default instance has a
	/// null decodedBytes and a timestamp of 0.
	/// </summary>
	public struct ReturnResult
	{
		public byte[] decodedBytes;
		public double timestamp;
	}
}
namespace DalraRel.Utilities
{
	/// <summary>
	/// Values are separate bits and combine with a bitwise OR, for example 1 | 4 = 5.
	/// </summary>
	[Flags]
	public enum SLGP_FLAGS
	{
		SLGP_SHORTPATH = 1,
		SLGP_UNCPRIORITY = 2,
		SLGP_RAWPATH = 4
	}
	public struct PROCESS_INFORMATION
	{
		public IntPtr hProcess;
		public IntPtr hThread;
		public int dwProcessId;
		public int dwThreadId;
	}
	/// <summary>
	/// Values are explicit because only two of the native sequence are declared, and a value passed
	/// to native code must match its number.
	/// </summary>
	public enum WTS_INFO_CLASS
	{
		WTSUserName = 5,
		WTSDomainName = 7
	}
}
namespace DalraRel
{
	public static class AppConstants
	{
		/// <summary>
		/// A public const is copied into callers at compile time, so changing it requires
		/// rebuilding every assembly that uses it.
		/// </summary>
		public const int PROTOCOL_VERSION = 525;
		public const string APP_NAME = "DalraRel";
		public const string HELP_LINK = "https://www.vendor.example/faq.php";
		public const string MORE_INFO_URL = "https://www.vendor.example";
		public const string UPDATE_URL = "https://www.vendor.example/autoupdater/AutoUpdater.NET_AppCast_RM.xml";
		public const string HELP_FAQ_URL = "https://www.vendor.example/faq.php";
		public const string DOWNLOAD_APP_URL = "https://www.vendor.example/downloads";
		public const float MAX_DURATION = 0.35f;
		public const int MODIFIER_KEY_ALT = 0;
		public const int MODIFIER_KEY_CTRL = 1;
		public const int MODIFIER_KEY_SHIFT = 2;
		public const int MODIFIER_KEY_WIN = 3;
		public const double MODIFIER_KEY_TIMER_TIMEOUT = 10000.0;
	}
	/// <summary>
	/// GetCursorInfo requires cbSize to be set to this struct's size before the call: 24 bytes in a
	/// 64-bit process and 20 in a 32-bit one.
	/// </summary>
	public struct CURSORINFO
	{
		public int cbSize;
		public int flags;
		public IntPtr hCursor;
		public POINT ptScreenPos;
	}
	public static class CursorConstants
	{
		/// <summary>
		/// Test it as a bit of CURSORINFO.flags: (flags &amp; 1) != 0.
		/// </summary>
		public const int CURSOR_SHOWING = 1;
	}
	public enum MouseButton
	{
		LeftButton = 1,
		MidButton = 2,
		RightButton = 3
	}
	public struct POINT
	{
		public int x;
		public int y;
	}
}
namespace DalraRel.Dock
{
	/// <summary>
	/// 15 bytes: desc at 0 to 2, version at 3, count at 7 and dataLength at 11.
	/// </summary>
	[StructLayout(LayoutKind.Sequential, Pack = 1)]
	public struct CHUNK_HEADER
		{
				[MarshalAs(UnmanagedType.ByValArray, SizeConst = 3)]
				public byte[] desc;
				public float version;
				public int count;
				public int dataLength;
		}
	/// <summary>
	/// 653 bytes: desc at 0, version at 3, osType at 7, appName at 8 to 135, appPath at 136 to 647,
	/// appStatus at 648 and icoLength at 649 to 652.
	/// </summary>
	[StructLayout(LayoutKind.Sequential, Pack = 1)]
	public struct DOCK_ITEM
		{
				[MarshalAs(UnmanagedType.ByValArray, SizeConst = 3)]
				public byte[] desc;
				public float version;
				public byte osType;
				[MarshalAs(UnmanagedType.ByValArray, SizeConst = 128)]
				public byte[] appName;
				[MarshalAs(UnmanagedType.ByValArray, SizeConst = 512)]
				public byte[] appPath;
				/// <summary>
				/// I1 marshals the bool as one byte; the default four-byte bool would shift
				/// icoLength to offset 652.
				/// </summary>
				[MarshalAs(UnmanagedType.I1)]
				public bool appStatus;
				public int icoLength;
		}
	/// <summary>
	/// Each option is a separate bit, so options combine with a bitwise OR, and None (0) means no
	/// options are set.
	/// </summary>
	[Flags]
	public enum ThumbnailOptions
	{
		None = 0,
		BiggerSizeOk = 1,
		InMemoryOnly = 2,
		IconOnly = 4,
		ThumbnailOnly = 8,
		InCacheOnly = 16
	}
	public struct UserAssistKey
	{
		public string key;
		public int index;
	}
}
