namespace Intuit.Spc.Authorization
{
    /// <summary>
    /// The scope of the local secure storage: its location and its data protection.
    /// </summary>
    public enum DataStorageScope
    {
        /// <summary>
        /// Stored for the current user only.
        /// </summary>
        User,

        /// <summary>
        /// Stored for every user of the machine.
        /// </summary>
        Machine
    }
}
