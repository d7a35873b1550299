/*
 * Downloads files from URLs into a local cache directory and returns their local paths.
 * Download(url) names the file after the lowercase hex MD5 of the URL and passes it to
 * Download(url, fileName), which returns a file already on disk at once and otherwise awaits a
 * download shared through pendingDownloads, so concurrent requests for one path share one
 * WebClient transfer. SaveLocation must be set before any call. A failure is written to the
 * console, the path's pending entry is dropped, and an empty string is returned instead of an
 * exception.
 */
using Java.Interop;
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;

namespace Lorralor.Assemble.Visualization.UI.Android
{
    public class FileCache
    {
        /// <summary>
        /// Directory every cached file is written under; Download(url) throws while it is null or
        /// empty, and the two-argument Download passes it straight to Path.Combine.
        /// </summary>
        public static string SaveLocation;

        /// <summary>
        /// Maps each target file path to its in-flight download task so callers asking for the same
        /// path await the same task; guarded by pendingDownloadsLock.
        /// </summary>
        private static Dictionary<string, Task> pendingDownloads = new Dictionary<string, Task>();
        public const string VisualizationFileName = "\\visualization.vvs";
        private static object pendingDownloadsLock = new object();
        /// <summary>
        /// One MD5 instance shared by all callers; GenerateMD5 locks on it because a single
        /// HashAlgorithm instance must not compute two hashes at once.
        /// </summary>
        private static HashAlgorithm hashAlgo = new MD5CryptoServiceProvider();

        public static async Task<string> Download(string url)
        {
            if (String.IsNullOrEmpty(SaveLocation))
            {
                throw new Exception("SaveLocation cannot be empty!");
            }
            string filename = GenerateMD5(url);
            return await Download(url, filename);
        }

        /// <summary>
        /// Returns the 16-byte MD5 of the UTF-8 bytes as 32 lowercase hex characters, high nibble
        /// first; e.g. a byte 0xAB becomes "ab".
        /// </summary>
        static string GenerateMD5(string s)
        {
            byte[] result;
            lock (hashAlgo)
                result = hashAlgo.ComputeHash(Encoding.UTF8.GetBytes(s));
            char[] hashReturn = new char[32];

            for (int i = 0; i < 16; i++)
            {
                hashReturn[i * 2] = (char)HexCode(result[i] >> 4);
                hashReturn[i * 2 + 1] = (char)HexCode(result[i] & 0xF);
            }

            return new string(hashReturn);
        }

        private static Task DownloadFileTaskAsync(string url, string location)
        {
            Task task;

            lock (pendingDownloadsLock)
            {
                // A download for this path has already started, so its task is returned rather
                // than starting a second write to the same file.
                if (pendingDownloads.TryGetValue(location, out task))
                {
                    return task;
                }

                var client = new WebClient();
                // The task is stored before the lock is released, so any later caller for this
                // location finds it.
                pendingDownloads.Add(location, task = client.DownloadFileTaskAsync(url, location));
                return task;
            }
        }

        public static async Task<string> Download(string url, string fileName)
        {
            string location = null;
            try
            {
                location = Path.Combine(SaveLocation, fileName);
                // A file already on disk counts as cached; its content is not checked.
                if (File.Exists(location))
                    return location;

                await DownloadFileTaskAsync(url, location);

                return location;
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex);
                // location stays null when Path.Combine threw, e.g. on a null SaveLocation, and
                // then there is no entry to remove. Removing it after a failure lets the next call
                // start a fresh download instead of awaiting the faulted task.
                if (location != null)
                    RemovePendingDownload(location);
                return String.Empty;
            }
        }

        static void RemovePendingDownload(string id)
        {
            lock (pendingDownloadsLock)
                pendingDownloads.Remove(id);
        }

        /// <summary>
        /// Converts a value 0–15 to the character code of its lowercase hex digit: 0–9 count up
        /// from '0', 10–15 count up from 'a', so 11 gives 98 ('b').
        /// </summary>
        static int HexCode(int i)
        {
            if (i < 10)
            {
                return (int)(48 + i); // it's 48 to 57
            }
            else
            {
                return (int)(97 + (i - 10)); // it's 97 - 102
            }
        }
    }
}
