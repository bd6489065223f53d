using Rhino.Geometry;

namespace RalvoNix.Structure
{
	/// <summary>
	/// How division lines are placed across a panel span.
	/// </summary>
	public enum PanelDivision
	{
		Equidistant = 0,
		TopEdge = 1,
		FromPlane = 2,
		BottomEdge = 3,
		None = 4,
	}

	/// <summary>A resolved panelling spec.</summary>
	public struct PanelSpacingPlan
	{
		public PanelDivision Division;
		public Plane Plane;          // used with FromPlane
		public bool Resolved;
	}
}
