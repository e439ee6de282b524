using NHibernate;
using Quanedex.Common;
using Quanedex.Entities;
using Quanedex.Global;

namespace Eve.EveServices
{
	/// <summary>The current tenant is the one chosen in the program (DOffice.MandantId).</summary>
	public class DefaultTenantAccessor : ITenantAccessor
	{
		public Mandant GetTenant(ISession session) => session.Get<Mandant>(DOffice.MandantId);
	}
}
