/*
 * The class declares Win32, HID, SetupAPI and C runtime imports and builds a flat, static-state
 * API on them. Occ_* entry points record settings such as connect mode, COM port, debug mode,
 * abort flag and occMode in shared statics. Their start calls run only while ThreadCtrl_GetStatus
 * reports a value of zero or below, and they first zero downloadSize, downloadCount and
 * progressPercent, which setDownloadCnt later turns into a clamped percentage. Record access reads
 * and writes fixed byte offsets in the BpData, NpData and analysis parameter blocks. The Uss_*
 * layer sends commands in chunks of up to 7 bytes over HID or COM, with an XOR check byte and up
 * to three attempts.
 */
using System;
using System.Runtime.InteropServices;

internal unsafe partial class Module {
	/// <summary>
	/// kernel32, hid, setupapi and user32 imports keep the default Winapi convention, while every
	/// msvcrt import states Cdecl because the C runtime entry points use it and the caller must
	/// clean the stack.
	/// </summary>
	[DllImport("kernel32.dll")]
	public static extern void* CreateEventA(_SECURITY_ATTRIBUTES* lpEventAttributes, int bManualReset, int bInitialState, sbyte* lpName);
	
	[DllImport("hid.dll")]
	public static extern int HidP_GetCaps(_HIDP_PREPARSED_DATA* PreparsedData, _HIDP_CAPS* Capabilities);
	
	[DllImport("hid.dll")]
	public static extern int HidP_GetSpecificValueCaps(int ReportType, ushort UsagePage, ushort LinkCollection, ushort Usage, _HIDP_VALUE_CAPS* ValueCaps, ushort* ValueCapsLength, _HIDP_PREPARSED_DATA* PreparsedData);
	
	[DllImport("hid.dll")]
	public static extern byte HidD_GetPreparsedData(void* HidDeviceObject, _HIDP_PREPARSED_DATA** PreparsedData);
	
	[DllImport("hid.dll")]
	public static extern byte HidD_GetAttributes(void* HidDeviceObject, _HIDD_ATTRIBUTES* Attributes);
	
	[DllImport("hid.dll")]
	public static extern byte HidD_SetFeature(void* HidDeviceObject, void* ReportBuffer, uint ReportBufferLength);
	
	[DllImport("kernel32.dll")]
	public static extern int GetOverlappedResult(void* hFile, _OVERLAPPED* lpOverlapped, uint* lpNumberOfBytesTransferred, int bWait);
	
	[DllImport("kernel32.dll")]
	public static extern int CancelIo(void* hFile);
	
	[DllImport("kernel32.dll")]
	public static extern uint WaitForSingleObject(void* hHandle, uint dwMilliseconds);
	
	[DllImport("kernel32.dll")]
	public static extern int ResetEvent(void* hEvent);
	
	[DllImport("setupapi.dll")]
	public static extern int SetupDiGetDeviceInterfaceDetailA(void* DeviceInfoSet, _SP_DEVICE_INTERFACE_DATA* DeviceInterfaceData, _SP_DEVICE_INTERFACE_DETAIL_DATA_A* DeviceInterfaceDetailData, uint DeviceInterfaceDetailDataSize, uint* RequiredSize, _SP_DEVINFO_DATA* DeviceInfoData);
	
	[DllImport("setupapi.dll")]
	public static extern int SetupDiDestroyDeviceInfoList(void* DeviceInfoSet);
	
	[DllImport("setupapi.dll")]
	public static extern int SetupDiEnumDeviceInterfaces(void* DeviceInfoSet, _SP_DEVINFO_DATA* DeviceInfoData, _GUID* InterfaceClassGuid, uint MemberIndex, _SP_DEVICE_INTERFACE_DATA* DeviceInterfaceData);

	[DllImport("setupapi.dll")]
	public static extern void* SetupDiGetClassDevsA(_GUID* ClassGuid, sbyte* Enumerator, HWND__* hwndParent, uint Flags);

	[DllImport("hid.dll")]
	public static extern void HidD_GetHidGuid(_GUID* HidGuid);

	[DllImport("kernel32.dll")]
	public static extern sbyte* lstrcpyA(sbyte* buffer, sbyte* dat);

