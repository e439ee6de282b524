using System.Collections.Generic;

namespace Quanedex.ApplicationManagement.Ipc
{
    /// <summary>
    /// Who sends a request to the program management.
    /// </summary>
    public enum RequestOriginType
    {
        Client
    }

    public enum UpdateOperationType
    {
        Update
    }

    /// <summary>
    /// A legal agreement (terms of licence or use) by name and version.
    /// </summary>
    public class LegalAgreementType
    {
        public string Name { get; set; }

        public string Version { get; set; }
    }

    /// <summary>
    /// A legal agreement that must be accepted before an installation or update.
    /// </summary>
    public class RequiredLegalAgreementType : LegalAgreementType
    {
    }

    public class AcceptLegalAgreementRequestType
    {
        public List<LegalAgreementType> LegalAgreements { get; set; }
    }

    public class UpdateRequestTargetType
    {
        public UpdateRequestTargetType(string targetPath, UpdateOperationType operation, string version)
        {
            TargetPath = targetPath;
            Operation = operation;
            Version = version;
        }

        public string TargetPath { get; set; }

        public UpdateOperationType Operation { get; set; }

        public string Version { get; set; }
    }

    public class UpdateRequestType
    {
        public UpdateRequestType(List<UpdateRequestTargetType> targets) => Targets = targets;

        public List<UpdateRequestTargetType> Targets { get; set; }
    }

    public class InstallRequestTargetType
    {
        public InstallRequestTargetType(string application, string targetPath, string? channel, List<string> feeds, List<string> authorities)
        {
            Application = application;
            TargetPath = targetPath;
            Channel = channel;
            Feeds = feeds;
            Authorities = authorities;
        }

        public string Application { get; set; }

        public string TargetPath { get; set; }

        /// <summary>
        /// Null installs from the application's default channel.
        /// </summary>
        public string? Channel { get; set; }

        public List<string> Feeds { get; set; }

        public List<string> Authorities { get; set; }
    }

    public class InstallRequestType
    {
        public InstallRequestType(List<InstallRequestTargetType> targets) => Targets = targets;

        public List<InstallRequestTargetType> Targets { get; set; }
    }

    public class ListApplicationsRequestType
    {
    }

    public class ListApplicationsResponseType
    {
        public List<ApplicationInfoType> Applications { get; set; }
    }

    public class CheckForUpdatesRequestTargetType
    {
        public string Application { get; set; }

        /// <summary>
        /// Set for an application that is not installed yet, so its updates can be listed.
        /// </summary>
        public InstallRequestTargetType? Install { get; set; }
    }

    public class CheckForUpdatesRequestType
    {
        public CheckForUpdatesRequestType(List<CheckForUpdatesRequestTargetType> targets) => Targets = targets;

        public List<CheckForUpdatesRequestTargetType> Targets { get; set; }
    }

    public class UpdateInfoType
    {
        public string Version { get; set; }
    }

    public class CheckForUpdatesResponseTargetType
    {
        public string Application { get; set; }

        /// <summary>
        /// The available updates, oldest first.
        /// </summary>
        public List<UpdateInfoType> Updates { get; set; }
    }

    public class CheckForUpdatesResponseType
    {
        public List<CheckForUpdatesResponseTargetType> Target { get; set; }

        public IReadOnlyList<RequiredLegalAgreementType> RequiredLegalAgreements { get; set; }
    }
}
