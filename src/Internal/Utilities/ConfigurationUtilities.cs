/*
 * Maps an IdentityEnvironment value to fixed base addresses for the OAuth, access and accounts
 * servers and the sign-in page, and to risk-screening identifiers. Each lookup is a switch over
 * the environment that builds a new Uri on every call. Any value outside the seven listed members
 * throws ArgumentOutOfRangeException naming the parameter. Only the OAuth address can be replaced
 * from outside, through the application's appSettings; every other value is compiled in. The class
 * keeps no state, so its methods can be called in any order.
 */
using System;
using System.Configuration;
using System.Net;
using Intuit.Spc.Authorization.Internal.Native;
using Intuit.Spc.Authorization.Internal.Tracing;

namespace Intuit.Spc.Authorization.Internal.Utilities
{
    internal class ConfigurationUtilities
    {
        #region methods

        /// <summary>
        /// Base address of the OAuth server for the given environment, unless the appSettings key
        /// Intuit.Spc.Authorization.OAuthServerBaseUrl gives one.
        /// </summary>
        public static Uri GetOAuthServerBaseUrl(IdentityEnvironment identityEnvironment)
        {
            // ConfigurationManager.AppSettings gives null when the key is absent, so a missing
            // setting and an empty one both fall through to the per-environment table below.
            string configuredBaseUrl = ConfigurationManager.AppSettings["Intuit.Spc.Authorization.OAuthServerBaseUrl"];
            if (!string.IsNullOrEmpty(configuredBaseUrl))
            {
                // The configured text must be an absolute URI, or the Uri constructor throws
                // UriFormatException. When a setting is present, the environment argument is not
                // looked at at all, even if it is not a defined value.
                return new Uri(configuredBaseUrl);
            }

            switch (identityEnvironment)
            {
                case IdentityEnvironment.Performance:
                    return new Uri("https://oauth-prf.identity.example");
                case IdentityEnvironment.PerformanceTax:
                    return new Uri("https://oauth-tax-prf.identity.example");
                case IdentityEnvironment.QualityAssurance:
                    return new Uri("https://oauth-e2e.identity.example");
                case IdentityEnvironment.EndToEnd:
                    return new Uri("https://oauth-e2e.identity.example");
                case IdentityEnvironment.EndToEndTax:
                    return new Uri("https://oauth-tax-e2e.identity.example");
                case IdentityEnvironment.Production:
                    return new Uri("https://oauth.identity.example");
                case IdentityEnvironment.ProductionTax:
                    return new Uri("https://oauth-tax.identity.example");
                default:
                    // Reached for any number cast to IdentityEnvironment that is not one of the
                    // listed members. The exception carries the parameter name but not the
                    // offending value.
                    throw new ArgumentOutOfRangeException("identityEnvironment");
            }
        }

        /// <summary>
        /// Resolves the access server host for the environment. Unlike the OAuth address, no
        /// configuration setting can override it.
        /// </summary>
        public static Uri GetAccessServerBaseUrl(IdentityEnvironment identityEnvironment)
        {
            switch (identityEnvironment)
            {
                case IdentityEnvironment.Performance:
                    return new Uri("https://access-prf.identity.example");
                case IdentityEnvironment.PerformanceTax:
                    return new Uri("https://access-tax-prf.identity.example");
                case IdentityEnvironment.QualityAssurance:
                    return new Uri("https://access-e2e.identity.example");
                case IdentityEnvironment.EndToEnd:
                    return new Uri("https://access-e2e.identity.example");
                case IdentityEnvironment.EndToEndTax:
                    return new Uri("https://access-tax-e2e.identity.example");
                case IdentityEnvironment.Production:
                    return new Uri("https://access.identity.example");
                case IdentityEnvironment.ProductionTax:
                    return new Uri("https://access-tax.identity.example");
                default:
                    throw new ArgumentOutOfRangeException("identityEnvironment");
            }
        }

