/*
 * Removes an installed application in a fixed order. It first cleans temporary files, then runs
 * the before-uninstall commands while the files still exist. It then removes shortcuts and
 * associations, deletes the files listed in the version info together with any directories this
 * empties, and deletes the version info file. Last, it drops the root from the target
 * configuration, notifies the operating system and cleans up the root folder. The constructor
 * throws InvalidVersionInfo when the application has no version info.
 */
using System;using System.Collections.Generic;using System.IO;using System.Linq;using System.Threading.Tasks;using Quanedex.ApplicationManagement.Configuration;using Quanedex.ApplicationManagement.Ipc;using Quanedex.ApplicationManagement.Platform;using Quanedex.ApplicationManagement.Verctl;namespace Quanedex.ApplicationManagement.Update{public class Uninstaller: BaseEngine{readonly InvocationInfo _info;readonly Application _application;readonly VersionInfoType _versionInfo;readonly IFileSystemHelper _fsHelper=PlatformDependent.Get().GetFileSystemHelper();public Uninstaller(InvocationInfo info,RequestFlags flags,Application application):base(application.RootPath,flags){_info=info;_application=application;_versionInfo=_application.VersionInfo
??throw new ApplicationManagementException(ErrorCode.InvalidVersionInfo,"Versions-Info nicht gefunden");}
/// <summary>
/// Each step builds its own TargetedProgress from this property, so it must be set before
/// UninstallAsync.
/// </summary>
public IProgress<Ipc.TaskStatus> Progress{get;set;}
/// <summary>
/// Before-uninstall commands run one at a time in listed order, each awaited before the next.
/// </summary>
public async Task UninstallAsync(){TargetedProgress progressReporter=new TargetedProgress(Progress,TaskStatusOperation.Installation,_application.RootPath);progressReporter.Report(new StatusAndProgress("Starte Deinstallation",null));new UpdateEngineCleanup(RootPath,true).Run();if(_versionInfo.BeforeUninstall!=null){foreach(CommandType command in _versionInfo.BeforeUninstall){await ExecuteCommandAsync(command.Path,command.Arguments,command.FailSilently,progressReporter);}}
RemoveAdditionalInstallElements();if(_versionInfo.InstalledFiles!=null){RemoveInstalledFiles(_versionInfo.InstalledFiles);}
// Failing to delete the version info file is logged and does not stop the uninstall.
try{SafeAccess.ValidatePath(_application.VersionInfoPath,false);File.Delete(_application.VersionInfoPath);}catch(Exception ex){Logger.Log(ex,$"Konnte Versions-Info unter {_application.VersionInfoPath} nicht löschen");}
// RemoveAvailableApplication returns false when no configuration is loaded or its file is gone,
// which is only logged.
if(!_info.RemoveAvailableApplication(RootPath)){Logger.Log("Die Applikation wurde nicht aus der Target-Liste entfernt, da die Programmverwaltung nicht installiert ist");}
PlatformDependent.Get().GetLauncherHelper()?.NotifyOperatingSystem();if(Directory.Exists(RootPath)){PerformFinalRootPathCleanup(RootPath);}
progressReporter.Report(new StatusAndProgress("Fertig.",null));}
/// <summary>
/// Public and static so a root can be cleaned up without an Uninstaller. Files accepted by
/// IsAllowedFileInInstallationTargetPath do not count as leftovers. The folder marker is kept
/// whenever any other file remains.
/// </summary>
public static void PerformFinalRootPathCleanup(string rootPath){new UpdateEngineCleanup(rootPath,true).Run();List<string> leftoverFiles=Directory.EnumerateFiles(rootPath,"*",SearchOption.AllDirectories).Where(path=>!InstallationTargetPathCheck.IsAllowedFileInInstallationTargetPath(path)).ToList();if(leftoverFiles.Count>0){foreach(string path in leftoverFiles){Logger.Log("Warnung: Übriggebliebene Datei nach Deinstallation: "+path);}
Logger.Log("Ordnermarkierung wird wegen übriggebliebener Dateien beibehalten");}else{VerctlManagedMarker.Unmark(rootPath);}
// When no file remains, the root goes with its empty subfolders.
if(!Directory.EnumerateFiles(rootPath,"*",SearchOption.AllDirectories).Any()){Directory.Delete(rootPath,true);}}
/// <summary>
/// Reported progress is i/count*100 taken before each file; with 4 files it reads 0, 25, 50 and 75.
/// Listed files that no longer exist are skipped. Only successfully deleted files record their
/// parent directory, and a failed delete moves the file to temp instead.
/// </summary>
void RemoveInstalledFiles(IReadOnlyCollection<InstalledFileType> files){TargetedProgress progressReporter=new TargetedProgress(Progress,TaskStatusOperation.Installation,_application.RootPath);HashSet<string> parentDirectories=new HashSet<string>();int i=0;foreach(InstalledFileType file in files){progressReporter.Report(new StatusAndProgress("Dateien werden entfernt",(int)(i++/(float)files.Count*100)));string path=Path.Combine(_application.RootPath,file.Path);if(File.Exists(path)){Logger.Log("Löschen von "+path);SafeAccess.ValidatePath(path,false);try{File.Delete(path);string parentDir=Path.GetDirectoryName(path);if(parentDir!=null){parentDirectories.Add(parentDir);}}catch(Exception ex){Logger.Log(ex,$"Datei {path} konnte nicht gelöscht werden, verschiebe nach Temp");MoveToTemp(path);}}}
// Sorting by length and pushing puts the longest paths on top, so a/b/c pops before a/b. Each
// emptied directory pushes its parent, climbing upward until DirectoryIsContained says a directory
// lies outside RootPath.
Stack<string> directoriesForRemoval=new Stack<string>(parentDirectories.OrderBy(x=>x.Length));while(directoriesForRemoval.Count>0){string dir=directoriesForRemoval.Pop();try{if(!Directory.Exists(dir)){continue;}
if(!_fsHelper.DirectoryIsContained(RootPath,dir)){continue;}
if(!Directory.EnumerateFileSystemEntries(dir).Any()){Logger.Log("Löschen von Verzeichnis "+dir);Directory.Delete(dir);string? parentDir=Path.GetDirectoryName(dir);if(parentDir!=null){directoriesForRemoval.Push(parentDir);}}}catch(Exception ex){Logger.Log(ex,$"Verzeichnis {dir} konnte nicht gelöscht werden");}}}
/// <summary>
/// Only the previously installed items are registered, with no current ones, before RemoveObsolete
/// runs.
/// </summary>
void RemoveAdditionalInstallElements(){TargetedProgress progressReporter=new TargetedProgress(Progress,TaskStatusOperation.Installation,_application.RootPath);progressReporter.Report(new StatusAndProgress("Verknüpfungen und Assoziationen werden entfernt",0));AdditionalInstallElements cfg=new AdditionalInstallElements();if(_versionInfo.InstalledAdditionalItems!=null){cfg.AddPreviousItemList(_versionInfo.InstalledAdditionalItems);}
cfg.RemoveObsolete();}}}
