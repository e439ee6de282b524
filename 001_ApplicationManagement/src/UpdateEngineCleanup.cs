/*
 * Deletes temporary files under a root recursively and, if asked, also *.InstallLog files. It then
 * removes directories those deletions left empty. A failure on one path is logged and the rest
 * continue.
 */
using System;using System.Collections.Generic;using System.IO;using System.Linq;namespace Quanedex.ApplicationManagement.Update{public class UpdateEngineCleanup{readonly string _targetPath;readonly bool _cleanAdditionalPaths;static readonly string[] AdditionalRemovePatterns=new string[]{"*.InstallLog"};public UpdateEngineCleanup(string targetPath,bool cleanAdditionalPaths){_targetPath=targetPath;_cleanAdditionalPaths=cleanAdditionalPaths;}
/// <summary>
/// Every path is checked by SafeAccess.ValidatePath before deletion, and only parents of deleted
/// files are recorded.
/// </summary>
public void Run(){HashSet<string> cleanedDirectories=new HashSet<string>();foreach(string path in EnumerateCleanupPaths()){try{SafeAccess.ValidatePath(path,false);Logger.Log($"Clean-Up von {path}");File.Delete(path);string? dir=Path.GetDirectoryName(path);if(dir!=null){cleanedDirectories.Add(dir);}}
catch(Exception ex){Logger.Log(ex,$"Clean-Up von {path} fehlgeschlagen");}}
// Only the immediate parent of each deleted file is checked, so emptied ancestors further up
// remain.
foreach(string dir in cleanedDirectories){if(!Directory.EnumerateFileSystemEntries(dir).Any()){try{Logger.Log($"Clean-Up von Verzeichnis {dir}");Directory.Delete(dir);}
catch(Exception ex){Logger.Log(ex,$"Clean-Up von Verzeichnis {dir} fehlgeschlagen");}}}}
/// <summary>
/// Paths are yielded lazily; ".*.dvctl_tmp*" matches names that start with a dot and contain
/// ".dvctl_tmp", such as ".app.exe.dvctl_tmp1".
/// </summary>
IEnumerable<string> EnumerateCleanupPaths(){foreach(string path in Directory.EnumerateFiles(_targetPath,".*.dvctl_tmp*",SearchOption.AllDirectories)){yield return path;}
if(_cleanAdditionalPaths){foreach(string pattern in AdditionalRemovePatterns){foreach(string path in Directory.EnumerateFiles(_targetPath,pattern,SearchOption.AllDirectories)){yield return path;}}}}}}
