/*
 * Synchronizes a local folder with a folder on an FTP server in one direction or both, using the
 * session named in the step arguments and the settings on the bound activity. It first checks that
 * the remote folder exists and, for an exact copy, clears the destination. It then builds wildcard
 * patterns for both sides and lists the remote files, the local files, or both. Downloads run
 * before uploads; the local paths written by downloads are kept in a shared list so the upload
 * pass can skip them. Each handled entry can add a row to an optional dataset, and the session's
 * communication log is written when the step ends, whether it succeeds or fails.
 */
using System;
using System.Collections.Generic;
using System.IO;
using AutoMate.Plugins.Runtime;
using AutoMate.Plugins.Ftp.Runtime;
using AutoMate.Plugins.Ftp.Activities.Ftp;
using AutoMate.Plugins.Ftp.Core;
using AutoMate.Plugins.Ftp.Actions;
using AutoMate.Plugins.Ftp.Binders.Ftp;
using AutoMate.Plugins.Types;
using AutoMate.Plugins.Ftp.Constructs;
using AutoMate.Utilities.v10.Checksum;

namespace AutoMate.Plugins.Ftp.Runtime.Activities.Ftp
{
	/// <summary>
	/// Runtime for the synchronize-folder activity, attached through the attribute so the plugin
	/// host can find it for that activity type.
	/// </summary>
	[ActivityRuntime(Executes = typeof(SynchronizeFolderActivity))]
	public class SynchronizeFolderRuntime : FtpRuntime
	{
		/// <summary>
		/// Runs the whole sync in one pass; the outcome of each entry is kept in its Result and
		/// Error fields rather than stopping the loop, so one skipped file does not end the step.
		/// </summary>
		protected override void ExecuteStep(ExecuteArgs args)
		{
			SynchronizeFolderBinder binder = (SynchronizeFolderBinder)args.Binder;
			string sessionName = args.SessionName;
			FtpBase ftp = null;
			try
			{
				// Takes the session by name and casts it with "as", so a session of another type
				// becomes null and fails on the next line.
				ftp = Action.Sessions[sessionName] as FtpBase;
				ftp.Server.LogOptions.LogCommunication = string.Empty;
				string remoteFolderName = binder.RRemoteFolder;
				string localFolderName = binder.RLocalFolder;
				SynchronizationDirection direction = binder.SynchronizationDirection;
				Log(string.Format(AutoMate.Resources.Plugins.Ftp.R.ActivityRunningFtpSyncFolder, remoteFolderName,
					localFolderName,
					direction));
				// check if the folder exists
				if (!string.IsNullOrEmpty(remoteFolderName) && !ftp.DirExist(remoteFolderName))
				{
					// A non-empty remote folder that the server does not report as existing ends
					// the step before anything local or remote is changed.
					throw new ActivityException(AutoMate.Plugins.Ftp.Actions.FtpErrors.RemoteFileDirectoryIsEmptyOrDoesNotExist, AutoMate.Resources.Plugins.Ftp.R.ErrorCouldNotDetermineLocation);
				}
				//if the direction is upload and an exact copy is wanted then clear the remote folder for sync
				bool isExactCopy = binder.IsExactCopy;
				// This default is always replaced by one of the two branches below; bidirectional
				// and one-way syncs read their overwrite rule from different binder settings.
				string overWriteType = "newer_overwrites_older";
				if (direction == SynchronizationDirection.Bidirectional)
					overWriteType = binder.BiSyncOverwrite.GetParameter();
				else
					overWriteType = binder.UniSyncOverwrite.GetParameter();
				string filetimeZone = binder.TimeZone;
				string dataSetName = binder.Dataset;
				// An empty include mask becomes "*.*" here, before the patterns below are built,
				// so they never end in a bare separator.
				if (string.IsNullOrEmpty(binder.IncludeMask))
					binder.IncludeMask = "*.*";
				// Exact-copy upload: the remote side is cleared first so that afterwards it holds
				// only what the upload sends.
				if (direction == SynchronizationDirection.Upload && isExactCopy)
				{
					string ftpcwd = ftp.GetWorkingDirectory();
					// When the remote folder is not the current working directory, the folder
					// itself is removed or created. When it is the working directory, it is
					// emptied entry by entry instead.
					if (!ftpcwd.Equals(remoteFolderName))
					{
						if (ftp.DirExist(remoteFolderName))
							ftp.RemoveFolder(remoteFolderName);
						else
							ftp.CreateFolder(remoteFolderName);
					}

					else
					{
						string deletefolder = string.Empty;

						if (remoteFolderName.EndsWith(System.IO.Path.AltDirectorySeparatorChar.ToString()))
						{
							deletefolder = remoteFolderName + "*";
						}
						else
						{
							deletefolder = string.Format(@"{0}{1}*", remoteFolderName, System.IO.Path.AltDirectorySeparatorChar);
						}

						// Lists files and folders together without subfolder recursion or
						// exclusions, so every top-level entry is removed below.
						FilterConstruct filter = new FilterConstruct
						{
							MatchCase = false,
							RegularExpression = false,
							ExcludeMask = string.Empty,
							SubFolder = false,
							IsOlder = false,
							IsNewer = false,
							OnlyFolders = false,
							BothFileandFolder = true
						};

						// Folders in the list are removed whole and files are deleted one at a
						// time; each name is logged before it is removed.
						List<FileConstruct> remoteFiles = ftp.GetRemoteFileList(deletefolder, filter);

						foreach (FileConstruct file in remoteFiles)
						{
							Log(file.FullName);
							if (file.IsDirectory)
							{
								ftp.RemoveFolder(file.FullName);
							}
							else
							{
								ftp.DeleteFiles(file.FullName);
							}
						}


					}
				}

				// Exact-copy download: an existing local folder is deleted with all its contents,
				// and it is created again at the end if nothing recreated it.
				if (direction == SynchronizationDirection.Download && isExactCopy)
				{
					if (Directory.Exists(localFolderName))
						Directory.Delete(localFolderName, true);
					else
						Directory.CreateDirectory(localFolderName);
				}

				string filterRemote = string.Empty;
				if (remoteFolderName.EndsWith(System.IO.Path.AltDirectorySeparatorChar.ToString()))
					filterRemote = remoteFolderName + binder.IncludeMask;
				else
					filterRemote = remoteFolderName + System.IO.Path.AltDirectorySeparatorChar + binder.IncludeMask;

				// Local "catch-all" pattern, e.g. "C:\sync" gives "C:\sync\*.*". It is paired with
				// filterRemote when download target names are generated.
				string filterlocal = string.Empty;
				if (localFolderName.EndsWith(System.IO.Path.DirectorySeparatorChar.ToString()))
					filterlocal = localFolderName + @"*.*";
				else
					filterlocal = string.Format(@"{0}{1}*.*", localFolderName, System.IO.Path.DirectorySeparatorChar);

				// Remote catch-all and local include-mask patterns, paired with each other when
				// upload target names are generated.
				string replaceremote = string.Empty;
				if (remoteFolderName.EndsWith(System.IO.Path.AltDirectorySeparatorChar.ToString()))
					replaceremote = remoteFolderName + "*.*";
				else
					replaceremote = string.Format(@"{0}{1}*.*", remoteFolderName, System.IO.Path.AltDirectorySeparatorChar);

				string replacelocal = string.Empty;
				if (localFolderName.EndsWith(System.IO.Path.DirectorySeparatorChar.ToString()))
					replacelocal = localFolderName + binder.IncludeMask;
				else
					replacelocal = localFolderName + System.IO.Path.DirectorySeparatorChar + binder.IncludeMask;

				// Column order here must match the argument order of both CreateRow calls below.
				// The dataset exists only when a dataset name is set, and every use is guarded by
				// the same test.
				DataSet dataset = null;
				if (!string.IsNullOrEmpty(dataSetName))
					dataset = new DataSet("Source", "SourceSize", "SourceDate", "Destination", "Directory", "Result", "Error");

				List<FileConstruct> syncRemoteFileList = null;
				List<string> syncLocalFileList = new List<string>();
				int remoteFileCount = 0;
				int localFileCount = 0;

				// Any direction other than Upload needs the remote listing. It honours case, the
				// exclude mask or regex, and subfolders, and returns folders as well as files.
				if (direction != SynchronizationDirection.Upload)
				{
					FilterConstruct filter = new FilterConstruct
							{
								MatchCase = binder.MatchCase,
								RegularExpression = binder.ExcludeRegularExpression,
								ExcludeMask = binder.ExcludeMask,
								SubFolder = binder.IncludeSubFolders,
								IsOlder = false,
								IsNewer = false,
								OnlyFolders = false,
								BothFileandFolder = true,
							};

					syncRemoteFileList = ftp.GetRemoteFileList(filterRemote, filter);
					remoteFileCount = syncRemoteFileList.Count;
					Log(string.Format(AutoMate.Resources.Plugins.Ftp.R.LogTotalRemote, remoteFileCount));
				}

				// Any direction other than Download lists local files through the utility filter,
				// using the include-mask pattern as its source.
				if (direction != SynchronizationDirection.Download)
				{
					var filter = new AutoMate.Utilities.v10.Filter.FilterConstruct 
					{ 
						MatchCase = binder.MatchCase,
						Source = replacelocal,
						ExcludeMask = binder.ExcludeMask,
						RegularExpression = binder.ExcludeRegularExpression,
						SubFolder = binder.IncludeSubFolders,
						IsOlder = false,
						IsNewer = false,
						OnlyFolders = false,
						BothFileandFolder = true,
					};

					AutoMate.Utilities.v10.Filter.FileFilter fileFilter = new AutoMate.Utilities.v10.Filter.FileFilter();
					syncLocalFileList = fileFilter.GetFileList(filter);
					localFileCount = syncLocalFileList.Count;
					Log(string.Format(AutoMate.Resources.Plugins.Ftp.R.LogTotalLocal, localFileCount));
				}

				// Local paths written by downloads; the upload pass checks each local file against
				// this list.
				List<string> finalProcessedFile = new List<string>();
				if (direction != SynchronizationDirection.Upload)
				{
					// Every entry starts as successful and is set to false by any skip rule. The
					// loop stops at the first entry found while the task is aborting.
					foreach (FileConstruct constructfile in syncRemoteFileList)
					{
						constructfile.Result = true;
						if (!IsTaskAborting)
						{
							if (constructfile.IsDirectory)
							{
								// Takes the part of the remote path after the remote folder,
								// switches it to local separators and joins it to the local folder
								// to get the matching local directory.
								string localfile = constructfile.FullName.Substring(remoteFolderName.Length, constructfile.FullName.Length - remoteFolderName.Length);
								localfile = localfile.Replace(System.IO.Path.AltDirectorySeparatorChar, System.IO.Path.DirectorySeparatorChar);
								if (localFolderName.EndsWith(System.IO.Path.DirectorySeparatorChar.ToString()))
									constructfile.OutputFileName = localFolderName + localfile;
								else
									constructfile.OutputFileName = localFolderName + System.IO.Path.DirectorySeparatorChar + localfile;
								// A target that resolves outside the local folder, e.g. through
								// ".." segments, is refused and logged instead of created.
								if (!IsInsideFolder(localFolderName, constructfile.OutputFileName))
								{
									constructfile.Result = false;
									constructfile.Error = AutoMate.Resources.Plugins.Ftp.R.ErrorCouldNotDetermineLocation;
									Log(constructfile.Error);
								}
								else if (!Directory.Exists(constructfile.OutputFileName))
								{
									Log(string.Format(AutoMate.Resources.Plugins.Ftp.R.LogCreateDirectory, constructfile.OutputFileName));
									Directory.CreateDirectory(constructfile.OutputFileName);
								}
								else
								{
									// A local directory that already exists counts as not
									// processed, so its dataset row shows Result false with no
									// error.
									constructfile.Result = false;
								}
							}
							else
							{
								// Maps the remote file onto the local folder by pairing the remote
								// include pattern with the local catch-all pattern.
								constructfile.OutputFileName = AutoMate.Plugins.Ftp.Runtime.Utilities.GenerateOutputFileNameForDownload(filterRemote, constructfile.FullName, filterlocal, true);
								Log(AutoMate.Resources.Plugins.Ftp.R.ActivityRunningFtpDownload, constructfile.FullName, constructfile.OutputFileName);
								// get the hash value in case the activity specifies
								string remoteChecksum = string.Empty;
								if (binder.ValidateChecksum)
								{
									// The server-side hash is taken before download so it can be
									// compared with the local file afterwards. An empty reply is
									// reported as unsupported through Muffle.
									remoteChecksum = ftp.GetFileChecksum(constructfile.FullName, binder.ChecksumMode.ToString());
									if (!string.IsNullOrEmpty(remoteChecksum))
									{
										remoteChecksum = remoteChecksum.ToUpper();
									}
									else
										Muffle(delegate
									{
										throw new ActivityException(FtpErrors.Unsupported, AutoMate.Resources.Plugins.Ftp.R.ErrorChecksumNotSupported);
									});
								}

								// The rules below run only when the target is inside the local
								// folder and already exists; a new file is always downloaded.
								if (!IsInsideFolder(localFolderName, constructfile.OutputFileName))
								{
									constructfile.Result = false;
									constructfile.Error = AutoMate.Resources.Plugins.Ftp.R.ErrorCouldNotDetermineLocation;
									Log(constructfile.Error);
								}
								else if (File.Exists(constructfile.OutputFileName))
								{
									// These tests are separate ifs, not else-ifs, but they compare
									// one value against different literals, so at most one
									// applies. Rule values other than these three download and
									// overwrite.
									if (overWriteType.Equals("ignore", StringComparison.InvariantCultureIgnoreCase))
									{
										constructfile.Result = false;
										constructfile.Error = string.Format(AutoMate.Resources.Plugins.Ftp.R.LogFileIsIgnored, constructfile.FullName);
										Log(constructfile.Error);
									}
									if (overWriteType.Equals("local_overwrites_remote", StringComparison.InvariantCultureIgnoreCase))
									{
										constructfile.Result = false;
										constructfile.Error = string.Format(AutoMate.Resources.Plugins.Ftp.R.LogFileSkipped, constructfile.FullName, overWriteType);
										Log(constructfile.Error);
									}
									// Newer-overwrites-older compares dates only when a time zone
									// is set. The local write time (UTC) is converted to server
									// time, and the download is skipped when the remote date is
									// earlier. With no time zone the file is always overwritten.
									if (overWriteType.Equals("newer_overwrites_older", StringComparison.InvariantCultureIgnoreCase) && !string.IsNullOrEmpty(filetimeZone))
									{
										FileInfo fileInfo = new System.IO.FileInfo(constructfile.OutputFileName);
										DateTime localUTC = fileInfo.LastWriteTimeUtc;
										DateTime localWithoutZone = FileConstruct.GetFtpServerDateTime(localUTC, ftp.Server.IsSftp, filetimeZone);
										int dateCombarison = DateTime.Compare(constructfile.ModifiedDate, localWithoutZone);
										if (dateCombarison < 0)
										{
											constructfile.Result = false;
											constructfile.Error = string.Format(AutoMate.Resources.Plugins.Ftp.R.LogFileIsOlder, constructfile.FullName);
											Log(constructfile.Error);
										}
									}
								}
								if (constructfile.Result)
								{
									// Overwrites unconditionally because the skip rules have
									// already run; the local path is recorded so the upload pass
									// leaves it alone.
									ftp.Download(constructfile.FullName, constructfile.OutputFileName, binder.TransferMode.ToString(), TransferOptions.Overwrite);
									finalProcessedFile.Add(constructfile.OutputFileName);
									if (binder.ValidateChecksum)
									{
										// Compares the uppercased remote hash with the local one
										// as exact strings; a mismatch marks the entry failed
										// after the file is already written.
										string localchecksume = FileChecksum.GetFileChecksum(constructfile.OutputFileName, binder.ChecksumMode);
										if (!remoteChecksum.Equals(localchecksume))
										{
											constructfile.Result = false;
											constructfile.Error = AutoMate.Resources.Plugins.Ftp.R.ErrorChecksumFailed;
											Muffle(delegate
										{
											throw new ActivityException(FtpErrors.FileChecksumFailed, AutoMate.Resources.Plugins.Ftp.R.ErrorChecksumFailed);
										});
										}
									}
								}
							}
							// Every entry handled before an abort gets a row, including skipped
							// and refused ones, with the remote name as source.
							if (!string.IsNullOrEmpty(dataSetName))
							{
								dataset.Rows.Add(dataset.CreateRow(constructfile.FullName, constructfile.Size, constructfile.ModifiedDate, constructfile.OutputFileName, constructfile.IsDirectory,
									constructfile.Result, constructfile.Error));
							}
						}
						else
							break;
					}
				}

				if (direction != SynchronizationDirection.Download)
				{
					// Unlike the download loop, an abort here does not leave the loop; the
					// remaining entries are passed over one by one.
					foreach (string localfile in syncLocalFileList)
					{
						if (!IsTaskAborting)
						{
							// A FileConstruct is built by hand from the local path so both passes
							// record results in the same shape.
							var remotefile = new FileConstruct();
							remotefile.Result = true;
							remotefile.FullName = localfile;
							if (Directory.Exists(remotefile.FullName))
							{
								DirectoryInfo dirinfo = new DirectoryInfo(remotefile.FullName);
								remotefile.IsDirectory = true;
								remotefile.ModifiedDate = dirinfo.LastWriteTime;
								// Relative folder path on the server, e.g. local "C:\sync\sub"
								// under "C:\sync" gives "\sub", then "sub", then "/data/sub" under
								// remote "/data".
								string sourcefolder = remotefile.FullName.Substring(localFolderName.Length, remotefile.FullName.Length - localFolderName.Length);

								sourcefolder = sourcefolder.Trim(System.IO.Path.DirectorySeparatorChar);

								sourcefolder = sourcefolder.Replace(System.IO.Path.DirectorySeparatorChar, System.IO.Path.AltDirectorySeparatorChar);

								string remotefoldersync = string.Empty;

								if (!remoteFolderName.EndsWith(System.IO.Path.AltDirectorySeparatorChar.ToString()))
									remotefoldersync = remoteFolderName + System.IO.Path.AltDirectorySeparatorChar + sourcefolder;
								else
									remotefoldersync = remoteFolderName + sourcefolder;

								if (!ftp.DirExist(remotefoldersync))
								{
									Log(string.Format(AutoMate.Resources.Plugins.Ftp.R.LogCreateDirectory, remotefoldersync));
									ftp.CreateFolder(remotefoldersync);
								}
								else
								{
									// A remote folder that already exists is reported as not
									// processed, the same way as on the download side.
									remotefile.Result = false;
								}
							}
							else
							{
								// Maps the local file onto the remote folder; the session is
								// passed in as well.
								remotefile.OutputFileName = AutoMate.Plugins.Ftp.Runtime.Utilities.GenerateOutputFileNameForUpload(replacelocal, remotefile.FullName, replaceremote, true, ftp);
								Log(AutoMate.Resources.Plugins.Ftp.R.ActivityRunningFtpUpload, remotefile.FullName, remotefile.OutputFileName);
								// get file size and ModifiedDateTime
								FileInfo fileInfo = new System.IO.FileInfo(remotefile.FullName);
								// Size and local write time are read here only so that they can
								// appear in the dataset row.
								remotefile.Size = fileInfo.Length;
								remotefile.ModifiedDate = fileInfo.LastWriteTime;

								string localchecksum = string.Empty;
								if (binder.ValidateChecksum)
								{
									// The local hash is taken before upload so it can be compared
									// with the server's hash afterwards.
									localchecksum = FileChecksum.GetFileChecksum(remotefile.FullName, binder.ChecksumMode);
								}
								// A file just written by the download pass is not sent back. The
								// remote checks below still run and may replace the error text,
								// but nothing sets Result back to true.
								if (finalProcessedFile.Contains(remotefile.FullName))
								{
									remotefile.Result = false;
									remotefile.Error = string.Format(AutoMate.Resources.Plugins.Ftp.R.LogFileIsSynced, remotefile.FullName);
									Log(remotefile.Error);
								}
								// These rules are chained with else-if. A missing remote file is
								// always uploaded, and rule values other than the three tested
								// here overwrite it.
								bool remotefileExist = ftp.FileExist(remotefile.OutputFileName);
								if (remotefileExist)
								{
									if (overWriteType.Equals("ignore", StringComparison.InvariantCultureIgnoreCase))
									{
										remotefile.Result = false;
										remotefile.Error = string.Format(AutoMate.Resources.Plugins.Ftp.R.LogFileIsIgnored, remotefile.FullName);
										Log(remotefile.Error);
									}
									else if (overWriteType.Equals("remote_overwrites_local", StringComparison.InvariantCultureIgnoreCase))
									{
										remotefile.Result = false;
										remotefile.Error = string.Format(AutoMate.Resources.Plugins.Ftp.R.LogFileSkipped, remotefile.FullName, overWriteType);
										Log(remotefile.Error);
									}
									else if (overWriteType.Equals("newer_overwrites_older", StringComparison.InvariantCultureIgnoreCase) && !string.IsNullOrEmpty(filetimeZone))
									{
										DateTime localUTC = fileInfo.LastWriteTimeUtc;
										FileConstruct fileInfoRemote = ftp.GetRemoteFileInfo(remotefile.OutputFileName);
										DateTime localWithoutZone = FileConstruct.GetFtpServerDateTime(localUTC, ftp.Server.IsSftp, filetimeZone);
										// Mirror of the download test: the upload is skipped when
										// the local time, converted to server time, is earlier
										// than the remote file's date. This also happens only when
										// a time zone is set.
										int dateCombarison = DateTime.Compare(localWithoutZone, fileInfoRemote.ModifiedDate);
										if (dateCombarison < 0)
										{
											remotefile.Result = false;
											remotefile.Error = string.Format(AutoMate.Resources.Plugins.Ftp.R.LogFileIsOlder, remotefile.FullName);
											Log(remotefile.Error);
										}
									}
								}
								if (remotefile.Result)
								{
									// After the upload the server hash is fetched; an empty reply
									// goes to Muffle as unsupported, and a different value marks
									// the entry failed.
									ftp.Upload(remotefile.FullName, remotefile.OutputFileName, binder.TransferMode.ToString(), TransferOptions.Overwrite);
									if (binder.ValidateChecksum)
									{
										// get the hash value in case the activity specifies
										string remoteChecksum = ftp.GetFileChecksum(remotefile.OutputFileName, binder.ChecksumMode.ToString());
										if (!string.IsNullOrEmpty(remoteChecksum))
										{
											remoteChecksum = remoteChecksum.ToUpper();
											if (!localchecksum.Equals(remoteChecksum))
											{
												remotefile.Result = false;
												remotefile.Error = AutoMate.Resources.Plugins.Ftp.R.ErrorChecksumFailed;
												Muffle(delegate
										{
											throw new ActivityException(FtpErrors.FileChecksumFailed, AutoMate.Resources.Plugins.Ftp.R.ErrorChecksumFailed);
										});
											}
										}
										else
											Muffle(delegate
										{
											throw new ActivityException(FtpErrors.Unsupported, AutoMate.Resources.Plugins.Ftp.R.ErrorChecksumNotSupported);
										});
									}
								}
							}
							// Rows from uploads follow the download rows, with the local path as
							// source and the remote path as destination.
							if (!string.IsNullOrEmpty(dataSetName))
							{
								dataset.Rows.Add(dataset.CreateRow(remotefile.FullName, remotefile.Size, remotefile.ModifiedDate, remotefile.OutputFileName, remotefile.IsDirectory,
									remotefile.Result, remotefile.Error));
							}
						}
					}
				}
				// Ensures the exact-copy destination exists at the end even when the sync sent no
				// entries there.
				if (direction == SynchronizationDirection.Upload && isExactCopy)
				{
					if (!ftp.DirExist(remoteFolderName))
						ftp.CreateFolder(remoteFolderName);
				}

				if (direction == SynchronizationDirection.Download && isExactCopy)
				{
					if (!Directory.Exists(localFolderName))
						Directory.CreateDirectory(localFolderName);
				}

				// The collected rows are published under the configured name only after both
				// passes have finished.
				if (!string.IsNullOrEmpty(dataSetName))
				{
					CreateDataset(dataSetName, dataset);
				}
			}
			catch (AutoMateException ex)
			{
				// Errors already of the plugin's own exception type pass through unchanged instead
				// of being wrapped a second time.
				throw ex;
			}
			catch (Exception ex)
			{
				// Other errors are wrapped as an unknown FTP failure, preferring the inner
				// exception's message as the more specific cause.
				string message = ex.Message;
				if (ex.InnerException != null)
				{
					message = ex.InnerException.Message;
				}
				throw new ActivityException(FtpErrors.UnknownError, AutoMate.Resources.Plugins.Ftp.R.ErrorFtpFailed_f, message);
			}
			finally
			{
				// Runs on success and failure alike, but only when a session was obtained.
				if (ftp != null) WriteLog(ftp.Server.LogOptions);
			}
		}

		/// <summary>
		/// Checks whether a path resolves to the folder or something under it. Both sides are made
		/// full paths and given exactly one trailing separator, so on Windows "C:\sync2\a" does not
		/// match "C:\sync", while "C:\sync\..\x.txt" becomes "C:\x.txt\" and fails the test. An
		/// empty folder name is taken as the root of the current drive. The comparison ignores
		/// case.
		/// </summary>
		private static bool IsInsideFolder(string folder, string path)
		{
			string root = Path.GetFullPath(string.IsNullOrEmpty(folder) ? Path.DirectorySeparatorChar.ToString() : folder)
				.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
			string full = Path.GetFullPath(path).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
			return full.StartsWith(root, StringComparison.OrdinalIgnoreCase);
		}
	}
}
