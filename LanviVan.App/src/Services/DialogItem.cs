namespace LanviVan.App.Services;

/// <summary>One line listed inside a question: what it is, and a short detail such as its size.</summary>
public sealed record DialogItem(string Name, string Detail);
