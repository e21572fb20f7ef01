using System;
using System.IO;
using System.Linq;
using System.Text;
using AutoMate.Plugins.Ftp.Actions;
using AutoMate.Plugins.Ftp.Core;
using AutoMate.Resources.Plugins.Ftp;

namespace AutoMate.Plugins.Ftp.Runtime
{
	/// <summary>
	/// Path helpers shared by the FTP activities. Remote paths use '/', local paths the platform
	/// separator, and the helpers convert between them.
	/// </summary>
	public class Utilities
	{
		/// <summary>
		/// Looks only at '/'. "/a.txt" gives "/", "/in/a.txt" gives "/in", and a name without '/'
		/// gives an empty string, which callers treat as relative.
		/// </summary>
		public static string GetDirectoryName(string fullPath)
		{
			int lastIndex = fullPath.LastIndexOf(Path.AltDirectorySeparatorChar);
			if (lastIndex == 0)
			{
				return fullPath.Substring(0, 1);
			}
			else if (lastIndex > 0)
			{
				return fullPath.Substring(0, lastIndex);
			}
			else return string.Empty;
		}

		public static string GetFileName(string fullPath)
		{
			// With no '/', LastIndexOf returns -1, so the whole string is returned.
			return fullPath.Substring(fullPath.LastIndexOf(Path.AltDirectorySeparatorChar) + 1);
		}

