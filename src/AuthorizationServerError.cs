namespace Intuit.Spc.Authorization
{
    /// <summary>
    /// The OAuth errors reported by the authorization server; each name is the error code without its underscores.
    /// </summary>
    public enum AuthorizationServerError
    {
        /// <summary>
        /// No error code, or one that was not given.
        /// </summary>
        Unknown,

        /// <summary>
        /// invalid_request: the request is missing a parameter or is otherwise malformed.
        /// </summary>
        InvalidRequest,

        /// <summary>
        /// invalid_client: the client authentication failed.
        /// </summary>
        InvalidClient,

        /// <summary>
        /// invalid_grant: the grant or refresh token is invalid, expired or revoked.
        /// </summary>
        InvalidGrant,

        /// <summary>
        /// unauthorized_client: the client may not use this grant type.
        /// </summary>
        UnauthorizedClient,

        /// <summary>
        /// unsupported_grant_type: the grant type is not supported by the server.
        /// </summary>
        UnsupportedGrantType,

        /// <summary>
        /// invalid_scope: the requested scope is invalid, unknown or malformed.
        /// </summary>
        InvalidScope,

        /// <summary>
        /// invalid_token: the access token is expired, revoked or malformed.
        /// </summary>
        InvalidToken,

        /// <summary>
        /// insufficient_scope: the request requires more privileges than the access token grants.
        /// </summary>
        InsufficientScope
    }
}