	[DllImport("msvcrt.dll", CallingConvention = CallingConvention.Cdecl)]
	public static extern int atoi(sbyte* str);
	
	[DllImport("msvcrt.dll", CallingConvention = CallingConvention.Cdecl)]
	public static extern int close(int fileHandle);
	
	[DllImport("msvcrt.dll", CallingConvention = CallingConvention.Cdecl)]
	public static extern int _filelength(int fileHandle);
	
	[DllImport("msvcrt.dll", CallingConvention = CallingConvention.Cdecl)]
	public static extern uint fread(void* DstBuf, uint ElementSize, uint Count, _iobuf* file);
	
	[DllImport("msvcrt.dll", CallingConvention = CallingConvention.Cdecl)]
	public static extern int remove(sbyte* fileName);

	[DllImport("msvcrt.dll", CallingConvention = CallingConvention.Cdecl)]
	public static extern sbyte* strncpy(sbyte* Dest, sbyte* Source, uint Count);
	
	[DllImport("msvcrt.dll", CallingConvention = CallingConvention.Cdecl)]
	public static extern uint strlen(sbyte* Str);

	[DllImport("kernel32.dll")]
	public static extern void Sleep(uint dwMilliseconds);

	[DllImport("kernel32.dll")]
	public static extern uint GetTickCount();

	[DllImport("kernel32.dll")]
	public static extern uint GetLastError();

	[DllImport("kernel32.dll")]
	public static extern int GetCommProperties(void* hFile, _COMMPROP* lpCommProp);
	
	[DllImport("kernel32.dll")]
	public static extern void* CreateFileA(sbyte* lpFileName, uint dwDesiredAccess, uint dwShareMode, _SECURITY_ATTRIBUTES* lpSecurityAttributes, uint dwCreationDisposition, uint dwFlagsAndAttributes, void* hTemplateFile);

	[DllImport("kernel32.dll")]
	public static extern int SetCommTimeouts(void* hFile, _COMMTIMEOUTS* lpCommTimeouts);
	
	[DllImport("kernel32.dll")]
	public static extern int PurgeComm(void* hFile, uint dwFlags);
	
	[DllImport("kernel32.dll")]
	public static extern int ReadFile(void* hFile, void* lpBuffer, uint nNumberOfBytesToRead, uint* lpNumberOfBytesRead, _OVERLAPPED* lpOverlapped);
	
	[DllImport("kernel32.dll")]
	public static extern int ClearCommError(void* hFile, uint* lpErrors, _COMSTAT* lpStat);
	
	[DllImport("kernel32.dll")]
	public static extern int lstrlenA(sbyte* lpString);
	
	[DllImport("kernel32.dll")]
	public static extern int WriteFile(void* hFile, void* lpBuffer, uint nNumberOfBytesToWrite, uint* lpNumberOfBytesWritten, _OVERLAPPED* lpOverlapped);
	
	[DllImport("kernel32.dll")]
	public static extern int EscapeCommFunction(void* hFile, uint dwFunc);
	
	[DllImport("kernel32.dll")]
	public static extern int SetCommState(void* hFile, _DCB* lpDCB);
	
	[DllImport("kernel32.dll")]
	public static extern int SetCommMask(void* hFile, uint dwEvtMask);
	
	[DllImport("kernel32.dll")]
	public static extern int GetCommState(void* hFile, _DCB* lpDCB);
	
	[DllImport("user32.dll")]
	public static extern int DispatchMessageA(tagMSG* lpmsg);
	
	[DllImport("user32.dll")]
	public static extern int TranslateMessage(tagMSG* lpMsg);
	
	[DllImport("user32.dll")]
	public static extern int PeekMessageA(tagMSG* lpMsg, HWND__* hWnd, uint wMsgFilterMin, uint wMsgFilterMax, uint wRemoveMsg);
	
	[DllImport("msvcrt.dll", CallingConvention = CallingConvention.Cdecl)]
	public static extern int fseek(_iobuf* file, int Offset, int Origin);
	
	[DllImport("msvcrt.dll", CallingConvention = CallingConvention.Cdecl)]
	public static extern uint fwrite(void* pDataVoid, uint Size, uint Count, _iobuf* file);
	
