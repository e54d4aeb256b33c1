/*
 * Exchanges commands with a device through files in a working directory read from the current
 * user's registry. Every exchange file name gets the port number appended, so with PortNum "1" the
 * output file is "SR_OUT.001"; the status file is the one name used as is. ExecuteCommand clears
 * earlier replies, writes the packet and then the start file with the device code, and waits on
 * created files for this port. The wait ends on a complete-plus-output pair, an error file it can
 * parse, or the timeout. The serial number is read lazily from the status file and cached once
 * found.
 */
using System;
using System.IO;
using System.Threading;
using System.Xml;
using Brarovo.Front.Api.Exceptions;
using TelsavelRes = Brarovo.Front.Api.TelsaLin.Resources.TelsavelResources;
using Microsoft.Win32;
using System.Text;
using System.Text.RegularExpressions;

namespace Brarovo.Front.Api.TelsaLin.Driver
{
    internal class FileConnection : IConnection
    {
        private const String TransferFileName = "SR_DATI.00";
        private const String StartFileName = "SR_START.00";
        private const String ErrorFileName = "SR_ERR.00";
        private const String OutputFileName = "SR_OUT.00";
        private const String CompleteFileName = "FINESCO.00";
        private const String StatusFileName = "SR_STATUS.xml";

        /// <summary>
        /// Driver-side codes are negative, so they cannot collide with device codes parsed from the
        /// error file, which are digit runs.
        /// </summary>
        private const Int32 CommandTimeoutErrorCode = -1;
        private const Int32 UnexpectedErrorCode = -2;
        private const Int32 ConnectionErrorCode = -3;

        private readonly FileConnectionSettings currentSettings;
        private readonly DirectoryInfo workingDirectory;
        private readonly Char directorySeparator = Path.DirectorySeparatorChar;

        private Int32 lastCommandNumber = -1;
        /// <summary>
        /// Stays null until a non-empty value is found, so a failed lookup is tried again on the
        /// next read.
        /// </summary>
        private String serialNumber;

        /// <summary>
        /// Always reports connected; the file exchange keeps no live link to check.
        /// </summary>
        public Boolean Connected
        {
            get { return true; }
        }

        public String SerialNumber
        {
            // Each read goes through TryReadSerialNumber, which returns the cached value or reads
            // the status file again.
            get { return TryReadSerialNumber(); }
        }

        /// <summary>
        /// Succeeds only when settings are FileConnectionSettings and the registry value exists. A
        /// missing key, a missing value or the wrong settings type ends in a DeviceException with
        /// ConnectionErrorCode. A non-string value throws InvalidOperationException, which is
        /// logged and rethrown.
        /// </summary>
        public FileConnection(IConnectionSettings settings)
        {
            if (settings is FileConnectionSettings fileSettings)
            {
                currentSettings = fileSettings;
                PluginContext.Log.Info("FileConnection: ctor");
                try
                {
                    using (RegistryKey key = Registry.CurrentUser.OpenSubKey(@"Software\TELSAVEL Engineering\TELSAVELWpos1"))
                    {
                        object value = key?.GetValue("TELSAVELWpos1");
                        if (value != null)
                        {
                            string strVal = value as string;
                            PluginContext.Log.Info("Working directory from registry key TELSAVELWpos1: " + (strVal ?? value.ToString()));
                            workingDirectory = new DirectoryInfo(strVal ?? throw new InvalidOperationException());
                            // This is the only path that leaves the constructor without throwing.
                            return;
                        }
                    }
                }
                catch (Exception exception)
                {
                    PluginContext.Log.Error($"FileConnection: ctor error:{exception}");
                    throw;
                }
            }

            PluginContext.Log.Error("FileConnection: settings error");
            throw new DeviceException(ConnectionErrorCode, TelsavelRes.ErrorConnectionSettings);
        }


        public void Dispose()
        {
        }

        /// <summary>
        /// Removes all five port-suffixed exchange files so leftovers from an earlier session are
        /// not read as replies; the settings argument is not used.
        /// </summary>
        public void Open(IConnectionSettings settings)
        {
            PluginContext.Log.Info("FileConnection: Open");
            
            DeleteFile(CompleteFileName, true);
            DeleteFile(OutputFileName, true);
            DeleteFile(ErrorFileName, true);
            DeleteFile(TransferFileName, true);
            DeleteFile(StartFileName, true);
        }

        public void Close()
        {
            PluginContext.Log.Info("FileConnection: Close");
        }

