using System;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;

internal unsafe partial class Module {
	[DllImport("msvcrt.dll", CallingConvention = CallingConvention.Cdecl)]
	public static extern int open(sbyte* fileName, int flag);

	public static ThreadCtrl* tc;
	public static BpData* bd;
	public static NpData* nd;
	public static ana_dat_param* abp;
	public static std.ParamMap* prmDat;
	public static str_usb_type* usb_type;
	public static void* hidHandle = (void*)(-1);
	public static void* comHandle;
	public static int occMode, connectMode, useComPort, debugMode, bpMode, ussInitialized, ussUseCom;
	public static volatile int threadCommand, threadStatus, threadError, abortFlag, downloadSize, downloadCount, progressPercent;
	public static int threadCount, threadDeviceType, threadResult;
	static sbyte* ussDeviceName = (sbyte*)@new(17u);

	// The globals of the loaded library.
	static Module() {
		tc = ThreadCtrl_Construct((ThreadCtrl*)@new(4u));
		bd = (BpData*)@new(48u);
		nd = NpData_Construct((NpData*)@new(12u));
		UsbType_Create();
	}

	/// <summary>
	/// Counterpart of DataAnalyzeEnd: keeps a copy of the caller's 448-byte parameter block (0 device
	/// type, 4 download type, 32 info transfer allowed, 56 kind, 440 user, 444 last data serial).
	/// </summary>
	public static int DataAnalyzeStart(ana_dat_param* param) {
		abp = (ana_dat_param*)@new(448u);
		Buffer.MemoryCopy(param, abp, 448, 448);
		return 0;
	}

	public static void AnaDatParam_Destruct(ana_dat_param* param) {
	}

	public static void ParamMap_Destruct(std.ParamMap* map) {
		std.ParamTreeVal._Node* head = *(std.ParamTreeVal._Node**)map;
		ParamTree_Erase((std.ParamTree*)map, *(std.ParamTreeVal._Node**)((byte*)head + 4));
		delete(head);
	}

	public static void ParamTreeNode_Destruct(std.ParamTreeVal._Node* node) {
	}

	/// <summary>
	/// Runs job on a background thread as command (1 data, 2 clear, 3 week, 4 month, 5 info
	/// download, 6 info upload); once it returns, its threadResult becomes the error status.
	/// </summary>
	public static void ThreadCtrl_Start(int command, int deviceType, ThreadStart job) {
		threadCommand = command;
		threadError = 0;
		threadStatus = 1;
		abortFlag = 0;
		threadDeviceType = deviceType;
		threadCount = 1;
		new Thread(() => {
			job();
			threadError = threadResult;
			threadStatus = 0;
		}) { IsBackground = true }.Start();
	}

	public static void ThreadCtrl_StartDownload(ThreadCtrl* ctrl, int deviceType) {
		ThreadCtrl_Start(1, deviceType, ThreadProc.ThreadDataDownLoad);
	}

	public static void ThreadCtrl_StartDataClear(ThreadCtrl* ctrl, int deviceType) {
		ThreadCtrl_Start(2, deviceType, ThreadProc.ThreadDataClear);
	}

	public static void ThreadCtrl_StartWeekDownload(ThreadCtrl* ctrl, int deviceType) {
		ThreadCtrl_Start(3, deviceType, ThreadProc.ThreadWeekDownLoad);
	}

	public static void ThreadCtrl_StartMonthDownload(ThreadCtrl* ctrl, int deviceType) {
		ThreadCtrl_Start(4, deviceType, ThreadProc.ThreadMonthDownLoad);
	}

	public static void ThreadCtrl_StartInfoDownload(ThreadCtrl* ctrl, int deviceType) {
		ThreadCtrl_Start(5, deviceType, ThreadProc.ThreadInfoDownLoad);
	}

	public static void ThreadCtrl_StartInfoUpload(ThreadCtrl* ctrl, int deviceType) {
		ThreadCtrl_Start(6, deviceType, ThreadProc.ThreadInfoUpLoad);
	}

	// Error codes of the device jobs: 7 write failed, 8 no answer in time, 9 wrong check byte,
	// 10 the device refused, 11 no file on any drive, 12 aborted.

	public static int Uss_SendCommandBcc(byte* command, int commandLen, int commandBcc, byte* response, int responseLen, int responseBcc, int timeOut) {
		int result = Uss_WriteByteBcc(command, commandLen, commandBcc);
		if (result == 0) {
			result = Uss_ReadByteBcc(response, responseLen, responseBcc, timeOut);
		}
		return result;
	}

	public static int Uss_CheckBcc(byte* data, int dataLen) {
		if (Uss_CalcBcc(data, dataLen) != *(data + dataLen)) {
			return 9;
		}
		return 0;
	}

