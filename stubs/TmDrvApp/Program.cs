// Stand-in for TmDrvApp.exe, the program that drives the iButton USB reader.
// The iButton on the reader is the 8 KB memory image DS1996.hex in the working directory.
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
