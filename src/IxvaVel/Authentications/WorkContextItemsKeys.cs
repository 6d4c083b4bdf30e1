namespace IxvaVel.Authentications
{
    public class WorkContextItemsKeys
    {
        /// <summary>
        /// Same key that GetLoginAccount reads as a literal; both must stay equal.
        /// </summary>
        public const string LU = "LU";
    }
}
