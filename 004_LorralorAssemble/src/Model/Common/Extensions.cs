/*
 * Adds a connect with timeout to Socket, a recursive directory copy and two MemoryStream helpers
 * for writing a whole array and reading back the whole content.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Sockets;
using System.Net;

namespace Lorralor.Assemble.Model.Common
{
	public static class Extensions
	{
		public static void Connect(this Socket socket, EndPoint endpoint, TimeSpan timeout)
		{
			IAsyncResult result = socket.BeginConnect(endpoint, null, null);
			// Waits up to timeout for the asynchronous connect; on expiry the socket is closed and
			// a SocketException with TimedOut is thrown, so a retry needs a new socket.
			bool success = result.AsyncWaitHandle.WaitOne(timeout, true);
			if (success)
			{
				socket.EndConnect(result);
			}
			else
			{
				socket.Close();
				throw new SocketException((int)SocketError.TimedOut);
			}
		}


		public static void DirectoryCopy(string sourceDirName, string destDirName, bool copySubDirs)
		{
			DirectoryInfo dir = new DirectoryInfo(sourceDirName);
			DirectoryInfo[] dirs = dir.GetDirectories();

			if (!dir.Exists)
			{
				throw new System.IO.DirectoryNotFoundException("Source directory does not exist or could not be found: " + sourceDirName);
			}

			// If the destination directory doesn't exist, create it.
			if (!Directory.Exists(destDirName))
			{
				Directory.CreateDirectory(destDirName);
			}

			// Get the files in the directory and copy them to the new location.
			FileInfo[] files = dir.GetFiles();
			foreach (FileInfo file in files)
			{
				string temppath = Path.Combine(destDirName, file.Name);
				// Overwrite is false, so an existing file of the same name in the destination
				// makes CopyTo throw.
				file.CopyTo(temppath, false);
			}

			// If copying subdirectories, copy them and their contents to new location.
			if (copySubDirs)
			{
				foreach (DirectoryInfo subdir in dirs)
				{
					string temppath = Path.Combine(destDirName, subdir.Name);
					DirectoryCopy(subdir.FullName, temppath, copySubDirs);
				}
			}
		}

		public static void Write(this MemoryStream stream, byte[] bytes)
		{
			stream.Write(bytes, 0, bytes.Length);
		}

		public static byte[] GetBuffer(this MemoryStream stream)
		{
			byte[] bytes = new byte[stream.Length];
			// Rewinds first so the whole content is read whatever the current position was;
			// afterwards the position sits past the data read.
			stream.Position = 0;
			stream.Read(bytes, 0, (int)stream.Length);
			return bytes;
		}
	}
}