        /// <summary>
        /// Resolves the accounts server host. Each of the seven environments, tax and non-tax
        /// alike, has its own distinct host here.
        /// </summary>
        public static Uri GetAccountsServerBaseUrl(IdentityEnvironment identityEnvironment)
        {
            switch (identityEnvironment)
            {
                case IdentityEnvironment.Performance:
                    return new Uri("https://accounts-prf.identity.example");
                case IdentityEnvironment.PerformanceTax:
                    return new Uri("https://accounts-tax-prf.identity.example");
                case IdentityEnvironment.QualityAssurance:
                    return new Uri("https://accounts-qal.identity.example");
                case IdentityEnvironment.EndToEnd:
                    return new Uri("https://accounts-e2e.identity.example");
                case IdentityEnvironment.EndToEndTax:
                    return new Uri("https://accounts-tax-e2e.identity.example");
                case IdentityEnvironment.Production:
                    return new Uri("https://accounts.identity.example");
                case IdentityEnvironment.ProductionTax:
                    return new Uri("https://accounts-tax.identity.example");
                default:
                    throw new ArgumentOutOfRangeException("identityEnvironment");
            }
        }

        /// <summary>
        /// Unlike the other lookups, this returns a full page address with its path included, not a
        /// bare host.
        /// </summary>
        public static Uri GetSignInBaseUrl(IdentityEnvironment identityEnvironment)
        {
            switch (identityEnvironment)
            {
                case IdentityEnvironment.Performance:
                    return new Uri("https://accounts-prf.signin.example/protax-signin-oauth.html");
                case IdentityEnvironment.PerformanceTax:
                    return new Uri("https://accounts-tax-prf.signin.example/protax-signin-oauth.html");
                case IdentityEnvironment.QualityAssurance:
                    return new Uri("https://accounts-qal.signin.example/protax-signin-oauth.html");
                case IdentityEnvironment.EndToEnd:
                    return new Uri("https://accounts-e2e.signin.example/protax-signin-oauth.html");
                case IdentityEnvironment.EndToEndTax:
                    return new Uri("https://accounts-tax-e2e.signin.example/protax-signin-oauth.html");
                case IdentityEnvironment.Production:
                    return new Uri("https://accounts.signin.example/protax-signin-oauth.html");
                case IdentityEnvironment.ProductionTax:
                    return new Uri("https://accounts.signin.example/protax-signin-oauth.html");
                default:
                    throw new ArgumentOutOfRangeException("identityEnvironment");
            }
        }

        /// <summary>
        /// Picks an organization id from two pairs: one shared by the five non-production
        /// environments, and one shared by Production and ProductionTax. Within a pair, the context
        /// chooses between the login id and the financial-data id. For a listed environment, any
        /// other context throws AuthorizationException. An unlisted environment throws
        /// ArgumentOutOfRangeException whatever the context.
        /// </summary>
        public static string GetThreatMetrixOrganizationId(IdentityEnvironment identityEnvironment, RiskScreeningServiceContext context)
        {
            switch (identityEnvironment)
            {
                case IdentityEnvironment.Performance:
                case IdentityEnvironment.PerformanceTax:
                case IdentityEnvironment.QualityAssurance:
                case IdentityEnvironment.EndToEnd:
                case IdentityEnvironment.EndToEndTax:
                    // Example: EndToEndTax with the Login context returns the same id as
                    // Performance with Login, because the test environments are not told apart
                    // here.
                    if (context == RiskScreeningServiceContext.Login)
                    {
                        return "<threatmetrix-org-id-test-login>";
                    }
                    else if (context == RiskScreeningServiceContext.FinancialDataServices)
                    {
                        return "<threatmetrix-org-id-test-financial-data>";
                    }
                    else
                    {
                        throw new AuthorizationException("Unexpected Risk Screening Context");
                    }
                case IdentityEnvironment.Production:
                case IdentityEnvironment.ProductionTax:
                    if (context == RiskScreeningServiceContext.Login)
                    {
                        return "<threatmetrix-org-id-production-login>";
                    }
                    else if (context == RiskScreeningServiceContext.FinancialDataServices)
                    {
                        return "<threatmetrix-org-id-production-financial-data>";
                    }
                    else
                    {
                        throw new AuthorizationException("Unexpected Risk Screening Context");
                    }
                default:
                    throw new ArgumentOutOfRangeException("identityEnvironment");
            }
        }

        /// <summary>
        /// Returns one constant that does not vary by environment, unlike the lookups above.
        /// </summary>
        public static string GetRiskProfilingAdapterId()
        {
            return "<risk-profiling-adapter-id>";
        }

        /// <summary>
        /// Returns a path with no leading slash and no host, so on its own it is not a complete
        /// address.
        /// </summary>
        public static string GetAccessHydrationRelativeUrl()
        {
            return "v2/oauth2codes/hydration_url";
        }

        #endregion
    }
}
