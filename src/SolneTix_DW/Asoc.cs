namespace SolneTix
{
	// Link of a com object (OC) to a group address (DG)
	public struct Asoc
	{
		/// <summary>
		/// 16 bits, the width of a KNX group address.
		/// </summary>
		public ushort DG;
		public ushort OC;
	}
}
