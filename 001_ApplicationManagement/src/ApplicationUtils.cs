/*
 * Turns an application argument into Application objects, either by matching names against the
 * applications InvocationInfo lists or by taking a rooted path as is. A valid name holds only
 * ASCII letters, digits, underscores and hyphens. Name matching ignores case, and fuzzy mode also
 * accepts any prefix of a registered name that ends just before one of its hyphens. The result is
 * a lazy LINQ filter over InvocationInfo's cached list.
 */
using System;using System.Collections.Generic;using System.IO;using System.Linq;using System.Text.RegularExpressions;using Quanedex.ApplicationManagement.Configuration;using Quanedex.ApplicationManagement.Update;namespace Quanedex.ApplicationManagement.Verctl{public static class ApplicationUtils{static readonly Regex ValidApplicationNameRegex=new Regex(@"^[A-Za-z0-9_\-]+$");public static void ValidateApplicationName(string application){if(!ValidApplicationNameRegex.IsMatch(application)){throw new ApplicationManagementException(ErrorCode.InvalidOperation,"Ungültiger Anwendungsname");}}
/// <summary>
/// A null name selects every available application, and only fuzzy callers may ask for that.
/// </summary>
public static IEnumerable<Application> GetFromName(InvocationInfo info,string? applicationName,bool allowFuzzy){if(applicationName==null){if(!allowFuzzy){throw new ApplicationManagementException(ErrorCode.InvalidOperation,"Ein Anwendungsname ist erforderlich");}
return info.GetAvailableApplications();}
// Where is deferred, so the name comparison runs only when the caller enumerates the result.
if(ValidApplicationNameRegex.IsMatch(applicationName)){IEnumerable<Application> result=info.GetAvailableApplications();if(allowFuzzy){result=result.Where(app=>IsPartialApplicationNameMatch(applicationName,app.Configuration.Name));}else{result=result.Where(app=>IsApplicationNameMatch(applicationName,app.Configuration.Name));}
// A string that fails the name pattern but is rooted counts as a path; when auto-elevated, it must
// be the root of a registered application.
return result;}else if(Path.IsPathRooted(applicationName)){if(info.IsAutoElevated&&!info.IsRootPathOfInstalledApplication(applicationName)){throw new ApplicationManagementException(ErrorCode.SecurityViolation,"Die angegebene Anwendung ist nicht in der Programmverwaltung registriert");}
return new[]{new Application(applicationName)};}
// A relative path, or a name with other characters, yields an empty result rather than an error.
return Array.Empty<Application>();}
static bool IsApplicationNameMatch(string pattern,string name){return pattern.Equals(name,StringComparison.InvariantCultureIgnoreCase);}
/// <summary>
/// Each hyphen cut is tried from the left: pattern "tool" matches "Tool-Server-X" through the
/// prefix "Tool", while "server" matches nothing because only prefixes are tested.
/// </summary>
static bool IsPartialApplicationNameMatch(string pattern,string name){for(int pos=name.IndexOf('-');pos!=-1;pos=name.IndexOf('-',pos+1)){if(IsApplicationNameMatch(pattern,name.Substring(0,pos))){return true;}}
return IsApplicationNameMatch(pattern,name);}}}
