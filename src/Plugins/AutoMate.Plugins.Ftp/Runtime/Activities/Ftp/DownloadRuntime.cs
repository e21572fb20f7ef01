/*
 * Downloads remote files to a local target: it gets an FTP or SFTP session, lists the remote files
 * that pass the binder's filters, then handles each listed entry in turn. An entry either
 * recreates a local folder or downloads a file after the existence, age and location checks pass.
 * Each entry carries its outcome in Result and Error, and those values decide whether the download
 * runs and what goes into the optional dataset row. Progress moves from 30 to 90. The finally
 * block runs whenever a session was obtained: it undoes the SFTP time setting, releases the
 * session and writes the log.
 */
using System;
using System.IO;
using System.Collections.Generic;

using AutoMate.Plugins.Ftp.Activities.Ftp;
using AutoMate.Plugins.Ftp.Binders.Ftp;
using AutoMate.Plugins.Ftp.Constructs;
using AutoMate.Plugins.Ftp.Core;
using AutoMate.Plugins.Runtime;
using AutoMate.Plugins.Types;
using AutoMate.Plugins.Ftp.Actions;
using AutoMate.Resources.Plugins.Ftp;
using AutoMate.Utilities.v10.Checksum;
using AutoMate.Utilities.v10;


namespace AutoMate.Plugins.Ftp.Runtime.Activities.Ftp
{
	[ActivityRuntime(Executes = typeof(DownloadActivity))]
	public class DownloadRuntime : FtpRuntime
	{

