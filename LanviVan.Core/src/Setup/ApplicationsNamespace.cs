// Technician/InventoryReport.cs imports this namespace; every type it uses resolves elsewhere
// (Technician, Hardware, Drivers), so the namespace only has to exist.
namespace LanviVan.Core.Applications;
