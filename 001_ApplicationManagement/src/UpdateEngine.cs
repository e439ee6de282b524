/*
 * Abstract base for engines that apply a target version. Subclasses supply install, delete,
 * rollback and commit, and the target version reaches command processes through the
 * DLVERCTL_TARGETVERSION environment variable.
 */
using System;using System.Collections.Specialized;using System.IO;using System.Threading;using System.Threading.Tasks;namespace Quanedex.ApplicationManagement.Update{public abstract class UpdateEngine: BaseEngine{protected UpdateEngine(string rootPath,RequestFlags flags,string targetVersion):base(rootPath,flags){TargetVersion=targetVersion;}
public string TargetVersion{get;}
public abstract Task InstallAsync(string path,Stream dataStream,CancellationToken ct=default);
public abstract void Delete(string path);
public abstract void Rollback();
public abstract void Commit();
/// <summary>
/// Task.Run moves the command onto the thread pool; ct cancels scheduling and is also handed to the
/// command.
/// </summary>
public virtual Task ExecuteBeforeCommandAsync(string path,string arguments,bool failSilently,IProgress<string>? progress,CancellationToken ct=default){return Task.Run(()=>ExecuteCommandAsync(path,arguments,failSilently,progress,ct),ct);}
public virtual Task ExecuteAfterCommandAsync(string path,string arguments,bool failSilently,IProgress<string>? progress,CancellationToken ct=default){return Task.Run(()=>ExecuteCommandAsync(path,arguments,failSilently,progress,ct),ct);}
/// <summary>
/// The base environment is filled first; StringDictionary.Add throws if the key is already present.
/// </summary>
protected override void SetupCommandEnvironment(StringDictionary env){base.SetupCommandEnvironment(env);env.Add("DLVERCTL_TARGETVERSION",TargetVersion);}}}