	[DllImport("msvcrt.dll", CallingConvention = CallingConvention.Cdecl)]
	public static extern int fclose(_iobuf* file);
	
	[DllImport("msvcrt.dll", CallingConvention = CallingConvention.Cdecl)]
	public static extern _iobuf* fopen(sbyte* Filename, sbyte* Mode);

	[DllImport("kernel32.dll")]
	public static extern int CloseHandle(void* hObject);
	
	[DllImport("msvcrt.dll", CallingConvention = CallingConvention.Cdecl)]
	public static extern void free(void* mem);
	
	[DllImport("msvcrt.dll", CallingConvention = CallingConvention.Cdecl)]
	public static extern int strcmp(sbyte* Str1, sbyte* Str2);
	
	[DllImport("msvcrt.dll", CallingConvention = CallingConvention.Cdecl)]
	public static extern int strncmp(sbyte* Str1, sbyte* Str2, uint MaxCount);
	
	/// <summary>
	/// The @ only lets the keyword serve as a C# name, so the imported entry point is new; blocks
	/// from it are released with delete, as NpData_Destruct and DataAnalyzeEnd do.
	/// </summary>
	[DllImport("msvcrt.dll", CallingConvention = CallingConvention.Cdecl)]
	public extern static void*			@new(uint size);
	
	[DllImport("msvcrt.dll", CallingConvention = CallingConvention.Cdecl)]
	public extern static void				delete(void* ptr);
	
	[DllImport("msvcrt.dll", CallingConvention = CallingConvention.Cdecl)]
	public static extern tm* _localtime64 (long* Time);
	
	[DllImport("msvcrt.dll", CallingConvention = CallingConvention.Cdecl)]
	public static extern long _time64 (long* Time);
	
	[DllImport("msvcrt.dll", CallingConvention = CallingConvention.Cdecl)]
	public static extern long _mktime64 (tm* timeptr);
	
	[DllImport("kernel32.dll")]
	public static extern int GetVolumeInformationA(sbyte* lpRootPathName, sbyte* lpVolumeNameBuffer, uint nVolumeNameSize, uint* lpVolumeSerialNumber, uint* lpMaximumComponentLength, uint* lpFileSystemFlags, sbyte* lpFileSystemNameBuffer, uint nFileSystemNameSize);
	
	[DllImport("kernel32.dll")]
	public static extern uint GetLogicalDriveStringsA(uint nBufferLength, sbyte* lpBuffer);
	
	[DllImport("setupapi.dll")]
	public static extern int SetupDiGetDeviceRegistryPropertyA(void* DeviceInfoSet, _SP_DEVINFO_DATA* DeviceInfoData, uint Property, uint* PropertyRegDataType, byte* PropertyBuffer, uint PropertyBufferSize, uint* RequiredSize);
	
	[DllImport("setupapi.dll")]
	public static extern int SetupDiEnumDeviceInfo(void* DeviceInfoSet, uint MemberIndex, _SP_DEVINFO_DATA* DeviceInfoData);

	/// <summary>
	/// Records are 60 bytes apart: the index goes to offset 20 and the current record address to
	/// offset 4, computed from the base held at offset 0. With base 0x1000 and no = 2, offset 4
	/// becomes 0x1000 + 120 = 0x1078. No bounds check is made against the record count.
	/// </summary>
	public static void BpData_SetCurrent(BpData* data, int no) {
		*(int*)((byte*)data + 20) = no;
		*(int*)((byte*)data + 4) = no * 60 + *(int*)data;
	}

	/// <summary>
	/// Reads the 32-bit record address at offset 4, so BpData_SetCurrent must run first; Text1
	/// starts 25 bytes into the record.
	/// </summary>
	public static sbyte* BpData_GetCurrentText1(BpData* data) {
		return (sbyte*)(*(int*)((byte*)data + 4) + 25);
	}

	/// <summary>
	/// Text2 starts at byte 36 of the record, so Text1 has at most 11 bytes before Text2 begins.
	/// </summary>
	public static sbyte* BpData_GetCurrentText2(BpData* data) {
		return (sbyte*)(*(int*)((byte*)data + 4) + 36);
	}

	/// <summary>
	/// These wrappers pass back the instrument routine's return code unchanged.
	/// </summary>
	public static int com_DataDownLoad() {
		return Com_DownloadInstType1();
	}

