using System.Collections.Generic;
using Eve.Uebertragung.Extra14;
using Eve.Uebertragung.Gkv;
using ExtraStandard;
using ExtraStandard.Extra14;
using NHibernate;
using Quanedex.Entities;

namespace Eve.Uebertragung.Migration
{
	/// <summary>
	/// Fetches from the GKV communication server the replies of a procedure, named as text, from
	/// one receiving office; otherwise it works as the GKV handler.
	/// </summary>
	public class MigrationTransferMethodHandler : GkvTransferMethodHandler
	{
		public MigrationTransferMethodHandler(ISession session)
			: base(session)
		{
		}

		public DataRequestResult Query(string empfaengerBn, string procedure, Mandant mandant)
		{
			var arguments = new List<DataRequestArgumentType>
			{
				Argument(ExtraPropertyName.Procedure, procedure),
			};
			if (!string.IsNullOrEmpty(empfaengerBn))
				arguments.Add(Argument(ExtraPropertyName.ReceiverID, empfaengerBn));

			return Query(mandant, new DataRequestType { version = DataRequestTypeVersion.Item3, Query = arguments.ToArray() });
		}

		private static DataRequestArgumentType Argument(string property, string value) => new DataRequestArgumentType
		{
			property = property,
			type = XSDPrefixedTypeCodes1.xs_String,
			ItemsElementName = new[] { ItemsChoiceType4.Operand },
			Items = new object[] { new OperandType { Value = value } },
		};
	}
}
