// Stand-in for the request models of the new payroll program's legacy-communication library
// (Quanedex.Next.LegacyCommunication.Models): the members the old program uses.
namespace Quanedex.Next.LegacyCommunication.Models
{
    public class Request
    {
        public string DatabaseToken { get; set; }

        public string ChannelLockToken { get; set; }

        public MigrationSuccessNoticeRequest MigrationSuccessNotice { get; set; }

        public OpenUiRequest OpenUi { get; set; }

        public SyncRequest Sync { get; set; }
    }

    public class MigrationSuccessNoticeRequest
    {
    }

    public class OpenUiRequest
    {
        public string Area { get; set; }
    }

    /// <summary>
    /// Asks the new program to take over the old program's data now; Shutdown tells it that the
    /// old program is closing.
    /// </summary>
    public class SyncRequest
    {
        public bool Shutdown { get; set; }
    }

    public class Response
    {
        public ErrorResponse Error { get; set; }
    }

    public class ErrorResponse
    {
        public string Message { get; set; }

        public string Code { get; set; }
    }
}
