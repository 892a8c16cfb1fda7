using System;

namespace GarveZa
{
	/// <summary>
	/// Flags of an index, a bitmask.
	/// </summary>
	[Flags]
	public enum IndexFlags
	{
		HasSubNode = 0x1,
		IsLastEntry = 0x2
	}
}
