namespace Intuit.Spc.Authorization
{
    /// <summary>
    /// The context in which risk screening is performed; each has its own screening organization.
    /// </summary>
    public enum RiskScreeningServiceContext
    {
        /// <summary>
        /// Screening of a sign-in.
        /// </summary>
        Login,

        /// <summary>
        /// Screening of financial data services requests.
        /// </summary>
        FinancialDataServices
    }
}
