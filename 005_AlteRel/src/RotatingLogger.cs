/*
 * Appends timestamped lines to size-limited log files and keeps numbered generations of them. The
 * static Log and LogAndPrint look up or create one cached RotatingLogger per file argument, then
 * start WriteLogAsync without awaiting it. Every write goes to "<name>_0.log". When appending
 * would push that file past the size limit, RotateLogFiles shifts each "<name>_i.log" up by one
 * and drops the oldest. One static semaphore serialises every write and rotation across all
 * instances.
 */
using System;
using System.IO;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Collections.Concurrent;

namespace AlteRel
{
    public class RotatingLogger
    {
        /// <summary>
        /// The semaphore is static, so it locks across every logger instance, not just one file.
        /// </summary>
        private static readonly SemaphoreSlim _semaphore = new SemaphoreSlim(1, 1);

        private readonly string _logDirectory;
        private readonly string _logFileName;
        private readonly int _maxFileSizeInBytes; // Maximum file size in bytes
        private readonly int _maxFileCount;      // Maximum number of rotated files to keep

  
        private static readonly ConcurrentDictionary<string, RotatingLogger> _loggers = new();

        /// <summary>
        /// A blank directory means the application base directory, and a relative one is resolved
        /// against it; the directory is created at once. maxFileSizeInMB is converted to bytes, so
        /// the default of 20 gives 20,971,520.
        /// </summary>
        public RotatingLogger(string logDirectory, string logFileName, int maxFileSizeInMB = 20, int maxFileCount = 5)
        {
            _logDirectory = string.IsNullOrWhiteSpace(logDirectory)
                ? AppContext.BaseDirectory
                : Path.IsPathRooted(logDirectory)
                    ? logDirectory
                    : Path.Combine(AppContext.BaseDirectory, logDirectory);

            _logFileName = logFileName;
            _maxFileSizeInBytes = maxFileSizeInMB * 1024 * 1024;
            _maxFileCount = maxFileCount;

            Directory.CreateDirectory(_logDirectory);
        }

        /// <summary>
        /// Caches one logger per exact file string. The file's directory (or Logs when it has none)
        /// becomes the log directory, and its name without extension becomes the base name. So
        /// passwordhasher.log writes to Logs/passwordhasher_0.log under the base directory.
        /// </summary>
        private static RotatingLogger GetLogger(string file)
        {
            return _loggers.GetOrAdd(file, f =>
            {
                var dir = Path.GetDirectoryName(f);
                if (string.IsNullOrWhiteSpace(dir)) dir = "Logs";

                var baseName = Path.GetFileNameWithoutExtension(f);
                if (string.IsNullOrWhiteSpace(baseName)) baseName = "log";

                return new RotatingLogger(dir, baseName, maxFileSizeInMB: 20, maxFileCount: 5);
            });
        }


        /// <summary>
        /// A null file means nothing is logged. The message is followed by the optional timestamp
        /// in round-trip "o" format, then the exception's message, stack trace and source on
        /// separate lines, then spacesbelow extra line breaks.
        /// </summary>
        public static void Log(string msg, string? file, Exception? exc = null, int spacesbelow = 0, DateTime? t = null)
        {
            if (null == file) { return; }

            string onemsg = msg;
            if (null != t)
            {
                onemsg += (Environment.NewLine + $"[{t?.ToString("o")}]");
            }

            if (null != exc)
            {
                onemsg += (Environment.NewLine
                    + $"Exception -> {exc.Message}"
                    + $"{Environment.NewLine}StackTrace: {exc.StackTrace}"
                    + $"{Environment.NewLine}Source: {exc.Source}");
            }

            for (int i = 0; i < spacesbelow; i++) { onemsg += Environment.NewLine; }

            // The task is discarded, so Log returns before the write finishes, and write errors
            // only reach standard error.
            _ = GetLogger(file).WriteLogAsync(onemsg);
        }



        /// <summary>
        /// Prints to the console with a local "G" timestamp, ignoring console failures, then logs
        /// with the current local time.
        /// </summary>
        public static void LogAndPrint(string msg, string? file, Exception? exc = null)
        {
            try
            {
                Console.WriteLine(DateTime.Now.ToString("G") + " : " + msg);
            }
            catch { }
            if (null != file)
            {
                Log(msg, file, exc, 0, DateTime.Now);
            }
        }


        /// <summary>
        /// Each line starts with a UTC timestamp to the millisecond, and ex, when given, is
        /// appended in full. With console set, the line is also echoed to standard output.
        /// </summary>
        public async Task WriteLogAsync(string message, bool console=false, Exception? ex = null)
        {
            try
            {
                await _semaphore.WaitAsync();
                Directory.CreateDirectory(_logDirectory);

                string logFilePath = GetCurrentLogFilePath();
                string logMessage = $"{DateTime.UtcNow:yyyy-MM-dd HH:mm:ss.fff} : {message}{Environment.NewLine}";
                if (ex != null)
                {
                    logMessage += $"{ex.ToString()}{Environment.NewLine}";
                }

                if (File.Exists(logFilePath))
                {
                    FileInfo fileInfo = new FileInfo(logFilePath);
                    // Rotation is decided before writing: the existing size plus the message's
                    // UTF-8 byte count must stay within the limit. A missing file is never
                    // rotated, so a single message larger than the limit is still written.
                    if (fileInfo.Length + Encoding.UTF8.GetByteCount(logMessage) > _maxFileSizeInBytes)
                    {
                        // Rotate the logs only when the file size exceeds the limit
                        RotateLogFiles();
                        logFilePath = GetCurrentLogFilePath();
                    }
                }
                if (console) { Console.Write(logMessage); }
                await File.AppendAllTextAsync(logFilePath, logMessage, Encoding.UTF8);
            }
            catch (Exception e)
            {
                Console.Error.WriteLine($"Failed to write log: {e.Message}");
            }
            finally
            {
                // The release is in finally so a failed write does not block later ones.
                _semaphore.Release();
            }
        }

        private string GetCurrentLogFilePath()
        {
            return Path.Combine(_logDirectory, $"{_logFileName}_0.log");
        }

        /// <summary>
        /// Works from the oldest slot downward. With maxFileCount 5 it deletes _4, then moves _3 to
        /// _4, _2 to _3, _1 to _2 and _0 to _1, leaving _0 free for the next append. Going downward
        /// means no move lands on a file that has not yet been moved.
        /// </summary>
        private void RotateLogFiles()
        {
            for (int i = _maxFileCount - 1; i >= 0; i--)
            {
                string currentFile = Path.Combine(_logDirectory, $"{_logFileName}_{i}.log");
                string nextFile = Path.Combine(_logDirectory, $"{_logFileName}_{i + 1}.log");

                if (i == _maxFileCount - 1)
                {
                    if (File.Exists(currentFile))
                    {
                        File.Delete(currentFile);
                    }
                }

                if (File.Exists(currentFile))
                {
                    File.Move(currentFile, nextFile);
                }
            }
        }
    }
}
