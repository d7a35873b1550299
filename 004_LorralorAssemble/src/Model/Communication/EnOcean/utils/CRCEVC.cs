namespace Lorralor.Assemble.Model.Communication.EnOcean.utils
{
    /// <summary>
    /// CRC computation
    /// </summary>
    /// <remarks>
    /// History
    /// <list type="table">
    ///  <listheader>
    ///    <term>Date</term>
    ///    <description>Description</description>
    ///  </listheader>
    ///  <item>
    ///    <term>30.03.2016</term>
    ///    <description>CATT Edition</description>
    ///  </item>
    /// </list>
    /// </remarks>
    /// @version 1.00.00.000
    public class CRCEVC
    {
        #region members
        private int ncrc;
        #endregion

        #region Constructor

        /// <summary>
        /// Creates a CRCEVC object
        /// </summary>
        public CRCEVC()
        {
        }
        #endregion

        /// <summary>
        /// Updates the value with current byte
        /// </summary>
        /// <param name="b">current byte</param>
        public void Update(byte b)
        {
            // This is a plain byte sum; only the low 8 bits are used by Value.
            this.ncrc += b;
        }
        /// <summary>
        /// Processes a sequence of bytes.
        /// </summary>
        /// <param name="b">sequency of bytes</param>
        /// <param name="off"> defines the offset</param>
        /// <param name="len">number of bytes to process</param>
        public void Update(byte[] b, int off, int len)
        {
            // This covers b[off] through b[off+len-1]; a range past the array end throws.
            for (int i = off; i < len + off; i++)
            {
                Update(b[i]);
            }
        }

        /// <summary>
        /// Results the last CRC
        /// </summary>
        public byte Value
        {
            get
            {

                // The result is the sum mod 256. For example, 0xF0 + 0x20 = 0x110 gives 0x10.
                return (byte)(0xFF & ncrc);
            }
        }
        /// <summary>
        /// Reset the CRC
        /// </summary>
        public void Reset()
        {
            // Reset is needed between packets because the sum otherwise carries over.
            ncrc = 0;
        }
    }
}
