/*
 * Collects the settings of one command-line run (super-user status, data directory, request flags,
 * cache retention) and loads the target configuration, an XML list of application root paths. The
 * configuration file comes from the target-config option, which is refused when auto-elevated.
 * Failing that, it comes from targets.xml beside the running assembly, then from targets.xml next
 * to a tool located by VerctlFinder. _targetConfigurationIsInstalled records whether that choice
 * was an explicit path or an existing file. Later calls read, add and remove targets and build
 * Application objects from them; those objects stay cached until ClearCachedApplications is
 * called.
 */
using System;using System.Collections.Generic;using System.IO;using System.Linq;using Quanedex.ApplicationManagement.Configuration;using Quanedex.ApplicationManagement.Ipc;using Quanedex.ApplicationManagement.Platform;using Quanedex.ApplicationManagement.Update;namespace Quanedex.ApplicationManagement.Verctl{public class InvocationInfo{const string TargetConfigurationFileName="targets.xml";string _targetConfigurationPath;bool _targetConfigurationIsInstalled;List<Application>? _cachedAvailableApplications;public InvocationInfo(CliParser cli,bool isAutoElevated){DontDeleteLocalBlobs=cli.HasFlag("keep-cache");IsSuperUser=!cli.HasFlag("no-su")&&PlatformDependent.Get().GetIsSuperUser();IsAutoElevated=isAutoElevated;string? dataDirectory=cli.GetOptionalValue("data");if(dataDirectory!=null){SafeAccess.ValidatePath(dataDirectory,true);DataDirectory=dataDirectory;IsDataDirectoryOverridden=true;}else{DataDirectory=PlatformDependent.Get().GetDataDirectory();}
// "!name" becomes FlagType("name", true); any other value becomes FlagType(value, false).
List<FlagType> flags=new List<FlagType>();foreach(string arg in cli.GetValues("flag")){if(arg[0]=='!'){flags.Add(new FlagType(arg.Substring(1),true));}else{flags.Add(new FlagType(arg,false));}}
// With no flag options, RequestFlags stays null rather than an empty list.
if(flags.Count>0){RequestFlags=flags;}
string? configPath=cli.GetOptionalValue("target-config");if(configPath!=null){if(isAutoElevated){throw new ApplicationManagementException(ErrorCode.InvalidOperation,"Angeben der Target-Konfiguration in diesem Modus nicht möglich");}
// An explicit path counts as installed even when no file exists there; TargetConfiguration then
// stays null.
_targetConfigurationPath=configPath;_targetConfigurationIsInstalled=true;}else{string? verctlDirectory=Path.GetDirectoryName(typeof(InvocationInfo).Assembly.Location);if(verctlDirectory==null){throw new Exception("Verctl-Basisverzeichnis kann nicht ermittelt werden");}
// Auto-elevated runs accept only targets.xml beside the assembly and do no fallback search.
string targetConfigPath=Path.Combine(verctlDirectory,TargetConfigurationFileName);_targetConfigurationPath=targetConfigPath;_targetConfigurationIsInstalled=File.Exists(_targetConfigurationPath);if(!_targetConfigurationIsInstalled){if(isAutoElevated){throw new ApplicationManagementException(ErrorCode.InvalidOperation,"Target-Konfiguration ist nicht vorhanden");}
// If VerctlFinder finds nothing, the path stays beside the assembly and is marked not installed.
string? localTargetConfigPath=FindLocalTargetConfigurationPath();if(localTargetConfigPath!=null){_targetConfigurationPath=localTargetConfigPath;_targetConfigurationIsInstalled=true;}}}
// A missing file leaves TargetConfiguration null. GetAvailableApplications then returns nothing,
// and adding or removing targets returns false until InitializeTargetConfiguration or
// ReloadInstalledTargetConfiguration supplies a configuration.
Logger.Log($"Verwende Target-Konfiguration {_targetConfigurationPath} (installiert: {_targetConfigurationIsInstalled})");SafeAccess.ValidatePath(_targetConfigurationPath,false);if(File.Exists(_targetConfigurationPath)){using FileStream st=File.OpenRead(_targetConfigurationPath);TargetConfiguration=ConfigurationSerializer.DeserializeTargetConfigurationType(st);}}
public bool IsSuperUser{get;}
public bool IsAutoElevated{get;set;}
public string DataDirectory{get;set;}
public bool IsDataDirectoryOverridden{get;set;}
public TargetConfigurationType? TargetConfiguration{get;private set;}
public bool DontDeleteLocalBlobs{get;}
public List<FlagType>? RequestFlags{get;}
public void ClearCachedApplications(){_cachedAvailableApplications=null;}
/// <summary>
/// The cached list instance itself is returned, so later calls share it.
/// </summary>
public IReadOnlyCollection<Application> GetAvailableApplications(){if(_cachedAvailableApplications!=null){return _cachedAvailableApplications;}
// Without a configuration, a fresh empty array is returned and nothing is cached, so a
// configuration loaded later is still picked up.
if(TargetConfiguration?.Targets==null){return new Application[0];}
// A target path of "." means the directory holding the configuration file; AddAvailableApplication
// writes that form.
_cachedAvailableApplications=new List<Application>();foreach(TargetType targetType in TargetConfiguration.Targets){try{string? rootPath=targetType.Path;if(rootPath=="."){rootPath=Path.GetDirectoryName(_targetConfigurationPath);}
// Targets whose directory is missing are skipped silently, and targets whose Application fails to
// build are logged and skipped.
if(rootPath==null||!Directory.Exists(rootPath)){continue;}
_cachedAvailableApplications.Add(new Application(rootPath));}catch(Exception ex){Logger.Log(ex,$"Applikation unter {targetType.Path} konnte nicht geladen werden");}}
return _cachedAvailableApplications;}
/// <summary>
/// True only when an installed configuration exists and rootPath equals its directory under the
/// platform's path comparison.
/// </summary>
public bool IsRootPathOfInstalledApplicationManagement(string rootPath){if(!_targetConfigurationIsInstalled){return false;}
string? verctlDirectory=Path.GetDirectoryName(_targetConfigurationPath);if(verctlDirectory==null){return false;}
return PlatformDependent.Get().GetFileSystemHelper().PathsEqual(rootPath,verctlDirectory);}
/// <summary>
/// The check uses the cached list, so it sees only targets whose directories existed when that list
/// was built, with "." already resolved.
/// </summary>
public bool IsRootPathOfInstalledApplication(string rootPath){IFileSystemHelper fsHelper=PlatformDependent.Get().GetFileSystemHelper();return GetAvailableApplications().Any(x=>fsHelper.PathsEqual(x.RootPath,rootPath));}
/// <summary>
/// Does nothing once a configuration is loaded; otherwise File.Create writes a configuration with
/// an empty target list, replacing any file at that path.
/// </summary>
public void InitializeTargetConfiguration(){if(TargetConfiguration!=null){return;}
Logger.Log($"Wechsel in den Installed-Modus, initialisiere Target-Konfiguration unter {_targetConfigurationPath}");TargetConfigurationType newConfig=new TargetConfigurationType{Targets=new List<TargetType>()};SafeAccess.ValidatePath(_targetConfigurationPath,false);using FileStream stream=File.Create(_targetConfigurationPath);ConfigurationSerializer.Serialize(stream,newConfig);TargetConfiguration=newConfig;}
/// <summary>
/// The cached application list is not cleared here.
/// </summary>
public void RemoveTargetConfiguration(){if(TargetConfiguration==null){return;}
SafeAccess.ValidatePath(_targetConfigurationPath,false);File.Delete(_targetConfigurationPath);TargetConfiguration=null;}
/// <summary>
/// Returns false when no configuration is loaded. The cached list is not refreshed, so
/// ClearCachedApplications is needed before a new entry appears.
/// </summary>
public bool AddAvailableApplication(string rootPath){if(TargetConfiguration==null){return false;}
// A root that is already registered returns true without writing anything.
if(IsRootPathOfInstalledApplication(rootPath)){return true;}
// The configuration's own directory is stored as ".", which GetAvailableApplications resolves back
// to that directory.
IFileSystemHelper fsProvider=PlatformDependent.Get().GetFileSystemHelper();string? vctlDirectory=Path.GetDirectoryName(_targetConfigurationPath);if(vctlDirectory!=null&&fsProvider.PathsEqual(rootPath,vctlDirectory)){rootPath=".";}
(TargetConfiguration.Targets??=new()).Add(new TargetType(rootPath));return SaveTargetConfiguration();}
public bool RemoveAvailableApplication(string rootPath){if(TargetConfiguration==null){return false;}
// Removes every entry whose stored path equals rootPath and saves even when nothing matched.
IFileSystemHelper fsProvider=PlatformDependent.Get().GetFileSystemHelper();TargetConfiguration.Targets?.RemoveAll(x=>fsProvider.PathsEqual(x.Path,rootPath));return SaveTargetConfiguration();}
/// <summary>
/// Returns false without writing when no configuration is loaded or the file is gone; otherwise
/// File.Create truncates the file and the whole configuration is rewritten.
/// </summary>
bool SaveTargetConfiguration(){if(TargetConfiguration==null){return false;}
if(!File.Exists(_targetConfigurationPath)){return false;}
using FileStream stream=File.Create(_targetConfigurationPath);ConfigurationSerializer.Serialize(stream,TargetConfiguration);return true;}
/// <summary>
/// The tool is searched for in the configuration file's directory; null means it was not found.
/// </summary>
public string? GetLocalManagementToolPath(){string? verctlDirectory=Path.GetDirectoryName(_targetConfigurationPath);if(verctlDirectory==null){return null;}
GuiToolFinder finder=new GuiToolFinder(verctlDirectory);if(finder.Found){return finder.Path;}
return null;}
/// <summary>
/// Acts only while no installed configuration is known, switching to one VerctlFinder can now find
/// and replacing TargetConfiguration. The application cache is left untouched.
/// </summary>
public void ReloadInstalledTargetConfiguration(){if(!_targetConfigurationIsInstalled){string? targetConfigPath=FindLocalTargetConfigurationPath();if(targetConfigPath!=null){_targetConfigurationPath=targetConfigPath;_targetConfigurationIsInstalled=true;using FileStream st=File.OpenRead(_targetConfigurationPath);TargetConfiguration=ConfigurationSerializer.DeserializeTargetConfigurationType(st);Logger.Log($"Verwende neu installierte Target-Konfiguration {_targetConfigurationPath}");}}}
public void RequireSuperUser(){if(!IsSuperUser){throw new ApplicationManagementException(ErrorCode.SuperUserRequired,"Administratorrechte erforderlich");}}
public void RequireExplicitElevation(){if(IsAutoElevated){throw new ApplicationManagementException(ErrorCode.AutoElevated,"Operation vom aktuellen Modus nicht unterstützt");}}
/// <summary>
/// Looks for targets.xml in the directory of the path VerctlFinder reports, and returns null when
/// either that path or the file is missing.
/// </summary>
string? FindLocalTargetConfigurationPath(){VerctlFinder finder=new VerctlFinder(false);if(finder.Found){string? installedDir=Path.GetDirectoryName(finder.Path);if(installedDir==null){return null;}
string targetConfigPath=Path.Combine(installedDir,TargetConfigurationFileName);if(File.Exists(targetConfigPath)){return targetConfigPath;}}
return null;}}}