		protected override void ExecuteStep(ExecuteArgs args)
		{
			FtpBase ftp = null;
			DownloadFileBinder binder = (DownloadFileBinder)args.Binder;
			String sessionName = args.SessionName;
			String host = String.Empty;
            Boolean isnewconnect = false;

			try
			{
				// With no session there is nothing to release, because ftp stays null and the
				// finally block then does nothing.
				if ((ftp = GetFtpServerSession(binder, sessionName, out host, out isnewconnect)) == null)
					return;

				/* Download */

				String ftpPath = binder.RRemoteFiles;
				ftpPath = Utilities.GetFtpInputFilePath(ftp, ftpPath);
				String localFile = binder.RLocalFiles;
				// A bare file name such as "out.txt" has an empty directory part, so it becomes
				// "<current directory>\out.txt". IsInsideLocalFolder and the folder branch below
				// need this directory.
				if ( String.IsNullOrEmpty(Path.GetDirectoryName(localFile)) )
				{				
					localFile = String.Format("{0}\\{1}", Environment.CurrentDirectory, localFile);
				}
				String dataset = binder.Dataset;

				var remote = new FilterConstruct();
				remote.MatchCase = binder.MatchCase;
				remote.RegularExpression = binder.ExcludeRegularExpression;
				remote.ExcludeMask = binder.ExcludeMask;

				remote.SubFolder = binder.IncludeSubFolders;
				remote.IsOlder = binder.HasIfOlderThan;
				if ( remote.IsOlder )
				{
					remote.OlderDateTime = FileConstruct.GetFtpServerDateTime(binder.IfOlderThan.DateTimeExpression, ftp.Server.IsSftp, binder.TimeZone);
				}
				remote.IsNewer = binder.HasIfNewerThan;
				if ( remote.IsNewer )
				{
					remote.NewerDateTime = FileConstruct.GetFtpServerDateTime(binder.IfNewerThan.DateTimeExpression, ftp.Server.IsSftp, binder.TimeZone);
				}
				remote.OnlyFolders = binder.OnlyFolderStructure;
				remote.BothFileandFolder = false;

                // For SFTP, preserving times is switched on here for the whole session and
                // switched off in finally. For plain FTP, the time is set per file after each
                // download instead.
                if ( binder.PreserveDateTime && ftp.Server.IsSftp )
                    ftp.AdjustFileTimes(true);

				/* Read Remote Directory */
				Progress = 30;
                List<FileConstruct> remoteFiles = ftp.GetRemoteFileList(ftpPath, remote);
				int filesCount = remoteFiles.Count;
				Log(R.ActivityRunningFtpDownloadTotal, filesCount);
				Progress = 35;
				DataSet table = (!String.IsNullOrEmpty(dataset)) ? new DataSet("FTPFileName", "FTPFileSize",
				                                                                 "FTPFileDate", "LocalFileName",
				                                                                 "DownloadResult",
				                                                                 "Error") : null;

				// Once the task is aborting, the remaining entries are skipped, but the loop still
				// ends normally, so the rows gathered so far still reach the dataset.
				foreach ( FileConstruct fileConstruct in remoteFiles )
				{
					if (!IsTaskAborting)   {
						// Progress rises by one per entry and stops at 85. Starting from 35, the
						// 50th entry brings it to 85, and it stays there for any later entries.
						if (Progress < 85)
						{
							++Progress;
						}
						// Every check below may set Result to false, and only an entry still true
						// is downloaded.
						fileConstruct.Result = true;

						// Folder-structure mode only creates local directories; it neither
						// downloads files nor adds dataset rows.
						if( binder.OnlyFolderStructure )
						{
							String localDir = Path.GetDirectoryName(localFile);
							if( binder.PreserveFolderStructure )
							{
								String remoteDir = Utilities.GetDirectoryName(ftpPath);
								// The remote directory prefix is cut off FullName, which is
								// overwritten. With remoteDir "/data" and FullName "/data/sub/a",
								// "/sub/a" is appended to the local directory. If FullName is
								// shorter than the prefix, Substring throws, and the catch below
								// reports that as FtpCommandFailed.
								fileConstruct.FullName = fileConstruct.FullName.Substring(remoteDir.Length,
																				  fileConstruct.FullName.Length - remoteDir.Length);
								localDir += Path.DirectorySeparatorChar + fileConstruct.FullName;
							}
							else
							{
								localDir += Path.DirectorySeparatorChar + Utilities.GetFileName(fileConstruct.FullName);
							}
							// Alternate separators taken from the remote path are turned into the
							// local separator before the path is checked and created.
							localDir = localDir.Replace(Path.AltDirectorySeparatorChar, Path.DirectorySeparatorChar);
							// A remote name containing "..", which would resolve outside the
							// directory of localFile, is reported instead of created.
							if ( !IsInsideLocalFolder(localFile, localDir) )
							{
								Muffle(() => { throw new ActivityException(FtpErrors.AccessLocalInfo, R.ErrorCouldNotDetermineLocation); });
							}
							else if ( !Directory.Exists(localDir) )
							{
								Log(String.Format(R.LogCreateDirectory, localDir));
								Directory.CreateDirectory(localDir);
							}

						}else{

							fileConstruct.OutputFileName = Utilities.GenerateOutputFileNameForDownload(ftpPath,
																		  fileConstruct.FullName, localFile,
																		  binder.PreserveFolderStructure);

							Log(R.ActivityRunningFtpDownload, fileConstruct.FullName, fileConstruct.OutputFileName);

							// A path outside the local folder marks the entry failed, so the
							// download below is skipped, but the checks that follow still run.
							if ( !IsInsideLocalFolder(localFile, fileConstruct.OutputFileName) )
							{
								fileConstruct.Result = false;
								fileConstruct.Error = R.ErrorCouldNotDetermineLocation;
								Muffle(() => { throw new ActivityException(FtpErrors.AccessLocalInfo, R.ErrorCouldNotDetermineLocation); });
							}

							String remoteChecksum = String.Empty;
							if ( binder.ValidateChecksum )
							{
								remoteChecksum = ftp.GetFileChecksum(fileConstruct.FullName,
																				 binder.ChecksumMode.ToString());
								if ( !String.IsNullOrEmpty(remoteChecksum) )
								{
									remoteChecksum = remoteChecksum.ToUpper();
								}
								else
								{
									Muffle( () => { throw new ActivityException(FtpErrors.ChecksumNotSupported, R.ErrorChecksumNotSupported); } );
								}
							}

                            // ErrorIfExist refuses to replace a local file that already exists.
                            if ( binder.TransferOption == TransferOptions.ErrorIfExist )
							{
								if ( System.IO.File.Exists(fileConstruct.OutputFileName) )
								{
									fileConstruct.Result = false;
									fileConstruct.Error = String.Format(R.ErrorFileAlreadyExist_f,
																		fileConstruct.OutputFileName);
									Muffle(
										() =>
										{ throw new ActivityException(FtpErrors.ExistingFile, fileConstruct.Error); });
								}
							}
							else if ( binder.TransferOption == TransferOptions.ResumeDownload )
							{
								// if the Remote File is older, no overwrite it
								if ( binder.OverwriteNewer )
								{
									if (System.IO.File.Exists(fileConstruct.OutputFileName))
									{
										var localInfo = new System.IO.FileInfo(fileConstruct.OutputFileName);
										var localDateTime = FileConstruct.GetFtpServerDateTime(localInfo.LastWriteTimeUtc,
																						   ftp.Server.IsSftp,
																						   binder.TimeZone);
										// A negative result means the remote file is earlier than
										// the local copy, so the local copy is kept. When both
										// resume checks fail, the second Error text replaces the
										// first.
										var compare = fileConstruct.ModifiedDate.CompareTo(localDateTime);
										if ( compare < 0 )
										{
											fileConstruct.Result = false;
											fileConstruct.Error = String.Format(R.ErrorFileIsOlder_f,
																				fileConstruct.FullName);
											Muffle(() => { throw new ActivityException(FtpErrors.FileIsOlder, fileConstruct.Error); });
										}
									}
								}

								// if the Destination File doesn't exist, don't overwrite it
								if ( binder.OverwriteIfAtDestination )
								{
									// OverwriteIfAtDestination only lets the transfer go ahead
									// when a local copy already exists.
									if ( !System.IO.File.Exists(fileConstruct.OutputFileName) )
									{
										fileConstruct.Result = false;
										fileConstruct.Error = String.Format(R.ErrorFileNotExistAtDestination_f,
																			fileConstruct.OutputFileName);
										Muffle(() => { throw new ActivityException(FtpErrors.FileNotExistAtDestination, fileConstruct.Error); });
									}
								}
							}

							if ( fileConstruct.Result )
							{
								ftp.Download(fileConstruct.FullName, fileConstruct.OutputFileName,
								           binder.TransferMode.ToString(),
								           binder.TransferOption);

								if ( binder.PreserveDateTime )
								{
									// For plain FTP, the local write time is set from the remote
									// ModifiedDate after the transfer; SFTP relies on the
									// AdjustFileTimes setting made above.
									if ( !ftp.Server.IsSftp )
									{
										var remoteDateTime = FileConstruct.
                                            ConvertFtpServerDateTimeToLocal(fileConstruct.ModifiedDate, 
                                                                            binder.TimeZone);
										System.IO.File.SetLastWriteTime(fileConstruct.OutputFileName,
																		remoteDateTime);
									}
								}

								if ( binder.ValidateChecksum )
								{
									String localChecksum = FileChecksum.GetFileChecksum(
										fileConstruct.OutputFileName, binder.ChecksumMode);
									if ( !remoteChecksum.Equals(localChecksum) )
									{
										fileConstruct.Result = false;
										fileConstruct.Error = R.ErrorChecksumFailed;
										Muffle( () =>
										        { throw new ActivityException(FtpErrors.ChecksumFailed,
										                                       R.ErrorChecksumFailed); });
									}
								}
							}

							// A row is added for each file entry, including failed ones, with
							// their Result and Error values.
							if ( !String.IsNullOrEmpty(dataset) )
							{
								table.Rows.Add(table.CreateRow(fileConstruct.FullName, fileConstruct.Size,
															   fileConstruct.ModifiedDate,
															   fileConstruct.OutputFileName,
															   fileConstruct.Result, fileConstruct.Error));
							}
						}
					}
				}
				// The table is handed over even when the task aborted part-way through.
				if ( !String.IsNullOrEmpty(dataset) )
				{
					CreateDataset(dataset, table);
				}

				Progress = 85;
				// filesCount is the number of listed entries, not the number of successful
				// downloads.
				if ( filesCount == 0 )
					Muffle(() => { throw new ActivityException(FtpErrors.NoFilesDownloaded, R.ErrorNoFilesWereDownloaded); });

				Progress = 90;

			}
			catch (AutoMateException ae)
			{
				throw ae;
			}
			catch (Exception ex)
			{
				// The inner exception's message is used when there is one, so the reported error
				// names the underlying cause.
				string message = ex.Message;
				if (ex.InnerException != null)
				{
					message = ex.InnerException.Message;
				}
				throw new ActivityException(FtpErrors.FtpCommandFailed, R.ErrorFtpFailed_f, message);
			}
			finally
			{
                if ( ftp != null )
                {
                    if ( binder.PreserveDateTime && ftp.Server.IsSftp )
                        ftp.AdjustFileTimes(false);

                    ReleaseFtpSession( ftp, isnewconnect );

                    /* Write log */
                    WriteLog( ftp.Server.LogOptions );
                }
            }
		}

		/// <summary>
		/// Tests whether path resolves to the directory of localFile, or to somewhere below it,
		/// falling back to its root when localFile has no directory part. Both paths are made
		/// absolute and lose trailing separators, then compared case-insensitively. With the base
		/// "C:\out", "C:\out\a\b.txt" matches, and so does "C:\out\". "C:\outside\x" does not
		/// match, because the prefix test requires "C:\out\".
		/// </summary>
		private static bool IsInsideLocalFolder(String localFile, String path)
		{
			String baseDir = Path.GetDirectoryName(localFile);
			if ( String.IsNullOrEmpty(baseDir) )
				baseDir = Path.GetPathRoot(localFile);
			baseDir = Path.GetFullPath(baseDir).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
			String fullPath = Path.GetFullPath(path).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
			return fullPath.Equals(baseDir, StringComparison.OrdinalIgnoreCase)
				|| fullPath.StartsWith(baseDir + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase);
		}
	}

}
