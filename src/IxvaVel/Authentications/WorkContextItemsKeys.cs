namespace IxvaVel.Authentications
{
    public class WorkContextItemsKeys
    {
        /// <summary>
        /// The key of the signed-in account, written by SetWorkContextIdentity and read by GetLoginAccount.
        /// </summary>
        public const string LU = "LU";
    }
}
