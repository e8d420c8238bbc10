namespace LanviVan.Core.Background;

/// <summary>One Windows notification: a title, a line or two, and one button that opens a link.</summary>
/// <param name="Title">The notification's heading.</param>
/// <param name="Body">What it says under the heading.</param>
/// <param name="ButtonText">The words on its one button.</param>
/// <param name="Link">What a click opens, e.g. <see cref="LaunchArguments.ToolLink"/> of startup-manager.</param>
public sealed record ToastMessage(string Title, string Body, string ButtonText, string Link);
