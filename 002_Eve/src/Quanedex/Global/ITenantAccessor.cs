using NHibernate;
using Quanedex.Entities;

namespace Quanedex.Global
{
	/// <summary>Gives the tenant (Mandant) the program currently works for.</summary>
	public interface ITenantAccessor
	{
		Mandant GetTenant(ISession session);
	}
}
