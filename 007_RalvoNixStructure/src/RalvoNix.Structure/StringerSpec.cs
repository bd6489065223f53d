namespace RalvoNix.Structure
{
	/// <summary>Section type of a stiffener. F = flat bar, T = T-bar, L = angle.</summary>
	public enum StringerSection { T, L, F }
}
