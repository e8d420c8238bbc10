/*
 * Six sort keys; an unset ProcessSort defaults to Name, the zero member.
 */
namespace LanviVan.App.ViewModels.Pages;

public enum ProcessSort
{
    Name,
    Cpu,
    Memory,
    Io,
    Pid,
    Publisher
}