		public static string GenerateOutputFileNameForUpload(string inputPath, string inputFilePath, string outputPath,
			bool preserveFolderStructure, FtpBase ftpClient)
		{
			string outputFilePath = string.Empty;
			try
			{
				string outputDir = GetDirectoryName(outputPath);
				string outputFile = GetFileName(outputPath);
				string fileNameWithoutExt = Path.GetFileNameWithoutExtension(outputFile);
				string fileExtension = Path.GetExtension(outputFile);

				if (preserveFolderStructure) 
				{
					string ipath = inputPath;
					// Only the first '|' entry serves as the root for subfolders; a '|' at index 0
					// leaves the string whole.
					if(ipath.IndexOf('|')>0)
						ipath = ipath.Substring(0, ipath.IndexOf('|'));

					string rootDir = Path.GetDirectoryName(ipath).TrimEnd(Path.DirectorySeparatorChar);
					string subPath = Path.GetDirectoryName(inputFilePath);
					// The root is removed only when it is a prefix; otherwise the full local
					// folder is appended.
					if (subPath.StartsWith(rootDir)) subPath = subPath.Substring(rootDir.Length);
					outputDir = outputDir + subPath;
				}

				// A separator is added unless one is there; the swap then turns every backslash
				// into '/' and '//' into '/'.
				if (!(outputDir.EndsWith(Path.DirectorySeparatorChar.ToString()) || outputDir.EndsWith(Path.AltDirectorySeparatorChar.ToString())))
					outputFilePath = outputDir + Path.DirectorySeparatorChar;
				else outputFilePath = outputDir;

				outputFilePath = outputFilePath.Replace(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
				outputFilePath = outputFilePath.Replace("//", Path.AltDirectorySeparatorChar.ToString());

				if (!ftpClient.DirExist(outputFilePath))
				{
					ftpClient.CreateFolder(outputFilePath);
				}
				// '*' as the name or '.*' as the extension takes that part from the local file.
				if (fileNameWithoutExt.Equals("*")) fileNameWithoutExt = Path.GetFileNameWithoutExtension(inputFilePath);
				if (fileExtension.Equals(".*")) fileExtension = Path.GetExtension(inputFilePath);

				// An empty or bare '*' target keeps the local file name unchanged.
				if (outputFile == string.Empty || outputFile.Equals("*"))
				{
					outputFilePath = outputFilePath + Path.GetFileName(inputFilePath);
				}
				//If * or ? found in either file name or dest, resolve the name
				else
				{
					if (!fileNameWithoutExt.Contains("*") && !fileNameWithoutExt.Contains("?") &&
						!fileExtension.Contains("*") && !fileExtension.Contains("?"))
					{
						outputFilePath = outputFilePath + fileNameWithoutExt + fileExtension;
					}
					else
					{
						// Remaining '*' or '?' are filled from the local name, e.g. target
						// *_bak.dat and local report.txt give report_bak.dat.
						string regFileName = ResolveFileName(fileNameWithoutExt, Path.GetFileNameWithoutExtension(inputFilePath));
						outputFilePath = outputFilePath + regFileName + fileExtension;
					}
				}
			}
			catch (Exception e)
			{
				throw new Exception(e.Message);
			}
			return outputFilePath;
		}

		public static string GenerateOutputFileNameForDownload(string inputPath, string inputFilePath, string outputPath,
			bool preserveFolderStructure)
		{
			string outputFilePath = string.Empty;
			string outputFileName = string.Empty;
			try
			{
				string outputDir = Path.GetDirectoryName(outputPath);
				string outputFile = Path.GetFileName(outputPath);
				outputFileName = Path.GetFileNameWithoutExtension(outputPath);
				string fileExtension = Path.GetExtension(outputPath);

				if (preserveFolderStructure) 
				{
					string ipath = inputPath;
					if(ipath.IndexOf('|')>0)
						ipath = ipath.Substring(0, ipath.IndexOf('|'));

					string rootDir = GetDirectoryName(ipath);
					string fileDir = GetDirectoryName(inputFilePath);					
					// Cuts the root off by its length, e.g. /src from /src/a leaves /a.
					if (rootDir != null && fileDir != null && rootDir.Length <= fileDir.Length)
						fileDir = fileDir.Substring(rootDir.Length, fileDir.Length - rootDir.Length);

					outputDir = outputDir + Path.DirectorySeparatorChar + fileDir;					
				}
				outputDir = outputDir.Replace(Path.AltDirectorySeparatorChar, Path.DirectorySeparatorChar);
				// Collapsing doubled separators also reduces a leading \\ to one; the next step
				// puts it back, so any path starting with a separator ends up with two.
				outputDir = outputDir.Replace(Path.DirectorySeparatorChar.ToString() + Path.DirectorySeparatorChar.ToString(), Path.DirectorySeparatorChar.ToString());

				if (outputDir.StartsWith(Path.DirectorySeparatorChar.ToString()))
				{
					outputDir = Path.DirectorySeparatorChar.ToString() + outputDir;
				}
				if (!(outputDir.EndsWith(Path.DirectorySeparatorChar.ToString())))
					outputFilePath = outputDir + Path.DirectorySeparatorChar;
				else outputFilePath = outputDir;

				if (!Directory.Exists(outputFilePath))
				{
					Directory.CreateDirectory(outputFilePath);
				}
				if (outputFileName.Equals("*")) outputFileName = Path.GetFileNameWithoutExtension(GetFileName(inputFilePath));
				if (fileExtension.Equals(".*")) fileExtension = Path.GetExtension(GetFileName(inputFilePath));

				if (outputFile == string.Empty || outputFile.Equals("*"))
					outputFilePath = outputFilePath + GetFileName(inputFilePath);
				//If * or ? found in either file name or dest, resolve the name
				else
				{
					if (!outputFileName.Contains("*") && !outputFileName.Contains("?") &&
						!fileExtension.Contains("*") && !fileExtension.Contains("?"))
					{
						outputFilePath = outputFilePath + outputFileName + fileExtension;
					}
					else
					{
						string regFileName = ResolveFileName(outputFileName, Path.GetFileNameWithoutExtension(GetFileName(inputFilePath)));
						outputFilePath = outputFilePath + regFileName + fileExtension;
					}
				}
			}
			catch (Exception e)
			{
				/* When :
				 * (1)Download all file using ftp -> plugin throws error with below error msg!
				 * (2)Also in case of FEX for downloading backup for last login, download folder changes directory to user root folder when logging.
				 * (3)also issue occur i.e. Parent directory change at runtime to user root directory.
				 * */
				if (e.Message.Contains("Local path is not a file path or you do not have permission to access it.")
					|| e.Message.Contains("The network path was not found."))
				{
					throw new Exception(string.Format("Access to the path '{0}' is denied.", outputFilePath));
				}
				else
				{
					throw new Exception(e.Message);
				}

			}
			return outputFilePath;
		}

		/// <summary>
		/// Target name for a rename: no folder-structure handling, but the target folder is created
		/// if missing and the same wildcard rules apply.
		/// </summary>
		public static string GenerateOutputFileNameForRename(string inputFilePath, string outputPath, FtpBase ftpClient)
		{
			string outputFilePath = string.Empty;
			try
			{
				string outputDir = GetDirectoryName(outputPath);
				string outputFile = GetFileName(outputPath);
				string fileNameWithoutExt = Path.GetFileNameWithoutExtension(outputFile);
				string fileExtension = Path.GetExtension(outputFile);

				if (!(outputDir.EndsWith(Path.DirectorySeparatorChar.ToString()) || outputDir.EndsWith(Path.AltDirectorySeparatorChar.ToString())))
					outputFilePath = outputDir + Path.DirectorySeparatorChar;
				else outputFilePath = outputDir;

				outputFilePath = outputFilePath.Replace(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
				// Replace double slash with single slash
				outputFilePath = outputFilePath.Replace("//", Path.AltDirectorySeparatorChar.ToString());
				if (!ftpClient.DirExist(outputFilePath))
				{
					ftpClient.CreateFolder(outputFilePath);
				}

				if (fileNameWithoutExt.Equals("*")) fileNameWithoutExt = Path.GetFileNameWithoutExtension(GetFileName(inputFilePath));
				if (fileExtension.Equals(".*")) fileExtension = Path.GetExtension(GetFileName(inputFilePath));

				if (outputFile == string.Empty || outputFile.Equals("*"))
				{
					outputFilePath = outputFilePath + GetFileName(inputFilePath);
				}
				//If * or ? found in either file name or dest, resolve the name
				else
				{
					if (!fileNameWithoutExt.Contains("*") && !fileNameWithoutExt.Contains("?") &&
						!fileExtension.Contains("*") && !fileExtension.Contains("?"))
					{
						outputFilePath = outputFilePath + fileNameWithoutExt + fileExtension;
					}
					else
					{
						string regFileName = ResolveFileName(fileNameWithoutExt, Path.GetFileNameWithoutExtension(GetFileName(inputFilePath)));
						outputFilePath = outputFilePath + regFileName + fileExtension;
					}
				}
			}
			catch (Exception e)
			{
				throw new Exception(e.Message);
			}
			return outputFilePath;
		}

		public static string GenerateOutputFileNameForFxp(string inputPath, string inputFilePath, string outputPath,
			bool preserveFolderStructure, FtpBase ftpClient)
		{
			string outputFilePath = string.Empty;
			try
			{
				string outputDir = GetDirectoryName(outputPath);
				string outputFile = GetFileName(outputPath);

				string fileNameWithoutExt = Path.GetFileNameWithoutExtension(outputFile);
				string fileExtension = Path.GetExtension(outputFile);

				if (preserveFolderStructure)
				{
					string ipath = inputPath;
					if (ipath.IndexOf('|') > 0)
						ipath = ipath.Substring(0, ipath.IndexOf('|'));

					string rootDir = GetDirectoryName(ipath);
					string subPath = GetDirectoryName(inputFilePath);
					if (rootDir != null && subPath != null && rootDir.Length <= subPath.Length)
						subPath = subPath.Substring(rootDir.Length, subPath.Length - rootDir.Length);

					// Check whether the last character is a valid ftp directory
					// separator or not.
					if (outputDir.EndsWith(Path.AltDirectorySeparatorChar.ToString()))
						outputDir += subPath;
					else
						outputDir = outputDir + Path.AltDirectorySeparatorChar + subPath;
				}

				if (!(outputDir.EndsWith(Path.DirectorySeparatorChar.ToString()) || outputDir.EndsWith(Path.AltDirectorySeparatorChar.ToString())))
					outputFilePath = outputDir + Path.DirectorySeparatorChar;
				else outputFilePath = outputDir;

				outputFilePath = outputFilePath.Replace(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
				outputFilePath = outputFilePath.Replace("//", Path.AltDirectorySeparatorChar.ToString());
				if (!ftpClient.DirExist(outputFilePath))
				{
					ftpClient.CreateFolder(outputFilePath);
				}

				if (fileNameWithoutExt.Equals("*")) fileNameWithoutExt = Path.GetFileNameWithoutExtension(GetFileName(inputFilePath));
				if (fileExtension.Equals(".*")) fileExtension = Path.GetExtension(GetFileName(inputFilePath));

				if (outputFile == string.Empty || outputFile.Equals("*"))
				{
					outputFilePath = outputFilePath + GetFileName(inputFilePath);
				}
				//If * or ? found in either file name or dest, resolve the name
				else
				{
					if (!fileNameWithoutExt.Contains("*") && !fileNameWithoutExt.Contains("?") &&
						!fileExtension.Contains("*") && !fileExtension.Contains("?"))
					{
						outputFilePath = outputFilePath + fileNameWithoutExt + fileExtension;
					}
					else
					{
						string regFileName = ResolveFileName(fileNameWithoutExt, Path.GetFileNameWithoutExtension(GetFileName(inputFilePath)));
						outputFilePath = outputFilePath + regFileName + fileExtension;
					}
				}
			}
			catch (Exception e)
			{
				throw new Exception(e.Message);
			}
			return outputFilePath;
		}

		/// <summary>
		/// Resolves the actual file name based on the wildcard (regexpr) provided.
		/// </summary>
		/// <param name="regExpr">Regular Expression incorporating "*" and "?"</param>
		/// <param name="fileName">File name to be resolved</param>
		/// <returns>Resolved file name</returns>
		public static string ResolveFileName(string regExpr, string fileName)
		{
			StringBuilder resultFileName = new StringBuilder();
			try
			{
				// Append the file extension of the file name if the regular expression has none
				if (!Path.HasExtension(regExpr))
				{
					// E.g. pattern *_bak with name report.txt becomes *_bak.txt, giving
					// report_bak.txt.
					regExpr += Path.GetExtension(fileName);
				}

				// This is added to fix an defect in resolving filename where fileName has "." inside other than file extension
				fileName = Path.GetFileNameWithoutExtension(fileName);
				bool writeRemainingFileName = true;
				int index = 0;
				for (int i = 0; i < regExpr.Length; i++)
				{
					if (regExpr[i] == '?')
					{
						if (writeRemainingFileName)
						{
							if (i < fileName.Length)
							{
								resultFileName.Insert(index, fileName[i].ToString());
								index++;
							}
						}
					}
					else if (regExpr[i] == '*')
					{
						// A leading '*' not at the pattern's end copies the whole name and later
						// literals follow it: *_bak with report gives report_bak. A trailing '*'
						// appends the whole name.
						if (writeRemainingFileName && i < fileName.Length && !regExpr.EndsWith("*"))
						{
							resultFileName.Append(fileName.Substring(index, fileName.Length - i));
							index += (fileName.Length - i);
							writeRemainingFileName = false;
						}
						else
						{
							resultFileName.Append(fileName);
							writeRemainingFileName = false;
						}
					}
					else
					{
						resultFileName.Insert(index, regExpr[i].ToString());
						index++;
					}
				}
			}
			catch (Exception e)
			{
				throw new Exception(e.Message);
			}
			return resultFileName.ToString();
		}

		/// <summary>
		/// Returns the proper Ftp Path to be accessed.
		/// </summary>
		/// <param name="ftpClientBase">Instance of FtpClient Object</param>
		/// <param name="ftpFilePath">Ftp path given by user</param>
		/// <returns>Returns proper ftp path that can be accessed by plugin.</returns>
		public static string GetProperFtpPath(FtpBase ftpClientBase, string ftpFilePath)
		{
			// Only a bare name without '/' is resolved against the working directory; "/x" has
			// directory "/" and is kept.
			string ftpDirPath = GetDirectoryName(ftpFilePath);
			if (string.IsNullOrEmpty(ftpDirPath))
			{
				ftpFilePath = AppendToCurrentDir(ftpClientBase, ftpFilePath);
			}
			return ftpFilePath;
		}

		/// <summary>
		/// Returns proper Ftp Path including wildcard for input
		/// </summary>
		/// <param name="ftpClientBase">FtpClient base object</param>
		/// <param name="inputFilesPath">FTP file path</param>
		/// <returns>Returns proper FTP file path that can be accessed by plugin</returns>
		public static string GetFtpInputFilePath(FtpBase ftpClientBase, string inputFilesPath)
		{
			// The root "/" alone is returned as is; for a '|' list only the first entry is checked
			// or resolved.
			if (!inputFilesPath.Equals(Path.AltDirectorySeparatorChar.ToString()))
			{
				string[] inputFilePath = inputFilesPath.Split('|');
				string ftpDirPath = GetDirectoryName(inputFilePath[0]);
				// If inputFilesPath is something like /FileTransferPlugin/ftpfile.txt or ftpfile.txt
				if (!string.IsNullOrEmpty(ftpDirPath))
				{
					if (!ftpClientBase.DirExist(ftpDirPath))
					{
						throw new ActivityException(FtpErrors.DownloadFileFailed, R.ErrorCouldNotDetermineLocation);
					}
				}
				else
				{
					inputFilesPath = AppendToCurrentDir(ftpClientBase, inputFilesPath);
				}
			}

			if (inputFilesPath.IndexOf('|') == -1)
			{
				if (inputFilesPath.EndsWith(Path.AltDirectorySeparatorChar.ToString())) inputFilesPath += "*.*";
			}

			return inputFilesPath;
		}

		/// <summary>
		/// Returns proper Ftp Path for folder (Doesn't include wildcard for input)
		/// </summary>
		/// <param name="ftpClientBase">FtpClient base object</param>
		/// <param name="ftpFolderPath">FTP folder path</param>
		/// <returns>Returns proper FTP file path that can be accessed by plugin</returns>
		public static string GetFtpFolderPath(FtpBase ftpClientBase, string ftpFolderPath)
		{
			if (!ftpFolderPath.Equals(Path.AltDirectorySeparatorChar.ToString()))
			{
				// The trailing '/' is dropped first so the parent is found; e.g. /in/sub/ checks
				// /in.
				ftpFolderPath = ftpFolderPath.TrimEnd(Path.AltDirectorySeparatorChar);
				string ftpParent = GetDirectoryName(ftpFolderPath);
				// If ftpFolderPath is something like /FileTransferPlugin or FileTransferPlugin
				if (!string.IsNullOrEmpty(ftpParent))
				{
					// If ftpParent is /FileTransferPlugin  then parent would be "/" , means ftpFolderPath is under root directory
					if (ftpParent.StartsWith(ftpClientBase.Server.RootDirectory))
					{
						if (!ftpClientBase.DirExist(ftpParent))
						{
							throw new ActivityException(FtpErrors.DownloadFileFailed, R.ErrorCouldNotDetermineLocation);
						}
					}
				}
				else
				{
					ftpFolderPath = AppendToCurrentDir(ftpClientBase, ftpFolderPath);
				}
			}
			return ftpFolderPath;
		}

		/// <summary>
		/// Append current directory, if we are going to build full path using ftpFile path
		/// </summary>
		/// <returns>full file path including current directory </returns>
		private static string AppendToCurrentDir(FtpBase ftpClientBase, string ftpFilePath)
		{
			// E.g. working directory /home/u and report.txt give /home/u/report.txt; a working
			// directory of / gives /report.txt.
			string currentDir = ftpClientBase.GetWorkingDirectory();
			if (currentDir.EndsWith(Path.AltDirectorySeparatorChar.ToString()))
				ftpFilePath = currentDir + ftpFilePath;
			else
				ftpFilePath = currentDir + Path.AltDirectorySeparatorChar + ftpFilePath;
			return ftpFilePath;
		}
	}
}
