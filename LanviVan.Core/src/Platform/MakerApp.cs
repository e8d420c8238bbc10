namespace LanviVan.Core.Platform
{
	/// <summary>
	/// An app the toolkit can open: its name, its kind and its target.
	/// </summary>
	public sealed record MakerApp(string Name, MakerAppKind Kind, string Target);
}
