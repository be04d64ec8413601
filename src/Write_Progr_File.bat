@echo off
rem Writes the programming file into the iButton at 0x1840 (6208), 1632 bytes
cd /d "%~dp0"
"%~dp0TmDrvApp.exe" /write 6208 1632 %1
pause
