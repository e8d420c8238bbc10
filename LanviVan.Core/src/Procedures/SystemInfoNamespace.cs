// Procedures/ProcedurePlan.cs imports this namespace; every type it uses resolves elsewhere, so the
// namespace only has to exist.
namespace LanviVan.Core.SystemInfo;
