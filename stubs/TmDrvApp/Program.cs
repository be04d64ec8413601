// Заглушка TmDrvApp.exe, программы USB-считывателя иБаттон.
// иБаттон на считывателе - образ памяти 8 КБ DS1996.hex в рабочей папке.
using System;
using System.IO;

string operation = args[0].TrimStart('/');
int offset = int.Parse(args[1]);
int length = int.Parse(args[2]);
string filePath = args[3];

if (!File.Exists("DS1996.hex"))
{
    Console.WriteLine("iButton {0} failed with status 2", operation);
    return;
}

byte[] memory = File.ReadAllBytes("DS1996.hex");
if (operation == "read")
{
    File.WriteAllBytes(filePath, memory.AsSpan(offset, length).ToArray());
}
else
{
    Array.Copy(File.ReadAllBytes(filePath), 0, memory, offset, length);
    File.WriteAllBytes("DS1996.hex", memory);
}
Console.WriteLine("iButton {0} ok.", operation);
