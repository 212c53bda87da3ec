public class ThreadProc
{
public static void ThreadEnd()
{
// Clamps at zero so a negative or zero count never goes below zero.
if (Module.po > 0)
{
Module.po = Module.po - 1;
}
else
{
Module.po = 0;
}
}
public static void ThreadDownLoad1()
{
if (Module.pn == 0)
{
Module.pm = Module.UssDataDownLoad(0);
}
else if (Module.pn == 1)
{
Module.pm = Module.UmsDataDownLoad(0);
}
else if (Module.pn == 2)
{
Module.pm = Module.com_DataDownLoad();
}
if (Module.pm != 0)
{
Module.po = -1;
}
ThreadEnd(); }
public static void ThreadDownLoad2()
{
if (Module.pn == 0)
{
Module.pm = Module.UssDataClear();
}
else if (Module.pn == 1)
{
Module.pm = Module.UmsDataClear();
}
else if (Module.pn == 2)
{
Module.pm = -1;
}
if (Module.pm != 0)
{
Module.po = -1;
}
ThreadEnd(); }
public static void ThreadDownLoad3()
{
if (Module.pn == 0)
{
Module.pm = Module.UssDataDownLoad(1);
}
else if (Module.pn == 1)
{
Module.pm = Module.UmsDataDownLoad(1);
}
else if (Module.pn == 2)
{
Module.pm = -1;
}
if (Module.pm != 0)
{
// Setting -1 here makes ThreadEnd reset the count to 0 rather than decrement it.
Module.po = -1;
}
ThreadEnd(); }
public static void ThreadDownLoad4()
{
if (Module.pn == 0)
{
Module.pm = -1;
}
else if (Module.pn == 1)
{
Module.pm = Module.UmsDataDownLoad(2);
}
else if (Module.pn == 2)
{
Module.pm = -1;
}
if (Module.pm != 0)
{
Module.po = -1;
}
ThreadEnd(); }
public static void ThreadDownLoad5()
{
if (Module.pn == 0)
{
Module.pm = -1;
}
else if (Module.pn == 1)
{
Module.pm = -1;
}
else if (Module.pn == 2)
{
Module.pm = Module.ComInfoDownLoad();
}
if (Module.pm != 0)
{
Module.po = -1;
}
ThreadEnd(); }
public static void ThreadDownLoad6()
{
if (Module.pn == 0)
{
Module.pm = -1;
}
else if (Module.pn == 1)
{
Module.pm = -1;
}
else if (Module.pn == 2)
{
Module.pm = Module.com_InfoUpLoad();
}
if (Module.pm != 0)
{
Module.po = -1;
}
ThreadEnd(); }
}
