namespace LanviVan.Core.Technician;

/// <summary>
/// What fetching <see cref="NetworkDetails.ConnectTestUrl"/> gave. <see cref="NotTried"/> comes first, so a default
/// never reads as a failure.
/// </summary>
public enum InternetResult
{
    /// <summary>The test was not run.</summary>
    NotTried,

    /// <summary>The fixed answer came back word for word.</summary>
    Working,

    /// <summary>Something else answered: a captive portal's sign-in page.</summary>
    SignInPage,

    /// <summary>Nothing answered.</summary>
    Failed,
}
