/*
 * Uploads local files to a remote target. GetFileList expands the local path into a file list
 * using the binder's filters, and ExecuteStep then handles each file with a session from
 * GetFtpServerSession. Each file either creates a remote folder or is uploaded after existence and
 * age checks on the remote side. After a file is uploaded, its time may be copied, its archive
 * flag cleared and its checksum compared. Each FileConstruct records its Result and Error for the
 * optional dataset. Whenever a session was obtained, the finally block reverses the SFTP time
 * setting, releases the session and writes the log.
 */
using System;
using System.Collections.Generic;
using System.IO;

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
using AutoMate.Utilities.v10.Filter;


namespace AutoMate.Plugins.Ftp.Runtime.Activities.Ftp
{
	[ActivityRuntime(Executes = typeof(UploadActivity))]
	public class UploadRuntime : FtpRuntime
	{
		protected override void ExecuteStep(ExecuteArgs args)
		{
			FtpBase ftp = null;
			UploadFileBinder binder = (UploadFileBinder) args.Binder;
			String sessionName = args.SessionName;
			string host = String.Empty;
			bool isnewconnect = false;

			try
			{
				if( (ftp = GetFtpServerSession( binder, sessionName, out host, out isnewconnect )) == null )
					return;

				String localFile = binder.RLocalFiles;
				// The local input can list several paths separated by '|', and only the first
				// one's directory is checked. If that first entry has no directory part, the
				// current directory is prefixed to the whole string: "a.txt|b.txt" becomes
				// "<current directory>\a.txt|b.txt".
				String[] localFiles = localFile.Split('|');
				String localPath = Path.GetDirectoryName(localFiles[0]);
				if ( String.IsNullOrEmpty(localPath) )				
				{
					localFile = String.Format("{0}\\{1}", Environment.CurrentDirectory, localFile);
				}
				else
				{
					// A missing local directory stops the step before any transfer is attempted.
					if ( !Directory.Exists(localPath) )
						throw new ActivityException(FtpErrors.AccessLocalInfo, R.ErrorCouldNotDetermineLocation);
				}
				String ftpPath = binder.RRemoteFiles;
				ftpPath = Utilities.GetProperFtpPath(ftp, ftpPath);
				String dataset = binder.Dataset;

                if ( binder.PreserveDateTime && ftp.Server.IsSftp )
                    ftp.AdjustFileTimes(true);

                // The whole string, with its '|' separators, is passed on for GetFileList to
                // expand.
                List<String> localsource = GetFileList(localFile, binder);

				int filesCount = localsource.Count;
				Log(R.ActivityRunningFtpUploadTotal, filesCount);
				Progress = 35;
				DataSet table = (!String.IsNullOrEmpty(dataset)) ? new DataSet("LocalFileName", "LocalFileSize",
				                                                                  "LocalFileDate", "FTPFileName",
				                                                                  "UploadResult",
				                                                                  "Error") : null;
				foreach ( String fullFileName in localsource)
				{
					// Aborting skips the remaining files, but the loop finishes, so the dataset is
					// still written.
					if(!IsTaskAborting)
					{
						if (Progress < 85)
						{
							++Progress;
						}
						var constructFile = new FileConstruct();
						constructFile.Result = true;
						constructFile.FullName = fullFileName;

						// Folder-structure mode only creates remote directories; it neither
						// uploads files nor adds dataset rows.
						if( binder.OnlyFolderStructure )
						{
							String remoteDir = Utilities.GetDirectoryName(ftpPath);
							if( binder.PreserveFolderStructure )
							{
								String localDir = Path.GetDirectoryName(localFile);
								// The local directory prefix is cut off the file name. With
								// localDir "C:\src" and FullName "C:\src\sub\f", "\sub\f" is
								// appended to the remote directory.
								constructFile.FullName = constructFile.FullName.Substring(localDir.Length,
								                                                          constructFile.FullName.Length
								                                                          - localDir.Length);
								remoteDir += constructFile.FullName;
							}
							else
							{
								remoteDir += Path.DirectorySeparatorChar + Path.GetFileName(constructFile.FullName);
							}
							// Backslashes become '/', and each "//" left by joining becomes "/".
							// For example, "/root/" plus "/sub" gives "/root/sub".
							remoteDir = remoteDir.Replace(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
							remoteDir = remoteDir.Replace("//", Path.AltDirectorySeparatorChar.ToString());
							
							if ( !ftp.DirExist(remoteDir) )
							{		
								Log(String.Format(R.LogCreateDirectory, remoteDir));                                                     
								ftp.CreateFolder(remoteDir);
							}
							
						}else{

							constructFile.OutputFileName = Utilities.GenerateOutputFileNameForUpload(localFile,
																									 constructFile.FullName,
																									 ftpPath,
																									 binder.PreserveFolderStructure,
																									 ftp);
							Log(R.ActivityRunningFtpUpload, constructFile.FullName, constructFile.OutputFileName);

							// The local checksum is taken before the upload and compared with the
							// remote one afterwards.
							String localChecksum = String.Empty;
							if ( binder.ValidateChecksum )
							{
								localChecksum = FileChecksum.GetFileChecksum(constructFile.FullName, binder.ChecksumMode);
							}

							// Size and date are only read when a dataset row will be written.
							if (!String.IsNullOrEmpty(dataset))
							{
								var info = new System.IO.FileInfo(constructFile.FullName);
								constructFile.Size = info.Length;
								constructFile.ModifiedDate = info.LastWriteTime;
							}

							// ErrorIfExist refuses to replace a remote file that already exists.
							if ( binder.TransferOption == TransferOptions.ErrorIfExist )
							{
								bool exist = ftp.FileExist(constructFile.OutputFileName);
								if ( exist )
								{
									constructFile.Result = false;
									constructFile.Error = String.Format(R.ErrorFileAlreadyExist_f,
																		constructFile.OutputFileName);
									Muffle(() => { throw new ActivityException(FtpErrors.ExistingFile, constructFile.Error); });
								}
							}
							else if ( binder.TransferOption == TransferOptions.ResumeDownload )
							{
								// if the Remote File is older, no overwrite it
								if ( binder.OverwriteNewer )
								{
									bool exist = ftp.FileExist(constructFile.OutputFileName);
									if ( exist )
									{
										var localinfo = new System.IO.FileInfo(constructFile.FullName);
										// Despite its name, remoteDateTime holds the local file's
										// converted write time. A negative comparison means the
										// local file is older than the remote one, so the remote
										// file is kept.
										var remoteDateTime =
											FileConstruct.GetFtpServerDateTime(localinfo.LastWriteTimeUtc,
																			   ftp.Server.IsSftp,
																			   binder.TimeZone);
										var remoteFileInfo = ftp.GetRemoteFileInfo(constructFile.OutputFileName);
										var compare = remoteDateTime.CompareTo(remoteFileInfo.ModifiedDate);
										if ( compare < 0 )
										{
											constructFile.Result = false;
											constructFile.Error = String.Format(R.ErrorFileIsOlder_f,
																				constructFile.FullName);
											Muffle(() => { throw new ActivityException(FtpErrors.FileIsOlder, constructFile.Error); });
										}
									}
								}

								// if the Destination File doesn't exist, don't overwrite it
								if ( binder.OverwriteIfAtDestination )
								{
									// OverwriteIfAtDestination only lets the upload go ahead when
									// the remote file already exists.
									bool exist = ftp.FileExist(constructFile.OutputFileName);
									if ( !exist )
									{
										constructFile.Result = false;
										constructFile.Error = String.Format(R.ErrorFileNotExistAtDestination_f,
																			constructFile.OutputFileName);
										Muffle(
											() =>
											{ throw new ActivityException(FtpErrors.FileNotExistAtDestination, constructFile.Error); });
									}
								}
							}

							if ( constructFile.Result )
							{
								ftp.Upload(constructFile.FullName, constructFile.OutputFileName,
								           binder.TransferMode.ToString(),
								           binder.TransferOption);

								if ( binder.PreserveDateTime )
								{
									// For plain FTP, the remote time is set from the local write
									// time after the transfer; SFTP uses the AdjustFileTimes
									// setting made above.
									if ( !ftp.Server.IsSftp )
									{
										var localinfo = new System.IO.FileInfo(constructFile.FullName);
										var remoteDateTime =
											FileConstruct.GetFtpServerDateTime(localinfo.LastWriteTimeUtc,
																			   ftp.Server.IsSftp,
																			   binder.TimeZone);
										ftp.SetFileDateTime(constructFile.OutputFileName, remoteDateTime);
									}
								}

								if ( binder.ResetArchiveFlag )
								{
									// The XOR only runs when Archive is set, so it clears just
									// that flag. For example, ReadOnly|Archive becomes ReadOnly.
									if ((System.IO.File.GetAttributes(constructFile.FullName) & FileAttributes.Archive) ==
										 FileAttributes.Archive)
									{
										System.IO.File.SetAttributes(constructFile.FullName,
																	 (System.IO.File.GetAttributes(constructFile.FullName)
																	  ^ FileAttributes.Archive));
									}
								}

								if( binder.ValidateChecksum )
								{
									String remoteChecksum = ftp.GetFileChecksum(constructFile.OutputFileName,
																				 binder.ChecksumMode.ToString());
									// An empty remote checksum is reported as not supported, but
									// the file keeps Result true. A non-empty checksum is
									// upper-cased and must match the local one exactly.
									if( !String.IsNullOrEmpty(remoteChecksum) )
									{
										remoteChecksum = remoteChecksum.ToUpper();										
										if( !localChecksum.Equals(remoteChecksum) )
										{
											constructFile.Result = false;
											constructFile.Error = R.ErrorChecksumFailed;
											Muffle(() => { throw new ActivityException(FtpErrors.ChecksumFailed, R.ErrorChecksumFailed); });
										}
									}
									else
                                    {
                                        Muffle( () => { throw new ActivityException(FtpErrors.ChecksumNotSupported, R.ErrorChecksumNotSupported); } );
                                    }
								}
							}

							if ( !String.IsNullOrEmpty(dataset) )
							{
								table.Rows.Add(table.CreateRow(constructFile.FullName, constructFile.Size,
															   constructFile.ModifiedDate,
															   constructFile.OutputFileName, constructFile.Result,
															   constructFile.Error));
							}
						}
						
					}
				}
				Progress = 85;
				if ( !String.IsNullOrEmpty(dataset) )
				{
					CreateDataset(dataset, table);
				}

				// filesCount counts the files found locally, not the successful uploads.
				if ( filesCount == 0 )
					Muffle(() => { throw new ActivityException(FtpErrors.NoFilesUploaded, R.ErrorNoFilesWereUploaded); });

				Progress = 90;

			}
			catch (AutoMateException ae)
			{
				throw ae;
			}
			catch (Exception ex)
			{
				string message = ex.Message;
				if( ex.InnerException != null )
				{
					message = ex.InnerException.Message;
				}
				throw new ActivityException(FtpErrors.FtpCommandFailed, R.ErrorFtpFailed_f, message);
			}
			finally
			{
				if( ftp != null )
				{
					if (binder.PreserveDateTime && ftp.Server.IsSftp)
						ftp.AdjustFileTimes(false);

					// Close Ftp session
					ReleaseFtpSession( ftp, isnewconnect );

					/* Write log */
					WriteLog( ftp.Server.LogOptions );
				}
			}
			  
		}

		/// <summary>
		/// Builds a filter from the binder and returns the matching local file paths. The source is
		/// the raw input path, which may contain several paths separated by '|'. Exceptions are
		/// rethrown unchanged.
		/// </summary>
		public List<String> GetFileList(String inputPath, UploadFileBinder binder)
		{
			var localsource = new List<string>();

			try
			{

				var filterConstruct = new AutoMate.Utilities.v10.Filter.FilterConstruct();
				filterConstruct.Source = inputPath;
				filterConstruct.MatchCase = binder.MatchCase;
				filterConstruct.ExcludeMask = binder.ExcludeMask;
				filterConstruct.RegularExpression = binder.ExcludeRegularExpression;
				filterConstruct.IsOlder = binder.HasIfOlderThan;
				if (filterConstruct.IsOlder)
				{
					// The date text is parsed with Convert.ToDateTime and gets no server time-zone
					// conversion. Text that cannot be parsed throws, and ExecuteStep reports it as
					// FtpCommandFailed.
					filterConstruct.OlderDateTime = Convert.ToDateTime(binder.IfOlderThan.DateTimeExpression);
				}
				filterConstruct.IsNewer = binder.HasIfNewerThan;
				if (filterConstruct.IsNewer)
				{
					filterConstruct.NewerDateTime = Convert.ToDateTime(binder.IfNewerThan.DateTimeExpression);
				}
				filterConstruct.SubFolder = binder.IncludeSubFolders;
				filterConstruct.OnlyFolders = binder.OnlyFolderStructure;
				// Attribute criteria are copied only when the binder has attribute filter text;
				// otherwise they keep the filter's defaults.
				if (!String.IsNullOrEmpty(binder.AttributesBinder.AttributeFilter))
				{
					filterConstruct.Readonly = (int) binder.AttributesBinder.ReadOnly;
					filterConstruct.Archive = (int) binder.AttributesBinder.Archive;
					filterConstruct.System = (int) binder.AttributesBinder.System;
					filterConstruct.Hidden = (int) binder.AttributesBinder.Hidden;
					filterConstruct.Compressed = (int) binder.AttributesBinder.Compression;
					filterConstruct.Encrypted = (int) binder.AttributesBinder.Encryption;
				}

					// Get the local files upload
				var filter = new FileFilter {StopExecution = false};
				localsource = filter.GetFileList(filterConstruct);
			} catch { throw; }

			return localsource;

		}

	}
}