	public static int com_InfoDownLoad() {
		return Com_DownloadInstType2();
	}

	public static int com_InfoUpLoad() {
		return Com_UploadInstType1();
	}

	/// <summary>
	/// Clearing comHandle after closing makes a second call a no-op.
	/// </summary>
	public static void com_Close() {
		if (comHandle != null) {
			CloseHandle(comHandle);
			comHandle = null;
		}
	}

	public static void com_CommPurge() {
		if (comHandle != null) {
			// 15 combines the four purge flags (1 | 2 | 4 | 8): abort pending writes and reads and
			// clear both the output and input buffers.
			PurgeComm(comHandle, 15u);
		}
	}

	public static int ComInfoDownLoad() {
		return com_InfoDownLoad();
	}

	public static int DataAnalyzeEnd() {
		// The globals are nulled so a second call does nothing.
		if (abp != null) {
			// Destruct runs the object's own cleanup before delete frees the raw block; the
			// reverse order would use freed memory.
			AnaDatParam_Destruct(abp);
			delete(abp);
			abp = null;
		}
		if (prmDat != null) {
			ParamMap_Destruct(prmDat);
			delete(prmDat);
			prmDat = null;
		}
		return 0;
	}

	public static ana_dat_param* DA_GetParam() {
		return abp;
	}

	/// <summary>
	/// The device type is the first int of the parameter block; -1 means no block is loaded.
	/// </summary>
	public static int DA_GetDeviceType() {
		if (abp != null) {
			return *(int*)abp;
		}
		return -1;
	}

	/// <summary>
	/// The download type is the int at offset 4, with the same -1 fallback.
	/// </summary>
	public static int DA_GetDownloadType() {
		if (abp != null) {
			return *(int*)((byte*)abp + 4);
		}
		return -1;
	}

	/// <summary>
	/// Frees a tree of nodes. The loop runs while the byte at offset 181 is zero, which treats a
	/// node with that byte set as the end marker. For each node it erases the subtree linked at
	/// offset 8 by recursion, follows the link at offset 0 iteratively, and then destructs and
	/// frees the node. Recursing on only one side bounds stack depth by that side's height.
	/// </summary>
	public static void ParamTree_Erase(std.ParamTree* tree, std.ParamTreeVal._Node* _Rootnode) {
		std.ParamTreeVal._Node* next = _Rootnode;
		while (*((sbyte*)next + 181) == 0) {
			ParamTree_Erase(tree, *(std.ParamTreeVal._Node**)((byte*)next + 8));
			next = *(std.ParamTreeVal._Node**)next;
			ParamTreeNode_Destruct(_Rootnode);
			delete(_Rootnode);
			_Rootnode = next;
		}
	}

	/// <summary>
	/// -1 is the invalid-handle value used as "closed". Returns 1 if a handle was closed and 0 if
	/// none was open.
	/// </summary>
	public static int hid_CloseDevice() {
		if (hidHandle != (void*)(-1)) {
			CloseHandle(hidHandle);
			hidHandle = (void*)(-1);
			return 1;
		}
		return 0;
	}

	/// <summary>
	/// Offset 0 gets an 11784-byte buffer, offset 4 the current index and offset 8 the record
	/// count, which Occ_GetDataCnt reads in occMode 1.
	/// </summary>
	public static NpData* NpData_Construct(NpData* data) {
		*(void**)data = @new(11784u);
		*(int*)((byte*)data + 4) = 0;
		*(int*)((byte*)data + 8) = 0;
		return data;
	}

	public static void NpData_Destruct(NpData* data) {
		delete(*(void**)data);
	}

	/// <summary>
	/// Unlike BpData_SetCurrent, no record address is computed here; only the index at offset 4
	/// changes.
	/// </summary>
	public static void NpData_SetCurrent(NpData* data, int no) {
		*(int*)((byte*)data + 4) = no;
	}

	public static void UsbType_Create() {
		usb_type = (str_usb_type*)@new(14u);
	}

	/// <summary>
	/// Returns 1 for every reason code, so loading never fails here.
	/// </summary>
	public static int DllMain(void* hModule, uint ul_reason_for_call, void* lpReserved) {
		return 1;
	}

