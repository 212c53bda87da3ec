/// <summary>
/// Runs device operations as worker entry points, choosing the operation by Module.threadDeviceType
/// (0, 1 or 2) and storing its status in Module.threadResult. Each method then finishes through
/// ThreadEnd. A nonzero result first sets Module.threadCount to -1, which ThreadEnd turns into 0.
/// Success decrements the shared count instead.
/// </summary>
public class ThreadProc
{
/// <summary>
/// Decrements the shared count only while it is positive, and sets any other value, including the
/// -1 failure marker, to 0. For example, 3 becomes 2 and -1 becomes 0.
/// </summary>
public static void ThreadEnd()
{
if (Module.threadCount > 0)
{
Module.threadCount = Module.threadCount - 1;
}
else
{
Module.threadCount = 0;
}
}
public static void ThreadDataDownLoad()
{
if (Module.threadDeviceType == 0)
{
Module.threadResult = Module.UssDataDownLoad(0);
}
else if (Module.threadDeviceType == 1)
{
Module.threadResult = Module.UmsDataDownLoad(0);
}
else if (Module.threadDeviceType == 2)
{
Module.threadResult = Module.com_DataDownLoad();
}
// If threadDeviceType is none of 0 to 2, threadResult keeps the value an earlier call left there.
if (Module.threadResult != 0)
{
Module.threadCount = -1;
}
ThreadEnd(); }
public static void ThreadDataClear()
{
if (Module.threadDeviceType == 0)
{
Module.threadResult = Module.UssDataClear();
}
else if (Module.threadDeviceType == 1)
{
Module.threadResult = Module.UmsDataClear();
}
else if (Module.threadDeviceType == 2)
{
Module.threadResult = -1;
}
if (Module.threadResult != 0)
{
Module.threadCount = -1;
}
ThreadEnd(); }
/// <summary>
/// Passes 1 instead of 0 to the same download routines.
/// </summary>
public static void ThreadWeekDownLoad()
{
if (Module.threadDeviceType == 0)
{
Module.threadResult = Module.UssDataDownLoad(1);
}
else if (Module.threadDeviceType == 1)
{
Module.threadResult = Module.UmsDataDownLoad(1);
}
else if (Module.threadDeviceType == 2)
{
Module.threadResult = -1;
}
if (Module.threadResult != 0)
{
Module.threadCount = -1;
}
ThreadEnd(); }
/// <summary>
/// Only device type 1 has an operation here, called with argument 2.
/// </summary>
public static void ThreadMonthDownLoad()
{
if (Module.threadDeviceType == 0)
{
Module.threadResult = -1;
}
else if (Module.threadDeviceType == 1)
{
Module.threadResult = Module.UmsDataDownLoad(2);
}
else if (Module.threadDeviceType == 2)
{
Module.threadResult = -1;
}
if (Module.threadResult != 0)
{
Module.threadCount = -1;
}
ThreadEnd(); }
/// <summary>
/// Only device type 2 performs an operation.
/// </summary>
public static void ThreadInfoDownLoad()
{
if (Module.threadDeviceType == 0)
{
Module.threadResult = -1;
}
else if (Module.threadDeviceType == 1)
{
Module.threadResult = -1;
}
else if (Module.threadDeviceType == 2)
{
Module.threadResult = Module.ComInfoDownLoad();
}
if (Module.threadResult != 0)
{
Module.threadCount = -1;
}
ThreadEnd(); }
public static void ThreadInfoUpLoad()
{
if (Module.threadDeviceType == 0)
{
Module.threadResult = -1;
}
else if (Module.threadDeviceType == 1)
{
Module.threadResult = -1;
}
else if (Module.threadDeviceType == 2)
{
Module.threadResult = Module.com_InfoUpLoad();
}
if (Module.threadResult != 0)
{
Module.threadCount = -1;
}
ThreadEnd(); }
}
