/*
 * Turns named configuration sections under Oluemp:ProcedureFilters into predicates that decide
 * which procedure codes may be transferred. Create binds a section to
 * TransferProcedureFilterConfiguration. Its Include and Exclude strings are each classed as all,
 * none, empty or a list, combined into a FilterProcedures pair and wrapped in a FilterFactory
 * closure. A missing section yields a filter that accepts everything. The static GetProcedures
 * helpers parse the include and exclude strings independently, without the combining step that
 * Create applies.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Quanedex.Entities;
using Microsoft.Extensions.Configuration;

namespace Eve.Uebertragung.Filters
{
	public class DefaultTransferProcedureFilterFactory : ITransferProcedureFilterFactory
	{
		public DefaultTransferProcedureFilterFactory( IConfiguration configuration )
		{
			_configuration = configuration;
		}

		/// <summary>
		/// An empty or null name falls back to "Send", so Create(null) and Create("") both read
		/// Oluemp:ProcedureFilters:Send, while CreateAcknowledge reads
		/// Oluemp:ProcedureFilters:Acknowledge.
		/// </summary>
		public static string GetSectionPath( string name )
		{
			if (string.IsNullOrEmpty( name ))
			{
				name = "Send";
			}

			return ConfigurationPath.Combine( "Oluemp", "ProcedureFilters", name );
		}

		/// <summary>
		/// Both strings are null when the section is absent, because binding a missing section
		/// returns null.
		/// </summary>
		public static (string Include, string Exclude) GetProcedureFilters(IConfiguration configuration, string name)
		{
			var filter = configuration.GetSection( GetSectionPath( name ) ).Get<TransferProcedureFilterConfiguration>();
			return (filter?.Include, filter?.Exclude);
		}

		public static (HashSet<EveMeldeDatenVerfahrensKuerzel> Include, HashSet<EveMeldeDatenVerfahrensKuerzel> Exclude) GetProcedures( string include, string exclude )
		{
			var includes = TransferProcedureFilterConfiguration.GetProcedures( include );
			var excludes = TransferProcedureFilterConfiguration.GetProcedures( exclude );
			return (includes, excludes);
		}

		public static (HashSet<EveMeldeDatenVerfahrensKuerzel> Include, HashSet<EveMeldeDatenVerfahrensKuerzel> Exclude) GetProcedures( IConfiguration configuration, string name )
		{
			var (include, exclude) = GetProcedureFilters(configuration, name);

			var includes = TransferProcedureFilterConfiguration.GetProcedures( include );
			var excludes = TransferProcedureFilterConfiguration.GetProcedures( exclude );
			return (includes, excludes);
		}

		public ITransferProcedureFilter Create( string name )
		{
			var result = _configuration.GetSection( GetSectionPath( name ) ).Get<TransferProcedureFilterConfiguration>();
			// Without a section the predicate is constant true, so even Ohne is accepted.
			return result?.CreateFilter() ?? new FilterFactory( _ => true );
		}

		private IConfiguration _configuration;
	}

	internal class TransferProcedureFilterConfiguration
	{
		public string Include { get; set; }
		public string Exclude { get; set; }

		/// <summary>
		/// A null Includes set admits every procedure and a null Excludes set rejects none, but an
		/// empty Includes set admits nothing.
		/// </summary>
		public ITransferProcedureFilter CreateFilter()
		{
			var filterProcedures = this.GetFilterProcedures();

			return new FilterFactory( ( EveMeldeDatenVerfahrensKuerzel procedure ) =>
				( filterProcedures.Includes?.Contains( procedure ) ?? true )
				&& filterProcedures.Excludes?.Contains( procedure ) != true );
		}

		#region ChoiceEvaluator

		internal static HashSet<EveMeldeDatenVerfahrensKuerzel> GetProcedures( string procedures )
		{
			return GetProcedures( GetChoice( procedures ), procedures );
		}

		private static ChoiceEvaluator GetChoice( string choice )
		{
			// Matching ignores case, so "ALL" and "None" are recognised. Any other text, including
			// only spaces, counts as a list, and an Include of only spaces parses to an empty set
			// that admits nothing.
			switch ( choice?.ToLowerInvariant() )
			{
				case "*":
				case "all": return ChoiceEvaluator.All;

				case "none": return ChoiceEvaluator.None;

				case "":
				case null: return ChoiceEvaluator.Empty;

				default:
				{
					return ChoiceEvaluator.Choice;
				}
			}
		}

		private static HashSet<EveMeldeDatenVerfahrensKuerzel> ParseProcedures( string procedures )
		{
			if ( string.IsNullOrEmpty( procedures ) )
			{
				return null;
			}

			// Entries split on ',' or ';'. An unknown name parses to Ohne and is dropped
			// together with it. For example, "A; x ,B" keeps A and B only if both are
			// enum names; a list of only unknown names gives an empty set, which allows nothing.
			return procedures
				.Split( new[] { ',', ';' }, StringSplitOptions.RemoveEmptyEntries )
				.Select( x => x.Trim() )
				.Where( x => !string.IsNullOrEmpty( x ) )
				.Select( x => Enum.TryParse<EveMeldeDatenVerfahrensKuerzel>( x, true, out var result ) ? result : EveMeldeDatenVerfahrensKuerzel.Ohne )
				.Where( x => x != EveMeldeDatenVerfahrensKuerzel.Ohne )
				.ToHashSet();
		}

		/// <summary>
		/// All returns a new set on each call, so the Except in FilterProcedures never shares
		/// _allProcedures. Empty returns null, which the predicate treats as no restriction.
		/// </summary>
		private static HashSet<EveMeldeDatenVerfahrensKuerzel> GetProcedures( ChoiceEvaluator choice, string procedures )
		{
			switch ( choice )
			{
				case ChoiceEvaluator.All: return _allProcedures.ToHashSet();
				case ChoiceEvaluator.None: return new HashSet<EveMeldeDatenVerfahrensKuerzel>();
				case ChoiceEvaluator.Empty: return null;
			}

			if ( procedures == null )
			{
				return null;
			}

			return ParseProcedures( procedures );
		}

		/// <summary>
		/// Every enum value except Ohne, the marker ParseProcedures gives unknown names, so Ohne is
		/// never part of an all set.
		/// </summary>
		private static readonly List<EveMeldeDatenVerfahrensKuerzel> _allProcedures = Enum.GetValues( typeof(EveMeldeDatenVerfahrensKuerzel) ).Cast<EveMeldeDatenVerfahrensKuerzel>()
			.Where( x => x != EveMeldeDatenVerfahrensKuerzel.Ohne ).ToList();

		private FilterProcedures GetFilterProcedures()
		{
			var includeChoice = GetChoice( this.Include );
			var excludeChoice = GetChoice( this.Exclude );

			// When Include is a keyword or empty, the keywords decide the outcome. Include none or
			// Exclude all rejects every procedure but Ohne. An Exclude list is applied alone.
			// Otherwise every procedure but Ohne is admitted.
			if ( includeChoice != ChoiceEvaluator.Choice )
			{
				if ( excludeChoice != ChoiceEvaluator.All )
				{
					return includeChoice switch
					{
						ChoiceEvaluator.None => new FilterProcedures(
							includes: null,
							excludes: GetProcedures( ChoiceEvaluator.All, null )
						),
						ChoiceEvaluator.Empty or ChoiceEvaluator.All => excludeChoice switch
						{
							ChoiceEvaluator.None or ChoiceEvaluator.Empty => new FilterProcedures(
								includes: GetProcedures( ChoiceEvaluator.All, null ),
								excludes: null
							),
							ChoiceEvaluator.Choice => new FilterProcedures(
								includes: null,
								excludes: GetProcedures( ChoiceEvaluator.Choice, this.Exclude )
							),
							_ => new FilterProcedures(
								includes: GetProcedures( ChoiceEvaluator.Choice, this.Include ),
								excludes: GetProcedures( ChoiceEvaluator.Choice, this.Exclude )
							)
						},
						_ => new FilterProcedures(
							includes: GetProcedures( ChoiceEvaluator.Choice, this.Include ),
							excludes: GetProcedures( ChoiceEvaluator.Choice, this.Exclude )
						)
					};
				}
				else
				{
					return new FilterProcedures(
						includes: null,
						excludes: GetProcedures( ChoiceEvaluator.All, null )
					);
				}
			}

			// An Include list with an Exclude keyword or empty value drops the Exclude side, so
			// Include "A,B" with Exclude "all" admits A and B.
			if ( excludeChoice != ChoiceEvaluator.Choice )
			{
				return new FilterProcedures(
					includes: GetProcedures( ChoiceEvaluator.Choice, this.Include ),
					excludes: null
				);
			}

			// Both sides are lists here, and FilterProcedures subtracts the excludes from the
			// includes.
			return new FilterProcedures(
				includes: GetProcedures( includeChoice, this.Include ),
				excludes: GetProcedures( excludeChoice, this.Exclude )
			);
		}

		#endregion
	}

	/// <summary>
	/// Holds the resolved sets. A null on either side means that side imposes no condition.
	/// </summary>
	internal class FilterProcedures
	{
		private HashSet<EveMeldeDatenVerfahrensKuerzel> _excludes;

		public FilterProcedures(HashSet<EveMeldeDatenVerfahrensKuerzel> includes, HashSet<EveMeldeDatenVerfahrensKuerzel> excludes)
		{
			this._excludes = excludes;
			// Subtraction runs only for a non-empty include set and a non-null exclude set.
			// Include {A,B} with Exclude {B} stores Includes {A} and keeps Excludes {B}.
			this.Includes = includes is { Count: not 0 } && this._excludes is not null ? includes.Except( this._excludes ).ToHashSet() : includes;
		}

		public HashSet<EveMeldeDatenVerfahrensKuerzel> Includes { get; }
		public HashSet<EveMeldeDatenVerfahrensKuerzel> Excludes => this._excludes;
	}

	internal class FilterFactory : ITransferProcedureFilter
	{
		public FilterFactory( Func<EveMeldeDatenVerfahrensKuerzel, bool> procedureFilterFunc )
		{
			_procedureFilterFunc = procedureFilterFunc;
		}

		/// <summary>
		/// The transfer method is ignored, and only the procedure code reaches the predicate.
		/// </summary>
		public bool IsEnabled( EveUebertragungsVerfahren transferMethod, EveMeldeDatenVerfahrensKuerzel procedure )
		{
			return _procedureFilterFunc( procedure );
		}

		private Func<EveMeldeDatenVerfahrensKuerzel, bool> _procedureFilterFunc;
	}

	public static class TransferProcedureFilterFactoryExtensions
	{
		public static ITransferProcedureFilter CreateAcknowledge(this ITransferProcedureFilterFactory factory)
		{
			return factory.Create( "Acknowledge" );
		}
	}
}