	/// <summary>
	/// Only raises the flag; running work has to poll getAbortFlg, and the flag stays set until
	/// setAbortFlg clears it.
	/// </summary>
	public static int Occ_Abort() {
		abortFlag = 1;
		return 0;
	}

	public static int Occ_SetConnectMode(int mode) {
		connectMode = mode;
		return 0;
	}

	public static int Occ_GetConnectMode() {
		return connectMode;
	}

	/// <summary>
	/// lstrcpyA copies with no length limit, so modelname must be large enough for the name
	/// UssGetDeviceName returns.
	/// </summary>
	public static int Occ_GetConnectDeviceID(sbyte* modelname, int md) {
		lstrcpyA(modelname, UssGetDeviceName(md));
		return 0;
	}

	/// <summary>
	/// Writes without a null check, so the parameter block must already exist (abp non-null).
	/// </summary>
	public static int Occ_SetUserKbn(int userkbn) {
		*(int*)((byte*)DA_GetParam() + 440) = userkbn;
		return 0;
	}

	public static int Occ_SetLastDataSerial(int serial) {
		*(int*)((byte*)DA_GetParam() + 444) = serial;
		return 0;
	}

	/// <summary>
	/// occMode is stored even when the worker is busy. The start and counter reset happen only when
	/// status is idle (0) or error (-1), followed by a 100 ms wait before returning. The result is
	/// 0 either way.
	/// </summary>
	public static int Occ_StartDownload(int mode) {
		occMode = mode;
		if (ThreadCtrl_GetStatus(tc) <= 0) {
			downloadSize = 0;
			downloadCount = 0;
			progressPercent = 0;
			ThreadCtrl_StartDownload(tc, DA_GetDeviceType());
			Sleep(100u);
		}
		return 0;
	}

	public static int Occ_DataClear() {
		if (ThreadCtrl_GetStatus(tc) <= 0) {
			ThreadCtrl_StartDataClear(tc, DA_GetDeviceType());
			Sleep(100u);
		}
		return 0;
	}

	/// <summary>
	/// Week data is started only when the int at offset 56 of the parameter block is 1 or 3;
	/// otherwise nothing runs and 0 is still returned.
	/// </summary>
	public static int Occ_StartDownload_WeekData() {
		int kind = *(int*)((byte*)DA_GetParam() + 56);
		if (kind == 1 || kind == 3) {
			if (ThreadCtrl_GetStatus(tc) <= 0) {
				downloadSize = 0;
				downloadCount = 0;
				progressPercent = 0;
				ThreadCtrl_StartWeekDownload(tc, DA_GetDeviceType());
				Sleep(100u);
			}
		}
		return 0;
	}

	public static int Occ_StartDownload_MonthData() {
		if (ThreadCtrl_GetStatus(tc) <= 0) {
			downloadSize = 0;
			downloadCount = 0;
			progressPercent = 0;
			ThreadCtrl_StartMonthDownload(tc, DA_GetDeviceType());
			Sleep(100u);
		}
		return 0;
	}

	/// <summary>
	/// Returns 1 without starting when the int at offset 32 is zero. Unlike the data downloads,
	/// there is no 100 ms wait after starting.
	/// </summary>
	public static int Occ_StartInfoDownload() {
		if (*(int*)((byte*)DA_GetParam() + 32) == 0) {
			return 1;
		}
		if (ThreadCtrl_GetStatus(tc) <= 0) {
			downloadSize = 0;
			downloadCount = 0;
			progressPercent = 0;
			ThreadCtrl_StartInfoDownload(tc, DA_GetDeviceType());
		}
		return 0;
	}

	public static int Occ_StartInfoUpload() {
		if (*(int*)((byte*)DA_GetParam() + 32) == 0) {
			return 1;
		}
		if (ThreadCtrl_GetStatus(tc) <= 0) {
			downloadSize = 0;
			downloadCount = 0;
			progressPercent = 0;
			ThreadCtrl_StartInfoUpload(tc, DA_GetDeviceType());
		}
		return 0;
	}

	public static int Occ_GetStatus() {
		return ThreadCtrl_GetStatus(tc);
	}

