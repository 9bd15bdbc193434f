using System.Collections.Generic;
using Utils.Mol;


namespace Utils.Parser.Reactome.Misc
{
	/// <summary>
	/// Level: b
	/// </summary>
	public interface ICommentableItem
	{
		/// <summary>
		/// The list properties here have only getters, so callers add to the returned list but
		/// cannot replace it.
		/// </summary>
		List<string> Comments { get; }
	}

	/// <summary>
	/// Level: b
	/// </summary>
	public interface IControlItem
	{
		string Controller { get; set; }
		string Controlled { get; set; }
		ReactionControlType ControlType { get; set; }
	}

	/// <summary>
	/// Level: b
	/// </summary>
	public interface IDbIdItem
	{
		Database Db { get; set; }
		string Id { get; set; }
	}

	/// <summary>
	/// Level: b
	/// </summary>
	public interface INamedItem
	{
		string Name { get; set; }
	}

	/// <summary>
	/// Level: b
	/// </summary>
	public interface IOrganismItem
	{
		string Organism { get; set; }
	}

	/// <summary>
	/// Level: b
	/// </summary>
	public interface IParticipantItem
	{
		string PhysicalEntity { get; set; }
		/// <summary>
		/// The coefficient is an int, so fractional stoichiometry cannot be stored.
		/// </summary>
		int StoichiometricCoefficient { get; set; }
		List<string> CellularLocation { get; }
	}

	/// <summary>
	/// Level: b
	/// </summary>
	public interface IShortNamedItem
	{
		string ShortName { get; set; }
	}

	/// <summary>
	/// Level: b
	/// </summary>
	public interface ISynonymsItem
	{
		List<string> Synonyms { get; }
	}

	/// <summary>
	/// Level: b
	/// </summary>
	public interface IXrefItem
	{
		List<string> Xrefs { get; }
	}
}
