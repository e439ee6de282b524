/*
 * Builds the data request arguments for a request under schema versions 13, 14 and 15, with one
 * method per version. Each method returns either an empty sequence or a one-element array. That
 * array holds a single string-typed argument whose only operand carries the sender's
 * Betriebsnummer or the procedure code's enum name.
 */
using System.Collections.Generic;

using Quanedex.Entities;
using Quanedex.Oluemp.KomServer;

using ExtraPropertyName = ExtraStandard.ExtraPropertyName;
using EXDRArgumentType = ExtraStandard.Extra13.DataRequestArgumentType;
using EXDRArgumentType14 = ExtraStandard.Extra14.DataRequestArgumentType;
using EXDRArgumentType15 = ExtraStandard.Extra15.DataRequestArgumentType;
using EXOperandType14 = ExtraStandard.Extra14.OperandType;
using EXOperandType13 = ExtraStandard.Extra13.OperandType;
using EXXSDPTC14 = ExtraStandard.Extra14.XSDPrefixedTypeCodes1;
using EXXSDPTC13 = ExtraStandard.Extra13.XSDPrefixedTypeCodes1;
using EXItemsChoiceType4_14 = ExtraStandard.Extra14.ItemsChoiceType4;
using EXItemsChoiceType4_13 = ExtraStandard.Extra13.ItemsChoiceType4;
using EXOperandType15 = ExtraStandard.Extra15.OperandType;
using EXXSDPTC15 = ExtraStandard.Extra15.XSDPrefixedTypeCodes1;
using EXItemsChoiceType4_15 = ExtraStandard.Extra15.ItemsChoiceType4;


namespace Eve.Uebertragung
{
	public static class ExtraDataRequestArgumentFactory
	{
		/// <summary>
		/// For the zNachweis code, the result is a SenderID argument carrying the sender's
		/// Betriebsnummer; every other code yields a Procedure argument named after the code.
		/// </summary>
		public static IEnumerable<EXDRArgumentType> Verfahrenskuerzel13(EveMeldeDatenVerfahrensKuerzel kuerzel, AbsenderOnlineversand absender, string komserverBetriebsnummer)
		{
			if (kuerzel == EveMeldeDatenVerfahrensKuerzel.zNachweis)
			{
				return new[]
				{
					new EXDRArgumentType
					{
						property = ExtraPropertyName.SenderID,
						type = EXXSDPTC13.xs_String,
						ItemsElementName = new EXItemsChoiceType4_13[1],
						Items = new object[]
						{
							new EXOperandType13
							{
								Value = absender.Betriebsnummer
							}
						}
					}
				};
			}

			// For example, a code other than zNachweis produces one Procedure argument whose
			// operand value is that code's enum member name.
			return new[]
			{
				new EXDRArgumentType
				{
					property = ExtraPropertyName.Procedure,
					type = EXXSDPTC13.xs_String,
					ItemsElementName = new EXItemsChoiceType4_13[1],
					Items = new object[]
					{
						new EXOperandType13
						{
							Value = kuerzel.ToString()
						}
					}
				}
			};
		}
		/// <summary>
		/// Returns no arguments when IsRvBea holds for the code and the server number equals the
		/// fixed value; otherwise it returns one Procedure argument named after the code.
		/// </summary>
		public static IEnumerable<EXDRArgumentType14> Verfahrenskuerzel14(EveMeldeDatenVerfahrensKuerzel kuerzel, string komserverBetriebsnummer)
		{
			if (kuerzel.IsRvBea() && komserverBetriebsnummer == "66667777")
			{
				return System.Array.Empty<EXDRArgumentType14>();
			}

			return new[]
			{
				new EXDRArgumentType14
				{
					property = ExtraPropertyName.Procedure,
					type = EXXSDPTC14.xs_String,
					ItemsElementName = new EXItemsChoiceType4_14[1],
					Items = new object[]
					{
						new EXOperandType14
						{
							Value = kuerzel.ToString()
						}
					}
				}
			};
		}
		public static IEnumerable<EXDRArgumentType15> Verfahrenskuerzel15(EveMeldeDatenVerfahrensKuerzel kuerzel, string komserverBetriebsnummer)
		{
			return new[]
			{
				new EXDRArgumentType15
				{
					property = ExtraPropertyName.Procedure,
					type = EXXSDPTC15.xs_String,
					ItemsElementName = new EXItemsChoiceType4_15[1],
					Items = new object[]
					{
						new EXOperandType15
						{
							// The "G" format gives the same text as ToString(), which is the
							// member name for a defined value.
							Value = kuerzel.ToString("G")
						}
					}
				}
			};
		}
	}
}