	public static int Occ_GetErrStatus() {
		return ThreadCtrl_GetErrStatus(tc);
	}

	/// <summary>
	/// Download and upload report the same shared progressPercent.
	/// </summary>
	public static int Occ_GetDownloadStatus() {
		return progressPercent;
	}

	public static int Occ_GetUploadStatus() {
		return progressPercent;
	}

	/// <summary>
	/// The count comes from offset 28 of bd in mode 0 or offset 8 of nd in mode 1; any other mode
	/// gives 0.
	/// </summary>
	public static int Occ_GetDataCnt() {
		if (occMode == 0) {
			return *(int*)((byte*)bd + 28);
		}
		if (occMode == 1) {
			return *(int*)((byte*)nd + 8);
		}
		return 0;
	}

	public static int Occ_GetWeekDataCnt() {
		return *(int*)((byte*)bd + 32);
	}

	public static int Occ_GetMonthDataCnt() {
		return *(int*)((byte*)bd + 36);
	}

	public static int Occ_SetDataCurrent(int no) {
		if (occMode == 0) {
			BpData_SetCurrent(bd, no);
		} else if (occMode == 1) {
			NpData_SetCurrent(nd, no);
		}
		return 0;
	}

	/// <summary>
	/// Only mode 0 has week data; the week index lives at offset 40 of bd and the month index at
	/// offset 44.
	/// </summary>
	public static int Occ_SetWeekDataCurrent(int no) {
		if (occMode == 0) {
			*(int*)((byte*)bd + 40) = no;
		}
		return 0;
	}

	public static int Occ_SetMonthDataCurrent(int no) {
		if (occMode == 0) {
			*(int*)((byte*)bd + 44) = no;
		}
		return 0;
	}

	public static int Occ_DataSet() {
		return 0;
	}

	public static int Occ_SetComPort(int comport) {
		useComPort = comport;
		return 0;
	}

	public static int Occ_DebugMode(int mode) {
		debugMode = mode;
		return 0;
	}

	public static BpData* OccGetDataPointer() {
		return bd;
	}

	public static NpData* OccGetNpDataPointer() {
		return nd;
	}

	public static int getOccMode() {
		return occMode;
	}

	public static void setConnectMode(int mode) {
		connectMode = mode;
	}

	public static str_usb_type* getUsbType() {
		return usb_type;
	}

	public static void setAbortFlg(int flg) {
		abortFlag = flg;
	}

	public static int getAbortFlg() {
		return abortFlag;
	}

	public static void setDownloadSize(int sz) {
		downloadSize = sz;
	}

	public static int getDownloadSize() {
		return downloadSize;
	}

	/// <summary>
	/// The percentage uses float division and clamps to 0..100; for example, cnt 150 with
	/// downloadSize 600 gives 25. setDownloadSize must set a nonzero size first for the ratio to
	/// mean anything.
	/// </summary>
	public static void setDownloadCnt(int cnt) {
		downloadCount = cnt;
		int percent = (int)((float)cnt / downloadSize * 100f);
		if (percent < 0) {
			percent = 0;
		} else if (percent > 100) {
			percent = 100;
		}
		progressPercent = percent;
	}

	public static int getUseComPort() {
		return useComPort;
	}

	public static int getDebugMode() {
		return debugMode;
	}

	public static int getBpMode() {
		return bpMode;
	}

	/// <summary>
	/// Mode 0 opens read-only. A failed open returns -1, which callers cannot tell apart from a
	/// length.
	/// </summary>
	public static int OccGetFileLength(sbyte* fname) {
		int fileHandle = open(fname, 0);
		if (fileHandle == -1) {
			return -1;
		}
		int length = _filelength(fileHandle);
		close(fileHandle);
		return length;
	}

	/// <summary>
	/// The return value of remove is discarded, so 0 comes back whether or not a file was deleted.
	/// </summary>
	public static int OccFileDelete(sbyte* fname) {
		try {
			remove(fname);
		} catch (Exception) {
		}
		return 0;
	}

	/// <summary>
	/// Big-endian: bytes 0x12 0x34 give 0x1234.
	/// </summary>
	public static ushort dat_GetUShort(byte* addr) {
		ushort value;
		try {
			value = (ushort)(*addr * 256 + *(addr + 1));
		} catch (Exception) {
			value = 0;
		}
		return value;
	}

