using ExtraStandard;

namespace Quanedex.Oluemp.KomServer
{
	public static class ExtraFlagExtensions
	{
		/// <summary>The flag as a line for the log or the user: code and text.</summary>
		public static string AsErrorMessage(this ExtraFlag flag) => $"{flag.Code}: {flag.Text}";
	}
}
