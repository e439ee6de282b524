using System;using System.IO;using System.Text;using Quanedex.ApplicationManagement.Platform;namespace Quanedex.ApplicationManagement.Update{public static class VerctlManagedMarker{public const string FileName=".dvctl_managed_marker";public static bool Mark(string path,string applicationName){string markerPath=GetMarkerFilePath(path);if(HasMarkerAtPath(markerPath,applicationName)){return false;}
// Marked hidden on Windows so the marker does not show in normal folder listings; a hidden marker
// of another application is made writable first, since a hidden file can't be overwritten there.
SafeAccess.ValidatePath(markerPath,false);if(File.Exists(markerPath)){File.SetAttributes(markerPath,FileAttributes.Normal);}
File.WriteAllText(markerPath,applicationName,Encoding.UTF8);if(PlatformDependent.Get().IsWindows){File.SetAttributes(markerPath,FileAttributes.Hidden);}
Logger.Log("Zielpfad "+path+" markiert für Anwendung "+applicationName);return true;}
public static void Unmark(string path){string markerPath=GetMarkerFilePath(path);if(File.Exists(markerPath)){File.Delete(markerPath);Logger.Log("Markierung für Zielpfad "+path+" entfernt");}}
public static bool IsMarked(string path,string applicationName){return HasMarkerAtPath(GetMarkerFilePath(path),applicationName);}
static bool HasMarkerAtPath(string markerPath,string applicationName){if(!File.Exists(markerPath)){return false;}
// Compares after trimming whitespace and newlines, using ordinal and case-sensitive matching.
return File.ReadAllText(markerPath,Encoding.UTF8).Trim().Equals(applicationName.Trim(),StringComparison.Ordinal);}
static string GetMarkerFilePath(string path){return Path.Combine(path,FileName);}}}