        public ResponseData ExecuteCommand(Byte[] packet)
        {
            PluginContext.Log.Info("FileConnection: ExecuteCommand");
            // Set by the watcher; together with the timeout token's wait handle it drives the wait
            // loop below.
            using (AutoResetEvent fileExistsEvent = new AutoResetEvent(false))

            {
                // The token cancels itself once the configured Timeout elapses, which signals the
                // second wait handle.
                using (CancellationTokenSource cancellationTokenSource = new CancellationTokenSource(currentSettings.Timeout))
                {
                    // The filter "*.00" plus PortNum matches only this port's exchange files, for
                    // example "SR_ERR.001" when PortNum is "1".
                    using (FileSystemWatcher fileWatcher = new FileSystemWatcher($"{workingDirectory.FullName}{directorySeparator}",
                        $"*.00{currentSettings.PortNum}"))

                    {
                        FileSystemEventHandler onFileCreated = (sender, args) => fileExistsEvent?.Set();
                        fileWatcher.Created += onFileCreated;

                        // Watching starts before the request files are written, so a reply created
                        // quickly is not missed.
                        fileWatcher.EnableRaisingEvents = true;
                        
                        DeleteFile(ErrorFileName, true);
                        DeleteFile(CompleteFileName, true);
                        DeleteFile(OutputFileName, true);
                        // DeleteFile swallows IOException, so existence is checked again; a stale
                        // reply left behind could otherwise be taken for this command's answer.
                        if (FileExists(ErrorFileName, true) || FileExists(CompleteFileName, true) || FileExists(OutputFileName, true))
                        {
                            PluginContext.Log.Error("FileConnection: previous reply files could not be deleted");
                            throw new DeviceException(UnexpectedErrorCode, TelsavelRes.UnexpectedError);
                        }
                        
                        // The packet is written to the transfer file before the start file, so it
                        // is on disk by the time the start file appears.
                        WriteFileText(TransferFileName, true, packet);

                        WriteFileText(StartFileName, true, currentSettings.ExchangeEncoding.GetBytes(currentSettings.DeviceCode));

                        try
                        {
                            int eventIndex;
                            // WaitAny returns 0 when a matching file was created and 1 when the
                            // timeout fires. The event auto-resets, so several creations between
                            // checks collapse into one wake-up; this is why each pass checks every
                            // reply file. If no reply is ready, the loop waits again.
                            while ((eventIndex = WaitHandle.WaitAny(new WaitHandle[] { fileExistsEvent, cancellationTokenSource.Token.WaitHandle })) == 0)
                            {
                                PluginContext.Log.Info("FileConnection: ExecuteCommand signal eventIndex == 0");
                                // Success needs both the complete file and the output file; either
                                // one alone keeps the loop waiting.
                                if (FileExists(CompleteFileName, true) && FileExists(OutputFileName, true))
                                {
                                    string text = ReadFileText(OutputFileName, true);
                                    PluginContext.Log.Info("FileConnection: Complete file text:" + text);

                                    // Tries to cache the serial number now that the device has
                                    // answered.
                                    if (string.IsNullOrEmpty(SerialNumber))
                                    {
                                        TryReadSerialNumber();
                                    }

                                    return new ResponseData(0, "Ok", text);
                                }
                                if (FileExists(ErrorFileName, true))
                                {
                                    PluginContext.Log.Error("FileConnection: Error file exists!");
                                    string errorText = ReadFileText(ErrorFileName, true);
                                    PluginContext.Log.Error("FileConnection: Error file text:"+ errorText);
                                    // Error text such as "E12: paper out" yields code 12 and
                                    // message "paper out". Text in any other shape is logged, and
                                    // the loop keeps waiting.
                                    var match = Regex.Match(errorText, @"E(\d+): (.*)");
                                    if (match.Success)
                                    {
                                        int errorCode = int.Parse(match.Groups[1].Value);
                                        string errorMessage = match.Groups[2].Value;
                                        PluginContext.Log.Error($"FileConnection: ErrorCode:{errorCode}, ErrorMessage:{errorMessage}");
                                        return new ResponseData(errorCode, errorMessage, string.Empty);
                                    }
                                }
                            }

                            // Index 1 means the timeout elapsed before any accepted reply.
                            if (eventIndex == 1)
                            {
                                PluginContext.Log.Info("FileConnection: ExecuteCommand signal eventIndex == 1 - timeout");
                                throw new DeviceException(CommandTimeoutErrorCode, TelsavelRes.ErrorCommandExecutionTimeout);
                            }

                            PluginContext.Log.Info("FileConnection: ExecuteCommand unexpected error");
                        }
                        finally
                        {
                            // The handler is detached before the enclosing using blocks dispose
                            // the watcher and the event.
                            fileWatcher.Created -= onFileCreated;
                        }

                        // Reached only if WaitAny returned an index other than 0 or 1.
                        throw new DeviceException(UnexpectedErrorCode, TelsavelRes.UnexpectedError);
                    }
                }
            }
        }