	/// <summary>
	/// Little-endian: bytes 0x12 0x34 give 0x3412.
	/// </summary>
	public static ushort dat_GetUShortL(byte* addr) {
		ushort value;
		try {
			value = (ushort)(*(addr + 1) * 256 + *addr);
		} catch (Exception) {
			value = 0;
		}
		return value;
	}

	/// <summary>
	/// Three bytes, big-endian: 0x01 0x02 0x03 give 0x010203 (66051).
	/// </summary>
	public static uint dat_GetU3Bytes(byte* addr) {
		uint value;
		try {
			value = (*addr * 256u + *(addr + 1)) * 256u + *(addr + 2);
		} catch (Exception) {
			value = 0u;
		}
		return value;
	}

	/// <summary>
	/// Three bytes, little-endian: 0x01 0x02 0x03 give 0x030201.
	/// </summary>
	public static uint dat_GetU3BytesL(byte* addr) {
		uint value;
		try {
			value = (*(addr + 2) * 256u + *(addr + 1)) * 256u + *addr;
		} catch (Exception) {
			value = 0u;
		}
		return value;
	}

	/// <summary>
	/// Four bytes, little-endian, with addr[3] as the most significant byte.
	/// </summary>
	public static uint dat_GetULongL(byte* addr) {
		uint value;
		try {
			value = ((*(addr + 3) * 256u + *(addr + 2)) * 256u + *(addr + 1)) * 256u + *addr;
		} catch (Exception) {
			value = 0u;
		}
		return value;
	}

	/// <summary>
	/// Inverse of dat_GetUShort: the high byte goes first.
	/// </summary>
	public static void dat_SetUShort(byte* addr, ushort data) {
		*addr = (byte)(data >> 8);
		*(addr + 1) = (byte)data;
	}

	/// <summary>
	/// Inverse of dat_GetULongL: the lowest byte goes to addr[0].
	/// </summary>
	public static void dat_SetULongL(byte* addr, uint data) {
		*(addr + 3) = (byte)(data >> 24);
		*(addr + 2) = (byte)(data >> 16);
		*(addr + 1) = (byte)(data >> 8);
		*addr = (byte)data;
	}

	/// <summary>
	/// Swaps the two bytes, so 0x1234 becomes 0x3412; the bits the left shift pushes past 16 are
	/// dropped by the cast.
	/// </summary>
	public static ushort dat_HtonShort(ushort data) {
		return (ushort)((data << 8) | (data >> 8));
	}

	/// <summary>
	/// The (byte) cast before shifting keeps inputs 0x80 to 0x99, which are negative as sbyte, from
	/// shifting in sign bits.
	/// </summary>
	public static sbyte BCDtoBIN(sbyte bcd) {
		// Packed BCD to binary: 0x25 gives 2 * 10 + 5 = 25, 0x99 gives 99. Input must be valid BCD.
		return (sbyte)((bcd & 15) + ((byte)bcd >> 4) * 10);
	}

	/// <summary>
	/// 45 gives 4 * 16 + 5 = 0x45. Inputs 80 to 99 yield 0x80 to 0x99, which are negative as sbyte
	/// but have the right bit pattern.
	/// </summary>
	public static sbyte BINtoBCD(sbyte dec) {
		return (sbyte)(dec / 10 * 16 + dec % 10);
	}

	/// <summary>
	/// ctrl is ignored: the command, status and error live in statics, so every ThreadCtrl shares
	/// one state.
	/// </summary>
	public static ThreadCtrl* ThreadCtrl_Construct(ThreadCtrl* ctrl) {
		threadCommand = 0;
		threadStatus = 0;
		threadError = 0;
		return ctrl;
	}

	public static void ThreadCtrl_Destruct(ThreadCtrl* ctrl) {
	}

	/// <summary>
	/// A positive status means busy and passes through. Otherwise the result is 0, or -1 when an
	/// error code is set; callers treat anything at or below 0 as free to start.
	/// </summary>
	public static int ThreadCtrl_GetStatus(ThreadCtrl* ctrl) {
		if (threadStatus > 0) {
			return threadStatus;
		}
		int status = 0;
		if (threadError != 0) {
			status = -1;
		}
		return status;
	}