	/// <summary>
	/// Gathers dataLen bytes from HID input reports (id, count, up to 7 bytes), waiting at most
	/// timeOut ms for each, or from the serial port, giving up after timeOut ms.
	/// </summary>
	public static int Uss_ReadByte(byte* data, int dataLen, int timeOut) {
		byte* report = stackalloc byte[9];
		uint count;
		while (dataLen > 0) {
			if (ussUseCom == 0) {
				_OVERLAPPED overlapped = default;
				ReadFile(hidHandle, report, 9u, &count, &overlapped);
				if (WaitForSingleObject(hidHandle, (uint)timeOut) != 0) {
					CancelIo(hidHandle);
					return 8;
				}
				count = Math.Min(report[1], (uint)Math.Min(dataLen, 7));
				Buffer.MemoryCopy(report + 2, data, count, count);
			} else {
				ReadFile(comHandle, data, (uint)dataLen, &count, null);
				if (count == 0) {
					if (timeOut <= 0) {
						return 8;
					}
					Sleep(10u);
					timeOut = timeOut - 10;
				}
			}
			data = data + count;
			dataLen = dataLen - (int)count;
		}
		return 0;
	}

	public static void Uss_SendSetup() {
		if (ussUseCom == 0) {
			byte* report = stackalloc byte[9];
			HidD_SetFeature(hidHandle, report, 9u);
		} else {
			com_CommPurge();
		}
	}

	/// <summary>
	/// Opens the HID interface whose vendor and product ids are the ushorts at offsets 0 and 2 of
	/// usb_type, and writes its version number at offset 4; returns 1 when one was found.
	/// </summary>
	public static int hid_Init() {
		_GUID guid;
		_SP_DEVICE_INTERFACE_DATA iface;
		_HIDD_ATTRIBUTES attributes;
		uint size = 0;
		HidD_GetHidGuid(&guid);
		// 0x12: present devices that expose the interface.
		void* devices = SetupDiGetClassDevsA(&guid, null, null, 0x12u);
		iface.cbSize = (uint)sizeof(_SP_DEVICE_INTERFACE_DATA);
		for (uint i = 0; hidHandle == (void*)(-1) && SetupDiEnumDeviceInterfaces(devices, null, &guid, i, &iface) != 0; i++) {
			SetupDiGetDeviceInterfaceDetailA(devices, &iface, null, 0u, &size, null);
			_SP_DEVICE_INTERFACE_DETAIL_DATA_A* detail = (_SP_DEVICE_INTERFACE_DETAIL_DATA_A*)@new(size);
			detail->cbSize = (uint)sizeof(_SP_DEVICE_INTERFACE_DETAIL_DATA_A);
			SetupDiGetDeviceInterfaceDetailA(devices, &iface, detail, size, null, null);
			// Read and write, shared, existing, overlapped.
			void* handle = CreateFileA(detail->DevicePath, 0xC0000000u, 3u, null, 3u, 0x40000000u, null);
			delete(detail);
			attributes.Size = (uint)sizeof(_HIDD_ATTRIBUTES);
			if (handle == (void*)(-1)) {
				continue;
			}
			if (HidD_GetAttributes(handle, &attributes) != 0 && attributes.VendorID == *(ushort*)usb_type && attributes.ProductID == *(ushort*)((byte*)usb_type + 2)) {
				*(ushort*)((byte*)usb_type + 4) = attributes.VersionNumber;
				hidHandle = handle;
			} else {
				CloseHandle(handle);
			}
		}
		SetupDiDestroyDeviceInfoList(devices);
		return hidHandle != (void*)(-1) ? 1 : 0;
	}

	// Sends one output report (id 0, count, up to 7 bytes); nonzero on success.
	public static int hid_Write(byte* data, int dataLen) {
		byte* report = stackalloc byte[9];
		_OVERLAPPED overlapped = default;
		uint written;
		report[1] = (byte)dataLen;
		Buffer.MemoryCopy(data, report + 2, 7, dataLen);
		if (WriteFile(hidHandle, report, 9u, &written, &overlapped) == 0 && WaitForSingleObject(hidHandle, 1000u) != 0) {
			return 0;
		}
		return 1;
	}

	public static void hid_Finish() {
		hid_CloseDevice();
	}

