namespace Autodesk.ProcessPower.DataObjects
{
	/// <summary>
	/// Aggegate functions to be used in join column definitions
	/// </summary>
	public enum AggregateType
	{
		Min,
		Max,
		Avg,
		Count,
		Sum,
	}
	public enum JoinType
	{
		/// <summary>
		/// First member, so an uninitialized JoinType value reads as Unknown.
		/// </summary>
		Unknown,
		Inner, 
		LeftOuter,
		FullJoin,
		UnionJoin
	}
}