	public static int ThreadCtrl_GetErrStatus(ThreadCtrl* ctrl) {
		return threadError;
	}

	/// <summary>
	/// Waits 100 ms before sending the setup.
	/// </summary>
	public static void Uss_CommandWait() {
		Sleep(100u);
		Uss_SendSetup();
	}

	/// <summary>
	/// The ussInitialized guard means hid_Finish runs once per UssInit, however many times this or
	/// UssEnd is called.
	/// </summary>
	public static void UssCloseDevice() {
		if (ussInitialized == 1) {
			hid_Finish();
			ussInitialized = 0;
		}
	}

	public static int UssInit() {
		hid_Init();
		ussInitialized = 1;
		return 0;
	}

	public static int UssEnd() {
		if (ussInitialized == 1) {
			hid_Finish();
			ussInitialized = 0;
		}
		return 0;
	}

	/// <summary>
	/// Makes at most three attempts, each after a 5 ms pause. The retry counter reaches 3 after the
	/// third failure and the loop stops, returning the last result.
	/// </summary>
	public static int Uss_SendCommandBccRetry(byte* command, int commandLen, int commandBcc, byte* response, int responseLen, int responseBcc, int timeOut) {
		int result;
		int retry = 0;
		Sleep(5u);
		result = Uss_SendCommandBcc(command, commandLen, commandBcc, response, responseLen, responseBcc, timeOut);
		while (result != 0) {
			retry++;
			if (retry == 3) {
				break;
			}
			Sleep(5u);
			result = Uss_SendCommandBcc(command, commandLen, commandBcc, response, responseLen, responseBcc, timeOut);
		}
		return result;
	}

	/// <summary>
	/// A bccStart of -1 skips the check. Otherwise the check covers dataLen - bccStart - 1 bytes
	/// from bccStart; with dataLen 10 and bccStart 1 that is bytes 1 to 8, leaving the final byte.
	/// </summary>
	public static int Uss_ReadByteBcc(byte* data, int dataLen, int bccStart, int timeOut) {
		if (dataLen == 0) {
			return 0;
		}
		int result = Uss_ReadByte(data, dataLen, timeOut);
		if (result == 0 && bccStart != -1) {
			result = Uss_CheckBcc(data + bccStart, dataLen - bccStart - 1);
		}
		return result;
	}

	/// <summary>
	/// The check byte is written at data[dataLen], one past the payload, so the buffer needs a
	/// spare byte. The XOR covers bytes bccStart to dataLen - 1.
	/// </summary>
	public static int Uss_WriteByteBcc(byte* data, int dataLen, int bccStart) {
		if (bccStart != -1) {
			*(data + dataLen) = Uss_CalcBcc(data + bccStart, dataLen - bccStart);
			dataLen = dataLen + 1;
		}
		return Uss_WriteByte(data, dataLen);
	}

	/// <summary>
	/// Sends at most 7 bytes per write, so 16 bytes go as 7, 7 and 2. On HID the first failed chunk
	/// returns 7 and stops. The COM write's result is not checked. Zero length sends nothing and
	/// returns 0.
	/// </summary>
	public static int Uss_WriteByte(byte* data, int dataLen) {
		while (dataLen != 0) {
			int chunk;
			if (dataLen > 7) {
				chunk = 7;
			} else {
				chunk = dataLen;
			}
			if (ussUseCom == 0) {
				if (hid_Write(data, chunk) == 0) {
					return 7;
				}
			} else {
				com_WriteString((sbyte*)data, (short)chunk);
			}
			dataLen = dataLen - chunk;
			data = data + chunk;
		}
		return 0;
	}

	/// <summary>
	/// XOR of all bytes: 0x02, 0x31, 0x03 give 0x33 and then 0x30. Zero length returns 0.
	/// </summary>
	public static byte Uss_CalcBcc(byte* data, int dataLen) {
		byte bcc = 0;
		if (dataLen != 0) {
			uint count = (uint)dataLen;
			do {
				bcc = (byte)(*data ^ bcc);
				data = data + 1;
				count = count - 1u;
			} while (count > 0u);
		}
		return bcc;
	}
}