        /// <summary>
        /// Each path is the working directory, a separator and the name, with PortNum appended when
        /// asked.
        /// </summary>
        private bool FileExists(string fileName, bool appendPortNum)
        {
            string fileNameEffective = appendPortNum ? $"{fileName}{currentSettings.PortNum}" : fileName;
            return File.Exists($"{workingDirectory.FullName}{directorySeparator}{fileNameEffective}");
        }

        private string ReadFileText(string fileName, bool appendPortNum)
        {
            string fileNameEffective = appendPortNum ? $"{fileName}{currentSettings.PortNum}" : fileName;
            PluginContext.Log.Info("ReadFileText " + fileNameEffective);

            // Three attempts in all: retryCount drops to 2, 1 and 0 before each read, with a 15 ms
            // pause after each of the first two failures. The third failure, of any exception
            // type, is wrapped in a DeviceException.
            int retryCount = 3;
            while (true)
            {
                try
                {
                    retryCount -= 1;
                    return File.ReadAllText($"{workingDirectory.FullName}{directorySeparator}{fileNameEffective}");
                }
                catch (Exception ex)
                {
                    if (retryCount > 0)
                    {
                        PluginContext.Log.Warn("Error while reading file " + fileNameEffective+", retry attempt");
                        Thread.Sleep(15);
                        continue;
                    }
                    PluginContext.Log.Error($"Exception occured while reading file {fileNameEffective}: {ex}");
                    throw new DeviceException(UnexpectedErrorCode, TelsavelRes.UnexpectedError, ex);
                }
            }
        }

        /// <summary>
        /// Overwrites any existing file; write errors are not caught and reach the caller.
        /// </summary>
        private void WriteFileText(string fileName, bool appendPortNum, byte[] data)
        {
            string fileNameEffective = appendPortNum ? $"{fileName}{currentSettings.PortNum}" : fileName;
            PluginContext.Log.Info("WriteFileText " + fileNameEffective);
            File.WriteAllBytes($"{workingDirectory.FullName}{directorySeparator}{fileNameEffective}", data);
        }
        
        /// <summary>
        /// Only IOException is logged and ignored; other failures, such as access denied, propagate
        /// to the caller.
        /// </summary>
        private void DeleteFile(string fileName, bool appendPortNum)
        {
            string fileNameEffective = appendPortNum ? $"{fileName}{currentSettings.PortNum}" : fileName;
            PluginContext.Log.Info("DeleteFile " + fileNameEffective);
            string fullFileName = $"{workingDirectory.FullName}{directorySeparator}{fileNameEffective}";
            try
            {
                if (FileExists(fileName, appendPortNum))
                {
                    File.Delete(fullFileName);
                }
            }
            catch (IOException exception)
            {
                PluginContext.Log.Warn(string.Format("DeleteFile failed with exception:{0}", exception));
            }
        }

        /// <summary>
        /// Returns the cached value when present. Otherwise it reads the unsuffixed status file and
        /// takes the first non-empty Matricola element directly under the root. A missing file, a
        /// read failure, bad XML or no value all return null without caching.
        /// </summary>
        private String TryReadSerialNumber()
        {
            if (!String.IsNullOrEmpty(serialNumber))
            {
                return serialNumber;
            }

            if (!FileExists(StatusFileName, false))
            {
                PluginContext.Log.Warn("SR_STATUS.xml not found");
                return null;
            }

            string fileText;
            try
            {
                fileText = ReadFileText(StatusFileName, false);
                PluginContext.Log.Info("Loaded SR_STATUS.xml successfully: " + fileText);
            }
            catch (Exception e)
            {
                PluginContext.Log.Warn("Failed to load SR_STATUS.xml: " + e.Message);
                return null;
            }

            try
            {
                var xDocument = new XmlDocument();
                xDocument.LoadXml(fileText);
                var nodes = xDocument.DocumentElement?.SelectNodes("Matricola");
                if (nodes != null)
                {
                    foreach (XmlNode node in nodes)
                    {
                        if (!String.IsNullOrEmpty(node.InnerText))
                        {
                            serialNumber = node.InnerText;
                            PluginContext.Log.Info("Found serial number: " + serialNumber);
                            return serialNumber;
                        }
                    }
                }

                PluginContext.Log.Warn("Serial Number not found");
                return null;
            }
            catch (Exception exc)
            {
                PluginContext.Log.Warn("Failed to parse SR_STATUS.xml: " + exc.Message);
                return null;
            }
        }
    }
}
