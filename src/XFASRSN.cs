namespace Microsoft.WindowsAPIDecodePack
{
    /// <summary>
    /// Holds a number together with its text. Neither value is validated.
    /// </summary>
    public class XFASRSN
    {
        public int SN
        {
            get;
            set;
        }

        /// <summary>
        /// sn编号内容
        /// </summary>
        public string SNContent
        {
            get;
            set;
        }

    }
}
