namespace LanviVan.Core.Technician;

/// <summary>
///     What the machine is, so a remote technician starts from a fact rather than a description
///     the customer gave on the phone.
/// </summary>
/// <param name="Manufacturer">The machine manufacturer, for example <c>Dell Inc.</c>.</param>
/// <param name="Model">The model, for example <c>Precision 5570</c>.</param>
/// <param name="SystemFamily">The marketing family of the model, where the firmware reports one.</param>
/// <param name="Sku">The model variant the manufacturer sells, which identifies the board as surely as the model.</param>
/// <param name="SerialNumber">
///     The manufacturer's service tag, the serial number printed on the machine's base. It is read
///     so a technician asking for a warranty claim or a service history has it in the same report
///     as the rest of the inventory, instead of telling the customer "the code on the bottom".
/// </param>
/// <param name="ChassisTypes">
///     The chassis codes from the manufacturer's table: laptop, desktop, tablet, and so on.
/// </param>
/// <param name="IsVirtual">Whether the block looks like a guest of a hypervisor.</param>
public sealed record MachineInfo(
    string? Manufacturer,
    string? Model,
    string? SystemFamily,
    string? Sku,
    string? SerialNumber,
    IReadOnlyList<int> ChassisTypes,
    bool IsVirtual);

/// <summary>What the firmware image is, and how old it is.</summary>
/// <param name="Manufacturer">The firmware's vendor, for example <c>Dell Inc.</c>.</param>
/// <param name="Version">The image's own version string. It is free text and is reported verbatim.</param>
/// <param name="ReleaseDate">
///     When the image was released. <c>null</c> when the firmware did not say, which is rare, and
///     is treated as unknown rather than guessed.
/// </param>
public sealed record BiosInfo(string? Manufacturer, string? Version, DateTime? ReleaseDate);

/// <summary>
///     The board the system is built on, which together with the BIOS names the exact firmware
///     image to download.
/// </summary>
public sealed record BoardInfo(string? Manufacturer, string? Product, string? Version);

/// <summary>What the processor is capable of, not what it is doing this instant.</summary>
/// <param name="Name">The processor's name, as the firmware reports it, for example <c>Intel Core i9-10885H</c>.</param>
/// <param name="Cores">Physical cores. Can be absent on processors the firmware did not describe.</param>
/// <param name="Threads">Logical processors.</param>
/// <param name="MaxClockMhz">
///     The manufacturer's rated clock in MHz, not the current clock, which moves with power and heat.
/// </param>
/// <param name="Socket">
///     The socket the processor sits in, for example <c>CPU 1</c>. The label on the board is used
///     rather than the firmware's code for the socket type, which is reported to the user as a
///     status code and not as something readable.
/// </param>
public sealed record CpuInfo(string? Name, int? Cores, int? Threads, int? MaxClockMhz, string? Socket);

/// <summary>One controller the machine holds, and whether something has been installed for it.</summary>
/// <param name="Name">
///     The controller as its own hardware database names it, for example
///     <c>NVIDIA GeForce GTX 1650 Ti</c>. It can differ from what the vendor sells.
/// </param>
/// <param name="DriverVersion">
///     The driver's version. Absent means running in Windows' own generic form, which is the same
///     statement as <see cref="GpuInadequateReason.NoDriver" />.
/// </param>
/// <param name="DriverDate">When that driver was packaged. It carries no time of day.</param>
/// <param name="MemoryBytes">The memory the controller reports, in bytes.</param>
public sealed record GpuInfo(
    string? Name,
    string? DriverVersion,
    DateTime? DriverDate,
    long? MemoryBytes);
