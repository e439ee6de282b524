using System.Threading;
using System.Threading.Tasks;

namespace Quanedex.ApplicationManagement.Ipc
{
    /// <summary>
    /// The requests a client sends to the program management. Installations and updates run as
    /// tasks that report their status while they run.
    /// </summary>
    public interface IIpcInterface
    {
        Task RequestAsync(AcceptLegalAgreementRequestType request, CancellationToken ct);

        IpcTask RequestAsync(UpdateRequestType request, CancellationToken ct);

        IpcTask RequestAsync(InstallRequestType request, CancellationToken ct);

        Task<ListApplicationsResponseType> RequestAsync(ListApplicationsRequestType request, CancellationToken ct);

        Task<CheckForUpdatesResponseType> RequestAsync(CheckForUpdatesRequestType request, CancellationToken ct);
    }
}
