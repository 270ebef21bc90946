/*
 * Lists the attached boards and opens the first one. It sets and clears bit 3 of digital port 0,
 * reading the port after each change. It then writes 100 to analog channel code 0xB1, sets that
 * channel's gain to 2, reads it back and closes the handle.
 */
using System;
using WebIOWrap;

short units = WebIO.WebIO_Initial();
Console.WriteLine($"boards: {units}");

var list = new WebIO.tagWEBIOUNIT[units];
WebIO.WebIO_BrowseDevice(list);
foreach (var unit in list)
    Console.WriteLine($"  Dev{unit.btDevNo} unit {unit.btUnitID}: {unit.szName}, {unit.btTotalCh} channels");
// An empty list has no list[0] to open, so the program stops here.
if (units == 0)
    return;

int handle = WebIO.WebIO_Open(list[0].btDevNo, list[0].btUnitID);
Console.WriteLine($"open Dev{list[0].btDevNo}: handle {handle}");

byte port = 0;
Console.WriteLine($"bit 3 on: {WebIO.WebIO_WriteBitDIOoN(handle, 0, 3)}");
WebIO.WebIO_ReadDIO(handle, 0, ref port);
Console.WriteLine($"port 0 = 0x{port:X2}");
Console.WriteLine($"bit 3 off: {WebIO.WebIO_WriteBitDIOoFF(handle, 0, 3)}");
WebIO.WebIO_ReadDIO(handle, 0, ref port);
Console.WriteLine($"port 0 = 0x{port:X2}");

int value = 0;
Console.WriteLine($"write CH1 = 100: {WebIO.WebIO_WriteAIO(handle, 0xB1, 100)}");
Console.WriteLine($"gain CH1 = 2: {WebIO.WebIO_SetGainAIO(handle, 0xB1, 2)}");
WebIO.WebIO_ReadAIO(handle, 0xB1, ref value);
Console.WriteLine($"read CH1 = {value}");

Console.WriteLine($"close: {WebIO.WebIO_Close(handle)}");