	/// <summary>
	/// Opens COM useComPort at 9600 baud, 8 data bits, no parity, one stop bit, with reads that
	/// return at once; comHandle stays null when the port cannot be opened.
	/// </summary>
	public static void com_Open() {
		_DCB dcb;
		_COMMTIMEOUTS timeouts = default;
		fixed (byte* name = Encoding.ASCII.GetBytes("\\\\.\\COM" + useComPort + "\0")) {
			comHandle = CreateFileA((sbyte*)name, 0xC0000000u, 0u, null, 3u, 0u, null);
		}
		if (comHandle == (void*)(-1)) {
			comHandle = null;
			return;
		}
		dcb.DCBlength = (uint)sizeof(_DCB);
		GetCommState(comHandle, &dcb);
		dcb.BaudRate = 9600u;
		dcb.ByteSize = 8;
		dcb.Parity = 0;
		dcb.StopBits = 0;
		SetCommState(comHandle, &dcb);
		timeouts.ReadIntervalTimeout = uint.MaxValue;
		SetCommTimeouts(comHandle, &timeouts);
	}

	public static int com_WriteString(sbyte* data, short dataLen) {
		uint written;
		return WriteFile(comHandle, data, (uint)dataLen, &written, null);
	}

	// Opens the USB device over HID (useCom 0) or the serial port (1), then lets it settle.
	public static void Uss_Open(int useCom) {
		ussUseCom = useCom;
		if (useCom == 0) {
			UssInit();
		} else {
			com_Open();
		}
		Uss_CommandWait();
	}

	public static void Uss_Close() {
		UssEnd();
		com_Close();
	}

	/// <summary>
	/// Sends the two letters c0 c1, argLen bytes of args and their check byte, then reads answerLen
	/// bytes and theirs into answer, which must hold one byte more.
	/// </summary>
	public static int Uss_Command(char c0, char c1, byte* args, int argLen, byte* answer, int answerLen) {
		byte* command = stackalloc byte[8];
		command[0] = (byte)c0;
		command[1] = (byte)c1;
		Buffer.MemoryCopy(args, command + 2, 6, argLen);
		return Uss_SendCommandBccRetry(command, argLen + 2, 0, answer, answerLen + 1, 0, 1000);
	}

	// The device's name for md, NUL-terminated in the library's own buffer; empty when nothing answers.
	public static sbyte* UssGetDeviceName(int md) {
		byte arg = (byte)md;
		Uss_Open(connectMode);
		if (Uss_Command('I', 'D', &arg, 1, (byte*)ussDeviceName, 16) != 0) {
			*ussDeviceName = 0;
		}
		ussDeviceName[16] = 0;
		Uss_Close();
		return ussDeviceName;
	}

	/// <summary>
	/// Stores a 12-byte record (BCD year, month, day, hour, minute, second; systolic, diastolic,
	/// pulse; serial, big-endian; user) in 60 bytes: the numbers as ints at 0, 4, 8, 12 and 16,
	/// "20YY/MM/DD" at 25 and "HH:MM:SS" at 36.
	/// </summary>
	public static void BpData_Store(byte* record, byte* raw) {
		*(int*)record = raw[6];
		*(int*)(record + 4) = raw[7];
		*(int*)(record + 8) = raw[8];
		*(int*)(record + 12) = dat_GetUShort(raw + 9);
		*(int*)(record + 16) = raw[11];
		record[25] = (byte)'2';
		record[26] = (byte)'0';
		for (int i = 0; i < 6; i++) {
			int value = BCDtoBIN((sbyte)raw[i]);
			record[27 + i * 3] = (byte)('0' + value / 10);
			record[28 + i * 3] = (byte)('0' + value % 10);
			record[29 + i * 3] = (byte)(i % 3 == 2 ? 0 : i < 3 ? '/' : ':');
		}
	}

	/// <summary>
	/// The record loop of every download: reads count records of kind (0 data, 1 week, 2 month,
	/// 3 NP) from file, or with RD from the device when file is null, and stores them. Data records
	/// are kept only for the user at abp+440 with a serial above abp+444.
	/// </summary>
	public static int DownloadRecords(int kind, int count, _iobuf* file) {
		int size = kind == 3 ? 24 : 12;
		byte* raw = stackalloc byte[25];
		byte* index = stackalloc byte[3];
		byte* store = (byte*)*(int*)nd;
		int* kept = (int*)((byte*)nd + 8);
		if (kind == 3) {
			count = Math.Min(count, 491);
		} else {
			int* array = (int*)((byte*)bd + (kind == 0 ? 0 : 4 + kind * 4));
			delete((void*)*array);
			*array = (int)@new((uint)(count * 60));
			store = (byte*)*array;
			kept = (int*)((byte*)bd + 28 + kind * 4);
		}
		*kept = 0;
		setDownloadSize(count);
		for (int i = 0; i < count; i++) {
			if (getAbortFlg() != 0) {
				return 12;
			}
			if (file != null) {
				fread(raw, (uint)size, 1u, file);
			} else {
				index[0] = (byte)kind;
				dat_SetUShort(index + 1, (ushort)i);
				int result = Uss_Command('R', 'D', index, 3, raw, size);
				if (result != 0) {
					return result;
				}
			}
			if (kind == 3) {
				Buffer.MemoryCopy(raw, store + *kept * 24, 24, 24);
				*kept = *kept + 1;
			} else if (kind != 0 || (raw[11] == *(int*)((byte*)abp + 440) && dat_GetUShort(raw + 9) > *(int*)((byte*)abp + 444))) {
				BpData_Store(store + *kept * 60, raw);
				*kept = *kept + 1;
			}
			setDownloadCnt(i + 1);
		}
		return 0;
	}

