using System.Runtime.InteropServices;

// Windows types that only unused imports name.
internal struct _SECURITY_ATTRIBUTES {}
internal struct _HIDP_PREPARSED_DATA {}
internal struct _HIDP_CAPS {}
internal struct _HIDP_VALUE_CAPS {}
internal struct _SP_DEVINFO_DATA {}
internal struct HWND__ {}
internal struct _iobuf {}
internal struct _COMMPROP {}
internal struct _COMSTAT {}
internal struct tagMSG {}
internal struct tm {}

// Windows types that the library fills or reads, in their real layout.
internal unsafe struct _GUID { public uint Data1; public ushort Data2, Data3; public fixed byte Data4[8]; }
internal struct _SP_DEVICE_INTERFACE_DATA { public uint cbSize; public _GUID InterfaceClassGuid; public uint Flags; public nuint Reserved; }
internal unsafe struct _SP_DEVICE_INTERFACE_DETAIL_DATA_A { public uint cbSize; public fixed sbyte DevicePath[1]; }
internal struct _HIDD_ATTRIBUTES { public uint Size; public ushort VendorID, ProductID, VersionNumber; }
internal unsafe struct _OVERLAPPED { public nuint Internal, InternalHigh; public uint Offset, OffsetHigh; public void* hEvent; }
internal struct _DCB {
	public uint DCBlength, BaudRate, Flags;
	public ushort wReserved, XonLim, XoffLim;
	public byte ByteSize, Parity, StopBits;
	public sbyte XonChar, XoffChar, ErrorChar, EofChar, EvtChar;
	public ushort wReserved1;
}
internal struct _COMMTIMEOUTS { public uint ReadIntervalTimeout, ReadTotalTimeoutMultiplier, ReadTotalTimeoutConstant, WriteTotalTimeoutMultiplier, WriteTotalTimeoutConstant; }

// The library's own blocks, read by offset.
[StructLayout(LayoutKind.Sequential, Size = 48)] internal struct BpData {}
[StructLayout(LayoutKind.Sequential, Size = 12)] internal struct NpData {}
[StructLayout(LayoutKind.Sequential, Size = 448)] internal struct ana_dat_param {}
[StructLayout(LayoutKind.Sequential, Size = 14)] internal struct str_usb_type {}
internal struct ThreadCtrl {}

namespace std {
	internal struct ParamMap {}
	internal struct ParamTree {}
	internal struct ParamTreeVal { internal struct _Node {} }
}
