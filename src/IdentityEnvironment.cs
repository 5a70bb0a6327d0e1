namespace Intuit.Spc.Authorization
{
    /// <summary>
    /// The identity service environment the application signs in against.
    /// </summary>
    public enum IdentityEnvironment
    {
        /// <summary>
        /// The performance test environment.
        /// </summary>
        Performance,

        /// <summary>
        /// The performance test environment for tax offerings.
        /// </summary>
        PerformanceTax,

        /// <summary>
        /// The quality assurance environment.
        /// </summary>
        QualityAssurance,

        /// <summary>
        /// The end-to-end test environment.
        /// </summary>
        EndToEnd,

        /// <summary>
        /// The end-to-end test environment for tax offerings.
        /// </summary>
        EndToEndTax,

        /// <summary>
        /// The production environment.
        /// </summary>
        Production,

        /// <summary>
        /// The production environment for tax offerings.
        /// </summary>
        ProductionTax
    }
}