	// Asks the open device how many records of kind it holds (CN), then downloads them.
	public static int Uss_DownloadRecords(int kind) {
		byte arg = (byte)kind;
		byte* count = stackalloc byte[3];
		int result = Uss_Command('C', 'N', &arg, 1, count, 2);
		if (result == 0) {
			result = DownloadRecords(kind, dat_GetUShort(count), null);
		}
		return result;
	}

	// mode 0 data (NP while occMode is 1), 1 week.
	public static int UssDataDownLoad(int mode) {
		Uss_Open(connectMode);
		int result = Uss_DownloadRecords(mode == 0 && occMode == 1 ? 3 : mode);
		Uss_Close();
		return result;
	}

	public static int UssDataClear() {
		byte* answer = stackalloc byte[2];
		Uss_Open(connectMode);
		int result = Uss_Command('C', 'L', null, 0, answer, 1);
		Uss_Close();
		if (result == 0 && answer[0] != 0) {
			result = 10;
		}
		return result;
	}

	/// <summary>
	/// Finds the first logical drive that holds the file of kind (0 DATA.BIN, 1 WEEK.BIN,
	/// 2 MONTH.BIN, 3 NPDATA.BIN), writes its path to path and returns its length, or -1.
	/// </summary>
	public static int UmsFindFile(int kind, sbyte* path) {
		sbyte* drives = stackalloc sbyte[260];
		ReadOnlySpan<byte> name = kind switch { 1 => "WEEK.BIN\0"u8, 2 => "MONTH.BIN\0"u8, 3 => "NPDATA.BIN\0"u8, _ => "DATA.BIN\0"u8 };
		GetLogicalDriveStringsA(259u, drives);
		for (sbyte* drive = drives; *drive != 0; drive = drive + strlen(drive) + 1) {
			lstrcpyA(path, drive);
			fixed (byte* file = name) {
				lstrcpyA(path + strlen(path), (sbyte*)file);
			}
			int length = OccGetFileLength(path);
			if (length >= 0) {
				return length;
			}
		}
		return -1;
	}

	// mode 0 data (NP while occMode is 1), 1 week, 2 month.
	public static int UmsDataDownLoad(int mode) {
		int kind = mode == 0 && occMode == 1 ? 3 : mode;
		sbyte* path = stackalloc sbyte[300];
		int length = UmsFindFile(kind, path);
		if (length < 0) {
			return 11;
		}
		fixed (byte* read = "rb\0"u8) {
			_iobuf* file = fopen(path, (sbyte*)read);
			int result = DownloadRecords(kind, length / (kind == 3 ? 24 : 12), file);
			fclose(file);
			return result;
		}
	}

	public static int UmsDataClear() {
		sbyte* path = stackalloc sbyte[300];
		if (UmsFindFile(occMode == 1 ? 3 : 0, path) < 0) {
			return 11;
		}
		return OccFileDelete(path);
	}

	public static int Com_DownloadInstType1() {
		Uss_Open(1);
		int result = Uss_DownloadRecords(occMode == 1 ? 3 : 0);
		Uss_Close();
		return result;
	}

	// IR: the instrument's user and last serial into abp+440 and abp+444.
	public static int Com_DownloadInstType2() {
		byte* answer = stackalloc byte[6];
		Uss_Open(1);
		int result = Uss_Command('I', 'R', null, 0, answer, 5);
		Uss_Close();
		if (result == 0) {
			*(int*)((byte*)abp + 440) = answer[0];
			*(int*)((byte*)abp + 444) = (int)dat_GetULongL(answer + 1);
			setDownloadSize(1);
			setDownloadCnt(1);
		}
		return result;
	}

	// IW: abp+440 and abp+444 to the instrument, which answers 0 when it takes them.
	public static int Com_UploadInstType1() {
		byte* info = stackalloc byte[5];
		byte* answer = stackalloc byte[2];
		info[0] = (byte)*(int*)((byte*)abp + 440);
		dat_SetULongL(info + 1, (uint)*(int*)((byte*)abp + 444));
		Uss_Open(1);
		int result = Uss_Command('I', 'W', info, 5, answer, 1);
		Uss_Close();
		if (result == 0 && answer[0] != 0) {
			result = 10;
		}
		if (result == 0) {
			setDownloadSize(1);
			setDownloadCnt(1);
		}
		return result;
	}
}
