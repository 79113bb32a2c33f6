/*
 * Each message always goes to Logger.Debug under the SettingCommand category, is echoed to the
 * console unless turned off, and is appended to a text file once LogPath has been set. File output
 * is optional: until the path is assigned, only the debug log and the console receive messages.
 * Each call opens the file, appends one line and closes it again, under a lock on the instance.
 */
using System.IO;
using Umbrella.Common.Data.Log;
using Umbrella.Common.Log;

namespace SettingCommand
{
    internal class AppLogger
    {
        /// <summary>
        /// Stays null until LogPath is assigned, and while it is null WriteLine skips the file
        /// output.
        /// </summary>
        private FileInfo _fileInfo;

        /// <summary>
        /// メッセージを保存するだけでなく、デバッグ用としてコンソールにも表示するラッパー定義メソッド
        /// </summary>
        /// <param name="msg">メッセージ</param>
        /// <param name="isOutputToConsole">情報保存と同時にコンソールへ表示する場合は true</param>
        /// <param name="withTimeStamp">ログファイルへ時刻を付けて書く場合は true</param>
        public void WriteLine(string msg, bool isOutputToConsole = true, bool withTimeStamp = false)
        {
            Logger.Debug(LogCategory.SettingCommand, msg);
            if (isOutputToConsole)
            {
                System.Console.WriteLine(msg);
            }

            if (_fileInfo == null)
            {
                return;
            }

            // Locking on the instance makes concurrent calls append whole lines one after another,
            // because each call opens and closes the file on its own.
            lock (this)
            {
                Stream stream = null;
                try
                {
                    stream = _fileInfo.Open(FileMode.Append, FileAccess.Write);
                    using (StreamWriter writer = new StreamWriter(stream))
                    {
                        // FileStream は、Writerにstreamの所有権が移った時点で、
                        // そこでdispose責任が発生するので、Dispose不要。
                        // http://referencesource.microsoft.com/#mscorlib/system/IO/streamwriter.cs,28b14371e48825f5,references
                        stream = null;
                        // With withTimeStamp set, the line becomes "[<DateTime.Now in current
                        // culture format>] msg"; otherwise msg is written unchanged.
                        writer.WriteLine(withTimeStamp ? $"[{System.DateTime.Now}] {msg}" : msg);
                    }
                }
                finally
                {
                    // Non-null only when Open succeeded but building the writer threw, so the
                    // opened file is still closed.
                    stream?.Dispose();
                }
            }
        }

        /// <summary>
        /// ログ保存先パスを設定するプロパティ
        /// </summary>
        public string LogPath
        {
            set
            {
                // A missing directory is created right away, while the file itself is first
                // created by the FileMode.Append open.
                _fileInfo = new FileInfo(value);
                if (!_fileInfo.Directory.Exists)
                {
                    _fileInfo.Directory.Create();
                }
            }
        }

        ~AppLogger()
        {
            // The finalizer appends an empty line to the log file when a path is set, and it still
            // passes through Logger.Debug but not the console.
            WriteLine("", false);
        }
    }
}
