/*
 * Runs an external console program as a child process to read an iButton device into a file or to
 * write a file into a DS1996, and reports the outcome. Every operation builds a ReadInfo, queues
 * StartReading or StartWriting on the thread pool, and then polls that object under a lock every
 * 100 ms for up to one minute. The process's stdout and stderr handlers and its Exited handler
 * fill the same ReadInfo, and the Exited handler decides Success from the collected lines before
 * it sets IsFinished. The synchronous methods return the result through out lists, while the Async
 * methods fill ErrorList and MessageList and raise ProcessExit.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Diagnostics;

namespace ReadEventLog1996
{
    /// <summary>
    /// Each operation replaces the shared readInfo and the result lists, so one instance should run
    /// one operation at a time.
    /// </summary>
    public class USBReader
    {
        /// <summary>
        /// Executable started for every read and write; the constructor overwrites this initial
        /// value.
        /// </summary>
        public string tmrDrvAppPath = @"C:\Dropbox\Work\iButton_Reader\TmDrvApp.exe";
        public string workDir = @"C:\Dropbox\Work\iButton_Reader\WorkDir";
        /// <summary>
        /// Offset, Length and FilePath are the inputs for ReadIntoFileAsync and
        /// WriteIntoDS1996Async, and they go onto the command line unchanged.
        /// </summary>
        public int Offset;
        public int Length;

        /// <summary>
        /// State of the most recent operation; the worker and handler methods use the instance
        /// passed to them, not this field.
        /// </summary>
        ReadInfo readInfo = null;

        public String FilePath      = null;
        public String VerifyPath    = null;
        /// <summary>
        /// Set by OnProcessExit just before ProcessExit is raised.
        /// </summary>
        public Boolean Result       = false;
        /// <summary>
        /// Rebuilt at the start of each Async call, so a handler should read these lists before
        /// another operation begins.
        /// </summary>
        public List<String> ErrorList;
        public List<String> MessageList;

        public USBReader SourceUSBReader;

        /// <summary>
        /// Raised for every non-null stdout and stderr line and for a timeout, on the thread that
        /// produced it, which for process output is not the caller's thread.
        /// </summary>
        public delegate void MessageReceivedDelegate(USBReader sender, string message);
        public event MessageReceivedDelegate MessageReceived;

        // Событие для указания, что процесс завершился
        public delegate void ProcessExitDelegate(USBReader sender);
        public event ProcessExitDelegate ProcessExit;                // Событие для указания, что процесс завершился

        public int NAttemptsLeft = 3;       // сколько осталось попыток


        /// <summary>
        /// The arguments replace the default executable path and working directory.
        /// </summary>
        public USBReader(string tmrDrvAppPath0, string workDir0)
        {
            tmrDrvAppPath = tmrDrvAppPath0;
            workDir = workDir0;
        }

        /// <summary>
        /// Чтение в файл
        /// </summary>
        public bool ReadIntoFile(String filePath, int offset, int length, out List<String> errorList, out List<String> outputLines)
        {
            // Blocks the caller for up to one minute; the out lists are always assigned, even when
            // the method returns false.
            outputLines = new List<string>();
            errorList = new List<String>();

            List<String> tempErrorList = new List<String>();
            readInfo = new ReadInfo(
                        filePath, offset, length, tempErrorList);

            // StartReading runs on a pool thread, and completion is signalled only through
            // readInfo.IsFinished.
            ThreadPool.QueueUserWorkItem(this.StartReading, readInfo);

            // Подождем завершения чтения
            DateTime waitUntil = DateTime.Now.AddMinutes(1);
            do
            {
                // IsFinished is checked under the same lock the Exited handler takes when it sets
                // it.
                lock(readInfo)
                {
                    if (readInfo.IsFinished) break;
                }
                // подожиаем ...
                Thread.Sleep(100);
            } while(DateTime.Now < waitUntil);

            // проверка результатов
            lock (readInfo)
            {
                // Output collected so far is copied before the checks, so the caller also gets
                // partial output after a timeout or failure.
                outputLines.AddRange(readInfo.OutputLines);

                // Still unfinished after the loop means the minute elapsed without the Exited
                // handler or a start failure finishing the operation.
                if (!readInfo.IsFinished)
                {
                    errorList.Add("Не удалось считать устройство за отведенное время");
                    return false;
                }
                if (!readInfo.Success)
                {
                    // tempErrorList is the same list held by readInfo.ErrorList, so it carries
                    // stderr lines, a start exception message and translated known errors.
                    errorList.AddRange(tempErrorList);
                    return false;
                }

                return true;
            }
        }

        /// <summary>
        /// Has the object-parameter shape that ThreadPool.QueueUserWorkItem expects; state is not
        /// used, and the inputs come from the FilePath, Offset and Length fields.
        /// </summary>
        public void ReadIntoFileAsync(object state)
        {
            MessageList = new List<string>();
            ErrorList = new List<string>();

            List<String> tempErrorList = new List<String>();
            readInfo = new ReadInfo(
                        FilePath, Offset, Length, tempErrorList);

            ThreadPool.QueueUserWorkItem(this.StartReading, readInfo);

            // Подождем завершения чтения
            DateTime waitUntil = DateTime.Now.AddMinutes(1);
            do
            {
                lock (readInfo)
                {
                    if (readInfo.IsFinished) break;
                }
                // подожиаем ...
                Thread.Sleep(100);
            } while (DateTime.Now < waitUntil);

            // проверка результатов
            lock (readInfo)
            {
                MessageList.AddRange(readInfo.OutputLines);

                if (!readInfo.IsFinished)
                {
                    // A timeout is also streamed through MessageReceived, because no process line
                    // reported it.
                    OnMessageReceived("Не удалось считать устройство за отведенное время");
                    ErrorList.Add("Не удалось считать устройство за отведенное время");
                    OnProcessExit(false);
                    return;
                }
                if (!readInfo.Success)
                {
                    ErrorList.AddRange(tempErrorList);
                    OnProcessExit(false);
                    return;
                }

                OnProcessExit(true);
            }
        }

        /// <summary>
        /// Same flow as ReadIntoFileAsync, but it starts StartWriting and reports a write timeout.
        /// </summary>
        public void WriteIntoDS1996Async(object state)
        {
            MessageList = new List<string>();
            ErrorList = new List<string>();

            List<String> tempErrorList = new List<String>();
            readInfo = new ReadInfo(
                        FilePath, Offset, Length, tempErrorList);

            ThreadPool.QueueUserWorkItem(this.StartWriting, readInfo);

            // Подождем завершения записи
            DateTime waitUntil = DateTime.Now.AddMinutes(1);
            do
            {
                lock (readInfo)
                {
                    if (readInfo.IsFinished) break;
                }
                // подожиаем ...
                Thread.Sleep(100);
            } while (DateTime.Now < waitUntil);

            // проверка результатов
            lock (readInfo)
            {
                MessageList.AddRange(readInfo.OutputLines);

                if (!readInfo.IsFinished)
                {
                    OnMessageReceived("Не удалось сделать запись в устройство за отведенное время");
                    ErrorList.Add("Не удалось сделать запись в устройство за отведенное время");
                    OnProcessExit(false);
                    return;
                }
                if (!readInfo.Success)
                {
                    ErrorList.AddRange(tempErrorList);
                    OnProcessExit(false);
                    return;
                }

                OnProcessExit(true);
            }
        }

        private void StartReading(object objState)
        {
            ReadInfo readInfo = (ReadInfo)objState;
            Process procRead = new Process();
            procRead.StartInfo.FileName = tmrDrvAppPath;
            procRead.StartInfo.WorkingDirectory = workDir;
            // For example, Offset 0, Length 32 and FilePath C:\a b.hex give /read 0 32 "C:\a
            // b.hex", and the quotes keep a path with spaces as one argument.
            procRead.StartInfo.Arguments = String.Format(
                 "/read {0} {1} \"{2}\"",
                 readInfo.Offset, readInfo.Length, readInfo.FilePath);

            // Redirecting the standard streams requires UseShellExecute to be false.
            procRead.StartInfo.UseShellExecute = false;
            procRead.StartInfo.CreateNoWindow = true;

            // перенаправление стандартного потока в консоль
            procRead.StartInfo.RedirectStandardOutput = true;
            procRead.OutputDataReceived += (sender, e) => procRead_OutputDataReceived(readInfo, e);

            // перенаправление стандартного потока ошибок
            procRead.StartInfo.RedirectStandardError = true;
            procRead.ErrorDataReceived += (sender, e) => procRead_ErrorDataReceived(readInfo, e);

            // событие окончания процесса
            procRead.Exited += (sender, e) => procRead_Exited(readInfo, e);

            // Without this the Exited handler would never fire, and the wait loop would always run
            // out its minute.
            procRead.EnableRaisingEvents = true;

            try
            {
                procRead.Start();
                // Asynchronous line reading can begin only after Start; from then on, lines arrive
                // through the handlers on other threads.
                procRead.BeginOutputReadLine();
                procRead.BeginErrorReadLine();
            }
            catch (Exception ex)
            {
                // If Start throws, for example because the executable is missing, no Exited event
                // follows, so the operation is finished here with Success still false.
                lock(readInfo)
                {
                    readInfo.ErrorList.Add(ex.Message);
                    readInfo.IsFinished = true;
                    return;
                }
            }
        }

        void procRead_ErrorDataReceived(ReadInfo readInfo, DataReceivedEventArgs e)
        {
            // A null Data value marks the end of the stream and is not recorded.
            if(null != e.Data)
            {
                lock(readInfo)
                {
                    readInfo.ErrorList.Add(e.Data);
                }
                // The event is raised after the lock is released, so a slow subscriber does not
                // block the waiting thread or the other handler.
                OnMessageReceived(e.Data);
            }
        }

        void procRead_OutputDataReceived(ReadInfo readInfo, DataReceivedEventArgs e)
        {
            if(null != e.Data)
            {
                lock(readInfo)
                {
                    readInfo.OutputLines.Add(e.Data);
                }
                OnMessageReceived(e.Data);
            }
        }

        // после окончания выполнения процесса
        void procRead_Exited(ReadInfo readInfo, EventArgs e)
        {
            // подождем 1 сек, чтобы закрылась запись в файл
            DateTime waitUntil = DateTime.Now.AddSeconds(1);
            // The pause is ten 100 ms sleeps and runs on the thread that raised Exited.
            do
            {
                // подожиаем ...
                Thread.Sleep(100);
            } while (DateTime.Now < waitUntil);

            lock(readInfo)
            {
                // Success needs three things: no stderr line, no stdout line matching a known
                // failure, and at least one stdout line containing the read confirmation. For
                // example, stdout "iButton read ok." with empty stderr gives true, while the same
                // output plus one stderr line gives false.
                bool HasBeenOutput = false;
                readInfo.Success = true;

                if (0 != readInfo.ErrorList.Count)
                {
                    readInfo.Success = false;
                }

                if (0 != readInfo.OutputLines.Count)
                {
                    foreach (String line in readInfo.OutputLines)
                    {
                        String errorLine = GetKnownError(line);
                        if (!String.IsNullOrEmpty(errorLine))
                        {
                            readInfo.ErrorList.Add(errorLine);
                            readInfo.Success = false;
                        }
                        if (line.Contains("iButton read ok."))
                        {
                            HasBeenOutput = true;
                        }
                    }
                }

                // A clean run that never printed the confirmation still counts as a failure.
                readInfo.Success &= HasBeenOutput;
                // Set last and inside the lock, so the waiting thread never sees IsFinished before
                // Success is final.
                readInfo.IsFinished = true;
            }
        }

        /// <summary>
        /// Returns null unless the line contains the failure phrase; otherwise only that phrase is
        /// replaced, so "iButton read failed with status X" becomes "Ошибка чтение иБаттон. Статус
        /// X".
        /// </summary>
        String GetKnownError(String line)
        {
            String ret = null;
            if (line.Contains("iButton read failed with status"))
            {
                ret = line.Replace("iButton read failed with status", "Ошибка чтение иБаттон. Статус");
            }
            return ret;
        }

        /// <summary>
        /// Synchronous counterpart of WriteIntoDS1996Async, with the same one-minute wait and the
        /// same out-list rules as ReadIntoFile.
        /// </summary>
        public bool WriteIntoDS1996(String filePath, int offset, int length, out List<String> errorList, out List<String> outputLines)
        {
            outputLines = new List<string>();
            errorList = new List<String>();

            List<String> tempErrorList = new List<String>();
            readInfo = new ReadInfo(
                        filePath, offset, length, tempErrorList);

            ThreadPool.QueueUserWorkItem(this.StartWriting, readInfo);

            // Подождем завершения записи
            DateTime waitUntil = DateTime.Now.AddMinutes(1);
            do
            {
                lock (readInfo)
                {
                    if (readInfo.IsFinished) break;
                }
                // подожиаем ...
                Thread.Sleep(100);
            } while (DateTime.Now < waitUntil);

            // проверка результатов
            lock (readInfo)
            {
                outputLines.AddRange(readInfo.OutputLines);

                if (!readInfo.IsFinished)
                {
                    errorList.Add("Не удалось сделать запись в устройство за отведенное время");
                    return false;
                }
                if (!readInfo.Success)
                {
                    errorList.AddRange(tempErrorList);
                    return false;
                }

                return true;
            }
        }

        private void StartWriting(object objState)
        {
            ReadInfo readInfo = (ReadInfo)objState;
            Process procWrite = new Process();
            procWrite.StartInfo.FileName = tmrDrvAppPath;
            procWrite.StartInfo.WorkingDirectory = workDir;
            // Same command-line layout as a read, with /write in its place; the file at FilePath
            // is the data source.
            procWrite.StartInfo.Arguments = String.Format(
                 "/write {0} {1} \"{2}\"",
                 readInfo.Offset, readInfo.Length, readInfo.FilePath);

            procWrite.StartInfo.UseShellExecute = false;
            procWrite.StartInfo.CreateNoWindow = true;

            // перенаправление стандартного потока в консоль
            procWrite.StartInfo.RedirectStandardOutput = true;
            // A write reuses the read's output and error handlers, so its lines land in the same
            // ReadInfo lists and raise MessageReceived in the same way.
            procWrite.OutputDataReceived += (sender, e) => procRead_OutputDataReceived(readInfo, e);

            // перенаправление стандартного потока ошибок
            procWrite.StartInfo.RedirectStandardError = true;
            procWrite.ErrorDataReceived += (sender, e) => procRead_ErrorDataReceived(readInfo, e);

            // событие окончания процесса
            procWrite.Exited += (sender, e) => procWrite_Exited(readInfo, e);

            procWrite.EnableRaisingEvents = true;

            try
            {
                procWrite.Start();
                procWrite.BeginOutputReadLine();
                procWrite.BeginErrorReadLine();
            }
            catch (Exception ex)
            {
                lock (readInfo)
                {
                    readInfo.ErrorList.Add(ex.Message);
                    readInfo.IsFinished = true;
                    return;
                }
            }
        }

        // после окончания выполнения процесса записи
        void procWrite_Exited(ReadInfo readInfo, EventArgs e)
        {
            // подождем 1 сек, чтобы закрылась запись в файл
            DateTime waitUntil = DateTime.Now.AddSeconds(1);
            do
            {
                // подожиаем ...
                Thread.Sleep(100);
            } while (DateTime.Now < waitUntil);

            lock (readInfo)
            {
                bool HasBeenOutput = false;
                readInfo.Success = true;

                if (0 != readInfo.ErrorList.Count)
                {
                    readInfo.Success = false;
                }

                if (0 != readInfo.OutputLines.Count)
                {
                    foreach (String line in readInfo.OutputLines)
                    {
                        // Write output is also checked against the read-failure phrase through
                        // GetKnownError.
                        String errorLine = GetKnownError(line);
                        if (!String.IsNullOrEmpty(errorLine))
                        {
                            readInfo.ErrorList.Add(errorLine);
                            readInfo.Success = false;
                        }
                        // Only the write confirmation counts here; a line with the read
                        // confirmation would leave HasBeenOutput false.
                        if (line.Contains("iButton write ok."))
                        {
                            HasBeenOutput = true;
                        }
                    }
                }

                readInfo.Success &= HasBeenOutput;
                readInfo.IsFinished = true;
            }
        }


        /// <summary>
        /// Does nothing when no handler is attached.
        /// </summary>
        protected void OnMessageReceived(string message)
        {
            if (MessageReceived != null)
                MessageReceived(this, message);
        }

        protected void OnProcessExit(Boolean result)
        {
            // Result is stored before the event, so a handler that reads sender.Result sees this
            // operation's outcome.
            Result = result;
            if (ProcessExit != null)
                ProcessExit(this);
        }

        // класс для внутреннего использования при считывании
        public class ReadInfo
        {
            public String FilePath;
            public int Offset;
            public int Length;
            /// <summary>
            /// Supplied by the caller through the constructor, so the caller's list and this field
            /// are one object.
            /// </summary>
            public List<String> ErrorList = null;
            public List<String> OutputLines = new List<string>();
            /// <summary>
            /// IsFinished and Success are read and written only under lock on this object, and
            /// Success is meaningful only once IsFinished is true.
            /// </summary>
            public Boolean IsFinished = false;
            public Boolean Success = false;

            public ReadInfo(
                String filePath, int offset, int length, List<String> errorList)
            {
                FilePath = filePath;
                Offset = offset;
                Length = length;
                ErrorList = errorList;
            }
        }
    }
}
