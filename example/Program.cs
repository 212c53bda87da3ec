using System;
using System.Threading;

// The host's part, for the device type on the command line: 0 USB device, 1 USB drive, 2 serial instrument.
unsafe class Program {
	static void Run(string step, Func<int> start) {
		start();
		while (Module.Occ_GetStatus() > 0) {
			Console.WriteLine($"{step}: status {Module.Occ_GetStatus()}, {Module.Occ_GetDownloadStatus()}%");
			Thread.Sleep(50);
		}
		Console.WriteLine($"{step}: status {Module.Occ_GetStatus()}, error {Module.Occ_GetErrStatus()}, {Module.Occ_GetDownloadStatus()}%");
	}

	static void Main(string[] args) {
		int type = int.Parse(args[0]);
		ushort* ids = (ushort*)Module.getUsbType();
		ids[0] = 0x0590;
		ids[1] = 0x0028;
		byte* block = stackalloc byte[448];
		*(int*)block = type;
		*(int*)(block + 32) = 1;
		*(int*)(block + 56) = 3;
		Module.DataAnalyzeStart((ana_dat_param*)block);
		Module.Occ_SetUserKbn(1);
		Module.Occ_SetLastDataSerial(5);
		Module.Occ_SetComPort(3);
		if (type == 0) {
			sbyte* name = stackalloc sbyte[32];
			Module.Occ_GetConnectDeviceID(name, 1);
			Console.WriteLine($"device: {new string(name)}");
		}
		Run("data download", () => Module.Occ_StartDownload(0));
		BpData* bd = Module.OccGetDataPointer();
		for (int i = 0; i < Module.Occ_GetDataCnt(); i++) {
			Module.Occ_SetDataCurrent(i);
			int* record = (int*)*((int*)bd + 1);
			Console.WriteLine($"{new string(Module.BpData_GetCurrentText1(bd))} {new string(Module.BpData_GetCurrentText2(bd))} {record[0]}/{record[1]} pulse {record[2]}");
		}
		if (type != 2) {
			Run("week download", Module.Occ_StartDownload_WeekData);
			Console.WriteLine($"week records: {Module.Occ_GetWeekDataCnt()}");
		}
		if (type == 1) {
			Run("month download", Module.Occ_StartDownload_MonthData);
			Console.WriteLine($"month records: {Module.Occ_GetMonthDataCnt()}");
		}
		if (type == 2) {
			Run("info download", Module.Occ_StartInfoDownload);
			Console.WriteLine($"user {*(int*)((byte*)Module.DA_GetParam() + 440)}, last serial {*(int*)((byte*)Module.DA_GetParam() + 444)}");
		}
		Module.DataAnalyzeEnd();
	}
}
